/*
 * Builds the token-by-layer heat grid from trace snapshots: intensities are values over a peak
 * taken from the whole grid, from each layer, or across both snapshots when two are paired.
 */
using TORBETEC.Core.Trace;

namespace TORBETEC.Tests.Core;

public class TraceFingerprintTests
{
    /// <summary>
    /// Both signals get the same numbers, so the chosen signal kind alone decides which one is
    /// read.
    /// </summary>
    private static TraceSnapshot Snapshot(string id, params double[][] layers) => new()
    {
        SnapshotId = id,
        Tokens = [new TraceToken { Text = "The" }, new TraceToken { Text = " cat" }, new TraceToken { Text = "\n" }],
        Layers = layers.Select((values, index) => new TraceLayerOverview
        {
            Index = index, RelativeChange = values, NeighbourChange = values,
        }).ToList(),
    };

    [Fact]
    public void TwoSnapshotsAreComparedOnOneSharedScale()
    {
        var (first, second) = TraceFingerprint.Pair(
            Snapshot("a", [0.2, 0.8, 0.4], [0.1, 0.1, -0.3]),
            Snapshot("b", [0.4, 0.2, 0.1]),
            TraceSignalKind.RelativeChange, TraceScaling.WholeGrid);

        Assert.Equal((0.8, 0.8), (first.Peak, second.Peak));
        // Intensity is value over the shared peak 0.8: 0.2 → 0.25, 0.8 → 1, 0.4 → 0.5, and
        // snapshot b's 0.4 → 0.5 as well.
        Assert.Equal(new[] { 0.25, 1, 0.5 }, first.Rows[0].Cells.Select(cell => cell.Intensity));
        Assert.Equal(new[] { 0.5, 0.25, 0.125 }, second.Rows[0].Cells.Select(cell => cell.Intensity));
        // The negative value -0.3 comes out as 0.
        Assert.Equal(0, first.Rows[1].Cells[2].Intensity);
        Assert.Equal(0, first.BusiestLayer!.Layer);
        Assert.Equal("block 0, position 1 (“␣cat”): 0.8", first.Rows[0].Busiest.Tooltip);
        Assert.StartsWith("One scale for the whole grid: brightest = 0.8", first.ScaleLabel);
    }

    [Fact]
    public void PerLayerScalingAndNeighbourChangeFollowTheirOwnRules()
    {
        var snapshot = Snapshot("a", [9, 0.2, 0.4], [0.1, 0.05, 0]);

        var perLayer = TraceFingerprint.Build(snapshot, TraceSignalKind.RelativeChange, TraceScaling.PerLayer);
        var neighbour = TraceFingerprint.Build(snapshot, TraceSignalKind.NeighbourChange, TraceScaling.WholeGrid);

        // Per layer, row 1 is scaled by its own peak 0.1, so 0.1, 0.05 and 0 become 1, 0.5 and 0;
        // layer 0's 9 plays no part.
        Assert.Equal(new[] { 1, 0.5, 0 }, perLayer.Rows[1].Cells.Select(cell => cell.Intensity));
        // For neighbour change the first position holds no value, so its 9 is left out and the
        // peak is 0.4.
        Assert.Equal(0.4, neighbour.Peak);
        Assert.False(neighbour.Rows[0].Cells[0].HasValue);
        Assert.Equal(2, neighbour.Rows[0].Busiest.Position);
        Assert.EndsWith("no value here", neighbour.Rows[0].Cells[0].Tooltip);
        // A null snapshot yields an empty fingerprint instead of an exception.
        Assert.True(TraceFingerprint.Build(null!, TraceSignalKind.MlpShare, TraceScaling.WholeGrid).IsEmpty);
    }
}
