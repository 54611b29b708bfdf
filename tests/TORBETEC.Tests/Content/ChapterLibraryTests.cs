/*
 * Checks three things. ChapterLibrary splits resource names into chapter and language. It picks
 * one file per chapter by reader language, with English as the fallback, and orders chapters by
 * front-matter number. ChapterCatalogue steps between ready chapters only.
 */
using TORBETEC.Core.Learn;
using TORBETEC.Tests.Core;

namespace TORBETEC.Tests.Content;

public class ChapterLibraryTests
{
    /// <summary>
    /// Names without a .md ending keep their whole text as the chapter name and get no language,
    /// whatever their last segment looks like.
    /// </summary>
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
        using var temp = new TempFolder();
        void Write(string file, string number, string title) => File.WriteAllText(temp.File(file),
            $"---\nnumber: {number}\ntitle: {title}\nsummary: s\nstatus: ready\n---\nText.\n");
        Write("b.en.md", "1", "B english");
        Write("a.en.md", "2", "A english");
        Write("a.de.md", "2", "A deutsch");

        // de-AT resolves to the de files, while ro has none and falls back to en for each chapter.
        // b comes first because its number is 1, though its name sorts after a.
        var german = ChapterLibrary.FromDirectory(temp.Path, "de-AT").Chapters;
        var romanian = ChapterLibrary.FromDirectory(temp.Path, "ro").Chapters;

        Assert.Equal(["B english", "A deutsch"], german.Select(chapter => chapter.Title));
        Assert.Equal(["b", "a"], german.Select(chapter => chapter.Id));
        Assert.Equal(["B english", "A english"], romanian.Select(chapter => chapter.Title));
    }

    [Fact]
    public void ReadyChaptersAreSteppedOverPlannedOnes()
    {
        var catalogue = new ChapterCatalogue
        {
            Chapters = [Chapter("a", ChapterStatus.Ready), Chapter("b", ChapterStatus.Planned), Chapter("c", ChapterStatus.Ready)],
        };

        // Planned chapter b is skipped in both directions, and an id not in the list gives null
        // rather than an error.
        Assert.Equal("c", catalogue.After("a")!.Id);
        Assert.Equal("a", catalogue.Before("c")!.Id);
        Assert.Null(catalogue.After("c"));
        Assert.Null(catalogue.After("missing"));

        static Chapter Chapter(string id, ChapterStatus status) => new() { Id = id, Status = status };
    }
}
