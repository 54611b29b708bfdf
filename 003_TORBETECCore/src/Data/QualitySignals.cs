using System.Text.Json.Serialization;

namespace TORBETEC.Core.Data;

/// <summary>
/// Measurements of a piece of text, used to judge whether it reads as prose.
/// </summary>
public sealed record QualitySignals
{
    /// <summary>
    /// The word count before cleaning.
    /// </summary>
    public int OriginalWordCount { get; init; }

    /// <summary>
    /// The character count before cleaning.
    /// </summary>
    public int OriginalCharacterCount { get; init; }

    /// <summary>
    /// The word count after cleaning.
    /// </summary>
    public int WordCount { get; init; }

    /// <summary>
    /// The character count after cleaning.
    /// </summary>
    public int CharacterCount { get; init; }

    /// <summary>
    /// The number of non-empty lines.
    /// </summary>
    public int LineCount { get; init; }

    /// <summary>
    /// The average number of characters per word.
    /// </summary>
    public double MeanWordLength { get; init; }

    /// <summary>
    /// How many symbol-only tokens there are per regular word.
    /// </summary>
    public double SymbolToWordRatio { get; init; }

    /// <summary>
    /// The fraction of tokens that are plain alphabetic words.
    /// </summary>
    public double AlphabeticWordFraction { get; init; }

    /// <summary>
    /// How many common English function words appear.
    /// </summary>
    public int StopwordCount { get; init; }

    /// <summary>
    /// The fraction of lines that start with a bullet or list marker.
    /// </summary>
    public double BulletLineFraction { get; init; }

    /// <summary>
    /// The fraction of lines that end with an ellipsis.
    /// </summary>
    public double EllipsisLineFraction { get; init; }

    /// <summary>
    /// The fraction of lines that repeat another line exactly.
    /// </summary>
    public double DuplicateLineFraction { get; init; }

    /// <summary>
    /// The share of word pairs made by the single most repeated pair.
    /// </summary>
    public double TopBigramFraction { get; init; }

    /// <summary>
    /// The unwanted phrases that were found and stripped out.
    /// </summary>
    public IReadOnlyList<string> BoilerplateMarkers { get; init; } = Array.Empty<string>();

    /// <summary>
    /// How many characters were removed during cleaning.
    /// </summary>
    public int CharactersRemoved { get; init; }

    /// <summary>
    /// The fraction of the original text that was removed.
    /// </summary>
    [JsonIgnore]
    public double RemovedFraction =>
        OriginalCharacterCount <= 0 ? 0 : (double)CharactersRemoved / OriginalCharacterCount;
}
