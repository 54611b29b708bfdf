using System.Text.Json.Serialization;

namespace TORBETEC.Core.Trace;

/// <summary>
/// What the model does, one box at a time.
///
/// Each layer row is split into one cell per position, and each cell glows in
/// proportion to that layer's reaction to that position. Bright along a row:
/// that layer is doing something there. Bright down a column: that position
/// drew something out of every layer.
/// </summary>
public sealed record TraceFingerprint
{
    public string SnapshotId { get; init; } = string.Empty;

    public TraceSignalKind Kind { get; init; }

    public TraceScaling Scaling { get; init; }

    public IReadOnlyList<TraceFingerprintRow> Rows { get; init; } = Array.Empty<TraceFingerprintRow>();

    public IReadOnlyList<TraceToken> Tokens { get; init; } = Array.Empty<TraceToken>();

    /// <summary>
    /// The value full brightness corresponds to. Shared by the two snapshots
    /// while they are being compared, so a busier token cannot make the other
    /// look empty.
    /// </summary>
    public double Peak { get; init; }

    [JsonIgnore]
    public TraceSignal Signal => TraceSignal.For(Kind);

    [JsonIgnore]
    public bool IsEmpty => Rows.Count == 0 || Tokens.Count == 0;

    /// <summary>
    /// Any scaling other than WholeGrid is described as a scale per row.
    /// </summary>
    [JsonIgnore]
    public string ScaleLabel => Scaling switch
    {
        TraceScaling.WholeGrid => $"One scale for the whole grid: brightest = {Peak:0.###} ({Signal.Unit}). Blocks can be compared.",
        _ => "A scale for each block row, its own largest value at full brightness. Structure within a block is visible; blocks cannot be compared.",
    };

    /// <summary>
    /// This is null when there are no rows.
    /// </summary>
    [JsonIgnore]
    public TraceFingerprintRow? BusiestLayer => Rows.Count == 0 ? null
        : Rows.MaxBy(row => row.Peak);

    /// <summary>
    /// Both snapshots as fingerprints on one shared scale. The figure the two
    /// sides are compared through: same scale, same axes, different continuation.
    /// </summary>
    public static (TraceFingerprint First, TraceFingerprint Second) Pair(
        TraceSnapshot first, TraceSnapshot second,
        TraceSignalKind kind, TraceScaling scaling)
    {
        // Both sides use the larger of the two peaks. With peaks 0.8 and 0.4, both are built
        // against 0.8, so the second side's brightest cell shows at 0.5 rather than at full
        // brightness.
        var shared = Math.Max(PeakOf(first, kind), PeakOf(second, kind));
        return (Build(first, kind, scaling, shared), Build(second, kind, scaling, shared));
    }

    public static TraceFingerprint Build(
        TraceSnapshot snapshot,
        TraceSignalKind kind,
        TraceScaling scaling,
        double sharedPeak = 0)
    {
        // Null or empty input gives a fingerprint with no rows and Peak 0, which IsEmpty reports.
        if (snapshot is null || snapshot.Layers.Count == 0 || snapshot.Tokens.Count == 0)
        {
            return new TraceFingerprint { Kind = kind, Scaling = scaling };
        }

        var positions = snapshot.Tokens.Count;
        var rows = new List<TraceFingerprintRow>();
        // Taking the maximum with this snapshot's own peak lets a standalone build (sharedPeak 0)
        // scale to itself. It also means a passed-in peak never sits below a value in this grid.
        var peak = Math.Max(sharedPeak, PeakOf(snapshot, kind));

        foreach (var layer in snapshot.Layers)
        {
            var values = layer.Signal(kind);

            // This starts at 0, so negative values never raise a peak. A row with nothing positive
            // gets Peak 0, and all its intensities are 0.
            var layerPeak = 0d;
            for (var p = 0; p < positions; p++)
            {
                // Positions past the end of the block's values count as absent, not as zero.
                if (HasValue(kind, p) && p < values.Count)
                {
                    layerPeak = Math.Max(layerPeak, values[p]);
                }
            }

            // Under PerLayer each row is divided by its own largest value, so the same value can
            // be bright in one row and dim in another.
            var normaliseTo = scaling == TraceScaling.PerLayer ? layerPeak : peak;

            var cells = new List<TraceFingerprintCell>(positions);
            for (var p = 0; p < positions; p++)
            {
                var present = HasValue(kind, p) && p < values.Count;
                var value = present ? values[p] : 0d;
                // Absent cells keep Value 0 but HasValue false, so tooltips and Busiest can tell
                // them from a real zero. The clamp holds negative values at 0.
                cells.Add(new TraceFingerprintCell
                {
                    Layer = layer.Index,
                    Position = p,
                    Value = value,
                    HasValue = present,
                    Intensity = present && normaliseTo > 0 ? Math.Clamp(value / normaliseTo, 0d, 1d) : 0d,
                    Token = p < snapshot.Tokens.Count ? snapshot.Tokens[p].Visible : string.Empty,
                });
            }

            rows.Add(new TraceFingerprintRow { Layer = layer.Index, Cells = cells, Peak = layerPeak });
        }

        return new TraceFingerprint
        {
            SnapshotId = snapshot.SnapshotId,
            Kind = kind,
            Scaling = scaling,
            Rows = rows,
            Tokens = snapshot.Tokens,
            Peak = peak,
        };
    }

    private static double PeakOf(TraceSnapshot snapshot, TraceSignalKind kind)
    {
        if (snapshot is null)
        {
            return 0;
        }

        var peak = 0d;
        foreach (var layer in snapshot.Layers)
        {
            var values = layer.Signal(kind);
            for (var p = 0; p < values.Count && p < snapshot.Tokens.Count; p++)
            {
                if (HasValue(kind, p))
                {
                    peak = Math.Max(peak, values[p]);
                }
            }
        }

        return peak;
    }

    /// <summary>
    /// NeighbourChange compares each position with the one before it, so position 0 never has a
    /// value.
    /// </summary>
    private static bool HasValue(TraceSignalKind kind, int position)
        => kind != TraceSignalKind.NeighbourChange || position > 0;
}

public sealed record TraceFingerprintRow
{
    public int Layer { get; init; }

    public IReadOnlyList<TraceFingerprintCell> Cells { get; init; } = Array.Empty<TraceFingerprintCell>();

    public double Peak { get; init; }

    [JsonIgnore]
    public string Label => $"L{Layer}";

    /// <summary>
    /// Only cells holding a value are considered, so an absent position cannot be picked.
    /// </summary>
    [JsonIgnore]
    public TraceFingerprintCell Busiest => Cells.Where(cell => cell.HasValue)
        .MaxBy(cell => cell.Value)!;
}

public sealed record TraceFingerprintCell
{
    public int Layer { get; init; }

    public int Position { get; init; }

    public double Value { get; init; }

    public bool HasValue { get; init; } = true;

    /// <summary>
    /// The value size 0..1 against whatever scale applies.
    /// </summary>
    public double Intensity { get; init; }

    public string Token { get; init; } = string.Empty;

    [JsonIgnore]
    public string Tooltip => HasValue
        ? $"block {Layer}, position {Position} (“{Token}”): {Value:0.###}"
        : $"block {Layer}, position {Position} (“{Token}”): no value here";
}
