using TORBETEC.Core;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Sampling;

namespace TORBETEC.App.Services;

/// <summary>
/// Drives the engine's checkpoint-sampling methods: listing sampleable checkpoints, loading one,
/// generating, next-token distributions, scoring and unloading.
///
/// Kept off <see cref="EngineService"/> itself: that type owns the child process and has no
/// business knowing what a next-token distribution is.
/// </summary>
public sealed class SampleService
{
    private readonly AppPaths _paths;
    private readonly EngineService _engine;

    public SampleService(AppPaths paths, EngineService engine)
    {
        _paths = paths;
        _engine = engine;
    }

    public CheckpointInfo? Selected { get; private set; }

    /// <summary>Raised on the UI thread after a load or an unload changes the engine's model.</summary>
    public event EventHandler? SelectedChanged;
    public LoadedModelInfo? Loaded { get; private set; }

    public async Task<IReadOnlyList<CheckpointInfo>> ListCheckpointsAsync(
        CancellationToken cancellationToken = default)
    {
        // Every project that has ever trained, not just the one open right now.
        var found = new List<CheckpointInfo>();
        // With no projects folder there is nothing to list, so the engine is never called and the
        // result is empty.
        if (!Directory.Exists(_paths.Projects)) return found;

        foreach (var project in Directory.EnumerateDirectories(_paths.Projects))
        {
            var runDir = Path.Combine(project, "run");
            // Projects that never wrote a checkpoint are skipped without asking the engine, which
            // also avoids starting it just to learn nothing.
            if (!Directory.Exists(Path.Combine(runDir, "checkpoints"))) continue;

            var listing = await _engine.CallAsync<CheckpointListing>(
                "checkpoint.list",
                new { runDir },
                cancellationToken).ConfigureAwait(false);
            // A null listing drops that project silently. Only checkpoints that can sample are
            // kept, since the others cannot decode output back into text.
            if (listing is not null)
                found.AddRange(listing.Checkpoints.Where(checkpoint => checkpoint.CanSample));
        }
        // Newest first; checkpoints created at the same moment fall back to the higher step first.
        return found
            .OrderByDescending(checkpoint => checkpoint.CreatedUtc)
            .ThenByDescending(checkpoint => checkpoint.Step)
            .ToList();
    }

    /// <summary>
    /// Load a checkpoint into the engine's resident model.
    /// </summary>
    public async Task<LoadedModelInfo> SelectAsync(
        CheckpointInfo checkpoint,
        CancellationToken cancellationToken = default,
        string? ownerTag = null)
    {
        // Checked here so the user gets a readable reason instead of an engine error.
        if (!checkpoint.CanSample)
            throw new InvalidOperationException(
                $"{checkpoint.CheckpointId} does not record which tokenizer it was trained with, " +
                "so its output cannot be turned back into text.");

        // Selected is only updated after the engine confirms the load, so a failed call leaves
        // both properties as they were.
        Loaded = await _engine.CallAsync<LoadedModelInfo>(
            "sample.model", Target(checkpoint), cancellationToken, ownerTag).ConfigureAwait(false);
        Selected = checkpoint;
        UiThread.Post(() => SelectedChanged?.Invoke(this, EventArgs.Empty));
        return Loaded;
    }

    public Task<string> StartGenerateAsync(
        CheckpointInfo checkpoint,
        string prompt,
        SamplingOptions options,
        CancellationToken cancellationToken = default,
        int alternatives = 12,
        string? ownerTag = null)
    {
        // All validation problems are joined into one message, so the caller sees every issue at
        // once.
        var problems = options.Validate();
        if (problems.Count > 0) throw new InvalidOperationException(string.Join(" ", problems));

        return _engine.StartJobAsync("sample.generate", new
        {
            checkpoint_dir = checkpoint.Directory,
            tokenizer_dir = checkpoint.TokenizerDir,
            prompt,
            options,
            alternatives,
        }, cancellationToken, ownerTag);
    }

    public Task CancelAsync(string jobId, CancellationToken cancellationToken = default)
        => _engine.CancelJobAsync(jobId, cancellationToken);

    public Task<NextTokenDistribution> NextTokensAsync(
        CheckpointInfo checkpoint,
        string prompt,
        SamplingOptions options,
        int topN = 12,
        CancellationToken cancellationToken = default)
        => _engine.CallAsync<NextTokenDistribution>("sample.next", new
        {
            checkpoint_dir = checkpoint.Directory,
            tokenizer_dir = checkpoint.TokenizerDir,
            prompt,
            n = topN,
            options,
        }, cancellationToken);

    public Task<TextScore> ScoreAsync(
        CheckpointInfo checkpoint,
        string text,
        CancellationToken cancellationToken = default)
        => _engine.CallAsync<TextScore>("sample.score", new
        {
            checkpoint_dir = checkpoint.Directory,
            tokenizer_dir = checkpoint.TokenizerDir,
            text,
        }, cancellationToken);

    public async Task<bool> UnloadAsync(
        CancellationToken cancellationToken = default,
        string? ownerTag = null)
    {
        // Captured before the call because Loaded is cleared afterwards whatever the engine
        // answers.
        var checkpointDir = Loaded?.CheckpointDir;
        var result = await _engine.CallAsync<ModelUnloadResult>(
            "sample.unload", new { }, cancellationToken, ownerTag).ConfigureAwait(false);
        // Cleared even if the engine reports nothing was unloaded: the local view must not claim a
        // resident model.
        Loaded = null;
        UiThread.Post(() => SelectedChanged?.Invoke(this, EventArgs.Empty));
        // Freeing VRAM is exactly the kind of state change that otherwise leaves no local trace:
        // the engine allocation disappears while the checkpoint identity and the unload request
        // live on opposite sides of a subprocess boundary.
        if (result?.Unloaded == true && !string.IsNullOrEmpty(checkpointDir))
        {
            new Core.Models.CheckpointActivityStore(_paths).Append(new()
            {
                Checkpoint = Core.Models.CheckpointBrowser.CheckpointKey(checkpointDir),
                Action = "sample.unload",
                Status = "completed",
            });
        }
        // A null result counts as not unloaded.
        return result?.Unloaded ?? false;
    }

    private static object Target(CheckpointInfo checkpoint) => new
    {
        checkpoint_dir = checkpoint.Directory,
        tokenizer_dir = checkpoint.TokenizerDir,
    };
}
