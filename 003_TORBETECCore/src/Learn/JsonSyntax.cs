using System.Text.RegularExpressions;


namespace TORBETEC.Core.Learn;


/// <summary>A fragment of a JSON document and what kind of piece it is.</summary>
/// <remarks>
/// One fragment's wording is <see cref="Text"/>, verbatim. <see cref="Kind"/> is a plain
/// word rather than an enum so the renderer can map it to a colour without this layer
/// growing to know about MAUI.
/// </remarks>
public sealed record JsonSyntaxPart(string Text, string Kind);

/// <summary>
/// Splits a JSON document into the runs the syntax colouring draws, so the MAUI label
/// and the wiring panel draw the same document the same way. Pure: holds no reference
/// to the UI, so tests run it on any host.
/// </summary>
public static class JsonSyntax
{
    /// <summary>
    /// Matches JSON strings, every number the grammar allows, and the three
    /// words. Ordered so a string's contents, a fractional part, and an exponent are
    /// each taken whole rather than cut in the middle.
    /// </summary>
    private static readonly Regex Tokens = new(
                                                       @"""(?:\\.|[^""\\])*""|-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?|\b(?:true|false|null)\b",
                                               RegexOptions.CultureInvariant,
                                               TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Covers the whole document exactly once, in order.
    /// Whitespace and punctuation come back as "plain" between fragments.
    /// </summary>
    public static IReadOnlyList<JsonSyntaxPart> Split(string text)
    {
        var spans = new List<JsonSyntaxPart>();
        var at = 0;
        try
        {
            // Matches is enumerated lazily, so a timeout can strike after some parts are gathered.
            // The catch discards them.
            foreach (Match token in Tokens.Matches(text))
            {
                if (token.Index > at)
                    spans.Add(new JsonSyntaxPart(text[at..token.Index], "plain"));

                // A quoted string is a key exactly when a ':' follows it; that is the
                // only thing that separates a key from a value at this level.
                var after = token.Index + token.Length;
                var cursor = after;
                // Whitespace is skipped first, so `"a" : 1` still marks "a" as a property.
                while (cursor < text.Length && char.IsWhiteSpace(text[cursor]))
                    cursor++;
                // A token is a string if it opens with a quote, else one of the three words, else
                // a number.
                var kind = token.Value[0] == '"'
                               ? (cursor < text.Length && text[cursor] == ':' ? "property" : "string")
                               : token.Value is "true" or "false" or "null" ? "literal" : "number";
                spans.Add(new JsonSyntaxPart(token.Value, kind));
                at = after;
            }

            if (at < text.Length)
                spans.Add(new JsonSyntaxPart(text[at..], "plain"));
            return spans;
        }
        catch (RegexMatchTimeoutException)
        {
            // One plain part over the whole text keeps the full-coverage promise when matching
            // gives up at its 100 ms limit.
            return [new JsonSyntaxPart(text, "plain")];
        }
    }
}
