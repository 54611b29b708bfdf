using TORBETEC.Core.Learn;

namespace TORBETEC.Tests.Core;

public class ChapterParserTests
{
    private const string Front = "---\nid: loops\nnumber: 02\ntitle: Training loops\nsummary: How a step works.\nminutes: 12\nstatus: ready\n---\n";

    [Fact]
    public void AChapterBecomesTheBlocksTheLearnAreaDraws()
    {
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
        Assert.Equal("first carried on", string.Concat(list.Items[0].OfType<TextRun>().Select(run => run.Text)));
        Assert.Equal(new CodeListing("python", "    loss.backward()"), chapter.Blocks[3]);
        var callout = Assert.IsType<Callout>(chapter.Blocks[4]);
        Assert.Equal((CalloutKind.Tip, "Remember"), (callout.Kind, callout.Title));
        var playground = Assert.IsType<Playground>(chapter.Blocks[5]);
        Assert.Equal(("tokenizer", "hello world", "3", "Type something."),
            (playground.Kind, playground.Option("text"), playground.Option("size"), playground.Option("caption")));
        var table = Assert.IsType<Table>(chapter.Blocks[6]);
        Assert.Equal(new[] { "step", "loss" }, table.Headers);
        Assert.Equal(new[] { "1", "4.2" }, table.Rows.Single());
        Assert.Equal("Someone", Assert.IsType<Quotation>(chapter.Blocks[7]).Attribution);
        Assert.IsType<Divider>(chapter.Blocks[8]);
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
    public void ContentProblemsNameTheLineTheyAreOn(string body, int line, string message)
    {
        var chapter = ChapterParser.Parse(Front + body);

        var problem = chapter.Problems.First(problem => problem.Message.Contains(message));
        Assert.Equal(line, problem.Line);
    }

    [Theory]
    [InlineData("status: ready", "", "marked ready but has no content")]
    [InlineData("status: planned", "Text.", "marked planned but has content")]
    [InlineData("status: soon", "", "'soon' is not a status")]
    [InlineData("status: planned\nminutes: 300", "", "not a plausible number of minutes")]
    [InlineData("status: planned\nauthor: me", "", "'author' is not a known front matter key")]
    [InlineData("status: planned\nid: again", "", "'id' appears twice")]
    public void FrontMatterRulesAreReported(string extra, string body, string message)
    {
        var chapter = ChapterParser.Parse($"---\nid: c\nsummary: s\n{extra}\n---\n{body}");

        Assert.Contains(chapter.Problems, problem => problem.Message.Contains(message));
    }

    [Fact]
    public void AFileWithoutFrontMatterFallsBackToItsNameAndIsNotReady()
    {
        var chapter = ChapterParser.Parse("\r\nJust text.", fallbackId: "L9");

        Assert.Equal("L9", chapter.Id);
        Assert.False(chapter.IsReady);
        Assert.Equal(new[] { 2, 1, 2 }, chapter.Problems.Select(problem => problem.Line));
    }

    [Theory]
    [InlineData("C# & .NET basics", "c-net-basics")]
    [InlineData("Why?", "why")]
    [InlineData("Über Tokens 2", "über-tokens-2")]
    public void AnchorsAreLowerCaseWordsJoinedByHyphens(string heading, string anchor) =>
        Assert.Equal(anchor, ChapterParser.Anchor(heading));
}
