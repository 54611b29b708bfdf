namespace TORBETEC.Core.Sampling;

/// <summary>
/// Decides whether the token-by-token view can be offered for a request. Recording the distribution at every position
/// costs time and space in the reply, so it is only done up to a fixed number of tokens.
/// </summary>
public static class TokenInspection
{
    /// <summary>The largest number of tokens the token-by-token view is shown for.</summary>
    public const int Limit = 512;

    /// <summary>
    /// An empty request cannot be inspected, and exactly 512 tokens still can.
    /// </summary>
    public static bool CanInspect(int tokenCount) => tokenCount is > 0 and <= Limit;

    public static string? WhyNot(int requestedTokens)
    {
        // Only counts above the limit get a reason. Zero and 512 itself both return null.
        if (requestedTokens <= Limit)
        {
            return null;
        }

        return $"Asking for more than {Limit:N0} new tokens turns the token-by-token view off. Recording "
            + "what was possible at every position costs time on the card and space in the reply, and a passage that long is not read one token at a time. Lower the limit to see the chips.";
    }
}
