namespace TORBETEC.Core.Runs;

/// <summary>
/// Describes a built preference-pair dataset without decoding it.
/// </summary>
public sealed record PreferenceDatasetInfo
{
    /// <summary>The dataset directory.</summary>
    public string Directory { get; init; } = string.Empty;

    /// <summary>The identifier recorded by the builder.</summary>
    public string DatasetId { get; init; } = string.Empty;

    /// <summary>The tokeniser the pairs were encoded with.</summary>
    public string TokenizerId { get; init; } = string.Empty;

    /// <summary>The block size recorded in the manifest.</summary>
    public int BlockSize { get; init; }

    /// <summary>When the dataset was built.</summary>
    public DateTimeOffset CreatedUtc { get; init; }

    /// <summary>Number of usable preference pairs.</summary>
    public int PairCount { get; init; }

    /// <summary>Pairs routed to the training split.</summary>
    public int TrainPairs { get; init; }

    /// <summary>Pairs held back for validation.</summary>
    public int ValPairs { get; init; }

    /// <summary>Total tokens across both examples.</summary>
    public long TotalTokens { get; init; }

    /// <summary>
    /// Mean token count of the preferred answers. Only Summary reads it, rounded to whole tokens,
    /// so 41.6 shows as 42. TeachesLength never uses either mean; it relies on ChosenLongerFraction
    /// instead, because equal means can still hide a length bias. For example, nine pairs with the
    /// chosen answer 5 tokens longer and one with it 45 shorter average out level, yet the fraction
    /// is 0.9.
    /// </summary>
    public double MeanChosenTokens { get; init; }
    /// <summary>
    /// Mean token count of the rejected answers. Summary prints it next to MeanChosenTokens with
    /// the same whole-token rounding.
    /// </summary>
    public double MeanRejectedTokens { get; init; }

    /// <summary>
    /// Fraction of pairs where the chosen answer has more tokens than the
    /// rejected one. Far from 0.5, training learns a length bias rather than
    /// the intended preference, so this is surfaced as a warning.
    /// </summary>
    public double ChosenLongerFraction { get; init; }

    /// <summary>Pairs whose example was clipped to the block.</summary>
    public int TruncatedPairs { get; init; }

    /// <summary>The chat template used to encode the pairs.</summary>
    public ChatTemplate Template { get; init; }

    /// <summary>Problems found while validating the pair file, first few only.</summary>
    public required IReadOnlyList<string> Problems { get; init; }

    /// <summary>Total problems found, which can exceed the recorded sample.</summary>
    public int ProblemCount { get; init; }

    /// <summary>Whether the chosen/rejected split mostly tracks length rather than preference.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool TeachesLength => PairCount > 0 && (ChosenLongerFraction > 0.8 || ChosenLongerFraction < 0.2);

    /// <summary>One-line description for the notes panel.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Summary =>
        $"{PairCount:N0} pairs ({TrainPairs:N0} to train on, {ValPairs:N0} held back). " +
        $"Preferred answers average {MeanChosenTokens:0} tokens, rejected ones {MeanRejectedTokens:0}" +
        (ProblemCount > 0 ? $", {ProblemCount:N0} line(s) skipped" : string.Empty) + ".";

    /// <summary>Warning line when the length bias is large, otherwise null.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Warning => TeachesLength
        ? $"The preferred answer is the longer one in {ChosenLongerFraction * 100:0}% of pairs. A " +
          "model trained on this will learn to prefer that length rather than the judgement you meant to teach."
        : null;
}
