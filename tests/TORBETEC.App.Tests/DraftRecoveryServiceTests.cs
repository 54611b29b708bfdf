using Microsoft.UI.Xaml;
using TORBETEC.App.Services;

namespace TORBETEC.App.Tests;

/// <summary>
/// Page and editor drafts as the pages keep them. The pages' controls are WinUI controls, so the
/// bindings here carry only the pages' extras (the data page's file selection).
/// </summary>
public class DraftRecoveryServiceTests
{
    private static readonly string[] MovedToTokenizer =
        ["tokenizer_name_box", "tokenizer_kind_box", "vocab_size_box", "playground_box", "extra:selected_paths"];

    [Fact]
    public async Task KeepsAPagesInputSeedsTheTokenizerPageAndClears()
    {
        await using var host = new AppHost();
        var drafts = host.Get<DraftRecoveryService>();
        var selection = "[\"corpus.txt\"]";
        var data = drafts.Bind("data", [], () => new Dictionary<string, string> { ["selected_paths"] = selection });

        // A change is written after the quiet period, and the newest one on closing.
        data.Schedule();
        await WaitFor(() => drafts.Count == 1);
        selection = "[\"corpus.txt\",\"more.txt\"]";
        data.Schedule();
        drafts.FlushAll();

        // On the next start the tokenizer page is seeded from the data page, once.
        Assert.True(drafts.SeedPageDraft("data", "tokenizer", MovedToTokenizer));
        Assert.False(drafts.SeedPageDraft("data", "tokenizer", MovedToTokenizer));
        IReadOnlyDictionary<string, string>? restored = null;
        drafts.Bind("tokenizer", [], restoreExtras: extras => restored = extras).Restore();
        Assert.Equal("[\"corpus.txt\",\"more.txt\"]", restored!["selected_paths"]);

        Assert.Equal(2, drafts.Count);
        Assert.True(drafts.ClearAll());
        Assert.Equal(0, drafts.Count);
    }

    [Fact]
    public async Task ADiscardedEditorDraftIsNotWrittenBackByALateFlush()
    {
        await using var host = new AppHost();
        var drafts = host.Get<DraftRecoveryService>();
        var sft = host.Get<SftEditorService>();

        sft.NewDocument();
        sft.FlushRecovery();
        Assert.Equal(1, drafts.Count);
        sft.NewDocument();
        sft.DiscardRecovery();
        sft.FlushRecovery();
        await Task.Delay(600);

        Assert.Equal(0, drafts.Count);
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 50 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }
}
