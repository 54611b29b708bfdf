using System.Text.Json.Serialization;

namespace TORBETEC.Core.Runs;

/// <summary>
/// The strings the render puts around the two sides of a conversation, and around the whole.
///
/// The model does not know what a token is — it sees ids. Everything
/// about a turn in terms of words lives here, at the head of the pipeline where
/// people look at it.
/// </summary>
public sealed record ChatTemplate
{
    /// <summary>
    /// Each default prefix ends in a space so the message text does not run into the label. With
    /// the defaults, MarkerOverhead comes to 6 + 11 + 7 + 2 × 1 = 26 characters.
    /// </summary>
    public string SystemPrefix { get; init; } = "System: ";
    public string UserPrefix { get; init; } = "User: ";
    public string AssistantPrefix { get; init; } = "Assistant: ";

    /// <summary>
    /// Appended after a reply, the marker that tells the eventual server the turn is over
    /// so generation stops.
    /// </summary>
    public string EndOfTurn { get; init; } = "<|end|>";

    /// <summary>Between turns.</summary>
    public string TurnSeparator { get; init; } = "\n";

    /// <summary>Characters the render adds around the message text itself, for logging.</summary>
    [JsonIgnore]
    public int MarkerOverhead
        => UserPrefix.Length + AssistantPrefix.Length + EndOfTurn.Length + (2 * TurnSeparator.Length);
}
