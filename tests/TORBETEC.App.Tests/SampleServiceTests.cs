/*
 * Checks SampleService against the workspace checkpoints. The tests cover listing, loading and
 * unloading a model, ranking next tokens, seeded generation, scoring text, and refusing bad input
 * before the engine starts. Generation runs as a job whose JSON result is read back as a
 * SampleResult with the wire serializer options; the other calls return typed results directly.
 */
using System.Text.Json;
using TORBETEC.App.Services;
using TORBETEC.Core.Json;
using TORBETEC.Core.Sampling;

namespace TORBETEC.App.Tests;

public class SampleServiceTests
{
    private const string Prompt = "The little robot";

    [Fact]
    public async Task ListsSelectsAndUnloadsTheTrainedCheckpoint()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var sampling = host.Get<SampleService>();
        var changes = 0;
        sampling.SelectedChanged += (_, _) => changes++;

        var listed = await sampling.ListCheckpointsAsync();
        var loaded = await sampling.SelectAsync(listed[0]);

        Assert.Equal([4, 2], listed.Select(c => c.Step));
        Assert.Equal(ws.Checkpoint.Directory, listed[0].Directory);
        Assert.Equal(4, loaded.Step);
        Assert.Equal(ws.Tokenizer.VocabSize, loaded.VocabSize);
        Assert.Same(listed[0], sampling.Selected);
        // The first unload frees the loaded model and returns true. With nothing loaded, the
        // second returns false.
        Assert.True(await sampling.UnloadAsync());
        Assert.Null(sampling.Loaded);
        Assert.False(await sampling.UnloadAsync());
        // Three SelectedChanged events in all, across the select and the two unload calls.
        Assert.Equal(3, changes);
    }

    [Fact]
    public async Task NextTokensAreRankedAndFilteredByTheOptions()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);

        // Asks for the eight most likely tokens, while TopK 3 limits which of them may be sampled.
        var next = await host.Get<SampleService>().NextTokensAsync(ws.Checkpoint, Prompt,
            new SamplingOptions { Temperature = 1, TopK = 3 }, topN: 8);

        Assert.Equal(8, next.Candidates.Count);
        Assert.Equal(next.Candidates.Select(c => c.Probability).OrderDescending(), next.Candidates.Select(c => c.Probability));
        // The filtered set is the top three candidates. Their sampling probabilities sum to 1
        // within six decimal places.
        Assert.Equal(next.Candidates.Take(3).Select(c => c.TokenId), next.Filtered.Select(c => c.TokenId));
        Assert.Equal(1, next.Filtered.Sum(c => c.SamplingProbability!.Value), 6);
        Assert.Equal(4, next.Model.Step);
    }

    [Fact]
    public async Task GenerationWithASeedIsRepeatable()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var sampling = host.Get<SampleService>();
        // A high temperature and no TopK leave the output to the seed. With StopAtEot off, all 12
        // tokens are generated and the stop reason is Length.
        var options = new SamplingOptions { MaxNewTokens = 12, Temperature = 2, TopK = null, Seed = 7, StopAtEot = false };

        // Each call starts a new job. Equal text and signature across the two show that the seed
        // fixes the sample.
        async Task<SampleResult> Generate() => (await Workspace.RunJobAsync(host, () =>
            sampling.StartGenerateAsync(ws.Checkpoint, Prompt, options, alternatives: 3))).Deserialize<SampleResult>(TorbetecJson.Wire)!;
        var first = await Generate();
        var second = await Generate();

        Assert.Equal(12, first.GeneratedTokens);
        Assert.Equal(12, first.Tokens.Count);
        Assert.All(first.Tokens, t => Assert.Equal(3, t.Alternatives.Count));
        Assert.Equal(first.Text, second.Text);
        Assert.Equal(first.Signature, second.Signature);
        Assert.Equal(StopReason.Length, first.StopReason);
        Assert.Equal(7, first.Seed);
    }

    [Fact]
    public async Task TextFromTheTrainingDataSurprisesTheModelLessThanShuffledWords()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var sampling = host.Get<SampleService>();
        // A sentence from the workspace's training text, scored against the same words in reverse
        // order.
        const string seen = "The words became sentences, and the sentences became stories about the river";

        var familiar = await sampling.ScoreAsync(ws.Checkpoint, seen);
        var shuffled = await sampling.ScoreAsync(ws.Checkpoint, string.Join(' ', seen.Split(' ').Reverse()));

        // The first token has no preceding context, so it has no probability and is not counted as
        // predicted.
        Assert.Equal(familiar.TokenCount - 1, familiar.PredictedTokens);
        Assert.Null(familiar.Tokens[0].Probability);
        // Perplexity is 2 raised to the mean surprisal in bits; for example, a mean of 3 bits
        // gives 8.
        Assert.Equal(Math.Pow(2, familiar.MeanSurprisalBits), familiar.Perplexity, 6);
        Assert.True(familiar.Perplexity < shuffled.Perplexity, $"{familiar.Perplexity} vs {shuffled.Perplexity}");
    }

    [Fact]
    public async Task InvalidOptionsAndACheckpointWithoutTokenizerAreRefusedBeforeTheEngine()
    {
        await using var host = new AppHost();
        var sampling = host.Get<SampleService>();
        // A checkpoint with no tokenizer folder. The generate call adds one, so there only the
        // options fail.
        var checkpoint = new TORBETEC.Core.Checkpoints.CheckpointInfo { CheckpointId = "c", Directory = host.Root };

        var bad = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            sampling.StartGenerateAsync(checkpoint with { TokenizerDir = host.Root }, Prompt,
                new SamplingOptions { MaxNewTokens = 0, TopP = 0 }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => sampling.SelectAsync(checkpoint));

        // Both faults, zero new tokens and TopP 0, appear in the same message, so validation
        // reports every problem found rather than only the first.
        Assert.Contains("new tokens", bad.Message);
        Assert.Contains("Top-p", bad.Message);
        // The fresh host has no runs, so the list is empty and the engine stays unstarted.
        Assert.Empty(await sampling.ListCheckpointsAsync());
        Assert.Equal(EngineStatus.NotStarted, host.Get<EngineService>().Status);
    }
}
