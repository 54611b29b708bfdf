/*
 * Loads the shipped chapters, checks, figures, licences and wiki for en, de and ro and
 * cross-checks them. Every chapter file must parse and be ready with its full set of checks, and
 * every figure must resolve in both themes. Every component needs notices and an English purpose
 * string. Every wiki link and related topic must resolve, and all languages must share one topic
 * list.
 */
using TORBETEC.Core.About;
using TORBETEC.Core.Learn;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Wiki;

namespace TORBETEC.Tests.Content;

/// <summary>The content the Learn, Wiki and About screens load, read through Core's own loaders.</summary>
public class ShippedContentTests
{
    public static TheoryData<string> Languages => new() { "en", "de", "ro" };

    /// <summary>The app's folder of wiki files, found from the test output up to the repository root.</summary>
    internal static string WikiFolder()
    {
        // Walks up from the test binaries' folder one parent at a time until
        // 002_TORBETECApp/Assets/Wiki appears, so the lookup works however deep the build output
        // sits. Passing the file-system root throws.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "002_TORBETECApp", "Assets", "Wiki");
            if (Directory.Exists(candidate)) return candidate;
        }
        throw new DirectoryNotFoundException("002_TORBETECApp/Assets/Wiki");
    }

    [Theory, MemberData(nameof(Languages))]
    public void EveryChapterParsesCleanlyInItsOwnLanguageAndHasItsChecks(string language)
    {
        // Counts only resources named with this exact language, so a chapter that fell back to
        // English would make the two counts differ.
        var shipped = ChapterLibrary.ResourceNames().Where(name => ChapterLibrary.Describe(name).Language == language).ToList();
        var catalogue = ChapterLibrary.For(language);

        Assert.Empty(catalogue.Problems);
        Assert.Equal(shipped.Count, catalogue.Chapters.Count);
        Assert.NotEmpty(catalogue.Chapters);
        Assert.All(catalogue.Chapters, chapter =>
        {
            Assert.True(chapter.IsReady, chapter.Id);
            Assert.Equal(ChapterChecks.QuestionsPerChapter, ChapterChecks.All(language)[chapter.Id].Count);
        });
        // The chapters use every callout kind and every playground kind the app builds.
        Assert.Equal(Enum.GetValues<CalloutKind>(),
            catalogue.Chapters.SelectMany(chapter => chapter.Blocks).OfType<Callout>().Select(c => c.Kind).Distinct().Order());
        // Distinct().Order() sorts each side, so the comparisons ignore which chapter uses a kind.
        // Playground kinds must be exactly these three, and callout kinds exactly the enum's
        // values.
        Assert.Equal(["next-token", "parameters", "tokenizer"],
            catalogue.Chapters.SelectMany(chapter => chapter.Playgrounds).Select(p => p.Kind).Distinct().Order());
    }

    [Theory, MemberData(nameof(Languages))]
    public void EveryFigureAChapterNamesResolvesToAnEmbeddedImage(string language)
    {
        var figures = ChapterLibrary.For(language).Chapters.SelectMany(chapter => chapter.Blocks).OfType<Figure>().ToList();

        Assert.NotEmpty(figures);
        foreach (var figure in figures)
        {
            var definition = FigureCatalogue.Find(figure.Id)!;
            Assert.False(string.IsNullOrWhiteSpace(definition.Alt[language]));
            foreach (var theme in new[] { "light", "dark" })
            {
                // Each figure must have both a light and a dark variant that opens as an embedded
                // resource.
                using var stream = FigureCatalogue.Open(FigureCatalogue.Resolve(definition, language, theme)!);
                Assert.NotNull(stream);
            }
        }
    }

    [Fact]
    public void TheComponentCatalogueLoadsEveryLicenceItLists()
    {
        var components = ComponentCatalogue.Load();

        Assert.Contains(components, component => component.Id == "PyTorch");
        Assert.All(components, component =>
        {
            Assert.NotEmpty(component.LicenseFiles);
            Assert.False(string.IsNullOrWhiteSpace(ComponentCatalogue.Notices(component)));
            // Purpose keys are looked up in the English strings only.
            Assert.True(StringCatalogue.For("en").TryGet(component.PurposeKey, out _), component.PurposeKey);
            Assert.True(Uri.IsWellFormedUriString(component.ProjectUrl, UriKind.Absolute));
            Assert.True(Uri.IsWellFormedUriString(component.LicenseUrl, UriKind.Absolute));
        });
    }

    [Theory, MemberData(nameof(Languages))]
    public void TheWikiLoadsAndEveryLinkNamesAnExistingTopic(string language)
    {
        var wiki = WikiRepository.Load(WikiFolder(), language);

        Assert.Equal(language, wiki.Language);
        Assert.All(wiki.Topics, topic =>
        {
            Assert.True(WikiRepository.IsTopicId(topic.Id), topic.Id);
            Assert.Contains(topic.Category, wiki.Categories);
            // RelatedTo must give one topic per listed related id, so a related id naming no topic
            // lowers the count and fails.
            Assert.Equal(topic.Related.Count, wiki.RelatedTo(topic).Count);
            Assert.NotEmpty(wiki.MapAround(topic));
        });
        // Chapters link wiki terms by id; each must open a topic.
        var links = ChapterLibrary.For(language).Chapters
            .SelectMany(chapter => chapter.Blocks).OfType<Paragraph>().SelectMany(p => p.Spans)
            .Concat(ChapterLibrary.For(language).Chapters.SelectMany(chapter => chapter.Blocks).OfType<BulletList>().SelectMany(list => list.Items.SelectMany(item => item)))
            .OfType<LinkRun>().Where(link => link.Url.StartsWith("wiki:", StringComparison.Ordinal)).ToList();
        // Only paragraph spans and bullet-list items are searched, and only links with the wiki:
        // prefix are kept. The prefix is cut off before Find.
        Assert.NotEmpty(links);
        Assert.All(links, link => Assert.NotNull(wiki.Find(link.Url["wiki:".Length..])));
    }

    [Fact]
    public void EveryLanguageOfTheWikiHasTheSameTopics()
    {
        var ids = new[] { "en", "de", "ro" }.Select(language => WikiRepository.Load(WikiFolder(), language).Topics.Select(topic => topic.Id).ToList()).ToList();

        // Comparing each list to the English one checks topic order as well as membership.
        Assert.All(ids, list => Assert.Equal(ids[0], list));
    }
}
