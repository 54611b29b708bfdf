/*
 * Exercises RunService end to end against the engine through a Workspace helper that pretrains a
 * short run with checkpoints at steps 2 and 4. The tests cover planning, listing, resuming,
 * cancelling and deleting checkpoints, plus the two fine-tuning paths. Each fine-tuning path
 * prepares data from an editor file as a job, stores the prepared folder on the service, inspects
 * it, then starts a run from the pretrained checkpoint. Workspace.RunJobAsync awaits the job the
 * lambda starts and returns its result as JSON. The last test shows that invalid starts throw
 * before any folder is made or the engine starts.
 */
using TORBETEC.App.Services;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Data;
using TORBETEC.Core.Dpo;
using TORBETEC.Core.Runs;
using TORBETEC.Core.Sft;

namespace TORBETEC.App.Tests;

public class RunServiceTests
{
    /// <summary>
    /// Four questions, each with an answer and a worse answer. The SFT test uses the first two
    /// fields and the preference test uses all three.
    /// </summary>
    private static readonly (string Question, string Answer, string Worse)[] Chats =
    [
        ("What did the robot read?", "The old book.", "Nothing at all."),
        ("Where did the people live?", "In the small town.", "On the moon."),
        ("What did it write down?", "The words it found.", "A shopping list."),
        ("What were the stories about?", "The river and the hills.", "Cars."),
    ];

    [Fact]
    public async Task PlansARunWithTheSameSumsAsTheApp()
    {
        await using var host = new AppHost();
        var config = Workspace.ShortRun(new DatasetInfo { DatasetId = "d" }, new TokenizerInfo { TokenizerId = "t", VocabSize = 300 });

        // The plan must agree with the config's own derived properties; no pretraining workspace
        // is created for this.
        var plan = await host.Get<RunService>().PlanAsync(config);

        Assert.Equal(config.Model.ParameterCount, plan.Parameters);
        Assert.Equal(config.EffectiveTokensPerStep, plan.EffectiveTokensPerStep);
        Assert.Equal(config.TotalTokens, plan.TotalTokens);
    }

    [Fact]
    public async Task PretrainsAndListsTheRunsCheckpoints()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var runs = host.Get<RunService>();

        var listing = await runs.ListCheckpointsAsync(ws.Config.RunId);

        // The listing is newest first; the workspace run wrote checkpoints at steps 2 and 4.
        Assert.Equal([4, 2], listing!.Checkpoints.Select(c => c.Step));
        Assert.True(ws.Checkpoint.CanResume);
        Assert.Equal(ws.RunFolder, runs.PretrainRun!.OutputDirectory);
        // One metrics line for each step of the four-step run.
        Assert.Equal(4, File.ReadAllLines(Path.Combine(ws.RunFolder, "metrics.jsonl")).Length);
    }

    [Fact]
    public async Task ResumesFromACheckpointWithTheRunsHistory()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var runs = host.Get<RunService>();
        // MaxSteps goes from 4 to 6, so the resumed run has two more steps to take.
        var longer = ws.Config with { Optimizer = ws.Config.Optimizer with { MaxSteps = 6 } };

        ActiveRun? run = null;
        var result = await Workspace.RunJobAsync(host, async () =>
            (run = await runs.ResumeAsync(ws.Checkpoint, longer, ws.Dataset, ws.Tokenizer)).RunId);
        var listing = await runs.ListCheckpointsAsync(ws.Config.RunId);

        // The resumed run's history starts with the four earlier steps before adding new ones.
        Assert.Equal([1, 2, 3, 4], run!.History.Points.Take(4).Select(p => p.Step));
        Assert.Contains(run.Checkpoints, c => c.Step == 4);
        Assert.Equal(6, result.GetProperty("steps").GetInt32());
        // The resume writes into the same run folder. The step 6 checkpoint joins the earlier two,
        // and metrics grow to six lines.
        Assert.Equal([6, 4, 2], listing!.Checkpoints.Select(c => c.Step));
        Assert.Equal(6, File.ReadAllLines(Path.Combine(ws.RunFolder, "metrics.jsonl")).Length);
    }

    [Fact]
    public async Task StopsARunAndKeepsACheckpointItCanContinueFrom()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var runs = host.Get<RunService>();
        // A fresh run id, and limits so high that the run would never end, evaluate or checkpoint
        // on its own.
        var endless = ws.Config with { RunId = Guid.NewGuid().ToString("n"), Optimizer = ws.Config.Optimizer with
            { MaxSteps = 1_000_000, EvalEverySteps = 1_000_000, CheckpointEverySteps = 1_000_000 } };
        var asked = 0;
        runs.RunChanged += (_, change) =>
        {
            // Interlocked.Exchange lets only the first metrics event request a cancel, even if
            // events arrive on several threads. The cancel call is not awaited inside the handler.
            if (change.Method == "run.metrics" && Interlocked.Exchange(ref asked, 1) == 0) _ = runs.CancelAsync();
        };

        // The job ends with a cancellation exception, yet one checkpoint remains with reason
        // Cancelled and can be resumed.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Workspace.RunJobAsync(host, async () =>
            (await runs.StartPretrainAsync(endless, ws.Dataset, ws.Tokenizer)).RunId));
        var kept = Assert.Single((await runs.ListCheckpointsAsync(endless.RunId))!.Checkpoints);

        Assert.Equal("cancelled", runs.PretrainRun!.Phase);
        Assert.Equal(CheckpointReason.Cancelled, kept.Reason);
        Assert.True(kept.CanResume);
    }

    [Fact]
    public async Task DeletesAnOlderCheckpointOfARun()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var runs = host.Get<RunService>();
        // Index 1 of the newest-first listing is the step 2 checkpoint.
        var older = (await runs.ListCheckpointsAsync(ws.Config.RunId))!.Checkpoints[1];

        var deleted = await runs.DeleteCheckpointAsync(older);

        Assert.True(deleted.Deleted);
        Assert.Equal([4], (await runs.ListCheckpointsAsync(ws.Config.RunId))!.Checkpoints.Select(c => c.Step));
    }

    [Fact]
    public async Task PreparesConversationsFromTheEditorAndFineTunesOnThem()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var runs = host.Get<RunService>();
        var editor = host.Get<SftEditorService>();
        // Start from an empty document before adding the four chats.
        editor.NewDocument();
        foreach (var (question, answer, _) in Chats) editor.Document.Add(new SftExample { Prompt = question, Answer = answer });
        var file = Path.Combine(host.Root, "chats.jsonl");
        Assert.True(editor.SaveAs(file).Ok);
        // SetSftSource records the file, and SftSourceFiles hands it to the preparation job below.
        runs.SetSftSource([file]);

        var prepared = await Workspace.RunJobAsync(host, async () =>
            (await runs.StartFineTuneDataAsync("chats", ws.Tokenizer.Directory, runs.SftSourceFiles, ws.Config.Model.BlockSize)).JobId);
        // The preparation result names the prepared folder. It is stored so the inspect and train
        // calls can read PreparedSftDirectory.
        runs.SetPreparedSft(prepared.GetProperty("directory").GetString()!);
        var data = await runs.InspectFineTuneDataAsync(runs.PreparedSftDirectory!);
        var config = FineTune(ws, RunKind.Sft);
        await Workspace.RunJobAsync(host, async () =>
            (await runs.StartFineTuneAsync(config, runs.PreparedSftDirectory!, ws.Tokenizer, ws.Checkpoint)).RunId);
        var tuned = (await runs.ListCheckpointsAsync(config.RunId))!.Checkpoints[0];

        // All four chats are kept, and one of them is held out for validation.
        Assert.Equal(4, data!.ExampleCount);
        Assert.Equal(1, data.ValExamples);
        // The tuned checkpoint is an sft one, started from the pretrained checkpoint and written
        // after the two steps FineTune sets.
        Assert.Equal(("sft", ws.Checkpoint.Directory, 2), (tuned.Kind, tuned.InitFrom, tuned.Step));
        // Fine-tuning has its own ActiveRun, which becomes Current while the pretrain run stays
        // separate.
        Assert.Same(runs.FineTuningRun, runs.Current);
        Assert.NotSame(runs.PretrainRun, runs.FineTuningRun);
    }

    [Fact]
    public async Task PreparesPreferencePairsFromTheEditorAndRunsAPreferencePass()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var runs = host.Get<RunService>();
        var editor = host.Get<DpoEditorService>();
        // Unlike the SFT editor, no NewDocument call comes first, and the document is saved
        // directly rather than through SaveAs.
        foreach (var (question, answer, worse) in Chats) editor.Document.Add(DpoExample.Create(question, answer, worse));
        var file = Path.Combine(host.Root, "preferences.jsonl");
        editor.Document.Save(file);
        runs.SetPreferenceSource([file]);

        var prepared = await Workspace.RunJobAsync(host, async () =>
            (await runs.StartPreferenceDataAsync("preferences", ws.Tokenizer.Directory, runs.PreferenceSourceFiles, ws.Config.Model.BlockSize)).JobId);
        runs.SetPreparedPreference(prepared.GetProperty("directory").GetString()!);
        var data = await runs.InspectPreferenceDataAsync(runs.PreparedPreferenceDirectory!);
        var config = FineTune(ws, RunKind.Dpo);
        var result = await Workspace.RunJobAsync(host, async () =>
            (await runs.StartPreferenceAsync(config, runs.PreparedPreferenceDirectory!, ws.Tokenizer, ws.Checkpoint, new DpoSettings())).RunId);
        var tuned = (await runs.ListCheckpointsAsync(config.RunId))!.Checkpoints[0];

        Assert.Equal(4, data!.PairCount);
        // Two steps, as FineTune sets.
        Assert.Equal(2, result.GetProperty("steps").GetInt32());
        Assert.Equal(("dpo", ws.Checkpoint.Directory), (tuned.Kind, tuned.InitFrom));
    }

    [Theory]
    [InlineData("invalid config")]
    [InlineData("checkpoint without optimizer state")]
    [InlineData("invalid preference settings")]
    public async Task RefusesAStartItCannotRunBeforeAskingTheEngine(string reason)
    {
        await using var host = new AppHost();
        var runs = host.Get<RunService>();
        var config = Workspace.ShortRun(new DatasetInfo { DatasetId = "d" }, new TokenizerInfo { TokenizerId = "t", VocabSize = 300 });
        // Names a trainer state file inside the host root. ResumeAsync still refuses it as lacking
        // optimizer state.
        var checkpoint = new CheckpointInfo { CheckpointId = "step-00000004", Directory = host.Root, TrainerStateFile = "trainer.json" };

        // Each case throws InvalidOperationException: MaxSteps of zero, a resume without optimizer
        // state, and a Beta of zero for the preference pass.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => reason switch
        {
            "invalid config" => runs.StartPretrainAsync(config with { Optimizer = config.Optimizer with { MaxSteps = 0 } }, new DatasetInfo(), new TokenizerInfo()),
            "checkpoint without optimizer state" => runs.ResumeAsync(checkpoint, config, new DatasetInfo(), new TokenizerInfo()),
            _ => runs.StartPreferenceAsync(config, host.Root, new TokenizerInfo(), checkpoint, new DpoSettings { Beta = 0 }),
        });

        Assert.NotEmpty(refused.Message);
        // No output folder exists and the engine stays NotStarted, so the checks run before any
        // side effect.
        Assert.False(Directory.Exists(runs.OutputDirectory(config.RunId)));
        Assert.Equal(EngineStatus.NotStarted, host.Get<EngineService>().Status);
    }

    /// <summary>
    /// Derives a fine-tune config from the workspace run: a fresh run id, the given kind, the
    /// pretrained checkpoint as the starting point, and a two-step limit.
    /// </summary>
    private static RunConfig FineTune(Workspace ws, RunKind kind) => ws.Config with
    {
        RunId = Guid.NewGuid().ToString("n"),
        Kind = kind,
        InitFromCheckpoint = ws.Checkpoint.Directory,
        Optimizer = ws.Config.Optimizer with { MaxSteps = 2 },
    };
}
