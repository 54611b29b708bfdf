using System.Text.Json;
using TORBETEC.Core.Chat;
using TORBETEC.Core.Json;

namespace TORBETEC.Core.Sampling;

/// <summary>
/// One answer's per-token record, read from the backend reply in the order it
/// was sent, or an empty list when there is nothing there or any part of it
/// is malformed.
///
/// The reading is strict per field value: a missing field, a negative token
/// id, or a missing, non-finite or out-of-range probability on any token or
/// alternative fails the whole read rather than the one token.
/// </summary>
public static class RecordedTokenData
{
    /// <summary>
    /// Reads the per-token record. A JsonException or InvalidOperationException
    /// raised while reading yields an empty list; every other exception
    /// propagates.
    /// </summary>
    public static IReadOnlyList<ReplyToken> Read(JsonElement result)
    {
        // JsonElement accessors throw InvalidOperationException when the element has the wrong
        // kind, for example when result or a line is not an object; the filter turns that into an
        // empty list.
        try { return ReadValidated(result); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return [];
        }
    }

    private static IReadOnlyList<ReplyToken> ReadValidated(JsonElement result)
    {
        // A missing or non-array "tokens" means nothing was recorded, which is not an error.
        if (!result.TryGetProperty("tokens", out var lines)
            || lines.ValueKind != JsonValueKind.Array)
            return [];

        var tokens = new List<ReplyToken>();
        foreach (var line in lines.EnumerateArray())
        {
            // TryGetInt32 fails on fractions and on values beyond int range, so accepted ids run
            // from 0 to int.MaxValue.
            if (!line.TryGetProperty("token_id", out var tokenId)
                || !tokenId.TryGetInt32(out var idValue)
                || idValue < 0)
                return [];
            if (!line.TryGetProperty("text", out var text)
                || text.ValueKind != JsonValueKind.String)
                return [];
            // Both ends are inclusive: 0 and 1 are valid probabilities. A non-number value throws
            // here and is caught in Read.
            if (!line.TryGetProperty("probability", out var probability)
                || !probability.TryGetDouble(out var probabilityValue)
                || !double.IsFinite(probabilityValue)
                || probabilityValue is < 0 or > 1)
                return [];
            if (!line.TryGetProperty("sampling_probability", out var samplingProbability)
                || !samplingProbability.TryGetDouble(out var samplingProbabilityValue)
                || !double.IsFinite(samplingProbabilityValue)
                || samplingProbabilityValue is < 0 or > 1)
                return [];
            // Alternatives are checked entry by entry: a single out-of-range
            // entry fails the whole read, the same way the token's own checks
            // do.
            if (line.TryGetProperty("alternatives", out var alternatives)
                && alternatives.ValueKind == JsonValueKind.Array)
            {
                // Only reached when alternatives is an array; an absent or non-array value skips
                // these checks and leaves it to deserialization.
                foreach (var alternative in alternatives.EnumerateArray())
                {
                    if (!alternative.TryGetProperty("token_id", out var alternativeTokenId)
                        || !alternativeTokenId.TryGetInt32(out var alternativeTokenIdValue)
                        || alternativeTokenIdValue < 0)
                        return [];
                    if (!alternative.TryGetProperty("probability", out var alternativeProbability)
                        || !alternativeProbability.TryGetDouble(out var alternativeProbabilityValue)
                        || !double.IsFinite(alternativeProbabilityValue)
                        || alternativeProbabilityValue is < 0 or > 1)
                        return [];
                }
            }

            // A line that passed the checks above but still fails to
            // deserialize leaves no usable record.
            try
            {
                tokens.Add(JsonSerializer.Deserialize<ReplyToken>(line, TorbetecJson.Wire)!);
            }
            catch (JsonException)
            {
                return [];
            }
        }

        // An empty tokens array also yields an empty list, so callers cannot tell it apart from a
        // failed read.
        return tokens;
    }

    /// <summary>
    /// What one answer's Read produced, copied field by field onto the token
    /// type the sampling side consumes.
    /// </summary>
    public static IReadOnlyList<GeneratedToken> ForSample(
        IReadOnlyList<ReplyToken> values) =>
        [.. values.Select(t => new GeneratedToken
        {
            TokenId = t.TokenId,
            Text = t.Text,
            Raw = t.Raw,
            Probability = t.Probability,
            SamplingProbability = t.SamplingProbability,
            Alternatives = t.Alternatives,
            AlternativesStatus = t.AlternativesStatus
        })];
}
