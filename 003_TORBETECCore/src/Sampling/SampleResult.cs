using System.Text;
using System.Text.Json.Serialization;

namespace TORBETEC.Core.Sampling;
/// <summary>
/// One token the model produced, in the order it was produced.
/// </summary>
public sealed record GeneratedToken
{
    public string Raw { get; init; } = "";

    public IReadOnlyList<TokenCandidate> Alternatives { get; init; } = [];

    public string AlternativesStatus { get; init; } = "unknown";

    /// <summary>The model's own id for it.</summary>
    public int TokenId { get; init; }

    /// <summary>What it reads as.</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>The model's own confidence in this token, as a probability. It decides
    /// <see cref="Confidence" /> and <see cref="Reading" />.</summary>
    public double Probability { get; init; }

    /// <summary>Probability under the distribution the token was drawn from, after the
    /// sampling filters. Kept beside <see cref="Probability" />.</summary>
    public double SamplingProbability { get; init; }

    /// <summary>
    /// Graded on Probability, not SamplingProbability. 0.75 and up is high, 0.35 up to 0.75 is
    /// medium, and the rest is low, so 0.5 reads "medium".
    /// </summary>
    [JsonIgnore]
    public string Confidence => Probability switch
    {
        >= 0.75 => "high",
        >= 0.35 => "medium",
        _ => "low",
    };

    [JsonIgnore]
    public bool StartsWithSpace => TokenSpelling.CarriesLeadingSpace(Text);

    [JsonIgnore]
    public string ChipText => TokenSpelling.Chip(Text);

    /// <summary>
    /// A probability of 0.4231 is written as 42.3%.
    /// </summary>
    [JsonIgnore]
    public string Reading => $"{TokenSpelling.Spoken(Text)} at {Probability * 100:0.0}%";
}

/// <summary>
/// Why generation ended. A sample stopping is information about the model and the settings,
/// not noise, so the run keeps it rather than mapping every end to "Completed".
/// </summary>
public static class StopReason
{
    /// <summary>The token budget was spent. Not a failure: budgets exist so runs end.</summary>
    public const string Length = "length";

    /// <summary>The model produced its own end-of-text token.</summary>
    public const string EndOfText = "end_of_text";

    /// <summary>A stop sequence appeared.</summary>
    public const string StopSequence = "stop_sequence";

    /// <summary>Cancelled from outside before the end was reached.</summary>
    public const string Cancelled = "cancelled";

    /// <summary>The reason as a sentence.</summary>
    public static string Describe(string reason) => reason switch
    {
        Length => "reached the token limit",
        EndOfText => "produced an end-of-text token",
        StopSequence => "hit a stop sequence",
        Cancelled => "was stopped",
        _ => reason,
    };
}
/// <summary>One completed sample: what was said, how it was produced, and how long it took.</summary>
public sealed record SampleResult
{
    /// <summary>The prompt exactly as sent; generation continues from it when it is not empty.</summary>
    public string Prompt { get; init; } = string.Empty;

    /// <summary>The generated text only: the prompt is <em>not</em> in this.
    /// <see cref="FullText" /> gives the whole when that is wanted.</summary>
    public string Text { get; init; } = string.Empty;

    public int PromptTokens { get; init; }

    public int GeneratedTokens { get; init; }

    /// <summary>Wall clock for the whole generation on this device.</summary>
    public double Seconds { get; init; }

    /// <summary>
    /// Stored as given, not worked out from GeneratedTokens and Seconds.
    /// </summary>
    public double TokensPerSecond { get; init; }

    /// <summary>
    /// Why generation stopped, as <see cref="Sampling.StopReason" /> names it. Every result
    /// has one because a sample that stopped is not a sample that ran out.
    /// </summary>
    public string StopReason { get; init; } = Sampling.StopReason.Length;

    /// <summary>The seed the draws were taken from. Null only when it was asked to come from
    /// the system, which is the one way to ask for a run that is not reproducible.</summary>
    public int? Seed { get; init; }

    /// <summary>Every token produced, with its own probability, in order.</summary>
    public IReadOnlyList<GeneratedToken> Tokens { get; init; } = [];

    /// <summary>The model the sample came from, with its step; null when there is no such
    /// record to attach.</summary>
    public LoadedModelInfo? Model { get; init; }

    /// <summary>
    /// The decoding controls that produced <see cref="Text" />, carried beside the text so a
    /// result on its own still reports the seed and the temperature. Null when they were not
    /// recorded.
    /// </summary>
    public SamplingOptions? Options { get; init; }

    /// <summary>The seamless whole: prompt followed by continuation.</summary>
    [JsonIgnore]
    public string FullText => Prompt + Text;

    /// <summary>
    /// With 1234 tokens, 2.46 seconds and 501.6 per second this reads "1,234 tokens in 2.5s
    /// (502/s), reached the token limit" under an English culture. An unknown stop reason is shown
    /// as it is.
    /// </summary>
    [JsonIgnore]
    public string Summary =>
        $"{GeneratedTokens:N0} tokens in {Seconds:0.0}s ({TokensPerSecond:N0}/s), " +
        Sampling.StopReason.Describe(StopReason);

    [JsonIgnore]
    public string Signature =>
        Model is { } info
            ? $"step {info.Step} · {ReproductionSignature.For(Options)}"
            : ReproductionSignature.For(Options);

    [JsonIgnore]
    public string Excerpt => OneLine(this.Text, limit: 160);

    private static string OneLine(string text, int limit)
    {
        var output = new StringBuilder(Math.Min(text.Length, limit + 1));
        var pendingSpace = false;
        foreach (var character in text)
        {
            if (char.IsWhiteSpace(character))
            {
                // Any run of whitespace becomes at most one space, and only between visible
                // characters. Leading whitespace never sets it, and trailing whitespace leaves it
                // set with nothing after it to write it.
                pendingSpace = output.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                // The space counts toward the limit, and it is written before the limit is
                // checked.
                output.Append(' ');
                pendingSpace = false;
            }

            // This is checked only when another visible character is waiting, so the ellipsis
            // appears only when something was cut. 160 visible characters come back whole; 161
            // give the first 160 and "…".
            if (output.Length >= limit)
            {
                return output + "…";
            }

            output.Append(character);
        }

        return output.ToString();
    }
}
