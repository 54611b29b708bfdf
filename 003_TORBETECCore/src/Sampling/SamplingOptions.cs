using System.Text.Json.Serialization;

namespace TORBETEC.Core.Sampling;

/// <summary>
/// The decoding controls for one generation run: how many tokens to add, how the next
/// token is drawn, and what ends the run.
/// </summary>
public sealed record SamplingOptions
{
    /// <summary>
    /// How many tokens to add at most. Reaching it is one of the ways generation ends
    /// (<see cref="StopReason" />), not the thing every run is made to reach.
    /// </summary>
    public int MaxNewTokens { get; init; } = 200;

    /// <summary>
    /// Divides the logits before sampling. At 0 the sampler stops rolling dice and takes
    /// the single most likely token, which makes the same prompt give the same text every
    /// time; <see cref="IsGreedy" /> reads that as a value rather than asking the caller to
    /// recognise the magic one. At 1 a token is as likely as the model says it is, above 1
    /// the choice is flatter, below 1 the likely tokens get likelier.
    /// </summary>
    public double Temperature { get; init; } = 0.8;

    /// <summary>
    /// Sample from the <c>k</c> most likely tokens rather than the whole vocabulary.<br /><br />
    /// Null and 0 both mean no cut at all: the whole vocabulary is used.
    /// </summary>
    public int? TopK { get; init; } = 40;

    /// <summary>
    /// Keep the most likely tokens whose probabilities <em>add up</em> to at least <c>p</c>,
    /// then stop. Unlike top-k this adapts: where the model is certain the nucleus is small,
    /// where it is unsure it takes as many as it takes.<br /><br />
    /// Null means no nucleus.
    /// </summary>
    public double? TopP { get; init; }

    /// <summary>
    /// Drop any token whose probability is less than <c>p</c> times the most likely token's,
    /// then sample from what survived. Unlike top-p this is measured against the
    /// <em>current</em> top probability rather than as a mass.<br /><br />
    /// Null and 0 both mean off.
    /// </summary>
    public double? MinP { get; init; }

    /// <summary>
    /// The seed for the generator that draws each token. Null takes one from the system,
    /// which makes the run unrepeatable; an integer makes the run reproducible.
    /// </summary>
    public int? Seed { get; init; }

    /// <summary>
    /// Text that ends generation when it appears.
    /// </summary>
    public IReadOnlyList<string> Stop { get; init; } = [];

    /// <summary>Stop when the model produces its own end-of-text token.</summary>
    public bool StopAtEot { get; init; } = true;

    /// <summary>True when these options mean "take the most likely token"; the other
    /// values are inert then.</summary>
    [JsonIgnore]
    public bool IsGreedy => Temperature <= 0;

    /// <summary>The decoding controls as one reading line, for a result header and for copying.</summary>
    [JsonIgnore]
    public string Summary
    {
        get
        {
            // Checked first because at temperature 0 the other controls change nothing, so listing
            // them would mislead.
            if (IsGreedy)
            {
                return "Greedy: always the most likely token, so the same prompt always gives the same text.";
            }

            // Each control appears only when it acts. TopK null or 0 reads as the whole
            // vocabulary, and MinP shows only above 0, but any TopP is shown, so 1 reads as 100%.
            // With 0.8, 40, TopP 0.9 and seed 7 this gives "Temperature 0.8, from the top 40
            // tokens, capped at 90% of the probability mass, seed 7".
            return string.Concat(
                $"Temperature {Temperature:0.##}",
                TopK is > 0 ? $", from the top {TopK} tokens" : ", from the whole vocabulary",
                TopP is { } topP ? $", capped at {topP * 100:0.#}% of the probability mass" : string.Empty,
                MinP is > 0 ? $", dropping anything under {MinP * 100:0.#}% of the likeliest token" : string.Empty,
                Seed is { } seed ? $", seed {seed}" : ", unseeded");
        }
    }

    /// <summary>
    /// What is wrong with these, as readable messages; empty when nothing is.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        // Every failing check adds its message, so the caller sees all the problems at once, not
        // only the first.
        var errors = new List<string>();
        // Both ends are inclusive: 1 and 8192 pass.
        if (MaxNewTokens is < 1 or > 8192)
        {
            errors.Add("The number of new tokens must be between 1 and 8192.");
        }

        if (Temperature is < 0 or > 5)
        {
            errors.Add("Temperature must be between 0 and 5.");
        }

        // 0 passes, since it means no cut; null is not checked.
        if (TopK is < 0)
        {
            errors.Add("Top-k cannot be negative.");
        }

        // Unlike min-p, 0 is rejected here rather than read as off; only null turns the nucleus
        // off.
        if (TopP is { } topP && (topP <= 0 || topP > 1))
        {
            errors.Add("Top-p must be above 0 and at most 1.");
        }

        if (MinP is { } minP && (minP < 0 || minP > 1))
        {
            errors.Add("Min-p must be between 0 and 1.");
        }

        return errors;
    }
}
