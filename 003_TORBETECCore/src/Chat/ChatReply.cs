/*
 * Holds one generated chat reply with its text, timing, stop details, per-token list and the
 * model, sampling options and template it came from. The derived properties carry JsonIgnore, so
 * only stored values are serialized. Summary and Notice read StopReason and Tokens to build text
 * for display, and Notice prefers a notice sent by the engine over one derived here.
 */
using System.Text.Json.Serialization;
using TORBETEC.Core.Runs;
using TORBETEC.Core.Sampling;

namespace TORBETEC.Core.Chat;

public sealed record ChatReply
{
    public string Reply { get; init; } = string.Empty;

    public string Text { get; init; } = string.Empty;

    public string Prompt { get; init; } = string.Empty;

    public int PromptTokens { get; init; }

    public int GeneratedTokens { get; init; }

    public double Seconds { get; init; }

    public double TokensPerSecond { get; init; }

    /// <summary>
    /// Defaults to "length", so a reply whose stop reason is never set counts as RanOutOfRoom and
    /// gets the token-limit notice.
    /// </summary>
    public string StopReason { get; init; } = "length";

    public string StopSequence { get; init; } = string.Empty;

    public string FinishReason { get; init; } = string.Empty;

    public bool StoppedCleanly { get; init; }

    public bool RanIntoNextTurn { get; init; }

    public string TrimmedPartialMarker { get; init; } = string.Empty;

    public int? Seed { get; init; }

    public IReadOnlyList<ReplyToken> Tokens { get; init; } = [];

    public LoadedModelInfo? Model { get; init; }

    public SamplingOptions? Options { get; init; }

    public ChatTemplate? Template { get; init; }

    [JsonIgnore]
    public bool WasCancelled => StopReason == "cancelled";

    [JsonIgnore]
    public bool RanOutOfRoom => StopReason == "length";

    [JsonIgnore]
    public double? MeanConfidence => Tokens.Count > 0 ?
        Tokens.Average(token => token.Probability) : null;

    [JsonIgnore]
    public string Summary
    {
        get
        {
            var confidence = MeanConfidence is { } mean ?
                $", {mean * 100:0}% mean confidence" : string.Empty;

            // Example in an English culture: 120 tokens, 2.5 seconds, 48 per second and mean 0.82
            // give "120 tokens in 2.5s (48/s), 82% mean confidence."
            return $"{GeneratedTokens:N0} tokens in {Seconds:0.0}s " +
                $"({TokensPerSecond:N0}/s){confidence}" +
                (RanOutOfRoom ? ". Cut off at the token limit." : ".");
        }
    }

    [JsonIgnore]
    public string? Notice => EngineNotice ?? StopReason switch
    {
        "length" => "This reply hit the token limit rather than " +
            "finishing. Raise the limit, or the model has not learned to " +
            "stop - the end-of-turn marker has to be part of what " +
            "fine-tuning taught it.",
        "cancelled" =>
            "Stopped. What had been written is kept.",
        _ => null
    };

    /// <summary>
    /// Serialized as "notice" while Notice itself is ignored, so after a round trip only the
    /// engine's text is kept and the rest is rebuilt from StopReason.
    /// </summary>
    [JsonPropertyName("notice")]
    public string? EngineNotice { get; init; }
}
