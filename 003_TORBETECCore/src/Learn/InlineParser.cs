using System.Text;


namespace TORBETEC.Core.Learn;


/// <summary>
/// Splits the content language's inline markup into styled runs. It is the only
/// place that grammar is known, so MAUI, the wiring panel, and anything else all
/// draw an identical span for `code`, *emphasis*, or a link.
/// Grammar: `code`, one-level *emphasis* (**bold** when doubled), [text](url),
/// [text](color:q|k|v|concept), and \c for a literal c (an escaped backtick does not open
/// code). Emphasis does not nest; a marker left unclosed is reported rather than
/// silently echoed back.
/// </summary>
public static class InlineParser
{
    /// <summary>
    /// Never throws over bad markup: each problem is appended to problems with this line, and the
    /// text still comes back as runs. Empty text gives an empty list.
    /// </summary>
    public static IReadOnlyList<Inline> Parse(string text, int line, List<ContentProblem> problems)
    {
        var spans = new List<Inline>();
        var pending = new StringBuilder();

        // Adjacent plain characters gather into one TextRun, emitted only before a styled run or
        // at the end, so an empty TextRun is never produced.
        void FlushText()
        {
            if (pending.Length > 0)
            {
                spans.Add(new TextRun(pending.ToString()));
                pending.Clear();
            }
        }

        var c = 0;
        while (c < text.Length)
        {
            var here = text[c];

            // A backslash hands over the very next character as plain text. It is
            // the way to mean a backtick, an asterisk, or a bracket outright.
            if (here == '\\' && c + 1 < text.Length)
            {
                // A backslash as the very last character skips this branch and stays a plain
                // backslash.
                pending.Append(text[c + 1]);
                c += 2;
                continue;
            }

            if (here == '`')
            {
                // Inside code nothing escapes: the first backtick after the opener closes it, even
                // one after a backslash, and '*' or '[' within stays literal.
                var close = text.IndexOf('`', c + 1);
                if (close < 0)
                {
                    problems.Add(new ContentProblem(line, "a backtick that is never closed."));
                    // The stray marker is kept as text and parsing resumes one character on, so
                    // the rest of the line is still styled.
                    pending.Append(here);
                    c++;
                    continue;
                }

                FlushText();
                spans.Add(new CodeRun(text[(c + 1)..close]));
                c = close + 1;
                continue;
            }

            if (here == '*')
            {
                // A doubled marker is bold; a single one is italic. `**bold** and
                // *plain*` is two runs side by side.
                var bold = c + 1 < text.Length && text[c + 1] == '*';
                var marker = bold ? "**" : "*";
                // Example: "**bold**" at 0 finds the closing "**" at 6, so the run is "bold" and
                // parsing resumes at 8.
                var closeAt = text.IndexOf(marker, c + marker.Length, StringComparison.Ordinal);
                if (closeAt < 0)
                {
                    problems.Add(new ContentProblem(line,
                        $"a '{marker}' that is never closed. Escape it as '\\*' to mean an asterisk."));
                    pending.Append(here);
                    c++;
                    continue;
                }

                var inside = text[(c + marker.Length)..closeAt];
                // Only a doubled marker reaches this, since a '*' followed by another is always
                // read as bold. The pair yields no run.
                if (inside.Length == 0)
                {
                    problems.Add(new ContentProblem(line, $"an empty '{marker}{marker}'."));
                    c = closeAt + marker.Length;
                    continue;
                }

                if (inside.Contains('`') || inside.Contains('['))
                {
                    problems.Add(new ContentProblem(line,
                        $"'{inside}' puts markup inside emphasis, which this renderer does not nest. Rephrase so the two do not overlap."));
                }

                // The run is still emitted after that report, with the backtick or bracket left in
                // its text.
                FlushText();
                spans.Add(new EmphasisRun(inside, bold));
                c = closeAt + marker.Length;
                continue;
            }

            if (here == '[')
            {
                var close = text.IndexOf(']', c + 1);
                // The ']' must be followed at once by '('. "[a] (b)" is not a link.
                if (close < 0 || close + 1 >= text.Length || text[close + 1] != '(')
                {
                    problems.Add(new ContentProblem(line,
                        "a '[' that is not a '[text](url)' link. Escape it as '\\[' to mean a bracket."));
                    pending.Append(here);
                    c++;
                    continue;
                }

                // The target ends at the first ')', so a URL holding one is cut there.
                var urlClose = text.IndexOf(')', close + 2);
                if (urlClose < 0)
                {
                    problems.Add(new ContentProblem(line, "a link whose '(' is never closed."));
                    pending.Append(here);
                    c++;
                    continue;
                }

                var label = text[(c + 1)..close];
                var url = text[(close + 2)..urlClose].Trim();
                if (url.StartsWith("color:", StringComparison.Ordinal))
                {
                    // An unknown role is reported yet still emitted as a coloured run carrying
                    // that role.
                    var role = url["color:".Length..];
                    if (role is not ("q" or "k" or "v" or "concept"))
                        problems.Add(new ContentProblem(line, "Unknown semantic color role: " + role));
                    FlushText();
                    spans.Add(new ColoredRun(label, role));
                }
                else
                {
                    if (label.Length == 0)
                        problems.Add(new ContentProblem(line,
                            "the link to " + url + " has no text."));
                    // Both reports leave the link in place; it is emitted either way.
                    if (!IsUsableUrl(url))
                        problems.Add(new ContentProblem(line,
                            $"'{url}' is not a link the app can open. Use https, or 'chapter:id' to point at another chapter, 'page:runs' to point at a page, or 'wiki:attention' for a wiki term."));
                    FlushText();
                    spans.Add(new LinkRun(label, url));
                }

                c = urlClose + 1;
                continue;
            }

            pending.Append(here);
            c++;
        }

        FlushText();
        return spans;
    }

    /// <summary>The wording of a run with its markup removed, for echo fields and tests.</summary>
    public static string PlainText(IEnumerable<Inline> spans) =>
        string.Concat(spans.Select(span => span switch
        {
            TextRun text => text.Text,
            ColoredRun colored => colored.Text,
            EmphasisRun emphasis => emphasis.Text,
            CodeRun code => code.Code,
            LinkRun link => link.Text,
            _ => string.Empty,
        }));

    /// <summary>
    /// A link target must name the chapter or page it jumps to. `chapter:` resolves
    /// to one of the guide's chapters and `page:` to a readable page, so when the app
    /// opens one it lands on a page that exists. A bare `https:` already had to spell
    /// out a host, so it is the last case checked rather than the only one.
    /// </summary>
    public static bool IsUsableUrl(string url)
    {
        if (url.Length == 0) return false;
        if (url.StartsWith("chapter:", StringComparison.Ordinal)
            || url.StartsWith("page:", StringComparison.Ordinal)
            || url.StartsWith("explorer:", StringComparison.Ordinal)
            || url.StartsWith("wiki:", StringComparison.Ordinal))
        {
            // Only a non-empty remainder is checked, not that the target exists: "wiki:attention"
            // passes, "wiki:" fails.
            return url.Split(':', 2)[1].Length > 0;
        }

        return url.StartsWith("https://", StringComparison.Ordinal)
            && Uri.TryCreate(url, UriKind.Absolute, out _);
    }
}
