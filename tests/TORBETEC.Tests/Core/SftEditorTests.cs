/*
 * Drives SftEditorSession over SftJsonlStore against real files. Reading a JSONL file either
 * yields every example or refuses the whole file with a line and a reason; edits move the document
 * through save states; saving rewrites each row in the key names it was read with and goes through
 * a temporary file. Save refuses when the file changed since it was opened or last saved, while
 * SaveAs overwrites, and a recovery snapshot carries the unsaved rows and that baseline into a new
 * session.
 */
using TORBETEC.Core.Sft;

namespace TORBETEC.Tests.Core;

public class SftEditorTests
{
    [Fact]
    public void OpenEditAndSaveKeepsEachLineInItsOwnShape()
    {
        using var temp = new TempFolder();
        var path = temp.File("set.jsonl");
        // The input mixes a CRLF ending, a blank line and two key styles, with an extra nested
        // "source" object on the second row.
        File.WriteAllText(path,
            "{\"prompt\":\"Hi?\",\"response\":\"Hello.\"}\r\n\n" +
            "{\"instruction\":\"Add 2 and 2\",\"output\":\"4\",\"source\":{\"id\":7}}\n");
        var session = new SftEditorSession(new SftJsonlStore());

        Assert.True(session.Open(path).Ok);
        Assert.Equal(SftSaveState.Saved, session.Document.SaveState);
        // CanUseForFineTune holds only while the document matches its file; the edit below turns
        // it off until the save.
        Assert.True(SftEditorActions.For(session.Document, locked: false).CanUseForFineTune);

        var second = session.Document.Rows[1];
        session.Document.Replace(second with { Answer = "Four." });
        Assert.Equal(SftSaveState.Modified, session.Document.SaveState);
        Assert.False(SftEditorActions.For(session.Document, locked: false).CanUseForFineTune);

        Assert.Equal(SftSaveStatus.Saved, session.Save().Status);
        Assert.Equal(SftSaveState.Saved, session.Document.SaveState);
        // The rewrite keeps prompt/response and instruction/output as read, keeps the source
        // object, and drops the blank line and the CRLF.
        Assert.Equal(new[]
        {
            "{\"prompt\":\"Hi?\",\"response\":\"Hello.\"}",
            "{\"instruction\":\"Add 2 and 2\",\"output\":\"Four.\",\"source\":{\"id\":7}}",
        }, File.ReadAllLines(path));
        // No leftover .tmp file is expected after the save.
        Assert.Empty(Directory.GetFiles(temp.Path, "*.tmp"));
    }

    [Fact]
    public void SaveRefusesToOverwriteAFileChangedElsewhereButSaveAsMay()
    {
        using var temp = new TempFolder();
        var path = temp.File("set.jsonl");
        File.WriteAllText(path, "{\"prompt\":\"a\",\"response\":\"b\"}\n");
        var session = new SftEditorSession(new SftJsonlStore());
        session.Open(path);
        session.Document.Add(new SftExample { Prompt = "c", Answer = "d" });

        // Changing the file behind the session's back is what HasExternalChange and Save detect.
        File.WriteAllText(path, "{\"prompt\":\"changed elsewhere\",\"response\":\"b\"}\n");

        Assert.True(session.HasExternalChange());
        Assert.Equal(SftSaveStatus.Conflict, session.Save().Status);
        // The refused save left the outside content untouched.
        Assert.Contains("changed elsewhere", File.ReadAllText(path));

        // SaveAs writes even onto the same path and takes the new content as its baseline, so no
        // external change is reported afterwards.
        Assert.Equal(SftSaveStatus.Saved, session.SaveAs(path).Status);
        Assert.False(session.HasExternalChange());
        Assert.Equal(2, new SftJsonlStore().Read(path).Examples!.Count);
    }

    [Fact]
    public async Task ANewDocumentAsksForAPathThenSavesOffThread()
    {
        using var temp = new TempFolder();
        var session = new SftEditorSession(new SftJsonlStore());
        session.Document.Add(new SftExample { Prompt = "q", Answer = "a" });

        // A document that never had a path cannot Save, in either form, and stays NeverSaved.
        Assert.Equal(SftSaveStatus.NeedsPath, session.Save().Status);
        Assert.Equal(SftSaveStatus.NeedsPath, (await session.SaveAsync()).Status);
        Assert.Equal(SftSaveState.NeverSaved, session.Document.SaveState);

        // The "sub" folder does not exist yet, so SaveAsAsync has to create it.
        var path = temp.File("sub/new.jsonl");
        Assert.True((await session.SaveAsAsync(path)).Ok);
        Assert.Equal(SftSaveState.Saved, session.Document.SaveState);
        Assert.Equal("{\"prompt\":\"q\",\"response\":\"a\"}\n", File.ReadAllText(path));
    }

    [Fact]
    public void RecoveryBringsBackUnsavedEditsAndTheConflictBaseline()
    {
        using var temp = new TempFolder();
        var path = temp.File("set.jsonl");
        File.WriteAllText(path, "{\"prompt\":\"a\",\"response\":\"b\"}\n");
        var first = new SftEditorSession(new SftJsonlStore());
        first.Open(path);
        first.Document.Add(new SftExample { Prompt = "c", Answer = "d" });
        var recovery = first.CreateRecovery();

        // The file changes after the snapshot was taken, so the restored session's baseline no
        // longer matches it and its Save reports Conflict.
        File.AppendAllText(path, "{\"prompt\":\"x\",\"response\":\"y\"}\n");
        var next = new SftEditorSession(new SftJsonlStore());
        next.RestoreRecovery(recovery);

        Assert.Equal(SftSaveState.Modified, next.Document.SaveState);
        Assert.Equal("c", next.Document.Selected!.Prompt);
        Assert.Equal(SftSaveStatus.Conflict, next.Save().Status);
        // A recovery with an unknown schema version is refused rather than restored.
        Assert.Throws<InvalidDataException>(() => next.RestoreRecovery(recovery with { SchemaVersion = 2 }));
    }

    [Fact]
    public void AFailedOpenLeavesTheOpenDocumentAlone()
    {
        using var temp = new TempFolder();
        var good = temp.File("good.jsonl");
        File.WriteAllText(good, "{\"prompt\":\"a\",\"response\":\"b\"}\n");
        var bad = temp.File("bad.jsonl");
        File.WriteAllText(bad, "{\"prompt\":\"a\",\"response\":\"b\"}\nnot json\n");
        var session = new SftEditorSession(new SftJsonlStore());
        session.Open(good);

        var result = session.Open(bad);

        Assert.False(result.Ok);
        Assert.StartsWith("bad.jsonl, line 2: it is not valid JSON", result.Error!.Message);
        // The good file stays open after the bad one fails to load.
        Assert.Equal(good, session.Document.FilePath);
    }

    /// <summary>
    /// Each case is a single line that the store will not read, from wrong shape and unknown or
    /// repeated fields to wrong types and empty text.
    /// </summary>
    [Theory]
    [InlineData("[1]", "not a list")]
    [InlineData("{\"messages\":[]}", "multi-message conversation")]
    [InlineData("{\"prompt\":\"a\",\"response\":\"b\",\"id\":1}", "the field 'id' is not part of this format")]
    [InlineData("{\"prompt\":\"a\",\"prompt\":\"c\",\"response\":\"b\"}", "the prompt field appears twice")]
    [InlineData("{\"prompt\":\"a\"}", "the response field is missing")]
    [InlineData("{\"prompt\":\" \",\"response\":\"b\"}", "the prompt is empty")]
    [InlineData("{\"prompt\":1,\"response\":\"b\"}", "the prompt has to be text, not a number")]
    [InlineData("{\"instruction\":\"a\",\"question\":\"q\",\"output\":\"b\"}", "ambiguous aliases")]
    [InlineData("{\"question\":\"a\",\"answer\":\"b\",\"system\":3}", "the system has to be text")]
    [InlineData("{\"question\":\"a\",\"answer\":\"\"}", "must not be empty")]
    public void ALineThatCannotBeEditedSafelyRefusesTheWholeFile(string line, string reason)
    {
        using var temp = new TempFolder();
        var path = temp.File("set.jsonl");
        File.WriteAllText(path, "{\"prompt\":\"ok\",\"response\":\"ok\"}\n" + line + "\n");

        var result = new SftJsonlStore().Read(path);

        Assert.Null(result.Examples);
        Assert.Equal(2, result.Error!.Line);
        Assert.Contains(reason, result.Error.Reason);
    }

    [Fact]
    public void FileLevelProblemsNameNoLine()
    {
        using var temp = new TempFolder();
        var store = new SftJsonlStore();
        // These bytes are not valid UTF-8; the reported position is 1, the index of the second
        // byte, and file-level errors carry no line.
        File.WriteAllBytes(temp.File("latin1.jsonl"), [0x7B, 0xE9, 0x7D]);
        // A leading UTF-8 byte order mark is accepted and skipped.
        File.WriteAllBytes(temp.File("bom.jsonl"), [0xEF, 0xBB, 0xBF, .. "{\"prompt\":\"a\",\"response\":\"b\"}"u8]);

        var missing = store.Read(temp.File("none.jsonl")).Error!;
        var encoding = store.Read(temp.File("latin1.jsonl")).Error!;

        Assert.Equal("none.jsonl: the file does not exist.", missing.Message);
        Assert.Null(encoding.Line);
        Assert.Contains("not valid UTF-8 text (at byte 1)", encoding.Reason);
        Assert.Single(store.Read(temp.File("bom.jsonl")).Examples!);
    }
}
