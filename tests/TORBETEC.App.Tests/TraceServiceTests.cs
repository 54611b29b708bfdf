/*
 * Checks TraceService, which records one forward pass of a checkpoint over a text as an
 * engine-held snapshot, then answers questions about it by snapshot id. The first test queries a
 * token, a block, an attention head and the next-token candidates. The second keeps a baseline
 * snapshot, records another from an earlier checkpoint and compares the two. It then shows that
 * releasing Current and clearing Baseline each free their own snapshot in turn.
 */
using TORBETEC.App.Services;
using TORBETEC.Core.Sampling;
using TORBETEC.Core.Trace;
using TORBETEC.Engine.Client;

namespace TORBETEC.App.Tests;

public class TraceServiceTests
{
    private const string Text = "The little robot learned to read";

    [Fact]
    public async Task RecordsAPassAndInspectsATokenABlockAndAnAttentionHeadButNoPositionPastIt()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var trace = host.Get<TraceService>();

        var snapshot = (await trace.RecordAsync(ws.Checkpoint, Text))!;
        // The last valid position; positions run from 0 to TokenCount - 1.
        var last = snapshot.TokenCount - 1;
        var token = (await trace.TokenAsync(0, snapshot.SnapshotId))!;
        var layer = (await trace.LayerAsync(1, last, snapshot.SnapshotId))!;
        // Layer 1, head 0, at the last position. Causal attention looks only at positions up to
        // this one, so ForbiddenFrom is last + 1 and the weights sum to 1.
        var attention = (await trace.AttentionAsync(1, 0, last, snapshot.SnapshotId))!;
        // With temperature 0, one of the five candidates shown is in play: the greedy one.
        var next = (await trace.SampleAsync(new SamplingOptions { Temperature = 0 }, 5, snapshot.SnapshotId))!;

        Assert.Same(snapshot, trace.Current);
        Assert.Equal(snapshot.TokenCount, snapshot.Tokens.Count);
        Assert.Equal(ws.Config.Model.NLayer, snapshot.LayerCount);
        Assert.Equal(snapshot.LayerCount, snapshot.Layers.Count);
        Assert.Equal(snapshot.Tokens[0].TokenId, token.TokenId);
        Assert.Equal(last, layer.Position);
        Assert.Equal(snapshot.Tokens[last].TokenId, attention.TokenId);
        Assert.Equal(last + 1, attention.ForbiddenFrom);
        Assert.Equal(1, attention.AttendsTo.Sum(w => w.Weight), 6);
        Assert.Equal(5, next.Candidates.Count);
        Assert.Equal(1, next.InPlay);
        Assert.Equal(next.Candidates[0].TokenId, next.GreedyTokenId);
        // Position TokenCount is one past the end, and the engine refuses it.
        await Assert.ThrowsAsync<EngineCallException>(() => trace.LayerAsync(0, snapshot.TokenCount, snapshot.SnapshotId));
    }

    [Fact]
    public async Task KeepsABaselineComparesAnEarlierCheckpointAndReleasesBoth()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var trace = host.Get<TraceService>();
        var earlier = (await host.Get<RunService>().ListCheckpointsAsync(ws.Config.RunId))!.Checkpoints.Single(c => c.Step == 2);

        var kept = (await trace.RecordAsync(ws.Checkpoint, Text))!;
        // Only the first call keeps a baseline; the second returns false. Comparison waits for a
        // second snapshot.
        Assert.True(trace.KeepForComparison());
        Assert.False(trace.KeepForComparison());
        Assert.False(trace.CanCompare);
        var now = (await trace.RecordAsync(earlier, Text))!;
        // Fingerprints of both snapshots as relative change, scaled over the whole grid; neither
        // may be empty.
        var (first, second) = TraceFingerprint.Pair(now, trace.Baseline!, TraceSignalKind.RelativeChange, TraceScaling.WholeGrid);

        Assert.True(trace.CanCompare);
        // The engine holds both snapshots at once.
        Assert.Equal(new[] { kept.SnapshotId, now.SnapshotId }.Order(), now.Held.Select(h => h.SnapshotId).Order());
        Assert.Equal([4, 2], new[] { kept.Step, now.Step });
        Assert.False(first.IsEmpty || second.IsEmpty);

        // Releasing drops only Current's snapshot. The baseline stays readable until
        // ClearBaselineAsync.
        await trace.ReleaseAsync();
        Assert.Null(trace.Current);
        Assert.NotNull(await trace.TokenAsync(0, kept.SnapshotId));
        await Assert.ThrowsAsync<EngineCallException>(() => trace.TokenAsync(0, now.SnapshotId));
        await trace.ClearBaselineAsync();
        Assert.Null(trace.Baseline);
        await Assert.ThrowsAsync<EngineCallException>(() => trace.TokenAsync(0, kept.SnapshotId));
    }
}
