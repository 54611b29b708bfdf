using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TORBETEC.Core;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Data;
using TORBETEC.Core.Hardware;
using TORBETEC.Core.Json;
using TORBETEC.Core.Metrics;
using TORBETEC.Core.Models;
using TORBETEC.Core.Runs;
using TORBETEC.Core.Settings;
using TORBETEC.Core.Validation;
using TORBETEC.Engine.Client.Protocol;

namespace TORBETEC.App.Services;

/// <summary>
/// Starts and tracks training runs (pretraining, fine-tuning and the
/// preference passes), keeps the fine-tuning session's settings and
/// prepared data folders, and applies pushed engine events to the
/// current run.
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
        // These handlers are attached for the lifetime of the service and are never removed.
        engine.EngineEventReceived += (_, engineEvent) => Handle(engineEvent);
        engine.EngineExited += (_, status) => OnEngineExited(status);
    }

    private TORBETEC.Core.Runs.RunKind fineTuningKind = TORBETEC.Core.Runs.RunKind.Sft;
    /// <summary>The stage the fine-tuning session runs next. Defaults to
    /// Sft for a new session.</summary>
    public TORBETEC.Core.Runs.RunKind FineTuningKind
    {
        get => fineTuningKind;
        private set => fineTuningKind = value;
    }

    private TORBETEC.Core.Runs.DpoSettings fineTuningDpo = new();
    /// <summary>The Preference pass's own DPO settings.</summary>
    public TORBETEC.Core.Runs.DpoSettings FineTuningDpo
    {
        get => fineTuningDpo;
        private set => fineTuningDpo = value;
    }

    private TORBETEC.Core.Runs.OrpoSettings fineTuningOrpo = new();
    /// <summary>The reference-free (ORPO) pass's own settings.</summary>
    public TORBETEC.Core.Runs.OrpoSettings FineTuningOrpo
    {
        get => fineTuningOrpo;
        private set => fineTuningOrpo = value;
    }

    private IReadOnlyList<string> sftSourceFiles = Array.Empty<string>();
    /// <summary>The unprepared conversation-source file list. It is
    /// process-wide state, not per-page state.</summary>
    public IReadOnlyList<string> SftSourceFiles
    {
        get => sftSourceFiles;
        private set => sftSourceFiles = value;
    }
    public IReadOnlyList<string> PreferenceSourceFiles { get; private set; } = Array.Empty<string>();

    public ActiveRun? Current { get; private set; }
    public ActiveRun? PretrainRun { get; private set; }
    public ActiveRun? FineTuningRun { get; private set; }
    public event EventHandler<RunChange>? RunChanged;

    /// <summary>Set when a training capture has been asked for; taken once.</summary>
    public bool TrainingCaptureRequested { get; private set; }
    public void RequestTrainingCapture() => TrainingCaptureRequested = true;
    public bool TakeTrainingCaptureRequest()
    {
        // The flag is cleared on every take, so only the first caller after a request sees true.
        var requested = TrainingCaptureRequested;
        TrainingCaptureRequested = false;
        return requested;
    }

    /// <summary>Preflight a pretrain configuration without starting anything.</summary>
    public Task<RunPlan> PlanAsync(RunConfig config, CancellationToken cancellationToken = default) =>
        engine.CallAsync<RunPlan>("run.plan", new
        {
            model = config.Model,
            optimizer = config.Optimizer,
            run_id = config.RunId,
            training_capture = config.TrainingCapture
        }, cancellationToken);

    /// <summary>Inspect the exact plan about to start without training.</summary>
    public async Task<(TrainingCaptureReview Review, JsonElement Payload)>
        PrepareCaptureReviewAsync(RunConfig config, DatasetInfo dataset,
            TokenizerInfo tokenizer, CancellationToken ct = default)
    {
        if (engine.UsesCpuInferenceProfile)
            throw new InvalidOperationException("This runtime is verified for CPU inference, not training.");
        if (engine.IsBusy)
            throw new InvalidOperationException("Finish the active operation first.");
        if (config.TrainingCapture is null || !config.Validate().IsValid)
            throw new InvalidOperationException("Choose a valid training capture plan first.");
        // One micro-step needs its full token window plus one more token. For example, 4,096
        // tokens per micro-step needs at least 4,097 train tokens. A missing train split counts as
        // zero and is always rejected. The dataset, the tokenizer and the config must all name the
        // same tokenizer and dataset.
        if ((dataset.Train?.TokenCount ?? 0) < config.TokensPerMicroStep + 1 ||
            dataset.TokenizerId != tokenizer.TokenizerId ||
            config.Data.DatasetId != dataset.DatasetId ||
            config.Data.TokenizerId != tokenizer.TokenizerId)
            throw new InvalidOperationException("The selected training data is too short or uses a different tokenizer.");
        // A tampered project may contain out-of-root directories. Reject
        // them before read-only capture inspection.
        RequireOwned(dataset.Directory, paths.Datasets);
        RequireOwned(tokenizer.Directory, paths.Tokenizers);
        // The capture review always plans a fresh run with no resume directory, matching the rule
        // that a capture run never resumes.
        var payload = await engine.CallAsync<JsonElement>("run.capture_plan",
            TrainingCaptureReview.Wire(config, dataset.Directory, tokenizer.Directory,
                OutputDirectory(config.RunId), ""), ct);
        // The profile is read again once the call returns, so a profile change during the await
        // still blocks the review.
        if (engine.UsesCpuInferenceProfile)
            throw new InvalidOperationException("This runtime is verified for CPU inference, not training.");
        var inspected = JsonSerializer.Deserialize<TrainingCaptureConfig>(
            payload.GetProperty("training_capture"), TorbetecJson.Wire)
            ?? throw new InvalidDataException("Invalid capture preflight.");
        // Treat the returned resolved selection as the single source for
        // the review and for consuming it.
        if (!config.TrainingCapture.SameSelection(inspected) ||
            inspected.RuntimeSha256 != payload.GetProperty("runtime").GetProperty("sha256").GetString() ||
            inspected.Device != payload.GetProperty("runtime").GetProperty("device").GetString())
            throw new InvalidDataException("The inspected capture does not match the requested selection.");
        // The review carries the inspected capture, not the requested one, so the run starts with
        // what the engine resolved.
        return (new(config with { TrainingCapture = inspected }, dataset.Directory,
            tokenizer.Directory, OutputDirectory(config.RunId)), payload);
    }
    /// <summary>Require a path inside the application's own storage.</summary>
    private static void RequireOwned(string path, string root)
    {
        // Both sides are made absolute before comparing. Under root "C:\A\Datasets",
        // "C:\A\Datasets\x" gives "x" and is accepted. "C:\A\Other" gives "..\Other" and "D:\x"
        // stays rooted, so both are rejected. The root itself gives "." and is rejected. The
        // directory itself must also not be a link.
        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        if (Path.IsPathRooted(relative) || relative == "." ||
            relative.StartsWith("..", StringComparison.Ordinal) ||
            new DirectoryInfo(path).LinkTarget is not null)
            throw new InvalidOperationException(
                "The training source is outside application storage.");
    }
    /// <summary>Default run config sized to the selected dataset/tokenizer and GPU.</summary>
    public RunConfig SuggestConfig(DatasetInfo dataset, TokenizerInfo tokenizer, GpuInfo gpu)
    {
        // The vocabulary size always follows the tokenizer, whatever the recommended model says.
        var model = CudaRequirements.RecommendedModel(gpu) with { VocabSize = tokenizer.VocabSize };
        return new RunConfig
        {
            Name = $"{dataset.DisplayName} run",
            Kind = TORBETEC.Core.Runs.RunKind.Pretrain,
            Model = model,
            Optimizer = CudaRequirements.RecommendedOptimizer(gpu),
            Data = new DataConfig { DatasetId = dataset.DatasetId, TokenizerId = tokenizer.TokenizerId }
        };
    }
    /// <summary>Validate, then start a pretraining run. When
    /// <paramref name="resumeFrom"/> is supplied, the run continues from
    /// that checkpoint and its logged history is restored first.</summary>
    public async Task<ActiveRun> StartPretrainAsync(RunConfig config, DatasetInfo dataset, TokenizerInfo tokenizer,
        CheckpointInfo? resumeFrom = null, CancellationToken cancellationToken = default,
        TrainingCaptureReview? trainingCaptureReview = null)
    {
        var validation = config.Validate();
        if (!validation.IsValid)
            throw new InvalidOperationException($"This configuration cannot run: {string.Join("; ", validation.Errors)}");
        // Resuming needs optimizer state; without it the checkpoint can only be sampled.
        if (resumeFrom is not null && !resumeFrom.CanResume)
            throw new InvalidOperationException($"{resumeFrom.CheckpointId} has no optimizer state, so it cannot be continued. It can still be used for sampling.");

        var outputDir = OutputDirectory(config.RunId);
        JsonElement payload;
        // A capture run must be fresh, need an idle engine that is not on the CPU inference
        // profile, and match the reviewed plan exactly.
        if (config.TrainingCapture is not null)
        {
            // Capture changes total resource pressure, so it is one-shot and
            // not inherited by Continue.
            if (resumeFrom is not null || engine.UsesCpuInferenceProfile || engine.IsBusy ||
                config.Data.DatasetId != dataset.DatasetId ||
                config.Data.TokenizerId != tokenizer.TokenizerId || trainingCaptureReview is null ||
                !trainingCaptureReview.Consume(config, dataset.Directory, tokenizer.Directory, outputDir))
                throw new InvalidOperationException(
                    "Review this exact fresh capture plan before starting it.");
            // The directories are checked again right before starting, not only at review time.
            RequireOwned(dataset.Directory, paths.Datasets);
            RequireOwned(tokenizer.Directory, paths.Tokenizers);
            // From here the job uses the reviewed config and payload unchanged. Consume must have
            // succeeded, so a review cannot start a second run.
            config = trainingCaptureReview.Config; payload = trainingCaptureReview.Payload;
        }
        else
            payload = TrainingCaptureReview.Wire(config, dataset.Directory,
                tokenizer.Directory, outputDir, resumeFrom?.Directory ?? "");

        // The folder must exist before the metrics log path under it is read.
        Directory.CreateDirectory(outputDir);
        // The history is read before the job starts, so lines the new job appends to the same log
        // are not restored as history.
        var restoredHistory = resumeFrom is null ? null :
            MetricLogReader.Read(Path.Combine(outputDir, "metrics.jsonl"), config.RunId, resumeFrom.Step);
        var jobId = await engine.StartJobAsync("run.pretrain", payload, cancellationToken)
            .ConfigureAwait(false);
        // The chart point budget is read from settings once, when the run starts.
        var run = new ActiveRun(jobId, config, outputDir, settings.Load().ChartPointBudget);
        // A resumed run continues an existing metrics.jsonl, so its
        // history is restored from that log rather than starting blank.
        if (restoredHistory is not null)
            run.RestoreHistory(restoredHistory);
        // A resumed run seeds its checkpoint list from its own output
        // directory before the first new event arrives.
        if (resumeFrom is not null)
        {
            // The listing comes from the engine after the job has started.
            var listing = await ListCheckpointsAsync(config.RunId, cancellationToken)
                .ConfigureAwait(false);
            if (listing is not null)
                run.Replace(listing.Checkpoints);
        }
        // Current and PretrainRun are set only after the job has started. A failure before this
        // leaves the previous run as Current.
        Current = PretrainRun = run;
        return run;
    }

    /// <summary>Resume from a checkpoint over the current data selection.</summary>
    public Task<ActiveRun> ResumeAsync(
        CheckpointInfo checkpoint, RunConfig config,
        DatasetInfo dataset, TokenizerInfo tokenizer,
        CancellationToken cancellationToken = default) =>
        StartPretrainAsync(config, dataset, tokenizer, checkpoint, cancellationToken);

    /// <summary>
    /// Checkpoint listing uses this same folder, so a run's checkpoints are found by its run id
    /// alone.
    /// </summary>
    public string OutputDirectory(string runId) => Path.Combine(paths.ProjectFolder(runId), "run");

    // --- Fine-tuning ---

    private CheckpointInfo? fineTuningSource;
    /// <summary>The open fine-tuning session's selected base model.</summary>
    public CheckpointInfo? FineTuningSource => fineTuningSource;
    public event EventHandler? FineTuningSessionChanged;

    public void SetFineTuningSource(CheckpointInfo? source)
    {
        // Directories compare case-insensitively. Null to null is not a change. The same directory
        // under a new CheckpointInfo object replaces the field but keeps the prepared data.
        var changed = !string.Equals(fineTuningSource?.Directory, source?.Directory,
            StringComparison.OrdinalIgnoreCase);
        fineTuningSource = source;
        if (changed)
        {
            // These are captured before clearing, so each source event fires only for data that
            // was actually prepared.
            var sftWasPrepared = PreparedSftDirectory is not null;
            var prefWasPrepared = PreparedPreferenceDirectory is not null;
            PreparedSftDirectory = null;
            PreparedPreferenceDirectory = null;
            if (sftWasPrepared)
            {
                // A new selected model invalidates the previous model's
                // prepared data.
                SftSourceChanged?.Invoke(this, EventArgs.Empty);
            }
            if (prefWasPrepared)
                PreferenceSourceChanged?.Invoke(this, EventArgs.Empty);
        }
        // This is raised on every call, even when the selected directory did not change.
        FineTuningSessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetFineTuningKind(TORBETEC.Core.Runs.RunKind kind)
    {
        // Only the three fine-tuning stages are accepted here; pretraining is rejected.
        if (kind is not (TORBETEC.Core.Runs.RunKind.Sft
            or TORBETEC.Core.Runs.RunKind.Dpo
            or TORBETEC.Core.Runs.RunKind.Orpo))
            throw new ArgumentOutOfRangeException(nameof(kind));
        FineTuningKind = kind;
        FineTuningSessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetFineTuningDpo(TORBETEC.Core.Runs.DpoSettings settings)
    {
        FineTuningDpo = settings;
        FineTuningSessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetFineTuningOrpo(TORBETEC.Core.Runs.OrpoSettings settings)
    {
        FineTuningOrpo = settings;
        FineTuningSessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public string FineTuneFolder => Path.Combine(paths.Datasets, "conversations");

    /// <summary>The currently prepared conversation-data directory, or null.</summary>
    public string? PreparedSftDirectory { get; private set; }
    /// <summary>Raised whenever the conversation source or its prepared
    /// folder changes or is invalidated.</summary>
    public event EventHandler? SftSourceChanged;

    public string? PreparedPreferenceDirectory { get; private set; }

    /// <summary>Raised whenever the preference source or its prepared
    /// folder changes or is invalidated.</summary>
    public event EventHandler? PreferenceSourceChanged;

    public void SetSftSource(IReadOnlyList<string> files)
    {
        SftSourceFiles = files;
        // New source files always discard the prepared folder, since it was built from the old
        // list.
        PreparedSftDirectory = null;
        SftSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Uses an existing prepared folder directly, without a
    /// sft.prepare round trip.</summary>
    public void SetPreparedSft(string directory)
    {
        // The folder is taken as given and is not inspected here.
        PreparedSftDirectory = directory;
        SftSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    public void InvalidatePreparedSft()
    {
        PreparedSftDirectory = null;
        SftSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetPreferenceSource(IReadOnlyList<string> files)
    {
        PreferenceSourceFiles = files;
        PreparedPreferenceDirectory = null;
        PreferenceSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The preference counterpart of SetPreparedSft.</summary>
    public void SetPreparedPreference(string directory)
    {
        PreparedPreferenceDirectory = directory;
        PreferenceSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    public void InvalidatePreparedPreference()
    {
        PreparedPreferenceDirectory = null;
        PreferenceSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Start the prepare job for a conversation-source file list.
    /// This only prepares the data; StartFineTuneAsync runs the stage
    /// itself.</summary>
    public async Task<(string JobId, string DisplayName)> StartFineTuneDataAsync(
        string name, string tokenizerDirectory, IReadOnlyList<string> files, int blockSize,
        double validationFraction = 0.05, ChatTemplate? template = null,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(FineTuneFolder);
        // The name is the given name plus the UTC time to the second, in the form
        // name-yyyyMMdd-HHmmss.
        var displayName = $"{name}-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
        var outputDir = Path.Combine(FineTuneFolder, displayName);
        var jobId = await engine.StartJobAsync("sft.prepare",
            new { output_dir = outputDir, dataset_id = displayName, files,
                tokenizer_dir = tokenizerDirectory, block_size = blockSize,
                validation_fraction = validationFraction, template = template },
            cancellationToken).ConfigureAwait(false);
        return (jobId, displayName);
    }

    /// <summary>Asks the engine to inspect an existing prepared
    /// conversation-data folder.</summary>
    public Task<SftDatasetInfo> InspectFineTuneDataAsync(string directory, CancellationToken cancellationToken = default) =>
        engine.CallAsync<SftDatasetInfo>("sft.info", new { directory }, cancellationToken);

    /// <summary>Start fine-tuning from a base checkpoint over an
    /// already-prepared data folder. The model architecture is taken
    /// from the base checkpoint.</summary>
    public async Task<ActiveRun> StartFineTuneAsync(
        RunConfig config, string fineTuneDirectory, TokenizerInfo tokenizer,
        CheckpointInfo baseModel, CancellationToken cancellationToken = default)
    {
        // The copy keeps the caller's config untouched when Model is replaced below.
        config = config with { };
        // Any model in the given config is ignored; the architecture always comes from the base
        // checkpoint.
        config = config with { Model = await BaseArchitectureAsync(baseModel, cancellationToken).ConfigureAwait(false) };

        var outputDir = OutputDirectory(config.RunId);
        Directory.CreateDirectory(outputDir);
        var jobId = await engine.StartJobAsync("run.sft",
            new { run_id = config.RunId, name = config.Name, kind = "sft", model = config.Model,
                optimizer = config.Optimizer, dataset_dir = fineTuneDirectory,
                tokenizer_dir = tokenizer.Directory, output_dir = outputDir,
                init_from = baseModel.Directory },
            cancellationToken).ConfigureAwait(false);
        var run = new ActiveRun(jobId, config, outputDir, settings.Load().ChartPointBudget);
        // A fine-tuning start replaces Current but leaves PretrainRun as it was.
        Current = FineTuningRun = run;
        return run;
    }

    public Task<CheckpointListing> ListCheckpointsAsync(string runId, CancellationToken cancellationToken = default) =>
        engine.CallAsync<CheckpointListing>("checkpoint.list", new { output_dir = OutputDirectory(runId) }, cancellationToken);
    public Task<CheckpointDetails> InspectCheckpointAsync(CheckpointInfo checkpoint, CancellationToken cancellationToken = default) => engine.CallAsync<CheckpointDetails>("checkpoint.info", new { directory = checkpoint.Directory }, cancellationToken);

    /// <summary>Resolve a base checkpoint to its architecture. Does not
    /// change Current.</summary>
    private async Task<ModelConfig> BaseArchitectureAsync(CheckpointInfo checkpoint, CancellationToken cancellationToken)
    {
        // A null inspection result is treated as an unreadable checkpoint.
        var details = await InspectCheckpointAsync(checkpoint, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The base checkpoint could not be inspected.");
        return CheckpointArchitecture.Read(details);
    }

    /// <summary>Asks the engine to delete a checkpoint folder.</summary>
    public Task<CheckpointDeletion> DeleteCheckpointAsync(CheckpointInfo checkpoint, CancellationToken cancellationToken = default) =>
        engine.CallAsync<CheckpointDeletion>("checkpoint.delete", new { directory = checkpoint.Directory }, cancellationToken);

    /// <summary>The DPO and ORPO passes' shared prepared-data folder.</summary>
    public string PreferenceFolder => Path.Combine(paths.Datasets, "preferences");

    public async Task<(string JobId, string DisplayName)> StartPreferenceDataAsync(
        string name, string tokenizerDirectory, IReadOnlyList<string> files, int blockSize,
        double validationFraction = 0.05, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(PreferenceFolder);
        var displayName = $"{name}-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
        var outputDir = Path.Combine(PreferenceFolder, displayName);
        var jobId = await engine.StartJobAsync("dpo.prepare",
            new { output_dir = outputDir, dataset_id = displayName, files, tokenizer_dir = tokenizerDirectory, block_size = blockSize, validation_fraction = validationFraction }, cancellationToken).ConfigureAwait(false);
        return (jobId, displayName);
    }

    /// <summary>Asks the engine to inspect an existing prepared preference
    /// folder.</summary>
    public Task<PreferenceDatasetInfo> InspectPreferenceDataAsync(string directory, CancellationToken cancellationToken = default) =>
        engine.CallAsync<PreferenceDatasetInfo>("dpo.info", new { directory }, cancellationToken);

    /// <summary>Start the Preference (DPO) pass from a base checkpoint
    /// over a prepared preference folder.</summary>
    public async Task<ActiveRun> StartPreferenceAsync(RunConfig config, string preferenceDirectory, TokenizerInfo tokenizer, CheckpointInfo baseModel, DpoSettings dpo, CancellationToken cancellationToken = default)
    {
        // The settings are checked before any engine call or folder is created.
        var dpoProblems = dpo.Validate();
        if (dpoProblems.Count > 0)
            throw new InvalidOperationException(string.Join(" ", dpoProblems));

        // The model mirrors the base checkpoint's own architecture and is
        // assigned to the run's own copy of the config.
        config = config with { };
        config = config with { Model = await BaseArchitectureAsync(baseModel, cancellationToken).ConfigureAwait(false) };

        var outputDir = OutputDirectory(config.RunId);
        Directory.CreateDirectory(outputDir);
        var jobId = await engine.StartJobAsync("run.dpo",
            new { run_id = config.RunId, name = config.Name, kind = "dpo", model = config.Model,
                optimizer = config.Optimizer, dataset_dir = preferenceDirectory,
                tokenizer_dir = tokenizer.Directory, output_dir = outputDir,
                init_from = baseModel.Directory, dpo = dpo },
            cancellationToken).ConfigureAwait(false);
        var run = new ActiveRun(jobId, config, outputDir, settings.Load().ChartPointBudget);
        Current = FineTuningRun = run;
        return run;
    }

    /// <summary>Start the ORPO pass: the same shape of job as
    /// StartPreferenceAsync, with its own settings.</summary>
    public async Task<ActiveRun> StartOrpoAsync(RunConfig config, string preferenceDirectory, TokenizerInfo tokenizer, CheckpointInfo baseModel, OrpoSettings orpo, CancellationToken cancellationToken = default)
    {
        // The settings are checked before any engine call or folder is created.
        var orpoProblems = orpo.Validate();
        if (orpoProblems.Count > 0)
            throw new InvalidOperationException(string.Join(" ", orpoProblems));

        config = config with { };
        config = config with { Model = await BaseArchitectureAsync(baseModel, cancellationToken).ConfigureAwait(false) };

        var outputDir = OutputDirectory(config.RunId);
        Directory.CreateDirectory(outputDir);
        var jobId = await engine.StartJobAsync("run.orpo",
            new { run_id = config.RunId, name = config.Name, kind = "orpo", model = config.Model,
                optimizer = config.Optimizer, dataset_dir = preferenceDirectory,
                tokenizer_dir = tokenizer.Directory, output_dir = outputDir,
                init_from = baseModel.Directory, orpo = orpo },
            cancellationToken).ConfigureAwait(false);
        var run = new ActiveRun(jobId, config, outputDir, settings.Load().ChartPointBudget);
        Current = FineTuningRun = run;
        return run;
    }

    /// <summary>Cancels the current run, if any.</summary>
    public Task CancelAsync(CancellationToken cancellationToken = default) =>
        engine.CancelJobAsync(Current?.RunId, cancellationToken);

    /// <summary>The engine process can die while a run is still active.
    /// Without this the run would never get a terminal event; the
    /// checkpoints it already wrote stay on disk, so the run can still be
    /// continued from its newest one. The run is failed, never
    /// completed.</summary>
    private void OnEngineExited(EngineStatus status)
    {
        // Current is read once so the check and the Fail act on the same run.
        var run = Current;
        // A run that already finished keeps its outcome; only an unfinished run is failed.
        if (run is null || run.IsFinished)
            return;
        run.Fail("The engine stopped while this run was going (" + (status.Message ?? "no exit code") + "). Anything it had already written is still on disk, so the run can be continued from its newest checkpoint. The log in the logs folder says what happened.");
        RunChanged?.Invoke(this, new RunChange(run, "engine.gone"));
    }

    /// <summary>Applies a pushed run event to the current run, unless it
    /// carries another job's id.</summary>
    public void Handle(EngineEvent engineEvent)
    {
        // Current is read once so every step below acts on the same run.
        var run = Current;
        if (run is null)
            return;
        // An event for a run nobody currently owns is stale and must not
        // touch this one.
        var eventJobId = engineEvent.JobId;
        // An event with no job id is applied to the current run.
        if (eventJobId is not null && eventJobId != run.RunId)
            return;

        switch (engineEvent.Method)
        {
            case "run.metrics":
                if (engineEvent.ParamsAs<RunMetricEvent>() is { } metric)
                    run.Apply(metric);
                break;
            case "run.state":
                if (engineEvent.ParamsAs<RunStateEvent>() is { } state)
                    run.Apply(state);
                break;
            case "run.oom":
                if (engineEvent.ParamsAs<RunOomEvent>() is { } oom)
                    run.Apply(oom);
                break;
            case "run.checkpoint":
                if (engineEvent.ParamsAs<CheckpointInfo>() is { } checkpoint)
                    run.Apply(checkpoint, ReadRemoved(engineEvent.Params));
                break;
            case "job.completed":
                // A completion without a readable result leaves the run unfinished, but RunChanged
                // is still raised.
                if (engineEvent.Params.TryGetProperty("result", out var resultJson) &&
                    JsonSerializer.Deserialize<RunResult>(resultJson, TorbetecJson.Wire) is { } result)
                    run.Complete(result);
                break;
            case "job.cancelled":
                run.Cancel();
                break;
            case "job.failed":
                // A missing or null message falls back to the generic text.
                run.Fail(engineEvent.Params.TryGetProperty("message", out var message)
                    ? message.GetString() ?? "The run failed." : "The run failed.");
                break;
            default:
                // Unknown methods return here, so RunChanged is raised only for the events applied
                // above.
                return;
        }
        RunChanged?.Invoke(this, new RunChange(run, engineEvent.Method));
    }

    /// <summary>Reads the checkpoint names removed when this save was pruned.</summary>
    private static IReadOnlyList<string> ReadRemoved(JsonElement payload)
    {
        // A missing or non-array "removed" means nothing was pruned. Null entries are skipped.
        if (!payload.TryGetProperty("removed", out var removed) || removed.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        var names = new List<string>();
        foreach (var item in removed.EnumerateArray())
            if (item.GetString() is { } name)
                names.Add(name);
        return names;
    }
}
