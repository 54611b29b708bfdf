namespace TORBETEC.Core.Chat;

using System.Text.Json.Serialization;
using TORBETEC.Core.Sampling;

/// <summary>One token of a reply, with what the model considered before choosing it.</summary>
public sealed record ReplyToken
{
    /// <summary>Gets the vocabulary id.</summary>
    public int TokenId { get; init; }

    /// <summary>Gets the decoded text the token contributed, used as-is when assembling the reply.</summary>
    /// <remarks>
    /// An empty value is normal and means nothing - a token can join the next one rather than standing
    /// on its own - so callers show it rather than filter it.
    /// </remarks>
    public string Text { get; init; } = string.Empty;

    /// <summary>Gets the token in the tokenizer's own vocabulary form, where that differs from its decoded text.</summary>
    public string Raw { get; init; } = string.Empty;

    /// <summary>Gets the probability the model itself gave this token.</summary>
    public double Probability { get; init; }

    /// <summary>Gets the probability sampling gave this token once the sampling settings had been applied.</summary>
    public double SamplingProbability { get; init; }

    /// <summary>Gets the top candidates the model scored, empty when unreported.</summary>
    public IReadOnlyList<TokenCandidate> Alternatives { get; init; } = [];

    /// <summary>Gets the state of <see cref="Alternatives"/>, for example <c>verified</c>, <c>not_captured</c>, <c>unavailable</c> or <c>error</c>.</summary>
    public string AlternativesStatus { get; init; } = "unknown";

    /// <summary>Gets a value indicating whether <see cref="Text"/> stopped arriving part way through, as when the reply budget ran out.</summary>
    public bool TextTruncated { get; init; }

    /// <summary>Gets how likely the model rated this token, as a percentage for display.</summary>
    [JsonIgnore]
    public string ProbabilityLabel => Probability >= 0.001 ? $"{Probability * 100:0.0}%" : "<0.1%";

    /// <summary>Gets a value indicating whether any alternatives accompanied this token.</summary>
    [JsonIgnore]
    public bool HasAlternatives => Alternatives.Count > 0;

    /// <summary>Gets a value indicating whether the sampling settings noticeably changed this token's probability from the model's own.</summary>
    [JsonIgnore]
    public bool WasReshapedBySettings => Math.Abs(SamplingProbability - Probability) > 0.01;

    /// <summary>Gets the probability sampling gave the token, formatted, for when it differs from the model's own.</summary>
    [JsonIgnore]
    public string SamplingProbabilityLabel =>
        SamplingProbability >= 0.001 ? $"{SamplingProbability * 100:0.0}%" : "<0.1%";

    /// <summary>Gets the reported alternative with the highest probability, or null when none were reported.</summary>
    [JsonIgnore]
    public TokenCandidate? BestCandidate
    {
        // On a probability tie, MaxBy keeps the first such alternative in list order.
        get => Alternatives.Count == 0 ? null : Alternatives.MaxBy(candidate => candidate.Probability);
    }

    /// <summary>Gets a value indicating whether the model thought another token more likely than the one chosen.</summary>
    [JsonIgnore]
    public bool LostToTheDraw
    {
        get
        {
            var best = BestCandidate;
            // Only a different token with a strictly higher probability counts: with the chosen
            // token at 0.30 and another at 0.45 this is true, while a tie at 0.30 is not.
            return best is not null && best.TokenId != TokenId && best.Probability > Probability;
        }
    }

    /// <summary>Gets how sure the model was of this token, by its own reckoning: <c>high</c>, <c>medium</c> or <c>low</c>.</summary>
    [JsonIgnore]
    public string Confidence => Probability >= 0.75 ? "high" : Probability >= 0.35 ? "medium" : "low";

    /// <summary>Gets the alternatives other than the one chosen, for contrasting against it.</summary>
    [JsonIgnore]
    public IEnumerable<TokenCandidate> OtherCandidates =>
        Alternatives.Where(candidate => candidate.TokenId != TokenId);

    /// <summary>Explains how this token relates to the alternative the model scored highest.</summary>
    /// <param name="topK">The top-k setting in effect, if any, so the explanation can account for which tokens were even eligible.</param>
    /// <returns>A sentence, or an empty string when there is nothing to explain.</returns>
    public string WhyChosen(int? topK = null)
    {
        var best = BestCandidate;
        // With no alternatives there is nothing to compare against, so callers get an empty string
        // rather than a note about top-k.
        if (best is null || Alternatives.Count == 0)
        {
            return string.Empty;
        }

        // The top-k note is appended whichever explanation follows.
        var filtering = FilterNote(topK);
        if (!LostToTheDraw)
        {
            // Also reached when another token tied the chosen one, since a tie is not treated as
            // losing.
            return $"This was also the token the model scored highest.{filtering}";
        }

        return $"“{best.Display}” scored higher, at {best.ProbabilityLabel}. Sampling does " +
               $"not have to take the highest score: it draws from them, so a lower-scoring token can win, and this time one did." + filtering;
    }

    /// <summary>Describes how top-k, when set, decided which alternatives were even available.</summary>
    /// <param name="topK">The top-k setting in effect, if any.</param>
    /// <returns>A sentence beginning with a space.</returns>
    private string FilterNote(int? topK)
    {
        // Null, zero and negative values all read as top-k being off.
        if (topK is null or <= 0)
        {
            return " Top-k is off, so every token in the vocabulary was available.";
        }

        // Compares only the number of listed alternatives with topK: 5 listed under top-k 10 gives
        // the first sentence, 5 listed under top-k 3 the second.
        return Alternatives.Count <= topK
            ? $" Top-k of {topK} did not remove any of these - every candidate listed was still " + "available."
            : $" Only the top {topK} were in play; the ones ranked below that could not be chosen at " + "all.";
    }
}
