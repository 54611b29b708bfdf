using System.Text.Json.Serialization;

namespace TORBETEC.Core.Data;

/// <summary>
/// The result of asking whether a piece of text reads as real prose.
/// </summary>
public sealed record QualityReport
{
    /// <summary>
    /// Whether the text is kept in the dataset.
    /// </summary>
    public bool Passed { get; init; }

    /// <summary>
    /// The codes of the rules that rejected the text, empty when it passed.
    /// </summary>
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The reasons again, as plain English sentences.
    /// </summary>
    public IReadOnlyList<string> Explanations { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The measurements the decision was based on.
    /// </summary>
    public QualitySignals Signals { get; init; } = new();

    /// <summary>
    /// The text after cleaning, with page furniture removed.
    /// </summary>
    public string CleanedText { get; init; } = string.Empty;

    /// <summary>
    /// A one line summary of the decision, for display.
    /// </summary>
    [JsonIgnore]
    public string Verdict => Passed
        ? "Kept: this reads as prose."
        : "Dropped: " + string.Join("; ", Explanations);
}
