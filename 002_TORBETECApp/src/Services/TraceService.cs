using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Sampling;
using TORBETEC.Core.Trace;

namespace TORBETEC.App.Services;

/// <summary>
/// Records what one checkpoint computes for a short text, and keeps at most two of those
/// recordings in the engine: the current one and the one kept for comparison (the baseline).
/// Both hold engine caches until they are released, which is why the library will not delete a
/// checkpoint either of them resolves to.
/// </summary>
public sealed class TraceService(EngineService engine, SampleService sampling)
{
    public TraceSnapshot? Current { get; private set; }
    public TraceSnapshot? Baseline { get; private set; }

    /// <summary>True while a baseline and a different current recording are both held.</summary>
    public bool CanCompare => Current != null && Baseline != null && Current.SnapshotId != Baseline.SnapshotId;

    /// <summary>The checkpoints a pass can be recorded from: the same ones sampling offers.</summary>
    public Task<IReadOnlyList<CheckpointInfo>> ListCheckpointsAsync(CancellationToken cancellationToken = default) =>
        sampling.ListCheckpointsAsync(cancellationToken);

    /// <summary>
    /// Records one pass and makes it the current recording. The engine keeps the baseline and
    /// frees any other recording it held.
    /// </summary>
    public async Task<TraceSnapshot?> RecordAsync(CheckpointInfo checkpoint, string text,
        CancellationToken cancellationToken = default)
    {
        var snapshot = await engine.CallAsync<TraceSnapshot>("trace.capture", new
        {
            checkpoint_dir = checkpoint.Directory,
            tokenizer_dir = checkpoint.TokenizerDir,
            text,
            keep = Baseline is { } kept ? new[] { kept.SnapshotId } : Array.Empty<string>(),
        }, cancellationToken, "trace");
        if (snapshot != null)
            Current = snapshot;
        return snapshot;
    }

    public Task<TraceTokenDetail?> TokenAsync(int position, string snapshotId) =>
        engine.CallAsync<TraceTokenDetail>("trace.token", new { snapshot_id = snapshotId, position });

    public Task<TraceLayerDetail?> LayerAsync(int layer, int position, string snapshotId) =>
        engine.CallAsync<TraceLayerDetail>("trace.layer", new { snapshot_id = snapshotId, layer, position });

    public Task<TraceAttention?> AttentionAsync(int layer, int head, int position, string snapshotId) =>
        engine.CallAsync<TraceAttention>("trace.attention", new { snapshot_id = snapshotId, layer, head, position });

    public Task<TraceSampling?> SampleAsync(SamplingOptions options, int candidates, string snapshotId) =>
        engine.CallAsync<TraceSampling>("trace.sample", new { snapshot_id = snapshotId, options, candidates });

    /// <summary>Frees the current recording; the baseline stays held if it is another one.</summary>
    public async Task ReleaseAsync(CancellationToken cancellationToken = default)
    {
        if (Current is not { } current)
            return;
        Current = null;
        if (Baseline?.SnapshotId != current.SnapshotId)
            await engine.CallAsync<object>("trace.release", new { snapshot_id = current.SnapshotId }, cancellationToken);
    }

    /// <summary>
    /// Keeps the current recording as the baseline. False when there is nothing to keep or it is
    /// the baseline already. A baseline it replaces is freed by the engine at the next recording.
    /// </summary>
    public bool KeepForComparison()
    {
        if (Current == null || Baseline?.SnapshotId == Current.SnapshotId)
            return false;
        Baseline = Current;
        return true;
    }

    /// <summary>Drops the baseline; the engine frees it unless it is also the current recording.</summary>
    public async Task ClearBaselineAsync(CancellationToken cancellationToken = default)
    {
        if (Baseline is not { } baseline)
            return;
        Baseline = null;
        if (Current?.SnapshotId != baseline.SnapshotId)
            await engine.CallAsync<object>("trace.release", new { snapshot_id = baseline.SnapshotId }, cancellationToken);
    }
}
