/*
 * Checks DpoDocument, an editor for JSONL preference pairs in three shapes: a plain prompt, a
 * messages list with answer objects, and full chosen and rejected conversations. Open parses every
 * line or throws without changing the document. Edits are written back in each row's own shape,
 * and untouched rows are kept verbatim. Save refuses when the file changed on disk since it was
 * opened. Save to another path then becomes the document's file. CreateRecovery and FromRecovery
 * snapshot and restore unsaved work.
 */
using TORBETEC.Core.Dpo;

namespace TORBETEC.Tests.Core;

public class DpoEditorTests
{
    /// <summary>
    /// A plain pair. The extra "id" field must survive editing.
    /// </summary>
    private const string Plain = """{"prompt":"Capital of France?","chosen":"Paris.","rejected":"Rome.","id":3}""";
    /// <summary>
    /// The context is in "messages", and the chosen answer is an object with an assistant role.
    /// </summary>
    private const string Messages = """{"messages":[{"role":"system","content":"Be brief."},{"role":"user","content":"Two and two?"}],"chosen":{"role":"assistant","content":"4"},"rejected":"5"}""";
    /// <summary>
    /// Each answer carries the whole conversation. The context is shared and the answers differ
    /// only in the last turn.
    /// </summary>
    private const string Embedded = """{"chosen":[{"role":"user","content":"Hi"},{"role":"assistant","content":"Hello!"}],"rejected":[{"role":"user","content":"Hi"},{"role":"assistant","content":"Go away."}]}""";

    [Fact]
    public void PreferencePairsAreEditedInTheShapeTheyCameIn()
    {
        using var temp = new TempFolder();
        var path = temp.File("pairs.jsonl");
        // A BOM, a blank line and a CRLF line ending are all accepted; the blank line yields no
        // row.
        File.WriteAllText(path, "\uFEFF" + Plain + "\n\n" + Messages + "\r\n" + Embedded + "\n");
        var document = new DpoDocument();

        document.Open(path);
        Assert.Equal((3, 0, true), (document.Rows.Count, document.SelectedIndex, document.CanUse));
        // A row's summary joins its context turns with " · ".
        Assert.Equal("Be brief. · Two and two?", document.Rows[1].Summary);

        // Edit returns a new row and leaves the original alone. Replace puts it at index 2, and
        // the shared context is rewritten in both conversations.
        document.Replace(2, document.Rows[2].Edit(["Hey"], "Hello there!", "Go away."));
        document.Swap(0);
        // CanUse is false while there are unsaved changes and turns true again after Save.
        Assert.False(document.CanUse);
        document.Save();

        var reread = new DpoDocument();
        reread.Open(path);
        Assert.Equal(("Rome.", "Paris."), (reread.Rows[0].Chosen, reread.Rows[0].Rejected));
        Assert.Contains("\"id\":3", reread.Rows[0].Json);
        Assert.Equal(("Hey", "Hello there!"), (reread.Rows[2].Context[0].Content, reread.Rows[2].Chosen));
        // The untouched row is written back byte for byte.
        Assert.Equal(Messages, reread.Rows[1].Json);
        Assert.True(document.CanUse);
    }

    [Fact]
    public void SavingOverAFileChangedElsewhereIsRefusedAndABadOpenChangesNothing()
    {
        using var temp = new TempFolder();
        var path = temp.File("pairs.jsonl");
        File.WriteAllText(path, Plain + "\n");
        var document = new DpoDocument();
        document.Open(path);
        // Adding a row also selects it, which is why the restored selection is index 1.
        document.Add(DpoExample.Create("Why?", "Because.", "No.", system: "Explain."));
        var recovery = document.CreateRecovery();

        File.AppendAllText(path, Embedded + "\n");
        // Another program appended to the file, so saving over it is refused with IOException.
        Assert.Throws<IOException>(() => document.Save());
        // The copy holds the original pair plus the added one, and FilePath now points at it.
        document.Save(temp.File("copy.jsonl"));
        Assert.Equal(2, File.ReadAllLines(temp.File("copy.jsonl")).Length);

        File.WriteAllText(temp.File("bad.jsonl"), Plain + "\n\n{\"prompt\":\"x\",\"chosen\":\"y\",\"rejected\":\" y \"}\n");
        var error = Assert.Throws<InvalidDataException>(() => document.Open(temp.File("bad.jsonl")));
        Assert.Equal("bad.jsonl, line 3: The preferred and rejected answers must differ.", error.Message);
        // The failed Open left the document on the copy it already had.
        Assert.Equal(temp.File("copy.jsonl"), document.FilePath);

        var restored = DpoDocument.FromRecovery(recovery);
        Assert.Equal((2, true, 1), (restored.Rows.Count, restored.IsModified, restored.SelectedIndex));
        // The recovered document still targets the original file, which changed after the
        // snapshot, so its save is refused too.
        Assert.Throws<IOException>(() => restored.Save());
    }

    /// <summary>
    /// Each row breaks one rule of a trainable pair, and the test matches on part of the error
    /// message.
    /// </summary>
    [Theory]
    [InlineData("""{"prompt":"a","messages":[],"chosen":"b","rejected":"c"}""", "ambiguous aliases")]
    [InlineData("""{"prompt":"a","chosen":"b","chosen":"x","rejected":"c"}""", "Duplicate JSON key: chosen")]
    [InlineData("""{"prompt":"a","chosen":{"role":"user","content":"b"},"rejected":"c"}""", "Answer role must be assistant.")]
    [InlineData("""{"prompt":[{"role":"system","content":"s"}],"chosen":"b","rejected":"c"}""", "Context must include a user question.")]
    [InlineData("""{"prompt":[{"role":"user","content":"a"},{"role":"user","content":"b"}],"chosen":"b","rejected":"c"}""", "Context must alternate")]
    [InlineData("""{"prompt":[{"role":"user","content":"a"},{"role":"assistant","content":"b"}],"chosen":"b","rejected":"c"}""", "must end with the user")]
    [InlineData("""{"chosen":[{"role":"user","content":"a"},{"role":"assistant","content":"b"}],"rejected":[{"role":"user","content":"z"},{"role":"assistant","content":"c"}]}""", "exactly the same context")]
    [InlineData("""{"chosen":[{"role":"user","content":"a"}],"rejected":[{"role":"user","content":"a"}]}""", "must end with an assistant answer")]
    [InlineData("""{"prompt":"a","chosen":7,"rejected":"c"}""", "non-empty text")]
    public void APairThatCannotBeTrainedOnIsRefused(string json, string message) =>
        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => DpoExample.Parse(json)).Message);
}
