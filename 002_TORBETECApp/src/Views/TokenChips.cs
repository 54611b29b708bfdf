using TORBETEC.Core.Data;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace TORBETEC.App.Views;

// One cell of the tokenizer window. Two ordinary strings and a brush, which is
// enough: the id and the character range are one sentence in the tooltip, not
// two things competing for attention in a cell this size.
public sealed record TokenChip(string Display, string Tooltip, Brush Background);

// What the tokenizing dialog draws, worked out apart from the window.
public static class TokenChips
{
    // Two colours cycled down the line, so a boundary is visible without being loud.
    private static readonly Brush[] Shades =
    [
        new SolidColorBrush(Color.FromArgb(48, 0, 120, 212)),
        new SolidColorBrush(Color.FromArgb(48, 16, 137, 62)),
    ];

    /// <summary>
    /// Partial tokens get their own brush and a dot in place of their piece, so they stand apart
    /// from the alternating shades.
    /// </summary>
    private static readonly Brush Partial = new SolidColorBrush(Color.FromArgb(64, 200, 120, 0));

    public static List<TokenChip> From(EncodedSample sample)
    {
        var list = new List<TokenChip>();
        // Counts every token, partial ones included, so the shade after a partial one still
        // alternates by position.
        var i = 0;
        foreach (var token in sample.Views)
        {
            list.Add(new TokenChip(
                token.IsPartial ? "·" : Visible(token.Piece),
                $"id {token.Id}   {token.Token}   characters {token.Start}..{token.End}",
                token.IsPartial ? Partial : Shades[i % Shades.Length]));
            i++;
        }
        return list;
    }

    // A newline or tab has to be shown, since a token made of one would otherwise
    // be an empty cell with an id in the tooltip.
    private static string Visible(string piece)
        => piece.Replace("\n", "⏎").Replace("\t", "⇥");

    // Said out loud rather than left to be eyeballed: did decoding echo the text
    // back, and how much of the window the sample actually shows.
    public static string Describe(EncodedSample sample)
    {
        // Returned is named only when the sample was cut short; otherwise nothing is appended.
        var truncated = sample.IsTruncated
            ? $" (showing the first {sample.Returned})"
            : string.Empty;
        // For example, 1,200 characters in 300 tokens reads "4.00 characters per token".
        return $"{sample.Count:N0} tokens for {sample.Characters:N0} characters, "
             + $"{sample.CharactersPerToken:0.00} characters per token{truncated}. "
             + (sample.RoundtripOk
                ? "Decoding reproduces the input exactly."
                : "Decoding does not reproduce the input.");
    }
}
