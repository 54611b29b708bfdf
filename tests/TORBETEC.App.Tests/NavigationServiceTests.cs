/*
 * Checks that NavigationService keeps each page request until the named page takes it, and that
 * taking a request clears it. Each test builds a fresh AppHost, queues requests through the Open
 * methods, then reads them back with the Take methods. A second Take returns null or false. The
 * second test shows that a request failing validation throws ArgumentException and leaves any
 * earlier request for that page in place.
 */
using TORBETEC.App.Services;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Data;
using TORBETEC.Core.Models;

namespace TORBETEC.App.Tests;

/// <summary>
/// The one-shot hand-overs between pages. Without a frame Navigate does nothing, so each request
/// waits for the page that takes it.
/// </summary>
public class NavigationServiceTests
{
    /// <summary>
    /// Shared checkpoint with both a directory and a tokenizer folder. The with-expressions below
    /// build variants from it and leave it unchanged.
    /// </summary>
    private static readonly CheckpointInfo Checkpoint = new() { Directory = "/runs/a/000000100", TokenizerDir = "/tokenizers/t" };

    [Fact]
    public async Task HandsEachRequestToThePageThatTakesItOnce()
    {
        await using var host = new AppHost();
        var navigation = host.Get<NavigationService>();
        var model = new ExternalModelLink { Id = "outside", Folder = "/models/outside" };

        navigation.OpenCheckpoint("sample", Checkpoint);
        // The models page accepts a checkpoint with an empty tokenizer folder, unlike the chat
        // page in the second test.
        navigation.OpenCheckpoint("models", Checkpoint with { TokenizerDir = "" });
        navigation.OpenExternal("chat", model, ExternalDeviceTarget.Cpu);
        navigation.OpenTrainingDataset(new DatasetInfo { DatasetId = "d1", Directory = "/data/d1/", TokenizerId = "t" });
        navigation.OpenTokenizerSources(["a.txt", "b.txt"]);
        navigation.OpenAnswerComparison(Checkpoint, Checkpoint with { Directory = "/runs/base" });
        // With no frame the topic is only queued, so this returns false while the request still
        // waits for TakeWikiTopicRequest.
        Assert.False(navigation.OpenWikiTopic("tokens"));

        Assert.True(navigation.HasCheckpointRequest("sample") && navigation.HasCheckpointRequest("models"));
        Assert.Same(Checkpoint, navigation.TakeCheckpointRequest("sample"));
        Assert.Equal("", navigation.TakeCheckpointRequest("models")!.TokenizerDir);
        Assert.Equal(new ExternalModelRequest(model, ExternalDeviceTarget.Cpu), navigation.TakeExternalRequest("chat"));
        // The trailing slash given on open is gone: the stored directory equals the full path
        // without it.
        Assert.Equal(Path.GetFullPath("/data/d1"), navigation.TakeTrainingDatasetRequest()!.Directory);
        Assert.Equal(["a.txt", "b.txt"], navigation.TakeTokenizerSourceRequest()!);
        // Comparison sources come back as keys of the form checkpoint: followed by the directory.
        Assert.Equal("checkpoint:/runs/a/000000100", navigation.TakeAnswerComparisonSourceKey());
        Assert.Equal("checkpoint:/runs/base", navigation.TakeAnswerComparisonSecondarySourceKey());
        Assert.Equal("tokens", navigation.TakeWikiTopicRequest());
        // Taken once: a second look finds nothing.
        Assert.False(navigation.HasCheckpointRequest("sample") || navigation.HasExternalRequest("chat"));
        Assert.Null(navigation.TakeTrainingDatasetRequest());
        Assert.Null(navigation.TakeWikiTopicRequest());
    }

    [Fact]
    public async Task RefusesWhatThePageCouldNotOpenAndKeepsTheEarlierRequest()
    {
        await using var host = new AppHost();
        var navigation = host.Get<NavigationService>();
        navigation.OpenCheckpoint("chat", Checkpoint);

        // Same page key, but a checkpoint without a tokenizer folder is refused, and the request
        // queued above must survive.
        Assert.Throws<ArgumentException>(() => navigation.OpenCheckpoint("chat", Checkpoint with { TokenizerDir = "" }));
        // Unlike the dataset accepted in the first test, this one has no TokenizerId and is
        // refused, so no dataset request is queued.
        Assert.Throws<ArgumentException>(() => navigation.OpenTrainingDataset(new DatasetInfo { DatasetId = "d1", Directory = "/data/d1" }));

        Assert.Same(Checkpoint, navigation.TakeCheckpointRequest("chat"));
        Assert.Null(navigation.TakeTrainingDatasetRequest());
    }
}
