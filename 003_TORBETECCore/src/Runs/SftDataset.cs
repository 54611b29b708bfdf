using System.Text.Json.Serialization;

namespace TORBETEC.Core.Runs;

/// <summary>
/// A supervised-fine-tuning dataset: its tokens, the tokens the loss is
/// taken on, and how its conversations are split between training and
/// validation.
/// </summary>
public sealed record SftDatasetInfo
{
    /// <summary>The folder the dataset was written to, so a run
    /// can be pointed at it afterwards.</summary>
    public string Directory { get; init; } = string.Empty;

    /// <summary>An identifier of the dataset's content, so a run records
    /// which examples it was trained on.</summary>
    public string DatasetId { get; init; } = string.Empty;

    /// <summary>The encoder the conversations were rendered with.</summary>
    public string TokenizerId { get; init; } = string.Empty;

    /// <summary>The element type of the token stream.</summary>
    public string Dtype { get; init; } = string.Empty;

    /// <summary>The number of tokens per block.</summary>
    public int BlockSize { get; init; }

    /// <summary>When the dataset was written.</summary>
    public DateTimeOffset CreatedUtc { get; init; }

    /// <summary>How many conversations were kept.</summary>
    public int ExampleCount { get; init; }

    /// <summary>How many of them are trained on.</summary>
    public int TrainExamples { get; init; }

    /// <summary>How many are held back for validation.</summary>
    public int ValExamples { get; init; }

    /// <summary>Every token in every kept block.</summary>
    public long TotalTokens { get; init; }

    /// <summary>The tokens the loss is taken on.</summary>
    public long TotalTargets { get; init; }

    /// <summary>The share of tokens that are targets.</summary>
    public double TargetFraction { get; init; }

    /// <summary>Tokens in the shortest conversation.</summary>
    public int ShortestExample { get; init; }

    /// <summary>Tokens in the longest one.</summary>
    public int LongestExample { get; init; }

    /// <summary>Mean tokens per conversation.</summary>
    public double MeanExample { get; init; }

    /// <summary>Conversations cut to fit a block.</summary>
    public int TruncatedExamples { get; init; }

    /// <summary>The chat template the turns were framed with.</summary>
    public ChatTemplate Template { get; init; }

    /// <summary>One message per skipped example or source line.</summary>
    public IReadOnlyList<string> Problems { get; init; } = Array.Empty<string>();

    /// <summary>How many examples or source lines were skipped.</summary>
    public int ProblemCount { get; init; }

    /// <summary>
    /// Summary is derived from the other properties, so it is left out of the JSON. A
    /// TargetFraction of 0.42 prints as "42%".
    /// </summary>
    [JsonIgnore]
    public string Summary => $"{ExampleCount:N0} conversations " +
        $"({TrainExamples:N0} to train on, {ValExamples:N0} held back), " +
        $"{TotalTargets:N0} of {TotalTokens:N0} tokens are the answer " +
        $"({TargetFraction * 100:0}%)" +
        (ProblemCount > 0 ? $", {ProblemCount:N0} line(s) skipped" : string.Empty) +
        (TruncatedExamples > 0 ? $", {TruncatedExamples:N0} cut to fit" : string.Empty) +
        ".";
}

/// <summary>
/// What a completed instruction-tuning run reports back.
/// </summary>
public sealed record SftResult
{
    /// <summary>Optimizer steps taken.</summary>
    public int Steps { get; init; }

    /// <summary>Conversations iterated, counted with repeats.</summary>
    public long ExamplesSeen { get; init; }

    /// <summary>The answer tokens the loss was taken on.</summary>
    public long TargetTokensSeen { get; init; }

    /// <summary>Epochs, as passes over the answer tokens.</summary>
    public double Passes { get; init; }

    /// <summary>The lowest held-back-conversation loss seen, or
    /// <c>null</c> when the dataset had no held-back conversations.</summary>
    public double? BestValLoss { get; init; }

    /// <summary>The dataset the run trained on.</summary>
    public SftDatasetInfo? Dataset { get; init; }

    /// <summary>
    /// Passes prints with at most one decimal, so 2.34 shows as "2.3". The loss clause appears only
    /// when BestValLoss has a value.
    /// </summary>
    [JsonIgnore]
    public string Summary => $"{Steps:N0} steps over {ExamplesSeen:N0} conversations " +
        $"({Passes:0.#} passes), {TargetTokensSeen:N0} answer tokens" +
        (BestValLoss is { } loss ? $", best held-back loss {loss:0.000}" : string.Empty) +
        ".";
}

/// <summary>A pretraining run sized for the text it is about to read.</summary>
/// <param name="Steps">Suggested number of optimizer steps.</param>
/// <param name="MicroBatch">Sequences per micro-batch.</param>
/// <param name="TargetTokens">Tokens read per optimizer step.</param>
public sealed record SmallRunSuggestion(int Steps, int MicroBatch, int TargetTokens);

/// <summary>
/// What to say, and what to budget for, before training text that is small
/// next to the model.
/// </summary>
public static class TrainingAdvice
{
    /// <summary>
    /// Whether the corpus is small enough that a big model would end up
    /// memorising it: fewer than ten thousand tokens, no held-back text to
    /// show it is not, many epochs, or fewer than twenty conversations.
    /// </summary>
    public static bool NeedsWarning(
        long tokens, long validation, long effectiveTokens, int? examples = null) =>
        tokens < 10_000
        || validation == 0
        || effectiveTokens > Math.Max(1, tokens) * 10d
        || (examples is { } n && n < 20);

    /// <summary>
    /// A step count and micro-batch that make sense for a text of this size.
    /// The tokens per step are the size of the text, capped at 4096, but
    /// never fewer than one block; the steps cover the text about three
    /// times, between 10 and 200 of them.
    /// </summary>
    public static SmallRunSuggestion Suggest(long tokens, int blockSize)
    {
        // The cast to int cannot overflow because the inner value is at most 4,096. The block size
        // wins over the cap, so a block larger than 4,096 sets the step size. With 100 tokens and
        // a 512-token block this gives 512. With 2,000 tokens it gives 2,000.
        var targetTokens = Math.Max(blockSize, (int)Math.Min(4096, Math.Max(1, tokens)));
        // The arithmetic runs in double, so three times a very large token count cannot overflow.
        // The step count is ceil(3 × tokens / targetTokens), kept between 10 and 200. With 50,000
        // tokens and 4,096 per step that is ceil(36.6) = 37 steps. With 2,000 tokens it is 3,
        // raised to the floor of 10, so a small text is covered well over three times.
        var steps = (int)Math.Clamp(Math.Ceiling((double)3 * Math.Max(1, tokens) / targetTokens), 10, 200);
        // The micro-batch is always one sequence.
        return new SmallRunSuggestion(steps, 1, targetTokens);
    }

    /// <summary>
    /// Whether the last twenty evaluation losses are finite, each already
    /// below 0.01, and within 0.0001 of each other: the model is no longer
    /// getting better, and is close to zero.
    /// </summary>
    public static bool LowLossPlateau(IEnumerable<double> losses)
    {
        // Fewer than twenty recorded losses never count as a plateau, because the length check
        // below fails. A NaN or infinite loss anywhere in the window rules it out.
        var array = losses.TakeLast(20).ToArray();
        return array.Length == 20
            && array.All(v => double.IsFinite(v) && v >= 0 && v < 0.01)
            && array.Max() - array.Min() < 0.0001;
    }
}

/// <summary>How much memory and disk one captured run is estimated to take,
/// checked against what the machine and the output folder have free before
/// committing to it.</summary>
/// <param name="Ram">Host memory, in bytes, the captured run is expected to need.</param>
/// <param name="Device">Accelerator memory, in bytes, needed when the run
/// trains on one; not needed on a CPU-only run.</param>
/// <param name="Disk">Output-folder space, in bytes: twice the optimizer
/// state plus a margin.</param>
public sealed record TrainingCaptureBudget(long Ram, long Device, long Disk)
{
    /// <summary>From a training run's own <see cref="RunConfig"/>, using
    /// <see cref="TrainingMemory"/>'s estimate for the model, plus the
    /// tensors the run holds beyond it.</summary>
    /// <param name="extraTensorBytes">Stored bytes the run will hold beyond
    /// the model itself, such as an instruction-tuning run's pre-tokenised
    /// corpus and its per-token target mask.</param>
    public static TrainingCaptureBudget Estimate(RunConfig config, long extraTensorBytes)
    {
        // A negative value would shrink both memory budgets below the model's own estimate.
        if (extraTensorBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(extraTensorBytes));
        }

        var modelTotal = TrainingMemory.Estimate(config).Total;
        // RAM gets a 2 MiB margin (2L << 20) on top of the extra tensors. checked makes a huge
        // input throw OverflowException instead of wrapping to a small budget.
        var extra = checked(extraTensorBytes + (2L << 20));
        // Disk is twice the optimizer state plus 5 MiB (4 MiB + 1 MiB). For example, 100 MiB of
        // optimizer state needs 205 MiB.
        var disk = checked((2L * config.Model.OptimizerStateBytes) + (4L << 20) + (1L << 20));
        // Device memory gets the model and the extra tensors, but not the 2 MiB RAM margin.
        return new TrainingCaptureBudget(checked(modelTotal + extra), checked(modelTotal + extraTensorBytes), disk);
    }

    /// <summary>
    /// Whether this would fit on what the machine and the output folder
    /// report free, given whether the run will train on an accelerator. RAM
    /// and disk are always needed; device memory only on a GPU run.
    /// </summary>
    public bool Fits(long? availableRam, long? availableDevice, long? availableDisk, bool gpu) =>
        availableRam is { } ram && ram >= Ram
        && availableDisk is { } disk && disk >= Disk
        && (!gpu || availableDevice is { } device && device >= Device);
}
