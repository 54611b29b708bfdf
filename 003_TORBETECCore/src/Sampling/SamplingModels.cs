/*
 * Records that carry scoring and sampling results: a score for each token with display helpers, a
 * score for a whole text with a one-line summary, the outcome of an unload, and one streamed chunk
 * of generated text. The properties marked JsonIgnore are worked out from the other properties and
 * are left out of serialized output.
 */
using System.Text.Json.Serialization;

namespace TORBETEC.Core.Sampling;

public sealed record TokenScore
{
    public int TokenId { get; init; }

    public string Text { get; init; } = string.Empty;

    public double? Probability { get; init; }

    public double? SurprisalBits { get; init; }

    public int? Rank { get; init; }

    /// <summary>
    /// Only spaces and line feeds get marks here, so a carriage return or a tab passes through
    /// unchanged.
    /// </summary>
    [JsonIgnore] public string Display => Text.Replace(" ", "␣").Replace("\n", "↵");

    /// <summary>
    /// Surprisal in bits is bucketed by the upper bounds 1, 4 and 8. For example, 3.2 bits falls
    /// under 4 and reads "plausible", while exactly 8 reads "shocking".
    /// </summary>
    [JsonIgnore]
    public string Surprise => SurprisalBits is null
        ? "none"
        : SurprisalBits < 1.0
            ? "expected"
            : SurprisalBits < 4.0
                ? "plausible"
                : SurprisalBits < 8.0
                    ? "surprising"
                    : "shocking";
}

public sealed record TextScore
{
    public IReadOnlyList<TokenScore> Tokens { get; init; } = [];
    public int TokenCount { get; init; }
    public int PredictedTokens { get; init; }
    public double MeanSurprisalBits { get; init; }
    public double Perplexity { get; init; }
    public double TotalSurprisalBits { get; init; }
    public bool Truncated { get; init; }
    public int BlockSize { get; init; }     // the context window the model was cut to
    public LoadedModelInfo Model { get; init; }

    /// <summary>
    /// The note about the context window is added only when Truncated is set, and it quotes
    /// BlockSize.
    /// </summary>
    [JsonIgnore]
    public string Summary =>
        $"perplexity {Perplexity:0.0}, {MeanSurprisalBits:0.00} bits per token " +
        $"over {PredictedTokens:N0} predictions" +
        (Truncated ? $" (cut to the model's {BlockSize:N0} token context)" : string.Empty);
}

public sealed record ModelUnloadResult
{
    public bool Unloaded { get; init; }
}

public sealed record SampleChunk
{
    public string Text { get; init; } = string.Empty;
    public int TokenId { get; init; }
    public double Probability { get; init; }
}
