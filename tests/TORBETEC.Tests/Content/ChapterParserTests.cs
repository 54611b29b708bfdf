using TORBETEC.Core.Learn;

namespace TORBETEC.Tests.Content;

public class ChapterParserTests
{
    private const string Front = "---\nid: c\nsummary: s\nstatus: ready\n---\n";

    [Theory]
    [InlineData("no front matter\n", "must start with a '---' front matter block")]
    [InlineData("---\nid: c\nsummary: s\nstatus: ready\n", "never closed")]
    [InlineData("---\nid: c\nsummary: s\nauthor: me\nstatus: ready\n---\nText.", "not a known front matter key")]
    [InlineData("---\nid: c\nid: d\nsummary: s\nstatus: ready\n---\nText.", "'id' appears twice")]
    [InlineData("---\nid: c\nstatus: ready\n---\nText.", "has no 'summary'")]
    [InlineData("---\nid: c\nsummary: s\nstatus: done\n---\nText.", "is not a status")]
    [InlineData("---\nid: c\nsummary: s\n---\nText.", "marked planned but has content")]
    [InlineData("---\nid: c\nsummary: s\nstatus: ready\n---\n", "marked ready but has no content")]
    [InlineData("---\nid: c\nsummary: s\nminutes: 900\nstatus: ready\n---\nText.", "plausible number of minutes")]
    [InlineData(Front + "# Title\n", "Start sections at '##'")]
    [InlineData(Front + "Text.\n\n---\n", "Use '***' for a divider")]
    [InlineData(Front + "```text\ncode\n", "code fence is never closed")]
    [InlineData(Front + ":::note\n:::warning\nInner.\n:::\n:::\n", "a callout inside a callout")]
    [InlineData(Front + ":::sidebar\nText.\n:::\n", "is not a block this renderer knows")]
    [InlineData(Front + ":::note\n\n:::\n", "block is empty")]
    [InlineData(Front + ":::figure no-such-figure\nCaption.\n:::\n", "Unknown figure 'no-such-figure'")]
    [InlineData(Front + ":::playground tokenizer text=\"open\n:::\n", "quoted option value is never closed")]
    [InlineData(Front + ":::playground tokenizer loose\n:::\n", "'loose' is not a 'key=value' option")]
    [InlineData(Front + "Some *open emphasis.\n", "'*' that is never closed")]
    [InlineData(Front + "See [here](http://example.com).\n", "is not a link the app can open")]
    [InlineData(Front + "| a | b |\n| 1 |\n| 2 | 3 |\n", "a row has 1 cells but the header has 2")]
    public void EachBrokenRuleIsReportedAsAProblem(string source, string expected)
    {
        var chapter = ChapterParser.Parse(source);

        Assert.Contains(chapter.Problems, problem => problem.Message.Contains(expected, StringComparison.Ordinal));
    }

    [Fact]
    public void ACleanChapterGivesItsBlocksWithNoProblems()
    {
        var chapter = ChapterParser.Parse(Front +
            "## Loops {#loops}\n\n" +
            ":::tip Look here\nA **bold** point.\n:::\n\n" +
            ":::playground parameters vocab=512 caption=\"from the option\"\nFrom the body.\n:::\n\n" +
            ":::figure text-to-tokens\nA caption.\n:::\n\n" +
            "1. one\n2. two\n", fallbackId: "ignored");

        Assert.Empty(chapter.Problems);
        Assert.Equal("c", chapter.Id);
        Assert.Equal(new Heading(2, "Loops", "loops"), chapter.Blocks[0]);
        var callout = Assert.IsType<Callout>(chapter.Blocks[1]);
        Assert.Equal((CalloutKind.Tip, "Look here"), (callout.Kind, callout.Title));
        var playground = Assert.Single(chapter.Playgrounds);
        Assert.Equal(("parameters", "512", "From the body."), (playground.Kind, playground.Option("vocab"), playground.Option("caption")));
        Assert.Equal(new Figure("text-to-tokens", "A caption."), chapter.Blocks[3]);
        Assert.True(Assert.IsType<BulletList>(chapter.Blocks[4]).Ordered);
    }

    [Theory]
    [InlineData("TORBETEC.Content.Chapters.tokens.de.md", "tokens", "de")]
    [InlineData("TORBETEC.Content.Chapters.tokens.md", "tokens", "")]
    [InlineData("L2.PT", "L2.PT", "")]
    [InlineData("L2.por", "L2.por", "")]
    public void AResourceNameSplitsIntoChapterAndLanguage(string name, string baseName, string language)
    {
        Assert.Equal((baseName, language), ChapterLibrary.Describe(name));
    }

    [Fact]
    public void AFolderOfChaptersPicksTheReadersLanguageThenEnglishAndOrdersByNumber()
    {
        var folder = Directory.CreateTempSubdirectory("torbetec-chapters-").FullName;
        try
        {
            void Write(string file, string number, string title) => File.WriteAllText(Path.Combine(folder, file),
                $"---\nnumber: {number}\ntitle: {title}\nsummary: s\nstatus: ready\n---\nText.\n");
            Write("b.en.md", "1", "B english");
            Write("a.en.md", "2", "A english");
            Write("a.de.md", "2", "A deutsch");

            var german = ChapterLibrary.FromDirectory(folder, "de-AT").Chapters;
            var romanian = ChapterLibrary.FromDirectory(folder, "ro").Chapters;

            Assert.Equal(["B english", "A deutsch"], german.Select(chapter => chapter.Title));
            Assert.Equal(["b", "a"], german.Select(chapter => chapter.Id));
            Assert.Equal(["B english", "A english"], romanian.Select(chapter => chapter.Title));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void ReadyChaptersAreSteppedOverPlannedOnes()
    {
        var catalogue = new ChapterCatalogue
        {
            Chapters = [Chapter("a", ChapterStatus.Ready), Chapter("b", ChapterStatus.Planned), Chapter("c", ChapterStatus.Ready)],
        };

        Assert.Equal("c", catalogue.After("a")!.Id);
        Assert.Equal("a", catalogue.Before("c")!.Id);
        Assert.Null(catalogue.After("c"));
        Assert.Null(catalogue.After("missing"));

        static Chapter Chapter(string id, ChapterStatus status) => new() { Id = id, Status = status };
    }
}
