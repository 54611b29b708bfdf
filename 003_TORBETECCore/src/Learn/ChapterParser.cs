/*
 * Turns one chapter's text into a Chapter: the front matter's key/value pairs fill its fields, and
 * the body becomes a list of blocks. Parse normalises line endings and splits the text into lines.
 * ReadFrontMatter then returns the index where the body starts, and ReadBlocks walks from there.
 * ReadBlocks picks a reader by each line's opening characters, and every reader returns the index
 * of the next unread line. Directives find their closing line first, and a callout's body is read
 * by a nested ReadBlocks call limited to that range. Every step adds to one shared problem list,
 * with 1-based line numbers, instead of stopping, so a Chapter is built even from broken input.
 */
using System.Text;

namespace TORBETEC.Core.Learn;

/// <summary>
/// Reads one chapter, written in a small markdown dialect, into the block
/// model the Learn area already renders.
///
/// This reads blocks, and inside a block it reads emphasis, and that is the
/// whole of it. It does not parse markdown properly.
///
/// Three things it does refuse. A callout inside a callout, because one
/// level is what the design allows. A ':::' block it does not know. And a
/// chapter marked ready with nothing in it, which is a chapter the author
/// forgot to write.
/// </summary>
public static class ChapterParser
{
	/// <summary>
	/// Keys are matched exactly, so 'Title' or 'Status' is reported as unknown and its value is
	/// dropped.
	/// </summary>
	private static readonly string[] KnownKeys = ["id", "number", "title", "summary", "minutes", "status"];

	private const string FrontMatterFence = "---";
	private const string DirectiveFence = ":::";
	private const string CodeFence = "```";
	private const string DividerLine = "***";

	/// <summary>
	/// Problems go into the returned Chapter next to the content. fallbackId is used only when 'id'
	/// is missing or empty, and the title falls back to the id.
	/// </summary>
	public static Chapter Parse(string source, string? fallbackId = null)
	{
		var problems = new List<ContentProblem>();
		// Because line endings are normalised first, array index i is always reported as line i +
		// 1.
		var lines = Split(source);
		var (front, bodyStarts) = ReadFrontMatter(lines, problems);
		var blocks = ReadBlocks(lines, bodyStarts, lines.Length, problems, insideCallout: false);

		// Value treats an empty value as missing, so a bare 'id:' line falls through to
		// fallbackId.
		var id = Value(front, "id") ?? fallbackId ?? string.Empty;
		if (id.Length == 0) problems.Add(new ContentProblem(1, "the front matter has no 'id'."));

		var status = ParseStatus(front, problems);
		if (Value(front, "summary") is null)
			problems.Add(new ContentProblem(1, "the front matter has no 'summary'. Every chapter needs one, including the ones not written yet - the contents list is the only place a planned chapter appears."));
		// A missing status defaults to Planned, so a chapter that has content but no status is
		// reported as planned with content.
		if (status is ChapterStatus.Ready && blocks.Count == 0)
			problems.Add(new ContentProblem(bodyStarts + 1, "marked ready but has no content."));
		if (status is ChapterStatus.Planned && blocks.Count > 0)
			problems.Add(new ContentProblem(bodyStarts + 1, "marked planned but has content. Change the status to 'ready' so it can be opened."));

		return new Chapter
		{
			Id = id,
			Number = Value(front, "number") ?? string.Empty,
			Title = Value(front, "title") ?? id,
			Summary = Value(front, "summary") ?? string.Empty,
			Minutes = ParseMinutes(front, problems),
			Status = status,
			Blocks = blocks,
			Problems = problems
		};
	}

	/// <summary>
	/// 'a\r\nb\rc' becomes ["a","b","c"]. A trailing newline leaves a final empty line, which
	/// ReadBlocks skips.
	/// </summary>
	private static string[] Split(string source) =>
		source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

	// --- Structure: front matter -------------------------------------------

	private static (Dictionary<string, string> Front, int Next) ReadFrontMatter(string[] lines, List<ContentProblem> problems)
	{
		var front = new Dictionary<string, string>(StringComparer.Ordinal);

		var first = 0;
		while (first < lines.Length && lines[first].Trim().Length == 0) first++;

		// With no opening fence, the body starts at the first non-blank line and the whole file is
		// read as blocks. If the file is all blank, the line reported is one past the end.
		if (first >= lines.Length || lines[first].Trim() != FrontMatterFence)
		{
			problems.Add(new ContentProblem(first + 1, "the file must start with a '---' front matter block."));
			return (front, first);
		}

		for (var i = first + 1; i < lines.Length; i++)
		{
			var line = lines[i];

			// The line after the closing fence is where the body starts.
			if (line.Trim() == FrontMatterFence)
				return (front, i + 1);

			if (line.Trim().Length == 0) continue;

			// Only the first colon splits the pair, so 'title: A: B' gives the value 'A: B'. A
			// colon at position 0 means an empty key and is rejected.
			var colon = line.IndexOf(':');
			if (colon <= 0)
			{
				problems.Add(new ContentProblem(i + 1, $"'{line.Trim()}' is not a 'key: value' pair."));
				continue;
			}

			var key = line[..colon].Trim();
			var value = line[(colon + 1)..].Trim();

			if (!KnownKeys.Contains(key))
			{
				problems.Add(new ContentProblem(i + 1, $"'{key}' is not a known front matter key. Known keys: {string.Join(", ", KnownKeys)}."));
				continue;
			}

			// The first value is kept, and a later duplicate is reported.
			if (!front.TryAdd(key, value))
				problems.Add(new ContentProblem(i + 1, $"'{key}' appears twice."));
		}

		problems.Add(new ContentProblem(first + 1, "the front matter block is never closed."));
		// An unclosed block swallows the whole file, so no blocks are read, and a ready chapter
		// also gets the 'no content' problem.
		return (front, lines.Length);
	}

	private static string? Value(Dictionary<string, string> front, string key) =>
		front.TryGetValue(key, out var value) && value.Length > 0 ? value : null;

	private static ChapterStatus ParseStatus(Dictionary<string, string> front, List<ContentProblem> problems)
	{
		var raw = Value(front, "status");
		if (raw is null) return ChapterStatus.Planned;

		// The match is case-sensitive, so 'Ready' falls to Complain.
		return raw switch
		{
			"planned" => ChapterStatus.Planned,
			"ready" => ChapterStatus.Ready,
			_ => Complain()
		};

		// Returns Planned after reporting, so a bad status never stops the Chapter from being
		// built.
		ChapterStatus Complain()
		{
			problems.Add(new ContentProblem(1, $"'{raw}' is not a status. Use 'ready' or 'planned'."));
			return ChapterStatus.Planned;
		}
	}

	private static int ParseMinutes(Dictionary<string, string> front, List<ContentProblem> problems)
	{
		var raw = Value(front, "minutes");
		if (raw is null) return 0;

		// Only 1 to 239 is accepted. '0', '240' and 'ten' are reported and become 0.
		if (int.TryParse(raw, out var minutes) && minutes is > 0 and < 240) return minutes;

		problems.Add(new ContentProblem(1, $"'{raw}' is not a plausible number of minutes."));
		return 0;
	}

	// --- Structure: blocks ---------------------------------------------------

	/// <summary>
	/// Walks [from, to), which always begins on a line from the start of a
	/// structure - the first line of the chapter, or the body of a directive -
	/// and returns the blocks found. [to] is exclusive, because a directive
	/// hands its whole body to a nested call.
	/// </summary>
	private static List<Block> ReadBlocks(string[] lines, int from, int to, List<ContentProblem> problems, bool insideCallout)
	{
		var blocks = new List<Block>();
		var index = from;

		// Every branch moves index forward. The readers for quotes, tables, lists and paragraphs
		// always take their first line, so the loop cannot stall.
		while (index < to)
		{
			var line = lines[index];
			var trimmed = line.Trim();

			if (trimmed.Length == 0) { index++; continue; }

			if (trimmed.StartsWith(CodeFence, StringComparison.Ordinal))
			{
				index = ReadCode(lines, index, to, blocks, problems);
				continue;
			}

			if (trimmed.StartsWith(DirectiveFence, StringComparison.Ordinal))
			{
				index = ReadDirective(lines, index, to, blocks, problems, insideCallout);
				continue;
			}

			if (trimmed == DividerLine)
			{
				blocks.Add(new Divider());
				index++;
				continue;
			}

			// Any line that starts with '#' is a heading, even '#word'. This test comes before the
			// quote, table and list tests.
			if (trimmed.StartsWith('#'))
			{
				index = ReadHeading(lines, index, blocks, problems);
				continue;
			}

			// '>x' with no space fails this test and becomes paragraph text.
			if (trimmed.StartsWith("> ", StringComparison.Ordinal) || trimmed == ">")
			{
				index = ReadQuote(lines, index, to, blocks, problems);
				continue;
			}

			if (trimmed.StartsWith("| ", StringComparison.Ordinal))
			{
				index = ReadTable(lines, index, to, blocks, problems);
				continue;
			}

			if (IsBullet(trimmed) || IsOrdered(trimmed))
			{
				index = ReadList(lines, index, to, blocks, problems);
				continue;
			}

			// '---' is not a bullet, because IsBullet needs '- ' with a space, so it reaches this
			// check.
			if (trimmed == FrontMatterFence)
			{
				problems.Add(new ContentProblem(index + 1, "'---' only opens and closes the front matter. Use '***' for a divider."));
				index++;
				continue;
			}

			index = ReadParagraph(lines, index, to, blocks, problems);
		}

		return blocks;
	}

	private static int ReadHeading(string[] lines, int index, List<Block> blocks, List<ContentProblem> problems)
	{
		var trimmed = lines[index].Trim();
		var depth = 0;
		while (depth < trimmed.Length && trimmed[depth] == '#') depth++;
		var text = trimmed[depth..].Trim();

		if (depth == 1)
			problems.Add(new ContentProblem(index + 1, "a chapter has one title and it lives in the front matter. Start sections at '##'."));
		else if (depth > 4)
			problems.Add(new ContentProblem(index + 1, $"heading level {depth} is deeper than the four the renderer draws."));

		if (text.Length == 0)
		{
			problems.Add(new ContentProblem(index + 1, "a heading with no text."));
			return index + 1;
		}

		// For 'Setup {#install}', explicitIndex is 5, the anchor is text[8..^1] = 'install', and
		// the text becomes 'Setup'. Otherwise the anchor comes from the whole text.
		var explicitIndex = text.LastIndexOf(" {#", StringComparison.Ordinal);
		var anchor = Anchor(text);
		if (explicitIndex >= 0 && text.EndsWith('}'))
		{
			const int prefix = 3;
			anchor = text[(explicitIndex + prefix)..^1];
			text = text[..explicitIndex];

			// An invalid explicit anchor is reported but still used.
			if (anchor.Length == 0 || anchor.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
				problems.Add(new ContentProblem(index + 1, "Invalid explicit heading anchor."));
		}

		// The level is clamped after the problem is reported, so '#' renders as level 2 and
		// '#####' as level 4.
		blocks.Add(new Heading(Math.Clamp(depth, 2, 4), text, anchor));
		return index + 1;
	}

	/// <summary>
	/// A heading's anchor, which is what a shared link to it carries. Lower
	/// case, letters and digits, single hyphens between words.
	/// </summary>
	public static string Anchor(string text)
	{
		var builder = new StringBuilder(text.Length);
		var lower = text.ToLowerInvariant();
		for (var i = 0; i < lower.Length; i++)
		{
			var character = lower[i];
			// 'Hello, World!' builds 'hello-world-', and Trim gives 'hello-world'. IsLetterOrDigit
			// keeps non-ASCII letters, unlike the ASCII-only check on explicit anchors.
			if (char.IsLetterOrDigit(character)) builder.Append(character);
			else if (builder.Length > 0 && builder[^1] != '-') builder.Append('-');
		}

		return builder.ToString().Trim('-');
	}

	private static int ReadCode(string[] lines, int index, int to, List<Block> blocks, List<ContentProblem> problems)
	{
		// '```csharp' gives 'csharp'. A bare fence gives a null language.
		var language = lines[index].Trim()[CodeFence.Length..].Trim();
		var body = new List<string>();
		var end = -1;
		for (var i = index + 1; i < to; i++)
		{
			// Any line starting with ``` closes the block, even '```js'. Body lines keep their
			// indentation, and TrimEnd drops trailing blank lines.
			if (lines[i].Trim().StartsWith(CodeFence, StringComparison.Ordinal)) { end = i; break; }
			body.Add(lines[i]);
		}

		if (end < 0)
		{
			problems.Add(new ContentProblem(index + 1, "this code fence is never closed."));
			// An unclosed fence takes the rest of the range, so nothing after it is read as
			// blocks.
			return to;
		}

		blocks.Add(new CodeListing(language.Length > 0 ? language : null, string.Join("\n", body).TrimEnd()));
		return end + 1;
	}

	private static int ReadDirective(string[] lines, int index, int to, List<Block> blocks, List<ContentProblem> problems, bool insideCallout)
	{
		var opening = lines[index].Trim()[DirectiveFence.Length..].Trim();
		// Every opener is consumed together with its closer, so a bare ':::' that reaches this
		// point has nothing to close.
		if (opening.Length == 0)
		{
			problems.Add(new ContentProblem(index + 1, "a ':::' that closes nothing."));
			return index + 1;
		}

		// ':::Tip Before you start' gives the name 'tip' and the rest 'Before you start'.
		var parts = opening.Split(' ', 2, StringSplitOptions.TrimEntries);
		var name = parts[0].ToLowerInvariant();
		var rest = parts.Length > 1 ? parts[1] : string.Empty;

		// The search stops at 'to', so a directive inside a callout cannot close past the
		// callout's own end.
		var end = FindDirectiveEnd(lines, index, to);
		if (end < 0)
		{
			problems.Add(new ContentProblem(index + 1, $"the ':::{name}' block is never closed."));
			return to;
		}

		if (name == "playground")
		{
			blocks.Add(ReadPlayground(rest, lines, index, end, problems));
			return end + 1;
		}

		if (name == "figure")
		{
			if (FigureCatalogue.Find(rest) is null)
			{
				problems.Add(new ContentProblem(index + 1, $"Unknown figure '{rest}'."));
			}
			else
			{
				// A figure's body lines are joined into its caption rather than read as blocks. An
				// unknown figure is reported and its block is dropped.
				var caption = string.Join(" ", lines[(index + 1)..end]).Trim();
				blocks.Add(new Figure(rest, caption));
			}
			return end + 1;
		}

		if (!Enum.TryParse<CalloutKind>(name, ignoreCase: true, out _))
		{
			problems.Add(new ContentProblem(index + 1, $"':::{name}' is not a block this renderer knows. Use playground or one of {string.Join(", ", Enum.GetNames<CalloutKind>()).ToLowerInvariant()}."));
			return end + 1;
		}

		// A nested callout is dropped whole, content included. Playgrounds and figures inside a
		// callout never reach this check.
		if (insideCallout)
		{
			problems.Add(new ContentProblem(index + 1, "a callout inside a callout. One level is the limit."));
			return end + 1;
		}

		// The range excludes both fence lines. The rest of the opening line, when present, becomes
		// the callout's title.
		var inner = ReadBlocks(lines, index + 1, end, problems, insideCallout: true);
		if (inner.Count == 0)
		{
			problems.Add(new ContentProblem(index + 1, $"the ':::{name}' block is empty."));
			return end + 1;
		}

		blocks.Add(new Callout(Enum.Parse<CalloutKind>(name, ignoreCase: true), rest.Length > 0 ? rest : null, inner));
		return end + 1;
	}

	/// <summary>
	/// A playground's options are 'key=value' pairs, with a value in double
	/// quotes when it holds a space. A token that is not such a pair is
	/// reported and skipped, so the playground still opens. The body lines,
	/// joined, become the caption.
	/// </summary>
	private static Playground ReadPlayground(string rest, string[] lines, int index, int end, List<ContentProblem> problems)
	{
		// 'sorting size=8 label="two words"' gives the kind 'sorting' and the options size=8 and
		// label=two words.
		var tokens = SplitOptions(rest, out var unbalanced);
		if (unbalanced)
			problems.Add(new ContentProblem(index + 1, "a quoted option value is never closed."));

		var kind = tokens.Count > 0 ? tokens[0] : string.Empty;
		if (kind.Length == 0) problems.Add(new ContentProblem(index + 1, "a playground with no kind."));

		// Keys ignore case, and a later duplicate overwrites an earlier one. A caption taken from
		// the body replaces any 'caption=' option.
		var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var token in tokens.Skip(1))
		{
			var equals = token.IndexOf('=');
			// No '=' or an empty key; the token is skipped.
			if (equals <= 0)
			{
				problems.Add(new ContentProblem(index + 1, $"'{token}' is not a 'key=value' option. Quote a value that contains spaces."));
				continue;
			}
			options[token[..equals]] = token[(equals + 1)..].Trim('"');
		}

		var caption = string.Join(" ", lines[(index + 1)..end].Select(line => line.Trim()).Where(line => line.Length > 0));
		if (caption.Length > 0) options["caption"] = caption;

		return new Playground(kind, options);
	}

	private static List<string> SplitOptions(string rest, out bool unbalanced)
	{
		var tokens = new List<string>();
		var current = new StringBuilder();
		var quoted = false;
		foreach (var character in rest)
		{
			// Quotes stay in the token and are trimmed off later. While a quote is open, spaces do
			// not split tokens.
			if (character == '"') { quoted = !quoted; current.Append(character); continue; }
			if (character == ' ' && !quoted)
			{
				if (current.Length > 0) { tokens.Add(current.ToString()); current.Clear(); }
				continue;
			}
			current.Append(character);
		}
		if (current.Length > 0) tokens.Add(current.ToString());

		// An odd number of quotes leaves quoted set, but the last token is still kept.
		unbalanced = quoted;
		return tokens;
	}

	/// <summary>
	/// Counts a ':::name' line as an opening and a bare ':::' line as a
	/// closing, so a nested block is passed over whole. Returns the index of
	/// the line that closes the one at [index], or -1 when none does.
	/// </summary>
	private static int FindDirectiveEnd(string[] lines, int index, int to)
	{
		var depth = 0;
		// Starting at index counts the opening line itself. For ':::note, :::tip, :::, :::' depth
		// goes 1, 2, 1, 0, and the fourth line is returned.
		for (var i = index; i < to; i++)
		{
			var trimmed = lines[i].Trim();
			if (!trimmed.StartsWith(DirectiveFence, StringComparison.Ordinal)) continue;

			if (trimmed != DirectiveFence) { depth++; continue; }

			depth--;
			if (depth == 0) return i;
		}

		return -1;
	}

	private static int ReadQuote(string[] lines, int index, int to, List<Block> blocks, List<ContentProblem> problems)
	{
		var words = new List<string>();
		string? attribution = null;

		var i = index;
		for (; i < to; i++)
		{
			var trimmed = lines[i].Trim();
			// The quote continues on any line that starts with '>', with or without a space, and a
			// blank line ends it.
			if (!trimmed.StartsWith('>')) break;

			var body = trimmed.TrimStart('>').Trim();
			// A '-- ' line becomes the attribution instead of text. If there are several, the last
			// one wins.
			if (body.StartsWith("-- ", StringComparison.Ordinal))
				attribution = body[3..].Trim();
			else if (body.Length > 0)
				words.Add(body);
		}

		if (words.Count == 0)
		{
			problems.Add(new ContentProblem(index + 1, "a quote with nothing in it."));
			return i;
		}

		// The lines are joined with spaces, and inline problems are reported at the quote's first
		// line.
		blocks.Add(new Quotation(InlineParser.Parse(string.Join(" ", words), index + 1, problems), attribution));
		return i;
	}

	private static int ReadTable(string[] lines, int index, int to, List<Block> blocks, List<ContentProblem> problems)
	{
		var rows = new List<List<string>>();
		var i = index;

		for (; i < to; i++)
		{
			var trimmed = lines[i].Trim();
			// Only the first row needs '| '. Later rows continue while they start with '|'.
			if (!trimmed.StartsWith('|')) break;

			// '| a | b |' gives ["a","b"].
			var cells = trimmed.Trim('|').Split('|').Select(cell => cell.Trim()).ToList();
			// A separator row such as '|---|:--:|' is skipped wherever it appears, so it is never
			// counted as a header.
			if (cells.All(cell => cell.Length is > 0 and var _ && cell.All(character => character is '-' or ':'))) continue;

			rows.Add(cells);
		}

		if (rows.Count < 2)
		{
			problems.Add(new ContentProblem(index + 1, "a table needs a header row and at least one row of data."));
			return i;
		}

		var headers = rows[0];
		var body = rows.Skip(1).ToList();
		// Rows whose cell count differs from the header's are reported at the table's first line
		// and left out of the table.
		foreach (var row in body.Where(row => row.Count != headers.Count))
			problems.Add(new ContentProblem(index + 1, $"a row has {row.Count} cells but the header has {headers.Count}."));

		blocks.Add(new Table(headers, body.Where(row => row.Count == headers.Count).Select(IReadOnlyList<string> (row) => row).ToList()));
		return i;
	}

	private static bool IsBullet(string trimmed) => trimmed.StartsWith("- ", StringComparison.Ordinal);

	private static bool IsOrdered(string trimmed)
	{
		var digits = 0;
		while (digits < trimmed.Length && char.IsAsciiDigit(trimmed[digits])) digits++;
		// '12. Item' passes: two digits, then '.', then a space. '3.' alone fails.
		return digits > 0 && digits + 1 < trimmed.Length && trimmed[digits] == '.' && trimmed[digits + 1] == ' ';
	}

	private static int ReadList(string[] lines, int index, int to, List<Block> blocks, List<ContentProblem> problems)
	{
		// The first item decides whether the whole list is numbered.
		var ordered = IsOrdered(lines[index].Trim());
		var items = new List<IReadOnlyList<Inline>>();

		var i = index;
		while (i < to)
		{
			var trimmed = lines[i].Trim();

			var isBullet = IsBullet(trimmed);
			var isOrdered = IsOrdered(trimmed);
			if (!isBullet && !isOrdered)
			{
				// A lazy line that is indented under the item before it is that
				// item carrying on, which is how anyone who writes lists by
				// hand actually writes the ones longer than a line.
				if (items.Count > 0 && trimmed.Length > 0 && lines[i].StartsWith("  ", StringComparison.Ordinal))
				{
					// The leading space keeps a word gap when the runs are joined. A blank line
					// fails the length test and ends the list.
					items[^1] = items[^1].Concat(InlineParser.Parse(" " + trimmed, i + 1, problems)).ToList();
					i++;
					continue;
				}
				break;
			}

			// True for a bullet in a numbered list or a number in a bulleted list. The item is
			// still added.
			if (isBullet != !ordered)
				problems.Add(new ContentProblem(i + 1, "this list switches between bulleted and numbered halfway through."));

			var text = isBullet ? trimmed[2..] : trimmed[(trimmed.IndexOf('.') + 1)..].Trim();
			items.Add(InlineParser.Parse(text, i + 1, problems));
			i++;
		}

		blocks.Add(new BulletList(items, ordered));
		return i;
	}

	private static int ReadParagraph(string[] lines, int index, int to, List<Block> blocks, List<ContentProblem> problems)
	{
		var words = new List<string>();
		var i = index;
		for (; i < to; i++)
		{
			var trimmed = lines[i].Trim();
			// The first line is always taken. That matters for lines that reach here even though
			// they start like another block, such as '>x' or '|x'.
			if (i > index && (trimmed.Length == 0 || trimmed.StartsWith('#') || trimmed.StartsWith('>') || trimmed.StartsWith('|')
				|| trimmed.StartsWith(CodeFence, StringComparison.Ordinal) || trimmed.StartsWith(DirectiveFence, StringComparison.Ordinal)
				|| trimmed == DividerLine || IsBullet(trimmed) || IsOrdered(trimmed))) break;

			words.Add(trimmed);
		}

		// The lines are joined with spaces, and inline problems are reported at the paragraph's
		// first line.
		blocks.Add(new Paragraph(InlineParser.Parse(string.Join(" ", words), index + 1, problems)));
		return i;
	}
}
