/*
 * Checks the content loaders' rules. These cover ChapterChecks parsing and language fallback,
 * FigureCatalogue variant resolution, ComponentCatalogue notice joining, WikiTermMatcher phrase
 * matching and WikiRepository topic-id validation.
 */
using TORBETEC.Core.About;
using TORBETEC.Core.Learn;
using TORBETEC.Core.Wiki;

namespace TORBETEC.Tests.Content;

public class ContentLoaderTests
{
    /// <summary>
    /// A valid question: three options and answer index 1. Each bad case breaks one of these with
    /// two options, an index past the end, a negative index or a blank question.
    /// </summary>
    private const string Question = """{"question":"Q?","options":["a","b","c"],"answer":1,"why":"W."}""";

    [Theory]
    [InlineData("""{"question":"Q?","options":["a","b"],"answer":1,"why":"W."}""")]
    [InlineData("""{"question":"Q?","options":["a","b","c"],"answer":3,"why":"W."}""")]
    [InlineData("""{"question":"Q?","options":["a","b","c"],"answer":-1,"why":"W."}""")]
    [InlineData("""{"question":"  ","options":["a","b","c"],"answer":1,"why":"W."}""")]
    public void AChecksFileWithABadQuestionIsRefused(string bad)
    {
        // Two valid questions come first so the count of three is met and only the bad question
        // can cause the refusal.
        Assert.Throws<FormatException>(() => ChapterChecks.Parse($$$"""{"chapters":{"c":[{{{Question}}},{{{Question}}},{{{bad}}}]}}"""));
    }

    [Fact]
    public void AChapterNeedsExactlyThreeQuestions()
    {
        Assert.Throws<FormatException>(() => ChapterChecks.Parse($$$"""{"chapters":{"c":[{{{Question}}},{{{Question}}}]}}"""));
        // IsRight(1) matching the answer of 1 shows the index is zero-based, pointing at option b;
        // that is also why 3 is refused with three options.
        Assert.True(ChapterChecks.Parse($$$"""{"chapters":{"c":[{{{Question}}},{{{Question}}},{{{Question}}}]}}""")["c"][0].IsRight(1));
    }

    [Fact]
    public void ALanguageWithoutChecksFallsBackToEnglish()
    {
        // French has no checks and gets the English list. de-DE reaches the German list, whose
        // first question differs.
        Assert.Equal(ChapterChecks.For("tokens", "en"), ChapterChecks.For("tokens", "fr"));
        Assert.NotEqual(ChapterChecks.For("tokens", "en")![0].Question, ChapterChecks.For("tokens", "de-DE")![0].Question);
        Assert.Null(ChapterChecks.For("no-such-chapter", "de"));
    }

    [Fact]
    public void AFigureVariantMustBeABarePngName()
    {
        // Only en-light is a valid variant: en-dark climbs out of its folder and de-light is not a
        // PNG, so each throws when resolved. ro has no variant at all and gives null.
        var figure = new FigureDefinition("f", new() { ["en"] = "alt" },
            new() { ["en-light"] = "f.png", ["en-dark"] = "../f.png", ["de-light"] = "f.svg" });

        Assert.Equal("f.png", FigureCatalogue.Resolve(figure, "en", "light"));
        Assert.Null(FigureCatalogue.Resolve(figure, "ro", "light"));
        Assert.Throws<InvalidDataException>(() => FigureCatalogue.Resolve(figure, "en", "dark"));
        Assert.Throws<InvalidDataException>(() => FigureCatalogue.Resolve(figure, "de", "light"));
        Assert.Null(FigureCatalogue.Find("no-such-figure"));
    }

    [Fact]
    public void NoticesJoinEveryLicenceFileAndRefuseAMissingOne()
    {
        var uv = ComponentCatalogue.Load().Single(component => component.Id == "uv");

        var notices = ComponentCatalogue.Notices(uv);

        Assert.Contains("MIT License", notices);
        Assert.Contains("Apache License", notices);
        // An empty file list yields empty notices, but a listed file that cannot be found throws
        // instead of being skipped.
        Assert.Empty(ComponentCatalogue.Notices(uv with { LicenseFiles = [] }));
        Assert.Throws<InvalidDataException>(() => ComponentCatalogue.Notices(uv with { LicenseFiles = ["missing.txt"] }));
    }

    [Fact]
    public void WikiTermsMatchTheLongestPhraseOneTopicOnlyAndAcronymsInCapitals()
    {
        var wiki = WikiRepository.Load(ShippedContentTests.WikiFolder(), "en");
        var matcher = new WikiTermMatcher(wiki.Topics, "en");

        // "tokens" stems like "tokenizer" (both to "token"), so it names two topics and is left alone.
        var matches = matcher.FindMatches("A small language model turns tokens into logits on the GPU, not the gpu.");

        // The longest phrase wins, so "small language model" is taken whole. GPU matches only in
        // capitals, which leaves the lowercase "gpu" unmatched.
        Assert.Equal(["small language model", "logits", "GPU"], matches.Select(m => m.Text));
        Assert.Equal(["language-model", "logits", "gpu"], matches.Select(m => m.TopicId));
    }

    [Theory]
    [InlineData("context-window", true)]
    [InlineData("Token", false)]
    [InlineData("", false)]
    public void TopicIdsAreLowercaseLettersDigitsAndHyphens(string id, bool valid)
    {
        Assert.Equal(valid, WikiRepository.IsTopicId(id));
    }
}
