/*
 * Checks the Learn chapters, the Wiki and the reading preferences as the app's service container
 * builds them. A restart is simulated by a second container from App.ConfigureServices, which must
 * read back what the first host stored. Events are counted to show which calls raise change
 * notifications.
 */
using Microsoft.Extensions.DependencyInjection;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Settings;

namespace TORBETEC.App.Tests;

/// <summary>The shipped chapters and Wiki, and the reading preferences, as the app loads them.</summary>
public class LearnAndWikiTests
{
    [Fact]
    public async Task LoadsTheChaptersAndKeepsReadingProgressAcrossARestart()
    {
        await using var host = new AppHost();
        var learn = host.Get<LearnService>();
        Assert.Empty(learn.Catalogue.Problems);
        // The first run records the content as seen, so no update banner shows.
        Assert.False(learn.HasContentUpdate);
        // On a fresh host, Resume returns the first ready chapter.
        var first = learn.Resume()!;
        Assert.Equal(learn.Catalogue.Ready[0], first);
        Assert.NotEmpty(learn.CheckFor(first.Id));

        learn.MarkRead(first.Id, true);
        var second = learn.Catalogue.After(first.Id)!;
        learn.Remember(second.Id);

        // A second container built from the same settings reads the saved read mark and the
        // remembered chapter.
        using var restarted = App.ConfigureServices();
        var again = restarted.GetRequiredService<LearnService>();
        Assert.True(again.Progress.IsRead(first.Id));
        Assert.Equal(second.Id, again.Resume()!.Id);
    }

    [Fact]
    public async Task LoadsTheWikiAndFollowsTheLanguage()
    {
        await using var host = new AppHost();
        var wiki = host.Get<WikiService>();
        Assert.Equal("en", wiki.Repository.Language);
        Assert.Contains(wiki.Repository.Search("tokenizer"), topic => topic.Id == "tokenizer");
        var reloaded = 0;
        wiki.Reloaded += (_, _) => reloaded++;

        // Switching to German reloads the Wiki exactly once.
        host.Get<LanguageService>().SetLanguage(AppLanguage.German);

        Assert.Equal(1, reloaded);
        Assert.Equal("de", wiki.Repository.Language);
        // ForLanguage returns the current repository itself for the active language, and a
        // separate one for English.
        Assert.Same(wiki.Repository, wiki.ForLanguage("de"));
        Assert.Equal("en", wiki.ForLanguage("en").Language);
        // Each language has its own revision.
        Assert.NotEqual(wiki.Revision("en"), wiki.Revision("de"));
    }

    [Theory]
    [InlineData("fr")]
    [InlineData("../en")]
    public async Task RefusesAWikiLanguageItDoesNotShip(string language)
    {
        await using var host = new AppHost();

        Assert.Throws<ArgumentException>(() => host.Get<WikiService>().Revision(language));
    }

    [Fact]
    public async Task WikiModeAndReadingLevelSurviveARestart()
    {
        await using var host = new AppHost();
        var changes = 0;
        host.Get<WikiModeService>().Changed += (_, _) => changes++;
        host.Get<ReadingLevelService>().LevelChanged += (_, _) => changes++;

        host.Get<WikiModeService>().SetEnabled(true);
        // The second call sets the same value and raises no event, so only two changes are
        // counted.
        host.Get<WikiModeService>().SetEnabled(true);
        host.Get<ReadingLevelService>().SetLevel(ReadingLevel.Plain);

        Assert.Equal(2, changes);
        using var restarted = App.ConfigureServices();
        Assert.True(restarted.GetRequiredService<WikiModeService>().Enabled);
        Assert.True(restarted.GetRequiredService<ReadingLevelService>().IsPlain);
    }

    [Fact]
    public async Task PlainReadingLevelShowsThePlainGuideTextsAndChapterSummaries()
    {
        await using var host = new AppHost();
        var reading = host.Get<ReadingLevelService>();
        var strings = host.Get<LanguageService>().Strings;
        var chapter = host.Get<LearnService>().Catalogue.Ready[0];
        Assert.Equal(chapter.Summary, reading.ChapterSummary(strings, chapter));
        // The standard text is captured before switching to plain, for the comparison below.
        var standard = reading.Text(strings, "Toerken.Guide.Revisit");

        reading.SetLevel(ReadingLevel.Plain);

        Assert.NotEqual(chapter.Summary, reading.ChapterSummary(strings, chapter));
        Assert.NotEqual(standard, reading.Text(strings, "Toerken.Guide.Revisit"));
        // A key with no plain variant keeps its main text.
        Assert.Equal(strings["Common.Cancel"], reading.Text(strings, "Common.Cancel"));
    }
}
