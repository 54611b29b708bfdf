using System.Text.Json.Serialization;

namespace TORBETEC.Core.Runs;

/// <summary>What the masking preview shows for one rendered conversation.</summary>
public sealed record MaskingPreview
{
    public string Rendered { get; init; } = string.Empty;
    public string Prompt { get; init; } = string.Empty;
    public IReadOnlyList<MaskedToken> Tokens { get; init; } = Array.Empty<MaskedToken>();

    /// <summary>
    /// These counts are stored rather than counted from Tokens, so they hold whatever the producer
    /// set. TargetFraction is read as 0–1 because Summary multiplies it by 100, so 0.25 for 30 of
    /// 120 tokens shows as 25%.
    /// </summary>
    public int TokenCount { get; init; }
    public int TargetCount { get; init; }
    public double TargetFraction { get; init; }

    /// <summary>
    /// The conversation was longer than the context and was cut, so it shows here with the fraction.
    /// </summary>
    public bool Truncated { get; init; }

    /// <summary>
    /// When none is given, this holds the default markers.
    /// </summary>
    public ChatTemplate Template { get; init; } = new();

    /// <summary>The tokenizer's kind, for the status line.</summary>
    public string TokenizerKind { get; init; } = string.Empty;

    /// <summary>
    /// One sentence on how the example's loss is counted: this much of the rendered
    /// text is the answer, and the rest is context.
    /// </summary>
    [JsonIgnore]
    public string Summary
        => $"{TargetCount:N0} of {TokenCount:N0} tokens are the answer ({TargetFraction * 100:0}%). " +
           "The rest is context the model sees but is not asked to predict." +
           (Truncated ? " This conversation was longer than the context and was cut." : string.Empty);
}
