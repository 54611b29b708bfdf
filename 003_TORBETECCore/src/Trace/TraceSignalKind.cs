namespace TORBETEC.Core.Trace;

/// <summary>RelativeChange must stay first: it is the default.</summary>
public enum TraceSignalKind
{
    RelativeChange,
    NeighbourChange,
    AttentionShare,
    MlpShare,
}
