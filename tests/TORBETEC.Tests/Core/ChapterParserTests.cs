/*
 * Tests ChapterParser. A sample chapter covering every block kind must parse into the expected
 * Blocks with no problems. Bad content or bad front matter must each produce a problem whose
 * message and line number are checked. Line numbers count from the top of the file, so the front
 * matter shifts every body line.
 */
using TORBETEC.Core.Learn;

namespace TORBETEC.Tests.Core;

public class ChapterParserTests
{
    private const string Front = "---\nid: loops\nnumber: 02\ntitle: Training loops\nsummary: How a step works.\nminutes: 12\nstatus: ready\n---\n";

    [Fact]
    public void AChapterBecomesTheBlocksTheLearnAreaDraws()
    {
        // The raw literal carries the source file's own line endings, and Replace turns them into
        // \n to match the front matter.
        var chapter = ChapterParser.Parse(Front + """
            ## The loop {#the-loop}
            A step reads a *batch* and calls `backward()`,
            then the [optimizer](color:q) moves.

            - first
              carried on
            - second

            ```python
                loss.backward()
            ```

            :::tip Remember
            Loss falls.
            :::

            :::playground tokenizer text="hello world" size=3
            Type something.
            :::

            | step | loss |
            | --- | --- |
            | 1 | 4.2 |

            > Learning is fun.
            > -- Someone
            ***

            :::figure text-to-tokens
            A caption.
            :::

            1. one
            2. two
            """.Replace("\r\n", "\n"));

        Assert.Empty(chapter.Problems);
        Assert.Equal(("loops", "02", 12, ChapterStatus.Ready), (chapter.Id, chapter.Number, chapter.Minutes, chapter.Status));
        Assert.Equal(new Heading(2, "The loop", "the-loop"), chapter.Blocks[0]);
        var paragraph = Assert.IsType<Paragraph>(chapter.Blocks[1]);
        Assert.Contains(new EmphasisRun("batch", false), paragraph.Spans);
        Assert.Contains(new CodeRun("backward()"), paragraph.Spans);
        Assert.Contains(new ColoredRun("optimizer", "q"), paragraph.Spans);
        var list = Assert.IsType<BulletList>(chapter.Blocks[2]);
        Assert.Equal(2, list.Items.Count);
        // The indented continuation line joins the first item with a single space.
        Assert.Equal("first carried on", string.Concat(list.Items[0].OfType<TextRun>().Select(run => run.Text)));
        // The code keeps its four leading spaces, so indentation inside a fence is preserved.
        Assert.Equal(new CodeListing("python", "    loss.backward()"), chapter.Blocks[3]);
        var callout = Assert.IsType<Callout>(chapter.Blocks[4]);
        Assert.Equal((CalloutKind.Tip, "Remember"), (callout.Kind, callout.Title));
        var playground = Assert.IsType<Playground>(chapter.Blocks[5]);
        // The body text of a playground block is exposed as its caption option, next to the
        // key=value options.
        Assert.Equal(("tokenizer", "hello world", "3", "Type something."),
            (playground.Kind, playground.Option("text"), playground.Option("size"), playground.Option("caption")));
        var table = Assert.IsType<Table>(chapter.Blocks[6]);
        Assert.Equal(new[] { "step", "loss" }, table.Headers);
        Assert.Equal(new[] { "1", "4.2" }, table.Rows.Single());
        Assert.Equal("Someone", Assert.IsType<Quotation>(chapter.Blocks[7]).Attribution);
        Assert.IsType<Divider>(chapter.Blocks[8]);
        Assert.Equal(new Figure("text-to-tokens", "A caption."), chapter.Blocks[9]);
        Assert.True(Assert.IsType<BulletList>(chapter.Blocks[10]).Ordered);
        // The single ## heading gives exactly one section.
        Assert.Single(chapter.Sections);
    }

    [Theory]
    [InlineData("# Title", 9, "Start sections at '##'")]
    [InlineData(":::note\n:::tip\nx\n:::\n:::", 10, "a callout inside a callout")]
    [InlineData(":::sidebar\nx\n:::", 9, "is not a block this renderer knows")]
    [InlineData(":::note\n\n:::", 9, "the ':::note' block is empty")]
    [InlineData(":::note\nx", 9, "never closed")]
    [InlineData("```\ncode", 9, "this code fence is never closed")]
    [InlineData("---", 9, "Use '***' for a divider")]
    [InlineData("- a\n1. b", 10, "switches between bulleted and numbered")]
    [InlineData("| a | b |\n| 1 |\n| 2 | 3 |", 9, "a row has 1 cells but the header has 2")]
    [InlineData("A `stray tick", 9, "a backtick that is never closed")]
    [InlineData("## Odd {#no spaces}", 9, "Invalid explicit heading anchor")]
    [InlineData(":::figure no-such-figure\nCaption.\n:::", 9, "Unknown figure 'no-such-figure'")]
    [InlineData(":::playground tokenizer text=\"open\n:::", 9, "quoted option value is never closed")]
    [InlineData(":::playground tokenizer loose\n:::", 9, "'loose' is not a 'key=value' option")]
    [InlineData("Some *open emphasis.", 9, "'*' that is never closed")]
    [InlineData("See [here](http://example.com).", 9, "is not a link the app can open")]
    public void ContentProblemsNameTheLineTheyAreOn(string body, int line, string message)
    {
        var chapter = ChapterParser.Parse(Front + body);

        // A body can yield several problems, so the test takes the first whose message contains
        // the expected text.
        var problem = chapter.Problems.First(problem => problem.Message.Contains(message));
        Assert.Equal(line, problem.Line);
    }

    /// <summary>
    /// Each source breaks one front-matter rule: no closing ---, an unknown key, a repeated key, no
    /// summary, an unknown status, no status with body text present, an empty ready chapter, or 900
    /// minutes.
    /// </summary>
    [Theory]
    [InlineData("---\nid: c\nsummary: s\nstatus: ready\n", "never closed")]
    [InlineData("---\nid: c\nsummary: s\nauthor: me\nstatus: ready\n---\nText.", "not a known front matter key")]
    [InlineData("---\nid: c\nid: d\nsummary: s\nstatus: ready\n---\nText.", "'id' appears twice")]
    [InlineData("---\nid: c\nstatus: ready\n---\nText.", "has no 'summary'")]
    [InlineData("---\nid: c\nsummary: s\nstatus: done\n---\nText.", "is not a status")]
    [InlineData("---\nid: c\nsummary: s\n---\nText.", "marked planned but has content")]
    [InlineData("---\nid: c\nsummary: s\nstatus: ready\n---\n", "marked ready but has no content")]
    [InlineData("---\nid: c\nsummary: s\nminutes: 900\nstatus: ready\n---\nText.", "plausible number of minutes")]
    public void FrontMatterRulesAreReported(string source, string message)
    {
        var chapter = ChapterParser.Parse(source);

        Assert.Contains(chapter.Problems, problem => problem.Message.Contains(message, StringComparison.Ordinal));
    }

    [Fact]
    public void AFileWithoutFrontMatterFallsBackToItsNameAndIsNotReady()
    {
        var chapter = ChapterParser.Parse("\r\nJust text.", fallbackId: "L9");

        Assert.Equal("L9", chapter.Id);
        Assert.False(chapter.IsReady);
        Assert.Equal(new[] { 2, 1, 2 }, chapter.Problems.Select(problem => problem.Line));
    }

    /// <summary>
    /// Anchor lowercases the heading, drops characters such as #, &amp;, . and ?, and joins the
    /// remaining words with single hyphens. For example, "C# &amp; .NET basics" gives c-net-basics.
    /// </summary>
    [Theory]
    [InlineData("C# & .NET basics", "c-net-basics")]
    [InlineData("Why?", "why")]
    public void AnchorsAreLowerCaseWordsJoinedByHyphens(string heading, string anchor) =>
        Assert.Equal(anchor, ChapterParser.Anchor(heading));
}
