using System.Text.Json.Serialization;

namespace TORBETEC.Core.Runs;

/// <summary>
/// One token, with what the preview needs to draw it: its id, its text, whether it counts.
/// </summary>
public sealed record MaskedToken
{
    /// <summary>
    /// The id is what the model sees. Text is only for the preview, and Display is drawn from it: "
    /// the" shows as "␣the", and a trailing "\n" shows as "↵".
    /// </summary>
    public int TokenId { get; init; }
    public string Text { get; init; } = string.Empty;

    /// <summary>True when it is a token the model is being asked to predict.</summary>
    public bool IsTarget { get; init; }

    /// <summary>
    /// The text as it should appear — a space or a line break is not visible in a label,
    /// so the two are made visible. The preview draws this.
    /// </summary>
    [JsonIgnore]
    public string Display => Text.Replace(" ", "␣", StringComparison.Ordinal)
        .Replace("\n", "↵", StringComparison.Ordinal);

    /// <summary>
    /// Target tokens are the point of the exercise, so they read as it; context is dimmed,
    /// present but not what the eye is asked for.
    /// </summary>
    [JsonIgnore]
    public double Opacity => IsTarget ? 1.0 : 0.4;
}
