/*
 * Checks ChapterLibrary, which loads Markdown chapters with front matter from a folder and prefers
 * the learner's language variant. It also checks ReadingProgress, an immutable record of read
 * marks, passed checks and per-language content fingerprints that serializes through TorbetecJson.
 */
using TORBETEC.Core.Json;
using TORBETEC.Core.Learn;

namespace TORBETEC.Tests.Core;

public class ReadingProgressTests
{
    /// <summary>
    /// A body is written only for "ready" chapters; planned ones have none.
    /// </summary>
    private static string Chapter(string id, string number, string status, string body = "Text.") =>
        $"---\nid: {id}\nnumber: {number}\nsummary: s\nstatus: {status}\n---\n{(status == "ready" ? body : "")}";

    [Fact]
    public void ChaptersFromAFolderAreReadInTheLearnersLanguageAndTracked()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("L2.md"), Chapter("loops", "02", "ready", "English."));
        File.WriteAllText(temp.File("L2.de.md"), Chapter("loops", "02", "ready", "Deutsch."));
        File.WriteAllText(temp.File("L1.md"), Chapter("intro", "01", "ready"));
        File.WriteAllText(temp.File("L3.md"), Chapter("later", "03", "planned"));
        File.WriteAllText(temp.File("L4.ro.md"), Chapter("extra", "04", "ready"));

        // "de-AT" picks the ".de.md" variant. L4 exists only in Romanian and still appears.
        var catalogue = ChapterLibrary.FromDirectory(temp.Path, "de-AT");

        // Chapters are ordered by their number, and planned ones stay in the list.
        Assert.Equal(new[] { "intro", "loops", "later", "extra" }, catalogue.Chapters.Select(chapter => chapter.Id));
        Assert.Equal("Deutsch.", ((TextRun)((Paragraph)catalogue.Find("loops")!.Blocks[0]).Spans[0]).Text);
        // After skips the planned chapter "later".
        Assert.Equal("extra", catalogue.After("loops")!.Id);
        Assert.Empty(catalogue.Problems);

        // Marking the same chapter read twice keeps one mark.
        var progress = new ReadingProgress().WithRead("intro", true).WithRead("intro", true).WithLast("intro");
        Assert.Equal("loops", progress.NextUnread(catalogue)!.Id);
        // Only the three ready chapters count, so one read gives 1/3.
        Assert.Equal(1 / 3d, progress.FractionOf(catalogue));
        Assert.Equal("1 of 3 chapters read, 1 still being written", progress.SummaryFor(catalogue));
        // A change that alters nothing returns the same instance.
        Assert.Same(progress, progress.WithRead("intro", true));
        Assert.False(progress.WithRead("intro", false).IsRead("intro"));
    }

    [Fact]
    public void ReadMarksRememberTheGuideTheyWereEarnedAgainst()
    {
        var progress = new ReadingProgress()
            .WithRead("intro", true)
            .WithPassedCheck("intro")
            .WithContentFingerprint("de-DE", "v1")
            .WithContentFingerprint("en", "e1");

        // Languages match on their primary part without regard to case, so "de" finds the "de-DE"
        // fingerprint. A language with no fingerprint reports no update.
        Assert.False(progress.HasContentUpdate("de", "v1"));
        Assert.True(progress.HasContentUpdate("DE", "v2"));
        Assert.False(progress.HasContentUpdate("ro", "anything"));
        Assert.Equal(progress, TorbetecJson.FromJson<ReadingProgress>(TorbetecJson.ToFile(progress)));

        // Reset clears read marks and passed checks and stores "v2" for German. The English
        // fingerprint is kept.
        var reset = progress.Reset("de", "v2");
        Assert.Equal((0, false, "e1"), (reset.Count, reset.HasPassedCheck("intro"), reset.ContentFingerprint("en")));
        Assert.False(reset.HasContentUpdate("de", "v2"));
        // A blank fingerprint is refused.
        Assert.Throws<ArgumentException>(() => progress.WithContentFingerprint("de", " "));
    }
}
