using System.Globalization;

namespace TORBETEC.Core.Sampling;

/// <summary>
/// How the conversation so far relates to the space the model was built to
/// work in, and what a reply then costs. A figure is shown, or nothing is.
/// </summary>
/// <param name="PromptTokens">Tokens the app would send, measured by the
/// backend itself.</param>
/// <param name="ReplyLimit">The reply limit, where one is set. Zero when it is
/// not.</param>
/// <param name="BlockSize">The model's space per chat, or zero when the model
/// has not said.</param>
public readonly record struct ContextUse(
    int PromptTokens,
    int ReplyLimit,
    int BlockSize)
{
    /// <summary>False when the model did not report a space it can show for.
    /// A partial figure never appears: either both halves of the comparison
    /// are known, or neither is.</summary>
    public bool IsKnown => BlockSize > 0;
    /// <summary>
    /// Tokens the conversation needs together with a full reply.
    ///
    /// Compared against BlockSize, which is the model's space per chat. A
    /// conversation whose prompt alone is past the space measures PromptTokens
    /// against that same space, because AlreadySliding replaces the
    /// prompt-and-reply notice rather than adding to it.
    /// </summary>
    public int Needed => PromptTokens + ReplyLimit;
    /// <summary>
    /// How far the conversation has filled its space, 0 to 1, without the
    /// reply.
    ///
    /// It measures the prompt against the space, so a long prompt fills the
    /// indicator even before any reply is counted, and it reaches a full bar
    /// once PromptTokens reaches the space.
    /// </summary>
    public double Fraction => !IsKnown
        ? 0d
        : Math.Clamp((double)PromptTokens / BlockSize, 0d, 1d);

    /// <summary>
    /// The prompt alone measured against the space, as "P of N tokens", or the
    /// prompt alone as "P tokens" when the space is not known.
    /// </summary>
    public string Label => IsKnown
        ? PromptAgainstSpaceDetail
        : PromptTokens.ToString("N0", CultureInfo.InvariantCulture) + " tokens";

    /// <summary>
    /// Only the prompt against the space; the reply limit is not in this text. PromptTokens 1234
    /// and BlockSize 4096 give "1,234 of 4,096 tokens".
    /// </summary>
    private string PromptAgainstSpaceDetail =>
        PromptTokens.ToString("N0", CultureInfo.InvariantCulture) + " of "
        + BlockSize.ToString("N0", CultureInfo.InvariantCulture) + " tokens";
    /// <summary>
    /// Which of the three situations this is. Fits when the prompt and a full
    /// reply fit the space, or when the space is not known; WillSlide when only
    /// the prompt fits; AlreadySliding when the prompt alone is past the space.
    /// </summary>
    public ContextPressure Pressure
    {
        get
        {
            // An unknown space counts as Fits, which keeps Notice null, so no warning appears
            // without a figure behind it.
            if (!IsKnown) return ContextPressure.Fits;
            // With BlockSize 4096 and a prompt of 3000, a reply limit of 1500 makes Needed 4500
            // and gives WillSlide; a reply limit of 0 gives Fits. A prompt of exactly 4096 still
            // counts as fitting.
            if (PromptTokens <= BlockSize) return Needed <= BlockSize
                ? ContextPressure.Fits
                : ContextPressure.WillSlide;
            // A prompt past the space gives this state whatever the reply limit is.
            return ContextPressure.AlreadySliding;
        }
    }

    /// <summary>
    /// What the dialog says, and one sentence about what each choice costs.
    /// Null when there is nothing to say: an unknown space, or a conversation
    /// that fits.
    /// </summary>
    public string? Notice => Pressure switch
    {
        ContextPressure.WillSlide =>
            "The prompt fits, but the prompt and a full reply together do not: "
            + $"{Needed:N0} tokens against a window of {Window}. Once it fills, "
            + "the model loses the start of the conversation while it is still writing. "
            + "Lower the reply limit, or start a new conversation.",

        ContextPressure.AlreadySliding =>
            "This conversation is longer than the model can hold. It sees only the last "
            + $"{Window} and the older turns are outside its view - the system message "
            + "first, because it is at the front. The reply will look normal; it is "
            + "simply written without them. Start a new conversation, or shorten what "
            + "is in this one.",

        _ => null
    };

    /// <summary>
    /// Invariant culture, so 8192 is always written "8,192 tokens", whatever the user's locale.
    /// </summary>
    private string Window => BlockSize.ToString("N0", CultureInfo.InvariantCulture) + " tokens";
}
