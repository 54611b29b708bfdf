/*
 * Tests ExternalModelService: downloading a catalogue model, linking a model folder from disk,
 * loading with a memory plan, generating plain text or a chat reply, and refusing bad calls.
 * DownloadAsync and PlanAsync are also used by AnswerComparisonTests. A model must be loaded with
 * a plan before GenerateAsync, and loading checks that its files still match what was linked.
 */
using System.Text.Json;
using TORBETEC.App.Services;
using TORBETEC.Bootstrap.Gpu;
using TORBETEC.Core;
using TORBETEC.Core.Chat;
using TORBETEC.Core.Models;
using TORBETEC.Core.Sampling;

namespace TORBETEC.App.Tests;

public class ExternalModelServiceTests
{
    private static readonly SamplingOptions Options = new() { MaxNewTokens = 8, Seed = 7 };

    /// <summary>Downloads one of the stand-in catalogue's models through the service, which links it.</summary>
    internal static async Task<ExternalModelLink> DownloadAsync(AppHost host, bool chat)
    {
        var external = host.Get<ExternalModelService>();
        // Takes the first entry whose ChatTemplate equals chat, so chat: false gives a model
        // without a chat template.
        var entry = (await external.CatalogAsync(CancellationToken.None)).Models.First(m => m.ChatTemplate == chat);
        return await external.DownloadAsync(entry, licenceAccepted: true, null, CancellationToken.None);
    }

    /// <summary>The plan the memory dialog's "Automatic" choice makes for the link.</summary>
    internal static async Task<InferenceMemoryPlan> PlanAsync(AppHost host, ExternalModelLink link)
        => InferenceMemoryPlan.Automatic(link,
            (await host.Get<ExternalModelService>().DevicesAsync(CancellationToken.None)).Devices,
            256, SystemMemoryProbe.Read().Available);

    [Fact]
    public async Task DownloadsACatalogueModelLoadsItAndGenerates()
    {
        await using var host = new AppHost();
        var external = host.Get<ExternalModelService>();
        var link = await DownloadAsync(host, chat: false);

        await external.LoadAsync(link, await PlanAsync(host, link), true, null, CancellationToken.None);
        // Stop set to a single space ends generation at the first space produced, which the
        // StopSequence assertion checks.
        var result = await external.GenerateAsync(link, "once upon a time", null, Options with { Stop = [" "] }, _ => { }, CancellationToken.None);

        // The stop reason is one the pages describe (GenerationDisplay.StopDescription).
        Assert.Equal(StopReason.StopSequence, result.GetProperty("stop_reason").GetString());
        Assert.Equal(link.Id, external.Loaded!.Value.GetProperty("source_id").GetString());
        Assert.True(result.GetProperty("generated_tokens").GetInt32() > 0);
        // Ignoring checksummed entries, the link's history reads linked, load, then generate
        // twice, although GenerateAsync is called only once.
        Assert.Equal(["linked", "load", "generate", "generate"],
            new ExternalLinkStore(host.Get<AppPaths>()).History().Where(e => e.Id == link.Id && e.Action != "checksummed").Select(e => e.Action));
    }

    [Fact]
    public async Task LinksAModelFolderOnDiskAndChatsWithIt()
    {
        await using var host = new AppHost();
        var external = host.Get<ExternalModelService>();
        var downloaded = await DownloadAsync(host, chat: true);
        var folder = Path.Combine(host.Root, "my-model");
        Directory.CreateDirectory(folder);
        // Copies every downloaded file into a new folder, so the folder holds the same model under
        // a different path.
        foreach (var file in downloaded.Files) File.Copy(file.ResolvedPath, Path.Combine(folder, file.Name));

        var store = new ExternalLinkStore(host.Get<AppPaths>());
        // Linking the copy adds a second entry beside the download, which the count of 2 below
        // checks.
        var link = store.Link(ExternalModelLink.FromFolder(folder));
        await external.LoadAsync(link, await PlanAsync(host, link), true, null, CancellationToken.None);
        var result = await external.GenerateAsync(link, null,
            new List<ChatTurn> { new() { Role = "user", Content = "Hello" } }, Options, _ => { }, CancellationToken.None);

        Assert.True(link.HasChatTemplate);
        Assert.Equal(2, store.List().Count);
        // The chat template renders the user turn as "user: Hello" and opens an assistant turn for
        // the reply.
        Assert.Equal("user: Hello\nassistant: ", result.GetProperty("rendered_prompt").GetString());
        Assert.True(result.GetProperty("generated_tokens").GetInt32() > 0);
    }

    [Fact]
    public async Task RefusesGeneratingBeforeLoadingLoadingChangedFilesAndAnUnacceptedLicence()
    {
        await using var host = new AppHost();
        var external = host.Get<ExternalModelService>();
        var link = await DownloadAsync(host, chat: false);
        var plan = await PlanAsync(host, link);

        // Generating before any load throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            external.GenerateAsync(link, "once", null, Options, _ => { }, CancellationToken.None));
        // One appended space in tokenizer_config.json changes a linked file, and loading then
        // throws InvalidDataException.
        File.AppendAllText(Path.Combine(link.Folder, "tokenizer_config.json"), " ");
        await Assert.ThrowsAsync<InvalidDataException>(() => external.LoadAsync(link, plan, true, null, CancellationToken.None));
        var entry = (await external.CatalogAsync(CancellationToken.None)).Models[0];
        // Downloading without accepting the licence throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => external.DownloadAsync(entry, false, null, CancellationToken.None));

        // None of the refused calls leaves a model loaded.
        Assert.Null(external.Loaded);
    }
}
