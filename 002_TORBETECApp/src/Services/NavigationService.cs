using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using TORBETEC.App.Views;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Data;
using TORBETEC.Core.Models;

namespace TORBETEC.App.Services;

/// <summary>
/// Moves the shell's content frame between pages by tag, and carries one-shot hand-overs
/// (a checkpoint, an outside model, a dataset...) from the page that asks to the page that opens.
/// </summary>
public sealed class NavigationService
{
    /// <summary>The pane's pages, in the order the course walks them.</summary>
    public static IReadOnlyList<NavigationDestination> Destinations { get; } =
    [
        new("learn", "Nav.Learn", "\uE7BE", typeof(LearnPage)),
        new("raw-data", "Nav.RawData", "\uE8B7", typeof(DataPage)),
        new("tokenizer", "Nav.Tokenizer", "\uE8C1", typeof(TokenizerPage)),
        new("data", "Nav.Data", "\uE8F1", typeof(DataPage)),
        new("runs", "Nav.Runs", "\uE9D2", typeof(RunsPage)),
        new("fine-tuning", "Nav.FineTuning", "\uE9E9", typeof(FineTuningPage)),
        new("models", "Nav.Models", "\uE950", typeof(ModelsPage)),
        new("sample", "Nav.Sample", "\uE70F", typeof(SamplePage)),
        new("chat", "Nav.Chat", "\uE8BD", typeof(ChatPage)),
        new("trace", "Nav.Trace", "\uE9D9", typeof(TracePage)),
        new("shapes", "Nav.Shapes", "\uE790", typeof(ShapesPage)),
        new("vision", "Nav.Vision", "\uE8B9", typeof(VisionPage)),
        new("wiki", "Nav.Wiki", "\uE82D", typeof(WikiPage)),
    ];

    /// <summary>Pages reached from other pages or the pane's footer rather than from the pane's list.</summary>
    private static readonly Dictionary<string, Type> OtherPages = new(StringComparer.Ordinal)
    {
        ["setup"] = typeof(SetupPage),
        ["sft-editor"] = typeof(SftEditorPage),
        ["dpo-editor"] = typeof(DpoEditorPage),
        ["answer-comparison"] = typeof(AnswerComparisonPage),
        ["settings"] = typeof(SettingsPage),
        ["about"] = typeof(AboutPage),
    };

    private Frame? _frame;
    private readonly CheckpointNavigation _checkpoints = new();
    private readonly Dictionary<string, CheckpointInfo> _otherCheckpoints = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ExternalModelRequest> _external = new(StringComparer.Ordinal);
    private string? _comparisonSource, _comparisonSecondarySource;
    private TrainingDatasetRequest? _trainingDataset;
    private IReadOnlyList<string>? _tokenizerSources;
    private string? _wikiTopic;

    /// <summary>The tag of the page shown, or null before the first navigation.</summary>
    public string? CurrentTag { get; private set; }

    /// <summary>Raised with the new tag after every navigation, including going back and reloading.</summary>
    public event EventHandler<string>? Navigated;

    /// <summary>The outside model the Models page should select when it next refreshes.</summary>
    public string? ExternalModelSelectionId { get; set; }

    public bool CanGoBack => _frame?.CanGoBack == true;

    /// <summary>
    /// The saved last page when it is still a page to start on, else the first destination.
    /// Setup is never restored: it runs only while the first-run flag asks for it.
    /// </summary>
    public static string ResolveStartTag(string? lastPage) =>
        lastPage is { Length: > 0 } && lastPage != "setup" && PageType(lastPage) is not null
            ? lastPage : Destinations[0].Tag;

    private static Type? PageType(string tag) =>
        Destinations.FirstOrDefault(destination => destination.Tag == tag)?.PageType
        ?? OtherPages.GetValueOrDefault(tag);

    public void Initialize(Frame frame)
    {
        _frame = frame;
        // Every page is shown with its tag as the parameter, so the tag of any page the frame
        // lands on, going back included, is known from the navigation itself.
        frame.Navigated += OnFrameNavigated;
    }

    private void OnFrameNavigated(object sender, NavigationEventArgs e)
    {
        if (e.Parameter is not string tag) return;
        CurrentTag = tag;
        Navigated?.Invoke(this, tag);
    }

    /// <summary>Shows the page for the tag; showing the page already shown does nothing.</summary>
    public void Navigate(string tag)
    {
        if (_frame is null || tag == CurrentTag || PageType(tag) is not { } type) return;
        _frame.Navigate(type, tag);
    }

    public bool GoBack()
    {
        if (_frame is null || !_frame.CanGoBack) return false;
        _frame.GoBack();
        return true;
    }

    /// <summary>Builds the current page again, and every kept page on its next visit, so new strings show.</summary>
    public void Reload()
    {
        if (_frame is null || CurrentTag is not { } tag || PageType(tag) is not { } type) return;
        // A page whose cache mode drops to Disabled is flushed from the frame's cache, so the
        // navigation below builds a new one.
        PageSession.ReleaseAll();
        _frame.Navigate(type, tag);
        // The rebuilt page replaces the old one rather than stacking on top of it.
        if (_frame.BackStackDepth > 0) _frame.BackStack.RemoveAt(_frame.BackStackDepth - 1);
    }

    public void OpenCheckpoint(string tag, CheckpointInfo checkpoint)
    {
        // Sample and chat take only a checkpoint they can sample from; other pages take any.
        if (tag is "sample" or "chat") _checkpoints.Request(tag, checkpoint);
        else _otherCheckpoints[tag] = checkpoint;
        Navigate(tag);
    }

    public bool HasCheckpointRequest(string tag) => _checkpoints.Has(tag) || _otherCheckpoints.ContainsKey(tag);

    public CheckpointInfo? TakeCheckpointRequest(string tag) =>
        _checkpoints.Take(tag) ?? (_otherCheckpoints.Remove(tag, out var checkpoint) ? checkpoint : null);

    public void OpenExternal(string tag, ExternalModelLink model, ExternalDeviceTarget deviceTarget)
    {
        _external[tag] = new ExternalModelRequest(model, deviceTarget);
        Navigate(tag);
    }

    public bool HasExternalRequest(string tag) => _external.ContainsKey(tag);

    public ExternalModelRequest? TakeExternalRequest(string tag) => _external.Remove(tag, out var request) ? request : null;

    /// <summary>Opens the comparison with a fine-tuned checkpoint against its base model.</summary>
    public void OpenAnswerComparison(CheckpointInfo checkpoint, CheckpointInfo baseModel) =>
        OpenAnswerComparison("checkpoint:" + checkpoint.Directory, "checkpoint:" + baseModel.Directory);

    /// <summary>Opens the comparison with an outside model as the first source.</summary>
    public void OpenAnswerComparison(ExternalModelLink model) => OpenAnswerComparison("external:" + model.Id, null);

    private void OpenAnswerComparison(string source, string? secondary)
    {
        _comparisonSource = source;
        _comparisonSecondarySource = secondary;
        Navigate("answer-comparison");
    }

    public string? TakeAnswerComparisonSourceKey() => Take(ref _comparisonSource);

    public string? TakeAnswerComparisonSecondarySourceKey() => Take(ref _comparisonSecondarySource);

    /// <summary>Opens Runs on a dataset; throws ArgumentException for a dataset that cannot be trained on.</summary>
    public void OpenTrainingDataset(DatasetInfo dataset)
    {
        _trainingDataset = TrainingDatasetRequest.From(dataset);
        Navigate("runs");
    }

    public TrainingDatasetRequest? TakeTrainingDatasetRequest() => Take(ref _trainingDataset);

    /// <summary>Opens the tokenizer page with the given source files.</summary>
    public void OpenTokenizerSources(IReadOnlyList<string> paths)
    {
        _tokenizerSources = [.. paths];
        Navigate("tokenizer");
    }

    public IReadOnlyList<string>? TakeTokenizerSourceRequest() => Take(ref _tokenizerSources);

    /// <summary>Opens the wiki on a topic; false when the wiki page is not shown or has no such topic.</summary>
    public bool OpenWikiTopic(string id)
    {
        // A wiki page already shown is not loaded again, so it is told directly.
        if (CurrentTag == "wiki" && _frame?.Content is WikiPage shown) return shown.SelectTopic(id);
        _wikiTopic = id;
        Navigate("wiki");
        return _frame?.Content is WikiPage;
    }

    public string? TakeWikiTopicRequest() => Take(ref _wikiTopic);

    private static T? Take<T>(ref T? field) where T : class
    {
        var value = field;
        field = null;
        return value;
    }
}
