using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TORBETEC.Core.Checkpoints;

namespace TORBETEC.Core.Models;

/// <summary>The sample, eval and export pickers all work from that one labelled list.</summary>
public sealed record LibraryEntry
{
    /// <summary>The model's directory.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>What the model is called. For a run-produced model this is the display name
    /// the run stored - falling back to the run and step - and the creator can rename it.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>What the model is for - the checkpoint kind. Trained and imported models have
    /// one, which is what the selector shows in place of the configuration name.</summary>
    public string Kind { get; init; } = "pretrain";

    /// <summary>
    /// Decides ProvenanceLabel and RunLabel. Only FromImport sets Imported.
    /// </summary>
    public ModelOrigin Origin { get; init; } = ModelOrigin.Trained;

    /// <summary>Where the weights live - where sampling, eval and export load from.</summary>
    public string Directory { get; init; } = string.Empty;

    /// <summary>The tokenizer the model's ids are only meaningful against.</summary>
    public string TokenizerDir { get; init; } = string.Empty;

    /// <summary>
    /// 0 for an import whose manifest gives none.
    /// </summary>
    public int Step { get; init; }

    /// <summary>The last training loss the run reported for the weights.</summary>
    public double? TrainLoss { get; init; }

    /// <summary>The last validation loss.</summary>
    public double? ValLoss { get; init; }

    /// <summary>Whether this is the run's best checkpoint by validation loss - the one the
    /// engine samples from, and the marker the Models page shows rather than the loss alone.</summary>
    public bool IsBest { get; init; }

    /// <summary>
    /// Empty, never null, when the entry is not the best.
    /// </summary>
    public string BestLabel => IsBest ? "★ Best" : "";

    public long SizeBytes { get; init; }

    /// <summary>
    /// DateTimeOffset.MinValue for an import whose manifest time is missing or unparsable, so such
    /// entries are the oldest.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; init; }

    /// <summary>The dataset the run trained on.</summary>
    public string DatasetName { get; init; } = string.Empty;

    /// <summary>The project the run belongs to, as recorded in its own metadata.</summary>
    public string Project { get; init; } = string.Empty;

    /// <summary>The training run the weights came from.</summary>
    public string RunId { get; init; } = string.Empty;

    /// <summary>The name the creator gave the run.</summary>
    public string RunName { get; init; } = string.Empty;

    /// <summary>The checkpoint these weights were loaded from before this run's own training
    /// began - null for a model trained from scratch.</summary>
    public string? ParentId { get; init; }

    /// <summary>Where that checkpoint came from. A model trained on a Hugging Face checkpoint
    /// records the repo id here while <see cref="ParentId"/> names a local import; one trained
    /// on another run's checkpoint records that checkpoint's directory in both.</summary>
    public string InitFrom { get; init; } = string.Empty;

    /// <summary>Whether the weights can be run at all. An evaluation-only export can be
    /// scored but not spoken to - it has no tokenizer - and the endpoint answers 400, so a
    /// sample job offered one is a job destined to fail. The picker keeps it selectable for
    /// eval and export, which never tokenize.</summary>
    public bool CanSample => Directory.Length > 0 && TokenizerDir.Length > 0;

    /// <summary>Whether the weights are a run's checkpoint at all. Imported and exported
    /// models carry no optimizer state, so continuing from one starts the optimizer cold.</summary>
    public bool CanResume { get; init; }

    /// <summary>What the model is for as a person reads it.</summary>
    public string KindLabel => ModelKind.Describe(Kind);

    /// <summary>The runs still to build on this model - the post-training stages an adapter
    /// production model passes through, empty for a fully merged model or one spoken to as is.</summary>
    public IReadOnlyList<ModelStage> Stages => ModelStages.For(Kind);

    /// <summary>The one-line honest summary of what the model will and will not do.</summary>
    public string Expectation => ModelKind.Expectation(Kind);

    /// <summary>Whether that model is spoken to as an assistant rather than continued.</summary>
    public bool Answers => ModelKind.Answers(Kind);

    /// <summary>Whether the model was brought in from outside rather than trained here.</summary>
    public bool IsImported => Origin == ModelOrigin.Imported;

    public string SizeLabel => Formatting.Bytes(SizeBytes);

    /// <summary>The validation loss when there is one, then the training loss - the two the
    /// loss badge and the filters have always used.</summary>
    public string DisplayLossLabel => ValLoss is { } val ? $"val {val:F4}"
        : TrainLoss is { } train ? $"train {train:F4}"
        : "no loss";

    /// <summary>Where the model came from in one line. Checked in order - an import first,
    /// then the checkpoint it was built on - because those are mutually exclusive while an
    /// import's recorded source can outlive the checkpoint it named.</summary>
    public string ProvenanceLabel =>
        Origin == ModelOrigin.Imported      ? "Imported, self-contained"
        : ParentId is not null              ? "Built on another model in this library"
        : InitFrom.Length > 0               ? "Built on a model that is no longer here"
        : RunLabel;

    /// <summary>The run the model belongs to, by the name the creator gave it. Imported models
    /// belong to no run and say so rather than showing an identifier.</summary>
    public string RunLabel =>
        Origin == ModelOrigin.Imported ? string.Empty
        : RunName.Length > 0 ? "Run " + RunName
        : RunId.Length > 0 ? "Run " + RunId
        : "Trained from scratch";

    /// <summary>
    /// The project comes from the caller, not the checkpoint. ParentId is not set here and stays
    /// null. Step is formatted with N0, so step 12000 reads "12,000" under a culture that groups
    /// with commas.
    /// </summary>
    public static LibraryEntry FromCheckpoint(CheckpointInfo checkpoint, string project) => new()
    {
        Id = checkpoint.Directory,
        // The stored name is a person's choice and what the whole README names a model by.
        // A run-produced model falls back to the run's name and the run itself - the step
        // alone has collided across runs and left two rows identical.
        Name = checkpoint.DisplayName.Length > 0 ? checkpoint.DisplayName
            : checkpoint.RunName.Length > 0 ? $"{checkpoint.RunName} - step {checkpoint.Step:N0}"
            : $"{checkpoint.RunId} - step {checkpoint.Step:N0}",
        Kind = checkpoint.Kind,
        Origin = ModelOrigin.Trained,
        Directory = checkpoint.Directory,
        TokenizerDir = checkpoint.TokenizerDir,
        Step = checkpoint.Step,
        TrainLoss = checkpoint.TrainLoss,
        ValLoss = checkpoint.ValLoss,
        IsBest = checkpoint.IsBest,
        SizeBytes = checkpoint.SizeBytes,
        CreatedUtc = checkpoint.CreatedUtc,
        DatasetName = LastSegment(checkpoint.DatasetDir),
        Project = project,
        RunId = checkpoint.RunId,
        RunName = checkpoint.RunName,
        InitFrom = checkpoint.InitFrom,
        CanResume = checkpoint.CanResume,
    };

    /// <summary>
    /// The manifest may be null, and then every field falls back: the directory's last segment for
    /// the name, "pretrain", step 0, not best. Project, RunId, RunName and InitFrom stay empty, so
    /// RunLabel is empty and ProvenanceLabel reads "Imported, self-contained".
    /// </summary>
    public static LibraryEntry FromImport(ImportedModel imported) => new()
    {
        Id = imported.Directory,
        Name = imported.Manifest?.Name ?? LastSegment(imported.Directory),
        Kind = imported.Manifest?.Kind ?? "pretrain",
        Origin = ModelOrigin.Imported,
        Directory = imported.Directory,
        TokenizerDir = imported.TokenizerDir,
        Step = imported.Manifest?.Step ?? 0,
        TrainLoss = imported.Manifest?.TrainLoss,
        ValLoss = imported.Manifest?.ValLoss,
        IsBest = imported.Manifest?.IsBest ?? false,
        SizeBytes = imported.SizeBytes,
        CreatedUtc = ParseTime(imported.Manifest?.CreatedUtc),
        DatasetName = imported.Manifest?.DatasetName ?? string.Empty,
        // An import never carries optimizer state, so it cannot seed a run.
        CanResume = false,
    };

    /// <summary>
    /// An empty path returns empty because DirectoryInfo rejects an empty string. Trailing
    /// separators are trimmed first so "data/shakespeare/" yields "shakespeare".
    /// </summary>
    private static string LastSegment(string path) =>
        path.Length == 0 ? string.Empty : new DirectoryInfo(path.TrimEnd('/', '\\')).Name;

    /// <summary>
    /// TryParse returns false for null and unparsable text, so both give MinValue rather than
    /// throwing.
    /// </summary>
    private static DateTimeOffset ParseTime(string? value) =>
        DateTimeOffset.TryParse(value, out DateTimeOffset parsed) ? parsed : DateTimeOffset.MinValue;

    /// <summary>
    /// Name goes back as DisplayName, so FromCheckpoint on the result keeps the same name. Origin,
    /// DatasetName, Project, ParentId and CanResume are not carried back.
    /// </summary>
    public CheckpointInfo ToCheckpoint() => new()
    {
        CheckpointId = Id,
        Directory = Directory,
        TokenizerDir = TokenizerDir,
        Step = Step,
        Kind = Kind,
        RunId = RunId,
        RunName = RunName,
        DisplayName = Name,
        TrainLoss = TrainLoss,
        ValLoss = ValLoss,
        IsBest = IsBest,
        SizeBytes = SizeBytes,
        CreatedUtc = CreatedUtc,
        InitFrom = InitFrom,
    };
}
