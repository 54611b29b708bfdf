using System.Text.Json;
using TORBETEC.App.Services;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Data;
using TORBETEC.Core.Models;
using TORBETEC.Core.Runs;
using TORBETEC.Engine.Client.Protocol;

namespace TORBETEC.App.Tests;

/// <summary>
/// A trained model made through the app's own services, for tests that need one.
/// <c>var ws = await Workspace.CreateAsync(host);</c> writes <see cref="TextFile"/> under the
/// host's root, trains a BPE <see cref="Tokenizer"/> on it (DataService), tokenizes it into
/// <see cref="Dataset"/> (DataService) and runs a short pre-training (RunService, <see cref="Config"/>:
/// 4 steps of 128 tokens, context 64, checkpoints at 2 and 4) into <see cref="RunFolder"/>; <see cref="Checkpoint"/> is its
/// newest (final) checkpoint, as RunService.ListCheckpointsAsync lists it.
/// <c>await Workspace.RunJobAsync(host, () => startReturningJobId)</c> waits for any engine job
/// the start began and returns job.completed's result (throws with the engine's message on
/// job.failed, OperationCanceledException on job.cancelled).
/// </summary>
public sealed record Workspace(string TextFile, TokenizerInfo Tokenizer, DatasetInfo Dataset,
    RunConfig Config, string RunFolder, CheckpointInfo Checkpoint)
{
    /// <summary>A few hundred words of plain English, enough for a tokenizer and a short run.</summary>
    public const string Text =
        "The little robot learned to read one word at a time. Every morning it opened the old book " +
        "and looked at the letters, and every evening it wrote down the words that it had found. " +
        "The words became sentences, and the sentences became stories about the river, the hills " +
        "and the people who lived in the small town beside the water. ";

    public static async Task<Workspace> CreateAsync(AppHost host)
    {
        var data = host.Get<DataService>();
        var runs = host.Get<RunService>();
        var text = Path.Combine(host.Root, "story.txt");
        await File.WriteAllTextAsync(text, string.Concat(Enumerable.Repeat(Text, 20)));

        var trained = await RunJobAsync(host, async () =>
            (await data.StartTokenizerTrainingAsync("Story BPE", TokenizerKind.Bpe, 300, [text])).JobId);
        var tokenizer = await data.InspectTokenizerAsync(trained.GetProperty("directory").GetString()!)
            ?? throw new InvalidOperationException("The trained tokenizer cannot be read.");

        var tokenized = await RunJobAsync(host, async () =>
            (await data.StartTokenizeAsync("Story", tokenizer.Directory, [text], 0.1)).JobId);
        var dataset = (await data.InspectDatasetAsync(tokenized.GetProperty("directory").GetString()!))?.Dataset
            ?? throw new InvalidOperationException("The tokenized dataset cannot be read.");

        var config = ShortRun(dataset, tokenizer);
        await RunJobAsync(host, async () => (await runs.StartPretrainAsync(config, dataset, tokenizer)).RunId);
        var listing = await runs.ListCheckpointsAsync(config.RunId);
        return new Workspace(text, tokenizer, dataset, config, runs.OutputDirectory(config.RunId),
            listing!.Checkpoints[0]);
    }

    /// <summary>A tiny pre-training config for the dataset and tokenizer: 4 steps of 128 tokens.</summary>
    public static RunConfig ShortRun(DatasetInfo dataset, TokenizerInfo tokenizer) => new()
    {
        Name = "Story run",
        Model = ModelConfig.Tiny with { VocabSize = tokenizer.VocabSize, BlockSize = 64 },
        Optimizer = new OptimizerConfig
        {
            MaxSteps = 4, WarmupSteps = 1, MicroBatchSize = 2, TargetTokensPerStep = 64,
            EvalEverySteps = 2, EvalBatches = 1, CheckpointEverySteps = 2, SampleEverySteps = 2,
        },
        Data = new DataConfig { DatasetId = dataset.DatasetId, TokenizerId = tokenizer.TokenizerId, ValidationFraction = 0.1 },
    };

    /// <summary>Waits for the engine job <paramref name="start"/> begins (it returns the job id).</summary>
    public static async Task<JsonElement> RunJobAsync(AppHost host, Func<Task<string>> start)
    {
        var engine = host.Get<EngineService>();
        var done = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        var seen = new List<EngineEvent>();
        string? id = null;
        void Take(EngineEvent e)
        {
            if (e.JobId != id) return;
            if (e.Method == "job.completed")
                done.TrySetResult(e.Params.TryGetProperty("result", out var r) ? r.Clone() : default);
            else if (e.Method == "job.failed")
                done.TrySetException(new InvalidOperationException(e.Params.GetProperty("message").GetString()));
            else if (e.Method == "job.cancelled")
                done.TrySetCanceled();
        }
        void OnEvent(object? sender, EngineEvent e)
        {
            lock (seen) { if (id is null) seen.Add(e); else Take(e); }
        }
        void OnExited(object? sender, EngineStatus status) =>
            done.TrySetException(new InvalidOperationException("The engine stopped: " + status.Message));
        engine.EngineEventReceived += OnEvent;
        engine.EngineExited += OnExited;
        try
        {
            var started = await start();
            lock (seen) { id = started; seen.ForEach(Take); }
            return await done.Task.WaitAsync(TimeSpan.FromMinutes(2));
        }
        finally
        {
            engine.EngineEventReceived -= OnEvent;
            engine.EngineExited -= OnExited;
        }
    }
}
