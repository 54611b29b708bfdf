/*
 * Tests LibraryService on a trained workspace: exporting a checkpoint to a package, inspecting and
 * importing it, and deleting the import. It also checks that a delete is refused for a model
 * loaded for sampling or for an entry from an older listing, and that an export without a
 * tokenizer is refused. Trained finds the workspace's checkpoint among the library entries by
 * comparing normalised directories.
 */
using TORBETEC.App.Services;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Models;

namespace TORBETEC.App.Tests;

public class LibraryServiceTests
{
    /// <summary>
    /// Both paths are normalised, so differences in how a directory is written still match the same
    /// checkpoint.
    /// </summary>
    private static LibraryEntry Trained(ModelLibrary library, Workspace ws)
        => library.Entries.Single(e => CheckpointBrowser.Normalize(e.Directory) == CheckpointBrowser.Normalize(ws.Checkpoint.Directory));

    [Fact]
    public async Task ExportsACheckpointImportsThePackageAndDeletesTheImport()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var library = host.Get<LibraryService>();
        var entry = Trained(await library.RefreshAsync(), ws);
        // The package goes into the host root, named from the entry's suggested file name plus the
        // package extension.
        var package = Path.Combine(host.Root, LibraryService.SuggestedFileName(entry) + LibraryService.PackageExtension);

        await Workspace.RunJobAsync(host, () => library.StartExportAsync(entry, package));
        var inspected = await library.InspectAsync(package);
        var imported = await Workspace.RunJobAsync(host, () => library.StartImportAsync(package));
        var copy = (await library.RefreshAsync()).Imported.Single();

        Assert.Equal(entry.Name, inspected!.Manifest!.Name);
        Assert.Equal(imported.GetProperty("directory").GetString(), copy.Directory);
        Assert.True(copy.CanSample);
        Assert.Equal(4, copy.Step);

        // Only the imported copy is deleted, and the original checkpoint must survive.
        await library.DeleteAsync([copy]);

        Assert.False(Directory.Exists(copy.Directory));
        Assert.Empty((await library.RefreshAsync()).Imported);
        Assert.True(Directory.Exists(entry.Directory));
    }

    [Fact]
    public async Task RefusesToDeleteTheModelLoadedForSampling()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var library = host.Get<LibraryService>();
        var entry = Trained(await library.RefreshAsync(), ws);
        // Selecting the checkpoint in SampleService loads it, which blocks deleting it.
        await host.Get<SampleService>().SelectAsync(ws.Checkpoint);

        var error = await Assert.ThrowsAsync<IOException>(() => library.DeleteAsync([entry]));

        // The message starts with 0/1: none of the one requested entries was deleted.
        Assert.StartsWith("0/1", error.Message);
        Assert.True(Directory.Exists(entry.Directory));
    }

    [Fact]
    public async Task RefusesADeleteFromAnOlderListingAndAnExportWithoutItsTokenizer()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var library = host.Get<LibraryService>();
        var entry = Trained(await library.RefreshAsync(), ws);
        // Changing only the id makes the entry differ from the current listing, and the delete is
        // refused.
        var stale = entry with { Id = entry.Id + "-old" };

        await Assert.ThrowsAsync<IOException>(() => library.DeleteAsync([stale]));
        // An entry with an empty TokenizerDir cannot be exported.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            library.StartExportAsync(entry with { TokenizerDir = "" }, Path.Combine(host.Root, "x.torbetec")));
        Assert.True(Directory.Exists(entry.Directory));
    }
}
