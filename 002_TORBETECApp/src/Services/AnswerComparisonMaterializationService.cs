/*
 * Records describing a model chosen for answer comparison, either a local checkpoint or an
 * external link, along with its reviewed plan and the per-side progress updates reported during
 * comparison.
 */
using TORBETEC.App.Localisation;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Models;

namespace TORBETEC.App.Services;

public sealed record AnswerComparisonChoice(
    CheckpointInfo? Checkpoint,
    ExternalModelLink? External,
    string SourceKind)
{
    /// <summary>
    /// The prefix keeps checkpoint and external keys from colliding; a null Checkpoint means
    /// External must be set.
    /// </summary>
    public string Key => Checkpoint is null ? "external:" + External!.Id : "checkpoint:" + Checkpoint.Directory;
    public string Name => Checkpoint?.SelectionLabel ?? External!.Name;
    /// <summary>
    /// Any unrecognised SourceKind falls back to the checkpoint label.
    /// </summary>
    public string SelectionLabel => Name + " · " + LanguageService.Get(SourceKind switch
    {
        "external_link" => "Comparison.Source.External",
        "torbetec_import" => "Comparison.Source.Import",
        _ => "Comparison.Source.Checkpoint"
    });
    /// <summary>
    /// Checkpoints always allow chat; external links allow it only with a chat template.
    /// </summary>
    public bool SupportsChat => Checkpoint is not null || External?.HasChatTemplate == true;
    public override string ToString() => SelectionLabel;
}

public sealed record ReviewedComparisonModel(
    AnswerComparisonChoice Choice,
    string Fingerprint,
    InferenceMemoryPlan? ExternalPlan = null,
    bool AcknowledgeUnknown = false,
    string DeviceName = "");

public sealed record AnswerComparisonProgress(string Side, string Phase, string Detail = "");
