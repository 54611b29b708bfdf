/*
 * Row records wrap a trace station, checkpoint or token, and each derives one display string from
 * it.
 */
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Trace;

namespace TORBETEC.App.Views;

public sealed record StationRow(TraceStation Station, int Ordinal, string Title) {
    /// <summary>
    /// An Ordinal of 3 shows as "step 3".
    /// </summary>
    public string Number => $"step {Ordinal}";
}

public sealed record CheckpointRow(CheckpointInfo Checkpoint) {
    public string Label => Checkpoint.SelectionLabel;
}

public sealed record PositionRow(TraceToken Token) {
    public string Label => $"{Token.Position}: {Token.Visible}";
}
