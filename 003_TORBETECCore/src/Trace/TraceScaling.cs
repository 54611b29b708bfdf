/*
 * Names the two ways a trace can be scaled.
 */
namespace TORBETEC.Core.Trace;

public enum TraceScaling
{
    WholeGrid,
    PerLayer,
}
