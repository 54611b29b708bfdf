/*
 * Runs the answer comparison service end to end in a fresh AppHost with a trained workspace. Each
 * test lists the models the service offers, reviews two of them with ReviewAsync, and passes both
 * reviews to RunAsync. The first test runs a checkpoint against an outside model, saves the result
 * into AnswerComparisonStore, reopens it by id and checks the listing. The second changes a
 * checkpoint file after its review and expects the run to stop at side A. The third expects errors
 * when one model fills both sides and when chat mode meets a model without a chat template.
 */
using TORBETEC.App.Services;
using TORBETEC.Core.Models;
using TORBETEC.Core.Sampling;

namespace TORBETEC.App.Tests;

public class AnswerComparisonTests
{
    /// <summary>
    /// Every RunAsync call in this class uses these options: at most six new tokens and a fixed
    /// seed of 3.
    /// </summary>
    private static readonly SamplingOptions Options = new() { MaxNewTokens = 6, Seed = 3 };

    /// <summary>The reviews the page makes: a checkpoint's quick fingerprint, an outside model's plan.</summary>
    private static async Task<ReviewedComparisonModel> ReviewAsync(AppHost host, AnswerComparisonChoice choice)
        => choice.External is { } link
            ? new(choice, link.Fingerprint, await ExternalModelServiceTests.PlanAsync(host, link), true)
            : new(choice, CheckpointQuickFingerprint.Create(choice.Checkpoint!));

    [Fact]
    public async Task ComparesACheckpointWithAnOutsideModelSavesAndReopensTheResult()
    {
        await using var host = new AppHost();
        await Workspace.CreateAsync(host);
        await ExternalModelServiceTests.DownloadAsync(host, chat: false);
        var comparison = host.Get<AnswerComparisonService>();
        var choices = await comparison.ListModelsAsync();
        // Step 4 picks one checkpoint of the workspace, and Single throws if the listing holds
        // none or several with that step.
        var checkpoint = choices.Single(c => c.Checkpoint?.Step == 4);
        // Only the model downloaded above is external, so exactly one such choice is expected.
        var outside = choices.Single(c => c.External is not null);

        // Side A is the checkpoint and side B the outside model, and the Backend assertion below
        // checks results in that order.
        var document = await comparison.RunAsync(await ReviewAsync(host, checkpoint), await ReviewAsync(host, outside),
            "continuation", "The little robot", "", Options, null, CancellationToken.None);
        var store = host.Get<AnswerComparisonStore>();
        var saved = store.Save(document);
        var reopened = store.Read(saved.Id);

        Assert.Equal("completed", document.Status);
        // Results follow side order: the checkpoint answers on native_gpt and the outside model on
        // the other backend.
        Assert.Equal(["native_gpt", "stand-in"], document.Results.Select(r => r.Backend));
        // Both sides report quick_check_matched, so their files still fit the fingerprints taken
        // when they were reviewed.
        Assert.All(document.Results, r => Assert.Equal("quick_check_matched", r.Model.FileCheck));
        Assert.Equal(document.Results.Select(r => r.Answer), reopened.Results.Select(r => r.Answer));
        Assert.Equal((saved.Id, checkpoint.Name, outside.Name),
            (store.List().Single().Id, store.List().Single().ModelA, store.List().Single().ModelB));
        // Saving a document that has already been saved throws IOException, so a second save of
        // the same comparison is refused.
        Assert.Throws<IOException>(() => store.Save(saved));
    }

    [Fact]
    public async Task StopsAtASideWhoseCheckpointChangedSinceItsReview()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var comparison = host.Get<AnswerComparisonService>();
        var choices = await comparison.ListModelsAsync();
        var first = await ReviewAsync(host, choices.Single(c => c.Checkpoint?.Step == 4));
        var second = await ReviewAsync(host, choices.Single(c => c.Checkpoint?.Step == 2));
        // Appending one space to trainer.json changes the checkpoint's content after both reviews
        // took their fingerprints.
        File.AppendAllText(Path.Combine(ws.Checkpoint.Directory, "trainer.json"), " ");

        var document = await comparison.RunAsync(first, second, "continuation", "The little robot", "", Options, null, CancellationToken.None);

        Assert.Equal("failed", document.Status);
        // Only side A has a result, because the run stops at the first changed side and does not
        // reach side B.
        Assert.Equal("A", document.Results.Single().Side);
        Assert.Equal("not_completed", document.Results[0].Model.FileCheck);
        // The refused side leaves no model loaded for sampling.
        Assert.Null(host.Get<SampleService>().Loaded);
    }

    [Fact]
    public async Task RefusesOneModelTwiceAndChatWithAModelWithoutATemplate()
    {
        await using var host = new AppHost();
        await Workspace.CreateAsync(host);
        await ExternalModelServiceTests.DownloadAsync(host, chat: false);
        var comparison = host.Get<AnswerComparisonService>();
        var choices = await comparison.ListModelsAsync();
        var checkpoint = await ReviewAsync(host, choices.First(c => c.Checkpoint is not null));
        var outside = await ReviewAsync(host, choices.Single(c => c.External is not null));

        // The same review on both sides is rejected as an argument error.
        await Assert.ThrowsAsync<ArgumentException>(() => comparison.RunAsync(
            checkpoint, checkpoint, "continuation", "Hello", "", Options, null, CancellationToken.None));
        // The outside model was picked with chat: false, so it has no chat template and chat mode
        // throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => comparison.RunAsync(
            checkpoint, outside, "chat", "Hello", "", Options, null, CancellationToken.None));
    }
}
