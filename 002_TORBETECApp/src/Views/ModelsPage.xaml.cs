using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using TORBETEC.Core;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Engine.Client;
using TORBETEC.Engine.Client.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace TORBETEC.App.Views;

public sealed partial class ModelsPage : Page
{
    private StringCatalogue _strings => LanguageService.Current.Strings;
    private readonly LibraryService _library;
    private readonly EngineService _engine;
    private readonly NavigationService _navigation;
    private CancellationTokenSource? _externalCancellation;
    private readonly BusyGuard _busy;
    private string? _jobId;
    private bool _exporting;
    private readonly JobEventScope _exportEvents = new("model.export");
    private readonly JobEventScope _importEvents = new("model.import");
    private readonly Dictionary<TreeViewNode, CheckpointBrowserNode> _treeItems = [];
    private readonly PageDraftBinding _draft;
    private string? _draftNodeKey, _draftExternalId;

    public ModelsPage()
    {
        InitializeComponent();
        // Marks the page as kept; the Unloaded handler below checks this, so a kept page stays
        // subscribed to engine events.
        PageSession.Keep(this);
        _library = App.Services.GetRequiredService<LibraryService>();
        _engine = App.Services.GetRequiredService<EngineService>();
        _navigation = App.Services.GetRequiredService<NavigationService>();
        // The guard gets the engine, the "models" key and UpdateButtons, along with the buttons it
        // watches and StopButton as its stop control.
        _busy = new BusyGuard(_engine, "models", UpdateButtons)
            .Watch(RefreshButton, ImportButton, LinkModelButton, DownloadModelButton,
                CompareAnswersButton, ExternalTrialButton, ExportButton, SampleButton, ChatButton, DeleteButton,
                RenameButton)
            .StopWith(StopButton);
        _engine.EngineEventReceived += OnEngineEvent;
        _engine.BusyChanged += OnBusyChanged;
        // While the page is kept, unloading leaves both engine handlers attached, so events are
        // still received off-screen; they are detached only once the page is no longer kept.
        Unloaded += (_, _) =>
        {
            if (PageSession.IsKept(this)) return;
            _engine.EngineEventReceived -= OnEngineEvent;
            _engine.BusyChanged -= OnBusyChanged;
        };
        Loaded += OnLoaded;
        // The external list is reloaded on every load, so a selection id left in the navigation
        // service is applied when the page is shown.
        Loaded += (_, _) => RefreshExternalLinks();
        // The draft stores the selected tree node key and the external model id as extras, writing
        // an empty string when nothing is selected.
        _draft = App.Services.GetRequiredService<DraftRecoveryService>().Bind("models",
            [],
            captureExtras: () => new Dictionary<string, string>
            {
                ["node_key"] = SelectedNode?.Key ?? "",
                ["external_id"] = ExternalSelected?.Id ?? ""
            },
            restoreExtras: extras =>
            {
                // Missing or empty extras become null, so the fallback chain in
                // RefreshExternalLinks skips them instead of matching an empty id.
                _draftNodeKey = extras.GetValueOrDefault("node_key") is { Length: > 0 } key ? key : null;
                _draftExternalId = extras.GetValueOrDefault("external_id") is { Length: > 0 } id ? id : null;
            });
        // Restore runs at the end of the constructor, so the draft ids are already set when the
        // Loaded handlers call RefreshExternalLinks.
        _draft.Restore();
    }

    private void OnBusyChanged(object? sender, EngineJob job) => ApplyBusy();

    private FrameworkElement TrialOption(string titleKey, string descriptionKey)
    {
        var panel = new StackPanel { Spacing = 2, Margin = new Thickness(0, 2, 0, 6) };
        panel.Children.Add(new TextBlock { Text = _strings[titleKey], FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = _strings[descriptionKey],
            TextWrapping = TextWrapping.WrapWholeWords,
            Foreground = ThemeSwatch.For("TextFillColorSecondaryBrush")
        });
        // The automation name joins title and description, so a screen reader announces the whole
        // option as one item.
        AutomationProperties.SetName(panel, _strings[titleKey] + ". " + _strings[descriptionKey]);
        return panel;
    }

    /// <summary>
    /// Each access builds a new store from AppPaths; nothing is cached between calls.
    /// </summary>
    private ExternalLinkStore ExternalStore => new(App.Services.GetRequiredService<AppPaths>());

    private ExternalModelLink? ExternalSelected => ExternalSelection.SelectedItem as ExternalModelLink;

    private void RefreshExternalLinks()
    {
        // A non-null token means an external action is still running; ExternalWork clears the
        // token in its finally block and then calls this method again.
        if (_externalCancellation is not null) return;
        try
        {
            // The id to select is taken in order from the navigation service, the current
            // selection, then the restored draft. For example, with no navigation id and nothing
            // selected, a draft id "abc" is used.
            var id = _navigation.ExternalModelSelectionId ?? ExternalSelected?.Id ?? _draftExternalId;
            // The navigation id is cleared so it is applied only once.
            _navigation.ExternalModelSelectionId = null;
            var models = ExternalStore.List();
            ExternalSelection.ItemsSource = models;
            // When no model matches, the first model is selected; with an empty list the selection
            // becomes null.
            ExternalSelection.SelectedItem = models.FirstOrDefault(m => m.Id == id) ?? models.FirstOrDefault();
            ShowExternal();
        }
        catch (Exception exception) { Notify(InfoBarSeverity.Error, _strings["Models.External.Title"], exception.Message); }
    }

    private void OnExternalRefresh(object sender, RoutedEventArgs e) => RefreshExternalLinks();
    /// <summary>
    /// Schedules a draft save so the newly selected external id is captured.
    /// </summary>
    private void OnExternalSelection(object sender, SelectionChangedEventArgs e) { _draft.Schedule(); ShowExternal(); }
    /// <summary>
    /// Builds the multi-line facts text: distinct tensor dtypes are joined, a blank architecture
    /// label falls back to the unknown text, the model-class line appears only when classes exist,
    /// and unsupported models list their limitations.
    /// </summary>
    private string ExternalDescription(ExternalModelLink model) =>
        $"{_strings["Models.External.Title"]}\n{model.Folder}\n{model.SizeLabel} · {string.Join(", ", model.Tensors.Select(t => t.Dtype).Distinct())}\n" +
        $"{_strings.Format("Models.External.ArchitectureDetected", string.IsNullOrWhiteSpace(model.ArchitectureLabel) ? _strings["Models.External.MemoryUnknown"] : model.ArchitectureLabel)}{(model.ModelClasses.Length > 0 ? $"\n{_strings.Format("Models.External.ModelClass", model.ModelClasses)}" : "")}\n" +
        $"{(model.SupportedArchitecture ? _strings["Models.External.ArchitectureRecognized"] : _strings["Models.External.Unsupported"] + " " + string.Join(", ", model.Limitations))}\n{_strings["Models.External.NotLoaded"]}\n{_strings["Models.External.QuickCheck"]}";

    private void ShowExternal()
    {
        // Returns early when the text blocks are not yet available.
        if (ExternalFacts is null || ExternalHistory is null) return;
        RuntimeResources.SetSource(ExternalSelected);
        ExternalTrialPanel.Visibility = ExternalSelected is null ? Visibility.Collapsed : Visibility.Visible;
        // A trial is offered only when the engine is idle, no external action is running, and the
        // selected model's architecture is supported.
        ExternalTrialButton.IsEnabled = !_engine.IsBusy && _externalCancellation is null
            && ExternalSelected is { SupportedArchitecture: true };
        ExternalFacts.Text = ExternalSelected is { } model
            ? ExternalDescription(model) : _strings["Models.External.Empty"];
        // History entries for the selected model are turned into lines, and the action and status
        // are capitalised to build string keys; for example, action "link" reads
        // "Models.External.Event.Link".
        ExternalHistory.Text = ExternalSelected is { } selected
            ? string.Join("\n", ExternalStore.History().Where(e => e.Id == selected.Id)
                .Select(e => $"{e.At.LocalDateTime:g} · {_strings["Models.External.Event." + char.ToUpperInvariant(e.Action[0]) + e.Action[1..]]} · {_strings["Models.External.State." + char.ToUpperInvariant(e.Status[0]) + e.Status[1..]]}"))
            : "";
    }

    private async System.Threading.Tasks.Task ExternalWork(Func<CancellationToken, System.Threading.Tasks.Task> action)
    {
        // Only one external action runs at a time, and none starts while the engine is busy; in
        // either case this returns without doing anything.
        if (_externalCancellation is not null || _engine.IsBusy) return;
        using var cancellation = new CancellationTokenSource();
        _externalCancellation = cancellation;
        ExternalCommands.IsEnabled = false; ExternalSelection.IsEnabled = false; ExternalCancel.Visibility = Visibility.Visible;
        LinkModelButton.IsEnabled = DownloadModelButton.IsEnabled = ExternalTrialButton.IsEnabled = false;
        // Cancellation ends the action silently, while any other exception is shown as an error
        // notice.
        try { await action(cancellation.Token); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Notify(InfoBarSeverity.Error, _strings["Models.External.Title"], exception.Message); }
        finally { _externalCancellation = null; ExternalCommands.IsEnabled = true; ExternalSelection.IsEnabled = true; ExternalCancel.Visibility = Visibility.Collapsed;
            // The token is cleared before RefreshExternalLinks runs, so its guard passes and
            // ShowExternal recomputes the trial button; link and download are re-enabled only if
            // the engine is idle.
            LinkModelButton.IsEnabled = DownloadModelButton.IsEnabled = !_engine.IsBusy; RefreshExternalLinks(); }
    }

    /// <summary>
    /// Does nothing when no external action is running, because the token is null.
    /// </summary>
    private void OnExternalCancel(object sender, RoutedEventArgs e) => _externalCancellation?.Cancel();

    private async void OnExternalLink(object sender, RoutedEventArgs e)
    {
        await ExternalWork(async ct =>
        {
            ExternalSection.IsExpanded = true;
            if (await PickExternal(ct) is { } model)
            {
                // Checked after the picker returns, so a cancel pressed during picking stops the
                // link from being made.
                ct.ThrowIfCancellationRequested();
                var linked = await Task.Run(() => ExternalStore.Link(model), ct);
                // The new id is picked up by the refresh in ExternalWork's finally block, which
                // selects the newly linked model.
                _navigation.ExternalModelSelectionId = linked.Id;
            }
        });
    }

    private async void OnExternalRelink(object sender, RoutedEventArgs e)
    {
        // The id is captured before the work starts, so the relink targets the model that was
        // selected when the command was pressed.
        if (ExternalSelected is not { } selected) return;
        await ExternalWork(async ct =>
        {
            if (await PickExternal(ct) is { } model)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Run(() => ExternalStore.Relink(selected.Id, model), ct);
            }
        });
    }

    private async void OnExternalRename(object sender, RoutedEventArgs e)
    {
        if (ExternalSelected is not { } model) return;
        await ExternalWork(ct => RenameModelAsync(model, ct));
    }

    private async void OnExternalRemove(object sender, RoutedEventArgs e)
    {
        if (ExternalSelected is not { } model) return;
        await ExternalWork(ct => RemoveModelRegistrationAsync(model, ct));
    }

    private async void OnExternalHash(object sender, RoutedEventArgs e)
    {
        if (ExternalSelected is not { } model) return;
        await ExternalWork(async ct =>
        {
            // Hashing runs off the UI thread with the token; the check afterwards ensures a
            // cancelled run records no hashes.
            var hashes = await Task.Run(() => ExternalModelInspector.FullHashes(model, ct), ct);
            ct.ThrowIfCancellationRequested();
            ExternalStore.RecordHashes(model.Id, hashes);
        });
    }
    /// <summary>
    /// A null size is shown as the unknown-memory text.
    /// </summary>
    private string MemorySize(long? bytes) => bytes is { } value
        ? InferenceMemoryFormat.Gibibytes(value, _strings.Language)
        : _strings["Models.External.MemoryUnknown"];

    private async void OnExternalPlan(object sender, RoutedEventArgs e) => await ShowExternalMemory();

    private async void OnExternalUnload(object sender, RoutedEventArgs e)
        => await ExternalWork(async ct => { RuntimeResources.SetSource(null); await App.Services.GetRequiredService<ExternalModelService>().UnloadAsync(ct);
            Notify(InfoBarSeverity.Success, _strings["Models.External.Unload"], _strings["Models.External.Unloaded"]); });

    private async void OnExternalUseCpu(object sender, RoutedEventArgs e) => await SwitchExternalRuntime(true);
    private async void OnExternalUseTraining(object sender, RoutedEventArgs e) => await SwitchExternalRuntime(false);

    private async void OnDownloadModel(object sender, RoutedEventArgs e) => await ExternalWork(DownloadExternalAsync);

    private Task<ExternalModelLink?> PickExternal(CancellationToken ct) => ConfirmExternalLinkAsync(ct);

    /// <summary>
    /// Without a selection nothing runs and a completed task is returned.
    /// </summary>
    private Task ShowExternalMemory() => ExternalSelected is { } model
        ? ExternalWork(ct => ContinueExternalMemoryAsync(model, ct)) : Task.CompletedTask;

    /// <summary>Offers the switch; the CPU runtime is set up first when it is not there yet.</summary>
    private Task SwitchExternalRuntime(bool cpu) => ExternalWork(async ct =>
    {
        // InvalidDataException is caught only for the CPU switch, which then sets up CPU inference
        // instead; for the training switch it reaches ExternalWork and is shown as an error.
        try { await new RuntimeSwitchPrompt(this).OfferAsync(cpu, ct); }
        catch (System.IO.InvalidDataException) when (cpu) { await SetupCpuInferenceAsync(ct); }
    });

    private TreeViewNode BuildTreeNode(CheckpointBrowserNode node, ISet<string> expanded, string? selected)
    {
        // A node stays open when it was open before, or when the selection lies below it.
        bool Holds(CheckpointBrowserNode n) => n.Key == selected || n.Children.Any(Holds);
        // For example, if the selected key belongs to a grandchild, both its parent and
        // grandparent open; the selected node itself opens only if its key is in the expanded set.
        var item = new TreeViewNode { Content = node.Name, IsExpanded = expanded.Contains(node.Key) || node.Children.Any(Holds) };
        foreach (var child in node.Children)
            item.Children.Add(BuildTreeNode(child, expanded, selected));
        // Every node in the subtree is registered here, so each tree item can be mapped back to
        // its checkpoint node.
        _treeItems[item] = node;
        return item;
    }
}
