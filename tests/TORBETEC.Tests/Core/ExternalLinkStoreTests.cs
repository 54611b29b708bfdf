/*
 * Checks ExternalLinkStore, which keeps linked external model folders as a journal under
 * library/external-links.jsonl. Link, Rename, SetExecution, RecordOperation, Relink and Remove
 * each append an entry. List and History replay the journal. Each link comes from an
 * ExternalModelInspector review of a synthetic Llama folder.
 */
using TORBETEC.Core;
using TORBETEC.Core.Models;

namespace TORBETEC.Tests.Core;

public class ExternalLinkStoreTests
{
    [Fact]
    public void ALinkedFolderIsRenamedRelinkedAndRemovedThroughTheJournal()
    {
        using var data = new TempFolder();
        using var model = new TempFolder();
        var store = new ExternalLinkStore(AppPaths.WithOverride(data.Path));
        // Model writes a small valid Llama folder, so the inspection passes with no limitations.
        var reviewed = ExternalModelInspector.Inspect(ExternalModelInspectorTests.Model(model));

        // The name is trimmed before it is stored.
        var linked = store.Link(reviewed with { Name = "  Tiny  " });
        Assert.Equal("Tiny", Assert.Single(store.List()).Name);
        // The same folder cannot be linked twice.
        Assert.Throws<InvalidDataException>(() => store.Link(reviewed));

        store.Rename(linked.Id, "Mine");
        // The journal records execution preferences under the action "profile".
        store.SetExecution(linked.Id, new ExternalExecutionPreferences("cpu", 16));
        store.RecordOperation(linked.Id, "generate", "completed");
        File.WriteAllText(model.File("generation_config.json"), "{}");
        var changed = ExternalModelInspector.Inspect(model.Path);
        // A new file in the folder breaks the match with the pinned file list. Relink takes a
        // fresh inspection and keeps the chosen name.
        Assert.False(ExternalModelInspector.Matches(linked));
        store.Relink(linked.Id, changed);

        var current = Assert.Single(store.List());
        Assert.Equal(("Mine", changed.Fingerprint), (current.Name, current.Fingerprint));
        Assert.Equal(new[] { "linked", "renamed", "profile", "generate", "relinked" }, store.History().Select(item => item.Action));

        store.Remove(linked.Id);
        Assert.Empty(store.List());
        // Once removed, the id is unknown and later changes to it are refused.
        Assert.Throws<InvalidDataException>(() => store.Rename(linked.Id, "Again"));
    }

    [Fact]
    public void TheJournalRefusesBadInputAndABrokenLine()
    {
        using var data = new TempFolder();
        using var model = new TempFolder();
        var store = new ExternalLinkStore(AppPaths.WithOverride(data.Path));
        var linked = store.Link(ExternalModelInspector.Inspect(ExternalModelInspectorTests.Model(model)));

        Assert.Throws<ArgumentException>(() => store.Rename(linked.Id, "\t"));
        // 16 is accepted above but 17 is refused, and "train" is not an operation that can be
        // recorded here.
        Assert.Throws<ArgumentException>(() => store.SetExecution(linked.Id, new ExternalExecutionPreferences("cpu", 17)));
        Assert.Throws<ArgumentException>(() => store.RecordOperation(linked.Id, "train", "completed"));

        // Even one empty line makes the whole journal unreadable, so List throws instead of
        // skipping it.
        File.AppendAllText(Path.Combine(data.Path, "library", "external-links.jsonl"), "\n");
        Assert.Throws<InvalidDataException>(() => store.List());
    }
}
