/*
 * Covers the settings store and the two draft stores, all rooted in a temp folder through
 * AppPaths.WithOverride: settings round-trip through a JSON file and an unparsable one is renamed
 * aside, page drafts are kept per page and can seed another page once, and editor recovery drafts
 * are kept per editor, with names, kinds, sizes and file contents checked on reads and writes.
 */
using System.Text.Json;
using TORBETEC.Core;
using TORBETEC.Core.Settings;

namespace TORBETEC.Tests.Core;

public class SettingsAndDraftsTests
{
    [Fact]
    public void SettingsChangesPersistAndAnUnreadableFileIsSetAside()
    {
        using var temp = new TempFolder();
        var store = AppSettingsStore.ForPaths(AppPaths.WithOverride(temp.Path));
        Assert.True(store.Load().NeedsFirstRunSetup);

        store.Update(settings => settings with { Language = AppLanguage.German, NeedsFirstRunSetup = false, LastPage = "runs" });
        store.Update(settings => settings with { Reading = settings.Reading.WithRead("intro", true) });

        // A second store on the same file shows the changes were written to disk, not only held in
        // memory.
        var loaded = new AppSettingsStore(store.FilePath).Load();
        Assert.Equal((AppLanguage.German, false, "runs"), (loaded.Language, loaded.NeedsFirstRunSetup, loaded.LastPage));
        Assert.True(loaded.Reading.IsRead("intro"));
        Assert.Contains("\"language\": \"german\"", File.ReadAllText(store.FilePath));

        // After an unparsable file, Load returns defaults and renames the file with a ".corrupt"
        // suffix rather than leaving it in place.
        File.WriteAllText(store.FilePath, "{ not json");
        Assert.Equal(new AppSettings(), store.Load());
        Assert.True(File.Exists(store.FilePath + ".corrupt"));
        Assert.False(File.Exists(store.FilePath));
    }

    private static PageDraftDocument Draft(string page, params (string Field, string Kind, string Value)[] values) => new()
    {
        Page = page,
        Values = values.ToDictionary(value => value.Field, value => new PageDraftValue(value.Kind, value.Value)),
    };

    [Fact]
    public void APageDraftComesBackAndSeedsAnotherPageOnlyOnce()
    {
        using var temp = new TempFolder();
        var drafts = new PageDraftStore(AppPaths.WithOverride(temp.Path));
        drafts.Write(Draft("tokenizer", ("tokenizer_name_box", "text", "mine"), ("extra:selected_paths", "extra", "[\"a.txt\"]")));

        var read = drafts.Read("tokenizer")!;
        Assert.Equal("mine", read.Values["tokenizer_name_box"].Value);
        Assert.NotEqual(default, read.UpdatedUtc);
        Assert.Null(drafts.Read("data"));

        // Only fields present in the source are copied, so "absent" is skipped; the call returns
        // true because the target had no draft yet.
        Assert.True(drafts.CopyFieldsIfTargetMissing("tokenizer", "data", ["extra:selected_paths", "absent"]));
        Assert.Equal(new[] { "extra:selected_paths" }, drafts.Read("data")!.Values.Keys);
        // Once the target draft exists no further copy happens, which is what limits the seeding
        // to once.
        Assert.False(drafts.CopyFieldsIfTargetMissing("tokenizer", "data", ["tokenizer_name_box"]));
        // Nothing to copy means nothing is written, so "runs" gets no draft and the count stays at
        // two.
        Assert.False(drafts.CopyFieldsIfTargetMissing("tokenizer", "runs", ["absent"]));
        Assert.Equal(2, drafts.Count());

        drafts.ClearAll();
        Assert.Equal(0, drafts.Count());
    }

    [Fact]
    public void PageDraftRulesRefuseBadKeysValuesAndFiles()
    {
        using var temp = new TempFolder();
        var drafts = new PageDraftStore(AppPaths.WithOverride(temp.Path));

        // Page names are checked before any path is built, so a relative path segment or an
        // uppercase name is refused.
        Assert.Throws<ArgumentException>(() => drafts.Read("../settings"));
        Assert.Throws<ArgumentException>(() => drafts.Write(Draft("Runs")));
        Assert.Throws<InvalidDataException>(() => drafts.Write(Draft("runs", ("f", "colour", "red"))));
        Assert.Throws<InvalidDataException>(() => drafts.Write(Draft("runs", ("f", "text", new string('x', PageDraftStore.MaxValueChars + 1)))));
        Assert.Throws<ArgumentException>(() => drafts.CopyFieldsIfTargetMissing("runs", "runs", ["f"]));

        drafts.Write(Draft("runs", ("f", "text", "v")));
        var file = Path.Combine(temp.Path, "drafts", "pages", "runs.json");
        // The file for "data" now holds a draft whose Page says "runs", and Read rejects the
        // mismatch.
        File.Move(file, Path.Combine(temp.Path, "drafts", "pages", "data.json"));
        Assert.Throws<InvalidDataException>(() => drafts.Read("data"));
    }

    [Fact]
    public void AnEditorRecoveryDraftIsKeptPerEditor()
    {
        using var temp = new TempFolder();
        var drafts = new EditorDraftStore(AppPaths.WithOverride(temp.Path));
        using (var payload = JsonDocument.Parse("{\"rows\":[1,2]}"))
            drafts.Write("sft", payload.RootElement);

        Assert.Equal(2, drafts.Read("sft")!.Payload.GetProperty("rows").GetArrayLength());
        Assert.Null(drafts.Read("dpo"));
        Assert.Throws<ArgumentException>(() => drafts.Read("notes"));
        Assert.Throws<InvalidDataException>(() => drafts.Write("dpo", JsonDocument.Parse("null").RootElement));

        // As with page drafts, the editor name stored inside the file must match the file it is
        // read from.
        File.Copy(Path.Combine(temp.Path, "drafts", "editors", "sft.json"), Path.Combine(temp.Path, "drafts", "editors", "dpo.json"));
        Assert.Throws<InvalidDataException>(() => drafts.Read("dpo"));

        drafts.Clear("sft");
        Assert.Null(drafts.Read("sft"));
        Assert.Equal(1, drafts.Count());
    }
}
