/*
 * Gives each of the four listed signal kinds a title, an explanation, a unit and a flag for
 * whether values can be compared across layers. TraceFingerprint gets its descriptor through For
 * to put the unit in its scale label, and NaturalScaling turns the flag into a default scaling.
 */
using System.Text.Json.Serialization;

namespace TORBETEC.Core.Trace;

/// <summary>
/// Which number the fingerprint is showing.
///
/// The default is about the change a block made, which is the one comparable
/// across layers; anything else is shown beside it and labelled so it is not
/// taken for the leading one.
/// </summary>
public sealed record TraceSignal(
    TraceSignalKind Kind,
    string Title,
    string Meaning,
    string Unit,
    bool ComparableAcrossLayers)
{
    /// <summary>
    /// Order matters: the first entry, RelativeChange, is also what For returns when a kind has no
    /// entry here.
    /// </summary>
    public static readonly IReadOnlyList<TraceSignal> All = new[]
    {
        new TraceSignal(TraceSignalKind.RelativeChange,
            "How much the block changed it",
            "The size of what this block added to a position, divided by what arrived. A bright cell is a position this block rewrote; a dark one is a position it left nearly alone.",
            "fraction of the arriving size",
            ComparableAcrossLayers: true),
        new TraceSignal(TraceSignalKind.NeighbourChange,
            "How different it is from its neighbour",
            "How far this position's numbers point from the one before it, after this block. Bright cells are bigger changes of direction. Worth comparing against where words and sentences end - but the picture alone does not show that the model has learned those boundaries. Two places holding the same token look alike for that reason on its own.",
            "cosine distance, 0 to 2",
            ComparableAcrossLayers: true),
        new TraceSignal(TraceSignalKind.AttentionShare,
            "How much came from attention",
            "The size of the attention branch's contribution at this position. This is the half that reads the other positions.",
            "absolute size",
            ComparableAcrossLayers: false),
        new TraceSignal(TraceSignalKind.MlpShare,
            "How much came from the feed-forward half",
            "The size of the feed-forward branch's contribution at this position. This is the half that works on the position on its own.",
            "absolute size",
            ComparableAcrossLayers: false),
    };

    /// <summary>
    /// A kind that is not listed gets the relative-change descriptor instead of null, so
    /// TraceFingerprint.Signal always has a Unit to show.
    /// </summary>
    public static TraceSignal For(TraceSignalKind kind)
        => All.FirstOrDefault(signal => signal.Kind == kind) ?? All[0];

    /// <summary>
    /// RelativeChange and NeighbourChange map to WholeGrid, one scale for all rows. AttentionShare
    /// and MlpShare map to PerLayer, so each row is normalised to its own peak.
    /// </summary>
    [JsonIgnore]
    public TraceScaling NaturalScaling => ComparableAcrossLayers ? TraceScaling.WholeGrid : TraceScaling.PerLayer;
}
