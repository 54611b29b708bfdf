using System;
using System.Text.Json.Serialization;

namespace TORBETEC.Core.Checkpoints;

/// <summary>A checkpoint the model-browser can list, serve for sampling, or resume from.</summary>
/// <remarks>
/// <para>
/// <b>Two on-disk shapes, one record.</b> Each shape reports a different subset of fields.
/// </para>
/// <para>
/// - <b>Run subfolder</b>: <c>{outputDir}/{runId}/{NNNNNNNNN}/</c>. <see cref="RunId"/> non-empty.
/// - <b>Flat alongside <c>best_weights.pt</c></b>: <c>{outputDir}/checkpoint_step_{N}.pt</c>. Only
///   <see cref="WeightsFile"/>, <see cref="Step"/>, <see cref="IsBest"/> / <see cref="Reason"/> carry data.
/// </para>
/// <para>
/// Use <see cref="Kind"/> for "what built this" in the UI; <see cref="Reason"/> describes WHEN it was written.
/// </para>
/// <para>
/// <b>Resumability.</b> Emitted as sibling fields, not encoded in a directory tag. Use
/// <see cref="TrainerStateFile"/> or <see cref="OptimizerFile"/>. <see cref="CanResume"/> is the combined test.
/// </para>
/// <para>
/// <b>Kinds.</b> <c>"pretrain"</c> = output of <c>tools/train_model.py</c> / <c>torbetec-grpc</c>; continue with
/// <c>torbetec-train continue</c>. <c>"lora"</c> = output of <c>torbetec trl-sft train</c>; does NOT feed back into
/// pretrain and cannot be resumed.
/// </para>
/// </remarks>
public sealed record CheckpointInfo
{
    /// <summary>Stable identifier: the directory name on disk. Requests key off this; never paths.</summary>
    public string CheckpointId { get; init; } = string.Empty;

    /// <summary>Owning run's <c>training_metadata.json::run_id</c>, uuid4 hex. Non-empty on the run-subfolder shape.</summary>
    public string RunId { get; init; } = string.Empty;

    /// <summary>Training step number. Matches folder name and <c>*step_N.pt</c>.</summary>
    public int Step { get; init; }

    /// <summary>File mtime in UTC (<see cref="DateTimeOffset.Offset"/> is 0).</summary>
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Training loss from <c>training_metadata.json::checkpoints[*].metrics.train_loss</c>.
    /// Null when there was no metadata row or the value was logged as <c>inf</c>/<c>nan</c>.
    /// </summary>
    public double? TrainLoss { get; init; }

    /// <summary>
    /// Validation loss from <c>metrics.val_loss</c>. Null when validation was disabled for the run.
    /// </summary>
    public double? ValLoss { get; init; }

    /// <summary>
    /// <c>best_weights_step_{step}.pt</c>, or for the run-subfolder shape the highest-step
    /// <c>checkpoint_*.pt</c> in <see cref="Directory"/>. Non-null for weights-only directories.
    /// </summary>
    public string WeightsFile { get; init; } = string.Empty;

    /// <summary><c>optimizer_step_{step}.pt</c>. Present only when saved with <c>save_optimizer: true</c>.</summary>
    public string? OptimizerFile { get; init; }

    /// <summary>
    /// <c>{trainer_state_{step}.pt, config.yaml}</c>. Both required for <c>--resume-from</c> to be accepted;
    /// either one missing returns "incomplete write" and aborts.
    /// </summary>
    public string? TrainerStateFile { get; init; }

    /// <summary>Sum of every file's length in the directory.</summary>
    public long SizeBytes { get; init; }

    /// <summary>
    /// Whether this checkpoint's weights are byte-identical to the run's champion.
    /// </summary>
    public bool IsBest { get; init; }

    /// <summary>"★ Best" when <see cref="IsBest"/> is true, else empty. The model-browser badge text.</summary>
    [JsonIgnore]
    public string BestLabel => IsBest ? "★ Best" : string.Empty;

    /// <summary>
    /// Friendly name of the producing model/arm. For pretrain this is the run folder name; for SFT it is
    /// <c>training_metadata.json::arm_name</c> so two arms can "both be step 500" in a browser.
    /// </summary>
    [JsonIgnore]
    public string DisplayName { get; init; } = "";

    /// <summary>
    /// Model identity plus step and which loss is used in the listing's selection label, so the Eval tab reads
    /// "model · Step N · val X.XXXX" instead of a bare step number, leading with the friendly name when known
    /// (falling back to <see cref="RunName"/>, then <see cref="RunId"/>). The loss is the model-selection
    /// signal and distinguishes checkpoints when <see cref="DisplayName"/> is identical.
    /// </summary>
    [JsonIgnore]
    public string SelectionLabel =>
        $"{(DisplayName.Length > 0 ? DisplayName : RunName.Length > 0 ? RunName : RunId)} · " +
        $"Step {Step:N0} · {DisplayLossLabel} {BestLabel}".Trim();

    /// <summary>
    /// Mirrors the Python naming fragment <c>milestone_&lt;N&gt;[k|M|B]_tokens_seen</c> exactly; the Python
    /// name is an inline f-string, not a shared constant. False for <c>was_interrupted</c> and every other
    /// special directory.
    /// </summary>
    public bool IsMilestone { get; init; }

    /// <summary>Full resolved directory path. The detail page's Delete action takes it here.</summary>
    public string Directory { get; init; } = string.Empty;

    /// <summary>
    /// <c>training_metadata.json::tokenizer_dir</c> with env vars expanded to match the launcher. Empty when
    /// metadata wasn't written (some legacy special directories).
    /// </summary>
    public string TokenizerDir { get; init; } = string.Empty;

    /// <summary>True when <see cref="TokenizerDir"/> and <see cref="Directory"/> are both non-empty; our metadata-level "is this sample-able" judgment.</summary>
    [JsonIgnore]
    public bool CanSample => !string.IsNullOrEmpty(TokenizerDir) && !string.IsNullOrEmpty(Directory);

    /// <summary>
    /// <c>"interval"</c> / <c>"completed"</c> / <c>"cancelled"</c> when there is a
    /// <c>training_metadata.json</c>; otherwise the process-crash sentinels
    /// <c>"crash_native_signal"</c> / <c>"crash_unhandled_exception"</c> written by
    /// <c>launch_train.ps1</c>. No checkpoint is ever tagged <c>"promoted"</c>.
    /// </summary>
    public string Reason { get; init; } = CheckpointReason.Interval;

    /// <summary>
    /// <c>"pretrain"</c> or <c>"lora"</c>. Not a property of how a checkpoint was saved, so it cannot be
    /// folded into <c>reason</c>.
    /// </summary>
    public string Kind { get; init; } = "pretrain";

    /// <summary>Owning folder's basename (run_name, arm folder, etc.); non-null.</summary>
    public string RunName { get; init; } = string.Empty;

    /// <summary>
    /// <c>training_metadata.json::dataset_dir</c> with env vars expanded. The SFT jsonl path rather than a
    /// tokenized Arrow tree for LoRA checkpoints.
    /// </summary>
    public string DatasetDir { get; init; } = string.Empty;

    /// <summary>
    /// <c>training_metadata.json::resume_from</c>: the checkpoint full resume continued from, represented as a
    /// path. Empty when not recorded (fresh runs or metadata without it). Surfaced in the CLI-view output.
    /// </summary>
    public string InitFrom { get; init; } = string.Empty;

    /// <summary>
    /// True when "Load → Continue run" (from a specific point) can resume at this checkpoint: it has both
    /// optimizer + trainer states. One of the specific-entry-point flags on the checkpoint info itself.
    /// </summary>
    [JsonIgnore]
    public bool CanResume => OptimizerFile is not null && TrainerStateFile is not null;

    /// <summary>
    /// Validation loss when present, otherwise the train loss: the number the Eval tab's tables and default
    /// bar chart rank on (best model = lowest loss). Null only for a crashed run with no metrics row.
    /// </summary>
    [JsonIgnore]
    public double? DisplayLoss => ValLoss ?? TrainLoss;

    /// <summary>
    /// Human label for <see cref="DisplayLoss"/>: <c>"val 6.0428"</c>, <c>"train 6.0631"</c>, or
    /// <c>"no loss"</c> for a crashed run.
    /// </summary>
    [JsonIgnore]
    public string DisplayLossLabel =>
        ValLoss is { } v ? $"val {v:F4}"
        : TrainLoss is { } t ? $"train {t:F4}"
        : "no loss";

    /// <summary>
    /// Total on-disk size, humanised.
    /// </summary>
    [JsonIgnore]
    public string SizeLabel
    {
        // The label is worked out from SizeBytes on every read and is never stored, and JsonIgnore
        // keeps it out of serialized output.
        get
        {
            // Units are binary, 1024-based. Casting GB and MB to long for the thresholds is exact,
            // because 1,073,741,824 and 1,048,576 are whole numbers that a double holds precisely.
            const double MB = 1024.0 * 1024, GB = 1024.0 * 1024 * 1024;
            // The arms go from largest to smallest, so each size takes the biggest unit it
            // reaches. Every division has a double operand; with integer division 1,536 / 1024
            // would give 1 rather than 1.5. Worked numbers: 1,610,612,736 bytes gives "1.50 GB",
            // 1,048,576 gives "1.0 MB", 5,000 gives "5 KB" (4.88 rounded by F0), and 1,023 gives
            // "1023 B". Zero and negative sizes match no threshold and fall through to the byte
            // arm unchanged. The number is formatted with the current culture, so the decimal
            // separator can be a comma.
            return SizeBytes switch
            {
                >= (long)GB => $"{SizeBytes / GB:F2} GB",
                >= (long)MB => $"{SizeBytes / MB:F1} MB",
                >= 1024L => $"{SizeBytes / 1024.0:F0} KB",
                _ => $"{SizeBytes} B",
            };
        }
    }
}
