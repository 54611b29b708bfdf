namespace TORBETEC.Core.Sampling;


/// <summary>
/// How a rendered token is cut out of its chip, and how it is read aloud. A leading space cannot be seen in a proportional
/// font, so it is stripped from the chip, and the whitespace that remains is drawn with visible marks.
/// </summary>
public static class TokenSpelling
{
    public const string SpaceMark = "·";
    public const string NothingMark = "∅";

    /// <summary>
    /// Whether the token's spelling starts with a space.
    /// </summary>
    public static bool CarriesLeadingSpace(string text) => text.StartsWith(' ');

    /// <summary>
    /// The token's spelling as shown on its chip: a leading space is dropped, and line breaks, tabs and the remaining
    /// spaces are replaced by visible marks.
    /// </summary>
    public static string Chip(string text)
    {
        // Only one leading space is removed, so "  a" becomes "␣a".
        string body = CarriesLeadingSpace(text) ? text[1..] : text;
        // A token that was only its own separator reads as nothing at all.
        if (body.Length == 0)
        {
            return string.Empty;
        }

        // "\r\n" is replaced first so that one Windows line break shows a single ↵ rather than
        // two.
        return body
            .Replace("\r\n", "↵", StringComparison.Ordinal)
            .Replace("\n", "↵", StringComparison.Ordinal)
            .Replace("\r", "↵", StringComparison.Ordinal)
            .Replace("\t", "⇥", StringComparison.Ordinal)
            .Replace(" ", "␣", StringComparison.Ordinal);
    }

    /// <summary>
    /// What a screen reader says instead of decoding the chip. A carried separator is named first, because on its own the reader
    /// announces one space and a learner cannot tell that apart from the token being one character long.
    /// </summary>
    public static string Spoken(string text)
    {
        if (text.Length == 0)
        {
            return "no character";
        }

        // Bare separators are matched on the raw text because Chip would turn a lone space into an
        // empty string.
        string? separator = text switch
        {
            " " => "space",
            "\n" or "\r" or "\r\n" => "line break",
            "\t" => "tab",
            _ => null,
        };

        if (separator is not null)
        {
            return separator;
        }

        var spoken = "“" + Chip(text) + "”";
        // For example, " cat" is read as "space then “cat”".
        return CarriesLeadingSpace(text) ? "space then " + spoken : spoken;
    }
}
