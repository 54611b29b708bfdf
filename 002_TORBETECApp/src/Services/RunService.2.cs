using TORBETEC.Core;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Data;
using TORBETEC.Core.Hardware;
using TORBETEC.Core.Json;
using TORBETEC.Core.Metrics;
using TORBETEC.Core.Models;
using TORBETEC.Core.Runs;
using TORBETEC.Core.Settings;
using TORBETEC.Engine.Client;
using TORBETEC.Engine.Client.Protocol;
using System.Text.Json;

namespace TORBETEC.App.Services;

/// <summary>
/// Owns the pre-training run lifecycle on the application side: validating
/// the configuration, resuming an older run, receiving engine events, and the
/// run folder.
///
/// <para>
/// The work itself runs in the engine. If the engine dies, the training dies
/// with it, while the application keeps working. The engine runs the training
/// and writes its own record of it to disk; what reaches here is a copy.
/// </para>
/// </summary>
public sealed class RunService
{
    private readonly AppPaths paths;
    private readonly EngineService engine;
    private readonly AppSettingsStore settings;

    public RunService(AppPaths paths, EngineService engine, AppSettingsStore settings)
    {
        this.paths = paths;
        this.engine = engine;
        this.settings = settings;
        // These handlers stay subscribed for the life of the engine service. Engine events and
        // exits are folded into whichever run is Current at the moment they arrive, not the run
        // that was current when this service was built.
        engine.EngineEventReceived += (_, engineEvent) => Handle(engineEvent);
        engine.EngineExited += (_, status) => OnEngineExited(status);
    }

    /// <summary>The pre-training run now — the one the dashboard draws.</summary>
    public ActiveRun? Current { get; private set; }

    /// <summary>
    /// The pre-training run. Current follows whatever the dashboard is
    /// showing — sampling, generation, fine-tuning — so a page asking about
    /// its pre-training run asks this instead.
    /// </summary>
    public ActiveRun? PretrainRun { get; private set; }

    /// <summary>The fine-tuning run now. SFT, DPO and ORPO all land here.</summary>
    public ActiveRun? FineTuningRun { get; private set; }

    public event EventHandler<RunChange>? RunChanged;
    
    /// <summary>
    /// Asks the engine for its plan, including the device it will run on.
    /// </summary>
    public Task<RunPlan> PlanAsync(RunConfig config, CancellationToken cancellationToken = default)
        => engine.CallAsync<RunPlan>("run.plan",
            new { config.Model, config.Optimizer },
            cancellationToken);

    /// <summary>
    /// The starting configuration for the dataset and tokenizer that were
    /// actually chosen, sized for the given card.
    /// </summary>
    public RunConfig SuggestConfig(DatasetInfo dataset, TokenizerInfo tokenizer, GpuInfo? gpu)
    {
        // Only the vocabulary size is taken from the tokenizer. Every other model dimension comes
        // from the card-based recommendation, and a null gpu is passed straight through to it.
        var model = CudaRequirements.RecommendedModel(gpu) with
        {
            VocabSize = tokenizer.VocabSize
        };
        return new RunConfig
        {
            Name = dataset.DisplayName + " run",
            Kind = RunKind.Pretrain,
            Model = model,
            Optimizer = CudaRequirements.RecommendedOptimizer(gpu),
            Data = new DataConfig
            {
                DatasetId = dataset.DatasetId,
                TokenizerId = tokenizer.TokenizerId
            }
        };
    }

    /// <summary>Starts a pre-training run and returns once the engine has accepted it.</summary>
    /// <param name="resumeFrom">When set, the run continues from this
    /// checkpoint — its model, optimizer and schedule position — rather than
    /// starting from initial weights.</param>
    public async Task<ActiveRun> StartPretrainAsync(RunConfig config, DatasetInfo dataset,
        TokenizerInfo tokenizer, CheckpointInfo? resumeFrom = null,
        CancellationToken cancellationToken = default)
    {
        // Validation happens before any folder is created or any job is started, so a rejected
        // configuration leaves nothing behind on disk.
        var validation = config.Validate();
        if (!validation.IsValid)
        {
            throw new InvalidOperationException("This configuration cannot run: " +
                string.Join("; ", validation.Errors));
        }

        // The pattern only matches a checkpoint that is present and has CanResume false. A null
        // resumeFrom passes through as a fresh start.
        if (resumeFrom is { CanResume: false })
        {
            // Useful as a sampling starting point, but an optimizer restarted
            // cold is a different run, and the author should say so knowingly.
            throw new InvalidOperationException(
                $"{resumeFrom.CheckpointId} has no optimizer state, so it cannot be continued. It can still be used for sampling.");
        }

        string outputDir = OutputDirectory(config.RunId);
        // The folder is created before the engine is asked to start. This is the same folder as a
        // previous run with the same RunId, which is what lets a resume find its old metrics.log
        // and checkpoints.
        Directory.CreateDirectory(outputDir);

        // A continued run keeps its history: the chart restarts from what this
        // run had already done up to the checkpoint being continued.
        MetricLogReadResult? restoredHistory = resumeFrom is null
            ? null
            : MetricLogReader.Read(
                Path.Combine(outputDir, "metrics.jsonl"),
                config.RunId,
                resumeFrom.Step);

        // Checkpoint paths and the run's metadata are the engine's knowledge,
        // so the launch goes there.
        string jobId = await engine.StartJobAsync(
            "run.pretrain",
            new
            {
                runId = config.RunId,
                name = config.Name,
                kind = "pretrain",
                model = config.Model,
                optimizer = config.Optimizer,
                datasetDirectory = dataset.Directory,
                tokenizerDirectory = tokenizer.Directory,
                outputDirectory = outputDir,
                resume = resumeFrom?.Directory ?? string.Empty
            },
            cancellationToken).ConfigureAwait(false);

        // The chart point budget is read from settings at each start, so a changed budget applies
        // from the next run on. It is not applied to a run already going.
        var run = new ActiveRun(jobId, config, outputDir, settings.Load().ChartPointBudget);
        if (restoredHistory is not null)
        {
            run.RestoreHistory(restoredHistory);
        }

        // The listing is fetched after the job has been accepted. A failed launch therefore never
        // triggers this extra engine call.
        if (resumeFrom is not null)
        {
            // Everything this run wrote before the one being continued already
            // exists, and the checkpoint list should show it.
            CheckpointListing? so_far =
                await ListCheckpointsAsync(config.RunId, cancellationToken).ConfigureAwait(false);
            // If the engine returns no listing, the run starts with its default checkpoint list.
            // The resume still goes ahead.
            if (so_far is not null)
            {
                run.Replace(so_far.Checkpoints);
            }
        }

        // Both are set together. Current may later move to a fine-tuning run, but PretrainRun
        // keeps pointing here, so pre-training pages can still find this run.
        Current = PretrainRun = run;
        return run;
    }

    /// <summary>
    /// Continues a run from one of its checkpoints. The run's local tokenizer
    /// and dataset are the current ones for the application.
    /// </summary>
    public Task<ActiveRun> ResumeAsync(CheckpointInfo checkpoint, RunConfig config,
        DatasetInfo dataset, TokenizerInfo tokenizer, CancellationToken cancellationToken = default)
    {
        // The configuration still says "pretrain", which is what the run is;
        // the difference is where its weights came from.
        return StartPretrainAsync(config, dataset, tokenizer, resumeFrom: checkpoint,
            cancellationToken: cancellationToken);
    }

    /// <summary>A run's folder — checkpoints, samples and logs.</summary>
    public string OutputDirectory(string runId)
        => Path.Combine(paths.ProjectFolder(runId), "run");

    /// <summary>
    /// Where the application's fine-tuning conversations live. Each prepared
    /// set gets its own time-stamped folder here.
    /// </summary>
    public string FineTuneFolder => Path.Combine(paths.Datasets, "conversations");

    /// <summary>
    /// The fine-tuning session's base checkpoint (shared by SFT and DPO).
    /// Replacing it invalidates both prepared sets — each was tokenized
    /// against the base it was prepared for.
    /// </summary>
    public CheckpointInfo? FineTuningSource { get; private set; }

    /// <summary>
    /// Raised when any part of the fine-tuning session changes: its base,
    /// kind, or DPO and ORPO settings. Each dataset has its own event below
    /// because its workflow owns its result independently; changing one must
    /// not invalidate the other.
    /// </summary>
    public event EventHandler? FineTuningSessionChanged;

    public void SetFineTuningSource(CheckpointInfo? source)
    {
        // The comparison is by directory only, ignoring case. Picking the same checkpoint again,
        // even as a new object or with different path casing, keeps both prepared sets. Going from
        // null to null also counts as unchanged.
        bool baseChanged = !string.Equals(
            FineTuningSource?.Directory, source?.Directory, StringComparison.OrdinalIgnoreCase);
        FineTuningSource = source;
        if (baseChanged)
        {
            // A changed source invalidates what was prepared against the old
            // one — a set tokenized for a different tokenizer is not the set
            // for the base now selected.
            bool sftHadResult = PreparedSftDirectory is not null;
            bool preferenceHadResult = PreparedPreferenceDirectory is not null;
            PreparedSftDirectory = null;
            PreparedPreferenceDirectory = null;
            if (sftHadResult)
            {
                SftSourceChanged?.Invoke(this, EventArgs.Empty);
            }
            if (preferenceHadResult)
            {
                PreferenceSourceChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        // This fires on every call, even when the base is unchanged. Session listeners refresh
        // regardless of whether the prepared sets survived.
        FineTuningSessionChanged?.Invoke(this, EventArgs.Empty);
    }

    // Supervised, DPO and ORPO are the fine-tuning kinds a session can run.
    public void SetFineTuningKind(RunKind kind)
    {
        // Pretrain is rejected here. A session only ever holds one of these three kinds, and the
        // same rule applies to whatever FineTuningKind was before.
        if (kind is not (RunKind.Supervised or RunKind.Preference or RunKind.Orpo))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        FineTuningKind = kind;
        FineTuningSessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetFineTuningDpo(DpoSettings settings)
    {
        FineTuningDpo = settings;
        FineTuningSessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetFineTuningOrpo(OrpoSettings settings)
    {
        FineTuningOrpo = settings;
        FineTuningSessionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Where this run goes when it is started.</summary>
    public RunKind FineTuningKind { get; private set; } = RunKind.Supervised;

    /// <summary>The DPO settings to apply — defaults until the author
    /// changes them.</summary>
    public DpoSettings FineTuningDpo { get; private set; } = new();

    /// <summary>The ORPO settings to apply — defaults until the author
    /// changes them.</summary>
    public OrpoSettings FineTuningOrpo { get; private set; } = new();

    // The workflow pages for supervised and preference data must not share
    // one open-file list: choosing a conversation corpus must never make a
    // stale preference file the owner of the SFT workflow, and vice versa.
    // Each setter advances only its own workflow — its own event tells that
    // page, and the other is untouched.
    public IReadOnlyList<string> SftSourceFiles { get; private set; } = Array.Empty<string>();

    public IReadOnlyList<string> PreferenceSourceFiles { get; private set; } = Array.Empty<string>();

    /// <summary>The prepared supervised dataset, once one has been prepared
    /// against the current source and base. Null means "prepare now": a
    /// changed source or base starts with this cleared.</summary>
    public string? PreparedSftDirectory { get; private set; }

    /// <summary>Raised when the selected files, the prepared result, or the
    /// base model they were validated against, change.</summary>
    public event EventHandler? SftSourceChanged;

    /// <summary>The preference counterpart to
    /// <see cref="PreparedSftDirectory"/>.</summary>
    public string? PreparedPreferenceDirectory { get; private set; }

    /// <summary>The preference counterpart to <see cref="SftSourceChanged"/>.</summary>
    public event EventHandler? PreferenceSourceChanged;

    /// <summary>
    /// A new source selection. The prepared result clears in the same step —
    /// a selection of a different set no longer has anything to show.
    /// </summary>
    public void SetSftSource(IReadOnlyList<string> files)
    {
        // Choosing new files always clears the prepared result, even if the same list is chosen
        // again.
        SftSourceFiles = files;
        PreparedSftDirectory = null;
        SftSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetPreparedSft(string directory)
    {
        PreparedSftDirectory = directory;
        SftSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Something the set was validated against has changed. Clears
    /// the result; keeps the source files, which the author chose and which
    /// may still be wanted.</summary>
    public void InvalidatePreparedSft()
    {
        // This raises the event even when nothing was prepared, unlike the clearing done in
        // SetFineTuningSource.
        PreparedSftDirectory = null;
        SftSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A new source selection for the preference workflow. The
    /// supervised workflow neither owns nor is advanced by this.</summary>
    public void SetPreferenceSource(IReadOnlyList<string> files)
    {
        PreferenceSourceFiles = files;
        PreparedPreferenceDirectory = null;
        PreferenceSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetPreparedPreference(string directory)
    {
        PreparedPreferenceDirectory = directory;
        PreferenceSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    public void InvalidatePreparedPreference()
    {
        // This mirrors InvalidatePreparedSft: the preference files are kept and only the result is
        // cleared.
        PreparedPreferenceDirectory = null;
        PreferenceSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Turns conversation records into the training form the engine reads,
    /// in a new time-stamped folder under <see cref="FineTuneFolder"/>.
    ///
    /// <paramref name="files"/> is the whole selection, sharded or not. The
    /// engine renders them with the given chat template and keeps
    /// <paramref name="validationFraction"/> of them for evaluation.
    /// </summary>
    public async Task<(string JobId, string Name)> StartFineTuneDataAsync(string name,
        string tokenizerDirectory, IReadOnlyList<string> files, int blockSize,
        double validationFraction = 0.05, ChatTemplate? template = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(FineTuneFolder);
        // The folder name is the given name plus the UTC time to the second, in yyyyMMdd-HHmmss
        // form, so repeated preparations of the same name land in separate folders.
        string displayName = $"{name}-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
        string target = Path.Combine(FineTuneFolder, displayName);
        string jobId = await engine.StartJobAsync("sft.prepare",
            new { directory = target, name = displayName, sources = files,
                  tokenizer = tokenizerDirectory, blockSize, validationFraction,
                  template }, cancellationToken).ConfigureAwait(false);
        // This returns the engine's job id; the prepared data lands in target.
        return (jobId, displayName);
    }
    public Task<SftDatasetInfo?> InspectFineTuneDataAsync(string directory,
        CancellationToken cancellationToken = default)
        => engine.CallAsync<SftDatasetInfo>("sft.info",
            new { directory }, cancellationToken);

    public async Task<ActiveRun> StartFineTuneAsync(RunConfig config, string fineTuneDirectory,
        TokenizerInfo tokenizer, CheckpointInfo baseModel,
        CancellationToken cancellationToken = default)
    {
        // Like pre-training, but anchored to the selected base: its
        // architecture is what the run must match, and its tokenizer is what
        // the data was prepared against.
        var runConfig = config with { };
        // Whatever architecture the caller put in config is discarded. The base checkpoint's
        // architecture always wins.
        runConfig.Model = await BaseArchitectureAsync(baseModel, cancellationToken).ConfigureAwait(false);
        config = runConfig;

        string outputDir = OutputDirectory(config.RunId);
        Directory.CreateDirectory(outputDir);

        string jobId = await engine.StartJobAsync(
            "run.sft",
            new
            {
                runId = config.RunId,
                name = config.Name,
                kind = "sft",
                model = config.Model,
                optimizer = config.Optimizer,
                fineTuneDirectory,
                tokenizerDirectory = tokenizer.Directory,
                outputDirectory = outputDir,
                baseModelDirectory = baseModel.Directory
            },
            cancellationToken).ConfigureAwait(false);

        var run = new ActiveRun(jobId, config, outputDir, settings.Load().ChartPointBudget);
        // Switching the dashboard to this run's live view must not leave the
        // pre-training run mislabeled as still active; fine-tuning has its own.
        FineTuningRun = run;
        // PretrainRun is deliberately left as it was. Only Current and FineTuningRun move to the
        // new run.
        Current = run;
        return run;
    }

    /// <summary>
    /// The engine's listing of a run's checkpoints, with its sample paths
    /// read and sizes measured.
    /// </summary>
    public Task<CheckpointListing?> ListCheckpointsAsync(string runId,
        CancellationToken cancellationToken = default)
        => engine.CallAsync<CheckpointListing>("checkpoint.list",
            new { runDirectory = OutputDirectory(runId) }, cancellationToken);

    public Task<CheckpointDetails?> InspectCheckpointAsync(CheckpointInfo checkpoint,
        CancellationToken cancellationToken = default)
        => engine.CallAsync<CheckpointDetails>("checkpoint.info",
            new { directory = checkpoint.Directory }, cancellationToken);

    /// <summary>
    /// Fine-tuning launches take their architecture from the selected base,
    /// as the engine reads it. A base that cannot be read stops here, where a
    /// bad launch configuration would otherwise have failed later and more
    /// confusingly in the engine.
    /// </summary>
    private async Task<ModelConfig> BaseArchitectureAsync(CheckpointInfo checkpoint,
        CancellationToken cancellationToken)
    {
        var details = await InspectCheckpointAsync(checkpoint, cancellationToken).ConfigureAwait(false);
        // A null answer from the engine becomes an InvalidDataException right here, before any
        // output folder is created for the fine-tuning run.
        return CheckpointArchitecture.Read(details ??
            throw new System.IO.InvalidDataException("The base checkpoint could not be inspected."));
    }
    
    public Task<CheckpointDeletion?> DeleteCheckpointAsync(CheckpointInfo checkpoint,
        CancellationToken cancellationToken = default)
        => engine.CallAsync<CheckpointDeletion>("checkpoint.delete",
            new { directory = checkpoint.Directory }, cancellationToken);

    /// <summary>
    /// Prepared preference sets — chosen/rejected record pairs for direct
    /// preference optimization.
    /// </summary>
    public string PreferenceFolder => Path.Combine(paths.Datasets, "preferences");

    /// <summary>
    /// Prepares a preference set from chosen/rejected records, in a new
    /// time-stamped folder under <see cref="PreferenceFolder"/>.
    /// </summary>
    public async Task<(string JobId, string Name)> StartPreferenceDataAsync(string name,
        string tokenizerDirectory, IReadOnlyList<string> files, int blockSize,
        double validationFraction = 0.05,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(PreferenceFolder);
        string displayName = $"{name}-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
        string target = Path.Combine(PreferenceFolder, displayName);
        // This is the same naming and folder scheme as the conversation sets, but under
        // PreferenceFolder and without a chat template.
        string jobId = await engine.StartJobAsync("dpo.prepare",
            new { directory = target, name = displayName, sources = files,
                  tokenizer = tokenizerDirectory, blockSize, validationFraction },
            cancellationToken).ConfigureAwait(false);
        return (jobId, displayName);
    }
    public Task<PreferenceDatasetInfo?> InspectPreferenceDataAsync(string directory,
        CancellationToken cancellationToken = default)
        => engine.CallAsync<PreferenceDatasetInfo>("dpo.info",
            new { directory }, cancellationToken);

    public async Task<ActiveRun> StartPreferenceAsync(RunConfig config, string preferenceDirectory,
        TokenizerInfo tokenizer, CheckpointInfo baseModel, DpoSettings dpo,
        CancellationToken cancellationToken = default)
    {
        // The DPO settings are checked before the base is inspected or any folder is made. All
        // problems are reported together, separated by spaces.
        System.Collections.Generic.IReadOnlyList<string> dpoProblems = dpo.Validate();
        if (dpoProblems.Count > 0)
        {
            throw new InvalidOperationException(string.Join(" ", dpoProblems));
        }

        // Like fine-tuning, the run is anchored to the selected base and its
        // architecture — preference training needs a working model to move.
        var runConfig = config with { };
        runConfig.Model = await BaseArchitectureAsync(baseModel, cancellationToken).ConfigureAwait(false);
        config = runConfig;

        string outputDir = OutputDirectory(config.RunId);
        Directory.CreateDirectory(outputDir);

        string jobId = await engine.StartJobAsync(
            "run.dpo",
            new
            {
                runId = config.RunId,
                name = config.Name,
                kind = "dpo",
                model = config.Model,
                optimizer = config.Optimizer,
                preferenceDirectory,
                tokenizerDirectory = tokenizer.Directory,
                outputDirectory = outputDir,
                baseModelDirectory = baseModel.Directory,
                dpo
            },
            cancellationToken).ConfigureAwait(false);

        var run = new ActiveRun(jobId, config, outputDir, settings.Load().ChartPointBudget);
        FineTuningRun = run;
        Current = run;
        return run;
    }

    public async Task<ActiveRun> StartOrpoAsync(RunConfig config, string preferenceDirectory,
        TokenizerInfo tokenizer, CheckpointInfo baseModel, OrpoSettings orpo,
        CancellationToken cancellationToken = default)
    {
        // This is the same early check for the ORPO settings, made before the engine is contacted.
        System.Collections.Generic.IReadOnlyList<string> orpoProblems = orpo.Validate();
        if (orpoProblems.Count > 0)
        {
            throw new InvalidOperationException(string.Join(" ", orpoProblems));
        }

        // ORPO is anchored to the base in the same way as DPO. The copy keeps the caller's config
        // unchanged.
        var runConfig = config with { };
        runConfig.Model = await BaseArchitectureAsync(baseModel, cancellationToken).ConfigureAwait(false);
        config = runConfig;

        string outputDir = OutputDirectory(config.RunId);
        Directory.CreateDirectory(outputDir);

        string jobId = await engine.StartJobAsync(
            "run.orpo",
            new
            {
                runId = config.RunId,
                name = config.Name,
                kind = "orpo",
                model = config.Model,
                optimizer = config.Optimizer,
                preferenceDirectory,
                tokenizerDirectory = tokenizer.Directory,
                outputDirectory = outputDir,
                baseModelDirectory = baseModel.Directory,
                orpo
            },
            cancellationToken).ConfigureAwait(false);

        var run = new ActiveRun(jobId, config, outputDir, settings.Load().ChartPointBudget);
        FineTuningRun = run;
        Current = run;
        return run;
    }

    /// <summary>Stops this application's active run.</summary>
    public Task CancelAsync(CancellationToken cancellationToken = default)
        => engine.CancelJobAsync(Current?.RunId, cancellationToken);

    /// <summary>
    /// Wires an engine exit to the job it may have ended, so the job reports a
    /// cause instead of waiting on events that will never come.
    /// </summary>
    private void OnEngineExited(EngineStatus status)
    {
        ActiveRun? run = Current;
        // An exit after the run has already completed, failed or been cancelled changes nothing.
        // Only a run still in progress is marked as failed.
        if (run is null || run.IsFinished)
        {
            return;
        }

        // When the exit status has no message, the text reads "(no exit code)".
        run.Fail("The engine stopped while this run was going (" +
            (status.Message ?? "no exit code") +
            "). Anything it had already written is still on disk, so the run can be continued from its newest checkpoint. The log in the logs folder says what happened.");
        // "engine.gone" is not an engine method. Listeners can match on it to tell an engine exit
        // apart from an ordinary "job.failed".
        RunChanged?.Invoke(this, new RunChange(run, "engine.gone"));
    }
    
    // ------------------------------------------------------------------
    // Engine events.

    /// <summary>
    /// Folds an engine event into the run.
    ///
    /// <para>
    /// Public for the sampling page, which starts a job of its own and can
    /// pass its events in here. Events for a job other than the current
    /// run's are ignored.
    /// </para>
    /// </summary>
    public void Handle(EngineEvent engineEvent)
    {
        // With no current run, every event is dropped, and RunChanged is not raised.
        ActiveRun? run = Current;
        if (run is null)
        {
            return;
        }

        // Job-scoped events are filtered by the identifier the engine's
        // envelope carries; bare events still reach the run.
        if (engineEvent.JobId is { } jobId && jobId != run.RunId)
        {
            return;
        }

        switch (engineEvent.Method)
        {
            case "run.metrics":
                RunMetricEvent? metrics = engineEvent.ParamsAs<RunMetricEvent>();
                if (metrics is not null)
                {
                    run.Apply(metrics);
                }
                break;
            case "run.state":
                RunStateEvent? state = engineEvent.ParamsAs<RunStateEvent>();
                if (state is not null)
                {
                    run.Apply(state);
                }
                break;
            case "run.oom":
                RunOomEvent? oom = engineEvent.ParamsAs<RunOomEvent>();
                if (oom is not null)
                {
                    run.Apply(oom);
                }
                break;
            case "run.checkpoint":
                CheckpointInfo? checkpoint = engineEvent.ParamsAs<CheckpointInfo>();
                if (checkpoint is not null)
                {
                    run.Apply(checkpoint, ReadRemoved(engineEvent.Params));
                }
                break;
            case "job.completed":
                // A completion with no "result" property, or one that deserialises to null, leaves
                // the run unfinished. RunChanged is still raised afterwards.
                if (engineEvent.Params.TryGetProperty("result", out var result))
                {
                    RunResult? runResult = JsonSerializer.Deserialize<RunResult>(
                        result, TorbetecJson.Wire);
                    if (runResult is not null)
                    {
                        run.Complete(runResult);
                    }
                }
                break;
            case "job.cancelled":
                // A cancel needs no payload, so it is applied even when the event has no params.
                run.Cancel();
                break;
            case "job.failed":
                // A missing "message" and a JSON null message both fall back to the same generic
                // text.
                run.Fail(engineEvent.Params.TryGetProperty("message", out var message)
                    ? message.GetString() ?? "The run failed."
                    : "The run failed.");
                break;
            // Unrecognised methods return here instead of breaking out of the switch. That way
            // they never raise RunChanged, and listeners only hear about events that were folded
            // in.
            default:
                return;
        }

        RunChanged?.Invoke(this, new RunChange(run, engineEvent.Method));
    }

    /// <summary>
    /// The "removed" list is optional. If it is missing or is not an array, the result is empty
    /// rather than an error. Entries that are not strings are skipped, because GetString throws for
    /// them, while JSON nulls are dropped by the check below.
    /// </summary>
    private static IReadOnlyList<string> ReadRemoved(JsonElement payload)
    {
        if (!payload.TryGetProperty("removed", out var removed) ||
            removed.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        var names = new List<string>();
        foreach (JsonElement element in removed.EnumerateArray())
        {
            string? name = element.GetString();
            if (name is not null)
            {
                names.Add(name);
            }
        }
        return names;
    }
}
