/*
 * Runs text generation from either a native training checkpoint or a linked external model, and
 * shows the result as prompt plus continuation. Generation can also be shown as per-token chips,
 * each of which lists the alternatives it was chosen from. A selector mixes both kinds of source,
 * and most handlers branch on SelectedExternal. Native work goes through SampleService and arrives
 * as engine events filtered by _nativeSampleEvents. External work is awaited directly, and while
 * it runs _externalRun is non-null and acts as a second busy flag beside the engine's. ApplyBusy
 * is the single place that recomputes enabled state, status pills and the candidate strip after
 * any of these change. A multi-stop "compare" walk chains one native generation per checkpoint
 * through the job.completed event.
 */
using TORBETEC.App.Services;
using TORBETEC.Engine.Client;
using TORBETEC.Core;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Sampling;
using System.Collections.ObjectModel;
using System.Text.Json;
using TORBETEC.Core.Models;
using TORBETEC.Core.Json;
using TORBETEC.Core.Ui;
using TORBETEC.App.Localisation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace TORBETEC.App.Views;

public sealed partial class SamplePage : Page
{
    // This page calls the long-running generate method directly, so the event
    // scope is ours rather than the shared one.
    private readonly JobEventScope _nativeSampleEvents = new("sample.generate");
    /// <summary>
    /// The device target applies only to the external source whose id is in
    /// _externalDeviceTargetSourceId. OnCheckpointSelected resets it to Automatic when the
    /// selection moves to a different source.
    /// </summary>
    private ExternalDeviceTarget _externalDeviceTarget;
    private string? _externalDeviceTargetSourceId;
    private bool _externalReady;
    /// <summary>
    /// Remembers which external source the candidate strip was last reset for, so re-entering
    /// RefreshExternalState for the same source keeps any recorded alternatives already shown.
    /// </summary>
    private string? _candidateSourceId;
    /// <summary>
    /// Non-null for as long as an external generation or resources dialog is running. ApplyBusy,
    /// the guards and OnStop all treat it as "busy", and OnStop cancels it.
    /// </summary>
    private CancellationTokenSource? _externalRun;
    /// <summary>
    /// Set across RefreshAsync so that the selection changes it makes do not each trigger
    /// OnCheckpointSelected. RefreshAsync calls that handler once itself at the end.
    /// </summary>
    private bool _refreshingSelection;
    /// <summary>
    /// False until the first Loaded pass, which then leaves the initial refresh to OnLoaded. Later
    /// passes re-sync the selection instead.
    /// </summary>
    private bool _sessionVisited;
    private readonly SampleService _sampling;
    private readonly EngineService _engine;
    private readonly BusyGuard _busy;
    private readonly PageDraftBinding _draft;
    /// <summary>
    /// The model key restored from a saved draft. RefreshAsync uses it only when there is no
    /// request and no current selection.
    /// </summary>
    private string? _draftModelKey;
    /// <summary>
    /// True when the candidate strip shows alternatives recorded during a past generation, and
    /// false when it shows the live next-token distribution from InspectAsync. Recorded candidates
    /// are never clickable.
    /// </summary>
    private bool _recordedCandidateMode;
    private const int RecentLimit = 5;
    /// <summary>
    /// The result currently on screen. Remember moves it into _recent only when a newer result
    /// replaces it.
    /// </summary>
    private SampleResult? _shown;
    private CancellationTokenSource? _inspect;
    /// <summary>
    /// Option and prompt handlers return early until the constructor sets this, so values applied
    /// while the page is built do not start inspections.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Re-entrancy guard: while the code itself sets the preset box or the sliders, OnPresetChosen
    /// must not apply a preset again.
    /// </summary>
    private bool _applyingPreset;
    private readonly ObservableCollection<CheckpointInfo> _checkpoints = [];
    private readonly List<TokenCandidate> _candidates = [];
    /// <summary>
    /// Status key used by ShowCandidates when recorded mode has no candidates, for example
    /// "not_requested" before any external run.
    /// </summary>
    private string _recordedCandidateStatus = "unknown";
    private readonly ObservableCollection<SampleResult> _recent = [];
    private string _prompt = string.Empty;
    private string _streamed = string.Empty;
    /// <summary>
    /// Prompt plus the continuation last shown. OnScore prefers it over the raw prompt box, so
    /// scoring covers the generated output once there is one.
    /// </summary>
    private string _textToScore = string.Empty;
    private readonly ObservableCollection<TimelineRow> _timelineRows = [];
    private readonly AccentRamp _shades = new(8, 28, 190);
    private StringCatalogue Strings => LanguageService.Current.Strings;
    private ExternalModelLink? SelectedExternal => (CheckpointBox.SelectedItem as ExternalModelChoice)?.Source;
    private ExternalModelService ExternalService => App.Services.GetRequiredService<ExternalModelService>();
    /// <summary>
    /// Number of alternatives requested per generated token, passed to both native and external
    /// generation: 32 with expanded recording ticked, otherwise 12.
    /// </summary>
    private int RecordingAlternatives => ExpandedRecording.IsChecked == true ? 32 : 12;
    public SamplePage()
    {
        InitializeComponent();
        // The page is kept across navigation, which is why the Unloaded handler checks IsKept
        // before dropping its engine subscriptions.
        PageSession.Keep(this);
        NumberBoxFormatting.UseCompactDecimal(TopPBox, 2);
        NumberBoxFormatting.UseCompactDecimal(MinPBox, 2);
        _sampling = App.Services.GetRequiredService<SampleService>();
        _engine = App.Services.GetRequiredService<EngineService>();
        CheckpointBox.ItemsSource = _checkpoints;
        RecentList.ItemsSource = _recent;
        TimelineList.ItemsSource = _timelineRows;
        PresetChoice.ItemsSource = DecodingPreset.All;
        // BusyGuard disables the watched controls while the engine is busy, enables the stop
        // button, and calls UpdateControls to restore them when idle.
        _busy = new BusyGuard(_engine, "sample", UpdateControls)
            .Watch([
                CheckpointBox, RefreshButton, UnloadButton,
                PromptBox, PresetChoice, TemperatureSlider, TopKBox, TopPBox, MinPBox, MaxTokensBox, SeedBox,
                GenerateButton, ScoreButton, CompareButton,
            ])
            .StopWith(StopButton);
        _engine.EngineEventReceived += OnEngineEvent;
        _engine.BusyChanged += OnBusyChanged;
        Unloaded += (_, _) =>
        {
            // A kept page stays subscribed, so events from a generation started here still reach
            // it after navigating away and back.
            if (PageSession.IsKept(this)) return;
            _engine.EngineEventReceived -= OnEngineEvent;
            _engine.BusyChanged -= OnBusyChanged;
            // Abandon any in-flight inspection.
            _inspect?.Cancel();
        };
        Loaded += OnLoaded;
        // Runs on every Loaded, whereas OnLoaded removes itself after the first. An external
        // navigation request always forces a full refresh. A selected external model just re-reads
        // its load state unless a checkpoint request is waiting.
        Loaded += async (_, _) =>
        {
            if (App.Services.GetRequiredService<TORBETEC.App.Services.NavigationService>().HasExternalRequest("sample"))
            {
                _sessionVisited = true;
                await RefreshAsync();
                return;
            }
            if (SelectedExternal is not null && !App.Services.GetRequiredService<TORBETEC.App.Services.NavigationService>().HasCheckpointRequest("sample"))
            {
                _sessionVisited = true;
                await RefreshExternalState();
                return;
            }
            // First visit: OnLoaded already performs the initial refresh, so this pass only marks
            // the session as visited.
            if (!_sessionVisited)
            {
                _sessionVisited = true;
                return;
            }
            if (App.Services.GetRequiredService<TORBETEC.App.Services.NavigationService>().HasCheckpointRequest("sample")) { await RefreshAsync(); return; }
            if (!_engine.IsBusy)
            {
                // The loaded native model is shared with other pages, which may have switched it
                // while this page was away. If so, the page's selection is reloaded when the
                // engine is idle.
                if (CheckpointBox.SelectedItem is CheckpointInfo selected && _sampling.Selected?.Directory != selected.Directory)
                {
                    try { await _sampling.SelectAsync(selected); }
                    catch (Exception error) { ShowModelStatus(Describe(error)); }
                }
            }
            ApplyBusy();
        }; _ready = true;
        // The draft stores the listed controls plus two extras: the selector key and the device
        // target. The restore callback below turns those extras back into page state before any
        // refresh selects a model.
        _draft = App.Services.GetRequiredService<DraftRecoveryService>().Bind("sample",
            [PromptBox, PresetChoice, TemperatureSlider, TopKBox, TopPBox, MinPBox, MaxTokensBox, SeedBox, ExpandedRecording],
            () => new Dictionary<string, string>
            {
                ["model_key"] = ExternalModelChoice.Key(CheckpointBox.SelectedItem) ?? string.Empty,
                ["device_target"] = _externalDeviceTarget.ToString(),
            },
            extras =>
            {
                var modelKey = extras.GetValueOrDefault("model_key");
                _draftModelKey = string.IsNullOrEmpty(modelKey) ? null : modelKey;
                if (Enum.TryParse<ExternalDeviceTarget>(extras.GetValueOrDefault("device_target"), true, out var target)) _externalDeviceTarget = target;
                // The device target is tied to the source id taken from an "external:" key, so
                // "external:abc" gives "abc". A checkpoint key or an empty key gives null, and
                // then OnCheckpointSelected drops the target as soon as an external source is
                // selected.
                _externalDeviceTargetSourceId = _draftModelKey?.StartsWith("external:", StringComparison.Ordinal) == true ? _draftModelKey["external:".Length..] : null;
            });
        _draft.Restore();
    }
    /// <summary>
    /// Opens the load dialog for the selected external model. The run token makes ApplyBusy lock
    /// the page, and it lets OnStop cancel the dialog's work. A non-null dialog result means it
    /// loaded.
    /// </summary>
    private async void OnExternalResources(object sender, RoutedEventArgs e)
    {
        if (_engine.IsBusy || _externalRun is not null || SelectedExternal is not { } source) return;
        using var cancellation = new CancellationTokenSource();
        RuntimeResources.SetSource(source);
        _externalRun = cancellation;
        ExternalResourcesButton.IsEnabled = false;
        ApplyBusy();
        try
        {
            var dialog = new ExternalMemoryDialog(XamlRoot, Strings, source, _externalDeviceTarget);
            // The status callback streams loading text into the model status line while the dialog
            // works.
            if ((await dialog.ShowAsync(true, text => ShowModelStatus(Strings["Resources.Loading"], text), cancellation.Token, "sample")).HasValue)
                Notify(InfoBarSeverity.Success, Strings["Models.External.Load"], Strings["External.Play.LoadedHere"]);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { Notify(InfoBarSeverity.Error, Strings["Models.External.Load"], Describe(error)); }
        finally
        {
            // Cleared before the using declaration disposes the token, so OnStop never cancels a
            // disposed source. The refresh then re-reads the load state and calls ApplyBusy.
            _externalRun = null;
            ExternalResourcesButton.IsEnabled = true;
            await RefreshExternalState();
        }
    }
    /// <summary>
    /// Re-derives whether the selected external model is loaded on the wanted device by asking the
    /// external service for its status. It also resets the native-only panels to the external
    /// layout and updates the load button label for the device target.
    /// </summary>
    private async Task RefreshExternalState()
    {
        if (SelectedExternal is not { } source) return;
        RuntimeResources.SetSource(source);
        // Switching to another external source discards candidates from the previous one and shows
        // the recorded-alternatives strip in its "not requested" state.
        if (_candidateSourceId != source.Id)
        {
            LiveResourcesText.Visibility = Visibility.Collapsed;
            _candidateSourceId = source.Id;
            _candidates.Clear();
            _recordedCandidateMode = true;
            _recordedCandidateStatus = "not_requested";
            ShowCandidates();
        }
        // Cleared before the status query, so Generate and Unload stay disabled until the query
        // confirms the load.
        _externalReady = false;
        ExternalDetailsPanel.Visibility = Visibility.Visible;
        ExternalResourcesButton.Visibility = Visibility.Visible;
        var loadKey = _externalDeviceTarget switch
        {
            ExternalDeviceTarget.Cpu => "External.Trial.LoadCpu",
            ExternalDeviceTarget.Gpu => "External.Trial.LoadGpu",
            _ => "External.Play.Models",
        };
        ExternalResourcesButton.Content = Strings[loadKey];
        AutomationProperties.SetName(ExternalResourcesButton, Strings[loadKey]);
        NativeNextPanel.Visibility = Visibility.Visible;
        NativeScorePanel.Visibility = Visibility.Visible;
        ScoreText.Text = Strings["Recording.ScoreUnsupported"];
        ScoreBlock.Blocks.Clear();
        EntropyText.Text = string.Empty;
        SamplePanel.Trailing = source.Name;
        _inspect?.Cancel();
        try
        {
            // Status is only requested when the engine is running and idle. Otherwise it is null
            // and the model counts as not loaded.
            JsonElement? status = !_engine.IsBusy && _engine.Status.IsRunning ? await ExternalService.StatusAsync(CancellationToken.None) : null;
            // The selection may have changed during the await. A stale answer is dropped so it
            // cannot overwrite the newer source's status.
            if (SelectedExternal?.Id != source.Id) return;
            // Both the id and the fingerprint must match, so a re-linked model whose files changed
            // is not mistaken for the loaded one. A missing "source_id" makes GetProperty throw,
            // which the catch below reports.
            var sameSource = status is { } current && current.GetProperty("source_id").GetString() == source.Id
                && current.TryGetProperty("source_fingerprint", out var fingerprint) && fingerprint.GetString() == source.Fingerprint;
            var device = sameSource && status is { } loaded && loaded.TryGetProperty("device", out var deviceValue) ? deviceValue.GetString() : null;
            // Automatic accepts any device. CPU needs exactly "cpu", and GPU needs a device name
            // starting with "cuda", so "cuda:0" matches.
            var sameDevice = _externalDeviceTarget switch
            {
                ExternalDeviceTarget.Cpu => string.Equals(device, "cpu", StringComparison.OrdinalIgnoreCase),
                ExternalDeviceTarget.Gpu => device?.StartsWith("cuda", StringComparison.OrdinalIgnoreCase) ?? false,
                _ => true,
            };
            // Example: target GPU, same source, reported device "cpu" gives sameSource true and
            // sameDevice false. The model is then not ready and the message below names the
            // mismatch.
            _externalReady = sameSource & sameDevice;
            var details = source.Name + " · " + source.ArchitectureLabel
                + (_externalReady && status is { } shown
                    ? $"\n{shown.GetProperty("device").GetString()} · {shown.GetProperty("weight_dtype").GetString()} · {shown.GetProperty("context_limit").GetInt32()} Tokens"
                    : string.Empty);
            // Chosen in order: loaded and ready, then loaded on the wrong device (naming the
            // reported device and the wanted one), then a prompt to load on the selected device or
            // to load first.
            var message = _externalReady
                ? Strings["Sample.Loaded"]
                : sameSource && !sameDevice
                    ? Strings.Format("External.Trial.DeviceMismatch", device ?? Strings["Comparison.Unknown"], Strings[_externalDeviceTarget == ExternalDeviceTarget.Cpu ? "External.Trial.Cpu" : "External.Trial.Gpu"])
                    : Strings[_externalDeviceTarget switch
                    {
                        ExternalDeviceTarget.Cpu => "External.Trial.CpuSelected",
                        ExternalDeviceTarget.Gpu => "External.Trial.GpuSelected",
                        _ => "External.Play.LoadFirst",
                    }];
            ShowModelStatus(message, details);
        }
        catch (Exception error)
        {
            // An error is only shown if the source it concerns is still selected.
            if (SelectedExternal?.Id == source.Id) ShowModelStatus(Describe(error));
        }
        ApplyBusy();
    }
    /// <summary>
    /// The resource display is detached before the await so it stops showing the outgoing model
    /// even if unloading fails.
    /// </summary>
    private async Task UnloadExternal()
    {
        RuntimeResources.SetSource(null);
        try
        {
            await ExternalService.UnloadAsync(CancellationToken.None);
            _externalReady = false;
            ShowModelStatus(Strings["Models.External.Unloaded"]);
        }
        catch (Exception error) { ShowModelStatus(Describe(error)); }
        ApplyBusy();
    }
    private async Task GenerateExternal()
    {
        var source = SelectedExternal;
        // Needs a loaded external model, an idle engine, no other external run and a prompt that
        // is not blank. Any failed condition returns silently.
        if (source is null || !_externalReady || _engine.IsBusy || _externalRun is not null || string.IsNullOrWhiteSpace(PromptBox.Text)) return;
        using var cancellation = new CancellationTokenSource();
        _externalRun = cancellation;
        ApplyBusy();
        _prompt = PromptBox.Text; _streamed = string.Empty;
        SignatureRow.Visibility = Visibility.Collapsed;
        Notice.IsOpen = false;
        OutputStats.Text = string.Empty;
        ExternalDetailsText.Text = string.Empty;
        RecordingState.Text = Strings["Recording.Running"];
        LiveResourcesText.Text = string.Empty;
        LiveResourcesText.Visibility = Visibility.Collapsed;
        _recordedCandidateMode = true;
        _recordedCandidateStatus = "not_requested";
        _candidates.Clear();
        ShowCandidates();
        ShowOutput(_prompt, string.Empty);
        try
        {
            // Each progress report may carry telemetry and the full text so far. The text replaces
            // _streamed instead of being appended.
            var result = await ExternalService.GenerateAsync(source, _prompt, null, CurrentOptions(), progress =>
            {
                ShowExternalTelemetry(progress);
                if (progress.TryGetProperty("text", out var text))
                {
                    _streamed = text.GetString() ?? string.Empty;
                    ShowOutput(_prompt, _streamed);
                }
            }, cancellation.Token, RecordingAlternatives);
            // The final result repeats the text, which covers a last chunk that arrived without a
            // progress report.
            _streamed = result.GetProperty("text").GetString() ?? string.Empty;
            ShowOutput(_prompt, _streamed);
            var stopReason = result.GetProperty("stop_reason").GetString() ?? string.Empty;
            OutputStats.Text = GenerationDisplay.CompactSummary(Strings, result.GetProperty("generated_tokens").GetInt32(), result.GetProperty("generation_seconds").GetDouble());
            ExternalDetailsText.Text = source.Name + "\n" + result.ToString();
            var tokens = RecordedTokenData.ForSample(RecordedTokenData.Read(result));
            // Recorded token data, when present, switches the output to chips with the plain
            // answer above them.
            if (tokens.Count > 0) ShowChips(_prompt, tokens, _streamed);
            RecordingState.Text = RecordingSummary(result);
            ShowExternalTelemetry(result);
            if (GenerationDisplay.ImportantStopMessage(Strings, stopReason) is { } stopped)
                Notify(stopReason == "cancelled" ? InfoBarSeverity.Informational : InfoBarSeverity.Warning,
                    stopReason == "cancelled" ? Strings["Sample.Stopped"] : Strings["Generation.Warning.Title"], stopped);
        }
        catch (OperationCanceledException) { OutputStats.Text = Strings["External.Play.Partial"]; }
        catch (Exception error)
        {
            RecordingState.Text = Strings["Recording.State.Failed"];
            Notify(InfoBarSeverity.Error, Strings["External.Play.Generate"], Describe(error));
        }
        finally
        {
            _externalRun = null;
            // Re-reading the status after every run, even a failed one, restores Generate and
            // Unload and the load message through its own ApplyBusy.
            await RefreshExternalState();
        }
    }
    private void ShowExternalTelemetry(JsonElement result)
    {
        if (GenerationRecordingText.Telemetry(result, Strings) is not { } telemetry) return;
        LiveResourcesText.Text = telemetry;
        LiveResourcesText.Visibility = Visibility.Visible;
    }
    private string RecordingSummary(JsonElement result) => GenerationRecordingText.Summary(result, Strings);
    private void OnBrowseModels(object sender, RoutedEventArgs e)
    {
        if (_engine.IsBusy || _externalRun is not null) return;
        App.Services.GetRequiredService<TORBETEC.App.Services.NavigationService>().Navigate("models");
    }
    private void OnTrainModel(object sender, RoutedEventArgs e)
    {
        if (_engine.IsBusy || _externalRun is not null) return;
        App.Services.GetRequiredService<TORBETEC.App.Services.NavigationService>().Navigate("runs");
    }
    private void OnSwitchMode(object sender, RoutedEventArgs e)
    {
        if (_engine.IsBusy || _externalRun is not null) return;
        var navigation = App.Services.GetRequiredService<TORBETEC.App.Services.NavigationService>();
        if (SelectedExternal is { } external)
        {
            if (external.HasChatTemplate) navigation.OpenExternal("chat", external, _externalDeviceTarget);
            return;
        }
        if (CheckpointBox.SelectedItem is CheckpointInfo checkpoint) navigation.OpenCheckpoint("chat", checkpoint);
    }
    private void RefreshWorkflowActions()
    {
        var busy = _engine.IsBusy || _externalRun is not null;
        var hasModel = CheckpointBox.SelectedItem is not null;
        BrowseModelsButton.IsEnabled = !busy;
        TrainModelButton.Visibility = hasModel ? Visibility.Collapsed : Visibility.Visible;
        TrainModelButton.IsEnabled = !busy;
        SwitchModeButton.Visibility = hasModel ? Visibility.Visible : Visibility.Collapsed;
        // An external model can open in chat only if it has a chat template. The tooltip below
        // explains why the button is disabled when it has none.
        SwitchModeButton.IsEnabled = !busy && hasModel && (SelectedExternal is null || SelectedExternal.HasChatTemplate);
        ToolTipService.SetToolTip(SwitchModeButton, Strings[SelectedExternal is { HasChatTemplate: false } ? "Workflow.NoChat" : "Workflow.SwitchHint"]);
    }
    private void OnBusyChanged(object? sender, EngineJob? job) => ApplyBusy();
    private void ApplyBusy()
    {
        // The notice about work elsewhere is hidden during an external run, since that run is this
        // page's own.
        BusyNotice.Message = _busy.ElsewhereNotice() ?? string.Empty;
        BusyNotice.IsOpen = _busy.IsElsewhere && _externalRun is null;
        // Only our own generation shows progress — a training run keeps its own.
        GenerateProgress.IsIndeterminate = _busy.IsMine;
        _busy.Refresh();
        ExpandedRecording.IsEnabled = !_engine.IsBusy && _externalRun is null;
        RefreshWorkflowActions();
        // Runs after _busy.Refresh, so during an external run it overrides whatever UpdateControls
        // enabled. Only Stop stays usable.
        if (_externalRun is not null)
        {
            foreach (var control in new Control[] { CheckpointBox, RefreshButton, UnloadButton, PromptBox, GenerateButton, ScoreButton, CompareButton,
                PresetChoice, TemperatureSlider, TopKBox, TopPBox, MinPBox, MaxTokensBox, SeedBox })
                control.IsEnabled = false;
            StopButton.IsEnabled = true;
        }
        ShowCandidates();
        // Ready means _externalReady for an external model. For a checkpoint it means the engine's
        // loaded checkpoint directory matches the selection, compared case-insensitively.
        SampleStatus.Show(StatusPillState.ForGeneration(
            _engine.Status.State == EngineState.Ready,
            _engine.CurrentJob?.OwnerTag,
            "sample",
            CheckpointBox.SelectedItem is not null,
            SelectedExternal is not null ? _externalReady : CheckpointBox.SelectedItem is CheckpointInfo checkpoint
            && string.Equals(_sampling.Loaded?.CheckpointDir, checkpoint.Directory, StringComparison.OrdinalIgnoreCase)));
    }
    private void UpdateControls()
    {
        var selection = CheckpointBox.SelectedItem as CheckpointInfo;
        // Generate, Score and Compare compare against the service's Selected checkpoint, but
        // Unload is offered whenever something is Loaded.
        var loaded = selection is not null && _sampling.Selected is not null
            && string.Equals(selection.Directory, _sampling.Selected.Directory, StringComparison.OrdinalIgnoreCase);
        CheckpointBox.IsEnabled = true;
        RefreshButton.IsEnabled = true;
        UnloadButton.IsEnabled = SelectedExternal is not null ? _externalReady : _sampling.Loaded is not null;
        PromptBox.IsEnabled = true;
        PresetChoice.IsEnabled = true;
        TemperatureSlider.IsEnabled = true;
        TopKBox.IsEnabled = true;
        TopPBox.IsEnabled = true;
        MinPBox.IsEnabled = true;
        MaxTokensBox.IsEnabled = true;
        SeedBox.IsEnabled = true;
        // Generate needs a prompt that is not blank, while Score and Compare accept any non-empty
        // text, including whitespace.
        GenerateButton.IsEnabled = !string.IsNullOrWhiteSpace(PromptBox.Text) && (SelectedExternal is not null ? _externalReady : loaded);
        ScoreButton.IsEnabled = SelectedExternal is null && loaded && PromptBox.Text.Length > 0;
        CompareButton.IsEnabled = SelectedExternal is null && loaded && PromptBox.Text.Length > 0;
    }
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // One-shot: later Loaded events are handled only by the constructor's lambda.
        Loaded -= OnLoaded;
        DescribeOptions();
        ApplyBusy();
        if (!_busy.IsBusy) await RefreshAsync();
    }
    private async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshAsync();
    private async Task RefreshAsync()
    {
        // Everything in the body runs with selection events suppressed. Afterwards, even if
        // listing failed, OnCheckpointSelected and ApplyBusy run once against whatever ended up
        // selected.
        _refreshingSelection = true;
        try
        {
            var previous = ExternalModelChoice.Key(CheckpointBox.SelectedItem);
            // Both requests are taken, so each navigation request is acted on by only one refresh.
            var requests = App.Services.GetRequiredService<TORBETEC.App.Services.NavigationService>(); var requested = requests.TakeCheckpointRequest("sample");
            var externalRequest = requests.TakeExternalRequest("sample"); var external = externalRequest?.Model;
            if (externalRequest is not null)
            {
                _externalDeviceTarget = externalRequest.DeviceTarget;
                _externalDeviceTargetSourceId = externalRequest.Model.Id;
            }
            List<CheckpointInfo> checkpoints;
            try { checkpoints = [.. await _sampling.ListCheckpointsAsync()]; }
            // External links are listed locally, so they still fill the selector
            // when the native catalogue cannot be read.
            catch (Exception error)
            {
                checkpoints = [];
                Notify(InfoBarSeverity.Warning, Strings["Unified.NativeListUnavailable"], Describe(error));
            }
            // A requested checkpoint is added if the catalogue lacks it, and its display name from
            // the request replaces the listed one.
            if (requested is not null && !checkpoints.Any(checkpoint => string.Equals(checkpoint.Directory, requested.Directory, StringComparison.OrdinalIgnoreCase))) checkpoints.Add(requested);
            if (requested is not null)
            {
                var index = checkpoints.FindIndex(checkpoint => string.Equals(checkpoint.Directory, requested.Directory, StringComparison.OrdinalIgnoreCase));
                checkpoints[index] = checkpoints[index] with { DisplayName = requested.DisplayName };
            }
            // Refreshing the source list must not silently switch
            // the displayed source.
            if (requested is null)
            {
                var selected = CheckpointBox.SelectedItem as CheckpointInfo;
                // Without a request, the current checkpoint stays listed even if the catalogue
                // omits it, but only while its directory and tokenizer directory still exist on
                // disk.
                if (selected is not null && Directory.Exists(selected.Directory) && Directory.Exists(selected.TokenizerDir)
                    && !checkpoints.Any(checkpoint => string.Equals(checkpoint.Directory, selected.Directory, StringComparison.OrdinalIgnoreCase)))
                    checkpoints.Add(selected);
            }
            // _checkpoints keeps native checkpoints only. OnCompare builds its stops from it.
            _checkpoints.Clear();
            foreach (var checkpoint in checkpoints) _checkpoints.Add(checkpoint);
            var links = new ExternalLinkStore(App.Services.GetRequiredService<AppPaths>()).List();
        var combined = checkpoints.Cast<object>().Concat(links.Select(model => (object)new ExternalModelChoice(model, Strings["Models.External.Title"]))).ToArray();
            // The selector's source becomes an array mixing checkpoints and external choices,
            // replacing the collection set in the constructor.
            CheckpointBox.ItemsSource = combined;
            // Priority: requested checkpoint, then requested external model, then the previous
            // selection, then the draft's key. Keys look like "checkpoint:" plus a directory or
            // "external:" plus an id, and they match case-insensitively.
            var wanted = requested is not null ? "checkpoint:" + requested.Directory : external is null ? (previous ?? _draftModelKey) : "external:" + external.Id;
            CheckpointBox.SelectedItem = wanted is null ? combined.FirstOrDefault() : combined.FirstOrDefault(candidate => string.Equals(ExternalModelChoice.Key(candidate), wanted, StringComparison.OrdinalIgnoreCase));
            // A wanted key that no longer exists leaves nothing selected and says so instead of
            // silently picking another model.
            if (wanted is not null && CheckpointBox.SelectedItem is null) ShowModelStatus(Strings["Unified.MissingSelection"]);
            // An empty list replaces any earlier message with the no-model text.
            if (combined.Length == 0) ShowModelStatus(Strings["Sample.NoModel"]);
        }
        catch (Exception error) { ShowModelStatus(Describe(error)); } finally { _refreshingSelection = false; } OnCheckpointSelected(CheckpointBox, null); ApplyBusy();
    }
    private void ShowModelStatus(string status, string? details = null)
    {
        ModelStatusText.Text = status; ModelText.Text = details ?? string.Empty;
        // Collapsing the details panel also un-expands it, so it does not reappear open when
        // details return.
        ModelDetailsPanel.Visibility = string.IsNullOrWhiteSpace(details) ? Visibility.Collapsed : Visibility.Visible;
        if (ModelDetailsPanel.Visibility == Visibility.Collapsed) ModelDetailsPanel.IsExpanded = false;
    }
    private async void OnCheckpointSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshingSelection) return;
        // Keeps a device target only for the source it was chosen for.
        if (SelectedExternal?.Id != _externalDeviceTargetSourceId) { _externalDeviceTarget = ExternalDeviceTarget.Automatic; _externalDeviceTargetSourceId = null; }
        // Any selection change schedules a draft save, so the model key survives a restart.
        _draft.Schedule();
        if (SelectedExternal is not null) { await RefreshExternalState(); return; }
        RuntimeResources.SetSource(null);
        _candidateSourceId = null;
        LiveResourcesText.Visibility = Visibility.Collapsed;
        _externalReady = false; ExternalDetailsPanel.Visibility = Visibility.Collapsed; ExternalResourcesButton.Visibility = Visibility.Collapsed; NativeNextPanel.Visibility = Visibility.Visible; NativeScorePanel.Visibility = Visibility.Visible;
        // Only the external "unsupported" notice is cleared. A real score from a checkpoint stays.
        if (ScoreText.Text == Strings["Recording.ScoreUnsupported"]) ScoreText.Text = string.Empty;
        if (_refreshingSelection) return;
        if (CheckpointBox.SelectedItem is not CheckpointInfo selected) return;
        SamplePanel.Trailing = Strings.Format("Sample.CheckpointStep", selected.Step.ToString("N0"));
        ShowModelStatus(Strings["Sample.Loading"]);
        // Disabled during the load, so Generate and Score cannot be used against a half-selected
        // model. ApplyBusy re-evaluates them afterwards.
        GenerateButton.IsEnabled = false; ScoreButton.IsEnabled = false;
        // After a successful load the next-token inspection runs at once for the current prompt.
        try { var model = await _sampling.SelectAsync(selected); ShowModelStatus(Strings["Sample.Loaded"], model?.Summary); await InspectAsync(); }
        catch (Exception error) { ShowModelStatus(Describe(error)); Notify(InfoBarSeverity.Error, "That checkpoint could not be loaded", Describe(error)); }
        finally { ApplyBusy(); }
    }
    private async void OnUnload(object sender, RoutedEventArgs e)
    {
        if (SelectedExternal is not null) { await UnloadExternal(); return; }
        // UnloadAsync reports whether anything was loaded, which selects the message. Only engine
        // call, exit and start failures are reported here.
        try { var freed = await _sampling.UnloadAsync(); ShowModelStatus(freed ? Strings["Sample.Freed"] : Strings["Sample.NothingLoaded"]); }
        catch (Exception error) when (error is EngineCallException or EngineGoneException or EngineStartException)
        { Notify(InfoBarSeverity.Warning, "Could not free the model", Describe(error)); }
    }
    // A zero top-k or seed leaves it unset.
    private SamplingOptions CurrentOptions() => new()
    {
        MaxNewTokens = Math.Max(1, (int)MaxTokensBox.Value),
        Temperature = ExternalInputNumbers.Temperature(TemperatureSlider.Value),
        TopK = ((int)TopKBox.Value) > 0 ? (int)TopKBox.Value : null,
        TopP = Fraction(TopPBox.Value),
        MinP = Fraction(MinPBox.Value),
        Seed = ((int)SeedBox.Value) > 0 ? (int)SeedBox.Value : null,
    };
    /// <summary>
    /// Non-finite or non-positive values become null, which means unset. Other values are passed
    /// through EditableDecimal with two places and never exceed 1.
    /// </summary>
    private static double? Fraction(double value) => double.IsFinite(value) && value > 0 ? Math.Min(1, ExternalInputNumbers.EditableDecimal(value, 2)) : null;
    private void DescribeOptions()
    {
        var options = CurrentOptions();
        OptionsText.Text = SamplingDescription.Format(options, Strings);
        ShowWhichPreset(options);
    // Shows why the token inspector is unavailable for this token budget, and hides the note when
    // TokenInspection allows it.
    var whyNot = TokenInspection.WhyNot(options.MaxNewTokens);
    InspectorLimitText.Text = whyNot ?? string.Empty; InspectorLimitText.Visibility = whyNot is null ? Visibility.Collapsed : Visibility.Visible;
    }
    private void ShowWhichPreset(SamplingOptions options)
    {
        var preset = DecodingPreset.Matching(options);
        // Setting SelectedItem here would otherwise trigger OnPresetChosen and re-apply the
        // preset. A null match selects nothing and shows the custom label.
        _applyingPreset = true;
        try { PresetChoice.SelectedItem = preset; }
        finally { _applyingPreset = false; }
        PresetState.Text = preset is null ? Strings["Sample.Preset.Custom"] : string.Empty;
    }
    private void OnPresetChosen(object _, SelectionChangedEventArgs args)
    {
        if (_applyingPreset || !_ready || PresetChoice.SelectedItem is not DecodingPreset preset) return;
        // The preset is layered onto the current options, so values it does not set keep their
        // current values.
        var options = preset.ApplyTo(CurrentOptions());
        _applyingPreset = true;
        try
        {
            // Unset values are written as 0, which CurrentOptions and Fraction read back as unset.
            // For example, a preset with no top-k puts 0 in the box and gives TopK null.
            TemperatureSlider.Value = options.Temperature;
            TopKBox.Value = options.TopK ?? 0;
            TopPBox.Value = options.TopP ?? 0;
            MinPBox.Value = options.MinP ?? 0;
        }
        finally { _applyingPreset = false; }
        DescribeOptions();
        _ = InspectAsync();
    }
    private void OnOptionsChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_ready) return;
        DescribeOptions();
        _ = InspectAsync();
    }
    private void OnNumberChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (!_ready) return;
        DescribeOptions();
        _ = InspectAsync();
    }
    private void OnPromptChanged(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        // ApplyBusy re-evaluates Generate, Score and Compare, which depend on the prompt being
        // non-empty.
        ApplyBusy();
        _ = InspectAsync();
    }
    private async void OnGenerate(object sender, RoutedEventArgs e)
    {
        // Blank prompts and any busy state return silently. External models take the awaited path,
        // and native models are started as an engine job.
        if (string.IsNullOrWhiteSpace(PromptBox.Text) || _engine.IsBusy || _externalRun is not null) return;
        if (SelectedExternal is not null) { await GenerateExternal(); return; }
        if (_engine.IsBusy) return;
        // The loaded model is global, not this page's, so a leftover echo of a
        // checkpoint this page once held must not be generated from. Generation
        // is enabled only when the two agree.
        if (_sampling.Selected is not { } loaded
            || CheckpointBox.SelectedItem is not CheckpointInfo selected
            || !string.Equals(loaded.Directory, selected.Directory, StringComparison.OrdinalIgnoreCase)) return;
        _prompt = PromptBox.Text; _streamed = string.Empty;
        GenerateButton.IsEnabled = false;
        Notice.IsOpen = false;
        OutputStats.Text = string.Empty;
        SignatureRow.Visibility = Visibility.Collapsed;
        _inspect?.Cancel();
        ShowOutput(_prompt, string.Empty);
        // Subscribe before the call so nothing the engine reports in between is
        // lost, then bind the job it assigns.
        var generation = _nativeSampleEvents.Begin();
        try
        {
            // Only the job start is awaited here. Streamed text and the final result arrive later
            // through OnEngineEvent, and Finish handles them.
            var job = await _sampling.StartGenerateAsync(loaded, _prompt, CurrentOptions(), CancellationToken.None, alternatives: RecordingAlternatives);
            _nativeSampleEvents.Bind(generation, job);
        }
        catch (Exception error)
        { _nativeSampleEvents.Abandon(generation); Notify(InfoBarSeverity.Error, "Could not start generating", Describe(error)); }
        finally { ApplyBusy(); }
    }
    private async void OnStop(object sender, RoutedEventArgs e) 
    {
        // An external run is cancelled locally. Its own catch shows the partial output.
        if (_externalRun is not null) { _externalRun.Cancel(); return; }
        StopButton.IsEnabled = false;
        // Marks the walk so FinishStop keeps the current row's text and does not start the next
        // stop.
        var walk = _timeline; if (walk is not null) walk.Abandoned = true;
        // Cancels the engine job tracked by the busy guard, or passes null when there is none.
        try { await _sampling.CancelAsync(_busy.Job?.JobId); }
        catch (Exception error) when (error is EngineCallException or EngineGoneException)
        { Notify(InfoBarSeverity.Warning, "Could not stop it", Describe(error)); }
        finally { ApplyBusy(); }
    }
    private async Task InspectAsync()
    {
        if (SelectedExternal is not null) return;
        if (_sampling.Selected is not { } checkpoint || _busy.IsBusy) return;
        // Debounce: each call cancels the previous one, so during fast typing only the last call
        // outlives the 250 ms delay and reaches the engine.
        _inspect?.Cancel();
        var cancellation = new CancellationTokenSource();
        _inspect = cancellation;
        try
        {
            await Task.Delay(250, cancellation.Token);
            var distribution = await _sampling.NextTokensAsync(checkpoint, PromptBox.Text, CurrentOptions(), cancellationToken: cancellation.Token);
            // Checked again because a newer call may have cancelled this one after the request
            // returned.
            if (cancellation.IsCancellationRequested || distribution is null) return;
            EntropyText.Text = distribution.EntropyLabel;
            // Candidates come back unfiltered. Each is marked as kept when its id also appears in
            // the filtered list, so cut candidates are still shown.
            var kept = distribution.Filtered.Select(candidate => candidate.TokenId).ToHashSet();
            _candidates.Clear();
            _recordedCandidateMode = false;
            foreach (var candidate in distribution.Candidates)
                _candidates.Add(candidate with { IsKept = kept.Contains(candidate.TokenId) });
            ShowCandidates();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is EngineCallException or EngineGoneException or EngineStartException)
        { EntropyText.Text = Describe(error); }
    }
    // Multi-stop run: time-travel over checkpoints.
    // The walk lives outside this closure so STOP can abandon it between stops.
    private TimelineWalk? _timeline;
    // Remembered by what they describe, so a second look at the same stop is not
    // a second generation.
    private readonly Dictionary<string, string> _timelineCache = new(StringComparer.Ordinal);
    /// <summary>
    /// State of one compare walk: the checkpoints to visit, their display rows, and the prompt,
    /// options and seed shared by all of them.
    /// </summary>
    private sealed class TimelineWalk
    {
        public required IReadOnlyList<CheckpointInfo> Stops { get; init; }
        public required IReadOnlyList<TimelineRow> Rows { get; init; }
        public required string Prompt { get; init; }
        public required SamplingOptions Options { get; init; }
        public required int Seed { get; init; }
        /// <summary>
        /// Starts before the first stop. NextStopAsync increments it before use, so the first stop
        /// is index 0.
        /// </summary>
        public int Index { get; set; } = -1;
        public bool Abandoned { get; set; }
        /// <summary>
        /// Null once the walk has run past its last row, so late events have no row to write into.
        /// </summary>
        public TimelineRow? Row => Index >= 0 && Index < Rows.Count ? Rows[Index] : null;
    }
    private async void OnScore(object sender, RoutedEventArgs e)
    {
        if (SelectedExternal is not null) return;
        if (_sampling.Selected is not { } checkpoint) return;
        ScoreButton.IsEnabled = false;
        try
        {
            // Scores the prompt plus the last shown output when there is one, otherwise just the
            // prompt box.
            var text = _textToScore.Length > 0 ? _textToScore : PromptBox.Text;
            var score = await _sampling.ScoreAsync(checkpoint, text);
            if (score is null) return;
            ScoreText.Text = score.Summary;
            ShowScore(score);
        }
        catch (Exception error) when (error is EngineCallException or EngineGoneException or EngineStartException)
        { ScoreText.Text = error.Message.Contains("Scoring needs at least two tokens", StringComparison.Ordinal) ? Strings["Sample.Score.TooShort"] : Describe(error); }
        finally { ApplyBusy(); }
    }
    private async void OnCompare(object sender, RoutedEventArgs e)
    {
        if (SelectedExternal is not null) return;
        if (_sampling.Selected is not { } current) return;
        // Stops are chosen from the native checkpoints listed in the selector, relative to the one
        // currently selected. WhyNot explains when there are too few.
        var stops = TORBETEC.Core.Sampling.SampleTimeline.Stops(_checkpoints, current);
        var whyNot = TORBETEC.Core.Sampling.SampleTimeline.WhyNot(stops.Count);
        TimelineWhyNotText.Text = whyNot ?? string.Empty; TimelineWhyNotText.Visibility = whyNot is null ? Visibility.Collapsed : Visibility.Visible;
        if (whyNot is not null) return;
        var configured = CurrentOptions();
        // A random fallback seed lies between 1 and int.MaxValue - 1. It is used when SeedFor does
        // not take one from the configured options.
        var seed = TORBETEC.Core.Sampling.SampleTimeline.SeedFor(configured, () => Random.Shared.Next(1, int.MaxValue));
        var options = TORBETEC.Core.Sampling.SampleTimeline.Fix(configured, seed);
        _timelineRows.Clear();
        foreach (var stop in stops) _timelineRows.Add(new TimelineRow(stop));
        // Every stop gets the same prompt, fixed options and seed, so differences between rows
        // come from the checkpoints alone.
        _timeline = new TimelineWalk { Stops = stops, Rows = [.. _timelineRows], Prompt = PromptBox.Text, Options = options, Seed = seed };
        TimelineSeedText.Text = TORBETEC.Core.Sampling.ReproductionSignature.For(options);
        TimelineCard.Visibility = Visibility.Visible;
        // Only the first stop starts here. Each later stop is started from FinishStop when the
        // previous job completes.
        await NextStopAsync();
    }
    private async Task NextStopAsync()
    {
        var walk = _timeline; if (walk is null) return;
        walk.Index++;
        // Past the last stop the walk ends and ApplyBusy re-enables the page.
        if (walk.Index >= walk.Stops.Count) { _timeline = null; ApplyBusy(); return; }
        var stop = walk.Stops[walk.Index]; var row = walk.Rows[walk.Index];
        // The key holds checkpoint id, prompt and seed. A repeated walk fills cached rows at once
        // and recurses to the next stop without starting a job.
        var key = TORBETEC.Core.Sampling.SampleTimeline.Key(stop.CheckpointId, walk.Prompt, walk.Seed);
        if (_timelineCache.TryGetValue(key, out var cached)) { row.Text = cached; await NextStopAsync(); return; }
        row.IsRunning = true;
        var generation = _nativeSampleEvents.Begin();
        // If starting fails, the row shows the error and the walk ends, because no completion
        // event will arrive to advance it.
        try { var job = await _sampling.StartGenerateAsync(stop, walk.Prompt, walk.Options, alternatives: RecordingAlternatives); _nativeSampleEvents.Bind(generation, job); }
        catch (Exception error) { _nativeSampleEvents.Abandon(generation); row.IsRunning = false; row.Text = Describe(error); _timeline = null; }
        finally { ApplyBusy(); }
    }
    // One run's result. Per-stop.
    private void FinishStop(SampleResult sample)
    {
        // Does nothing when no walk is active or its index is out of range.
        var walk = _timeline; if (walk?.Row is not { } row) return;
        row.Text = sample.Text; row.IsRunning = false;
        // Stopping is taking effect: the row keeps what it has and nothing moves on.
        if (walk.Abandoned) { _timeline = null; ApplyBusy(); return; }
        // Only completed, non-abandoned stops are cached, so a stopped row's partial text is never
        // reused.
        _timelineCache[TORBETEC.Core.Sampling.SampleTimeline.Key(walk.Stops[walk.Index].CheckpointId, walk.Prompt, walk.Seed)] = sample.Text;
        _ = NextStopAsync();
    }
    private void OnEngineEvent(object? sender, TORBETEC.Engine.Client.Protocol.EngineEvent engineEvent)
    {
        // Only events belonging to jobs bound through _nativeSampleEvents pass, so events from
        // other pages' jobs are ignored.
        if (!_nativeSampleEvents.Accept(engineEvent)) return;
        switch (engineEvent.Method)
        {
            case "run.sample":
                // Each chunk carries the whole text so far. It replaces the row's or the output's
                // text rather than being appended.
                if (engineEvent.ParamsAs<SampleChunk>() is { } chunk)
                {
                    // The multi-stop walk shows growth in the row it belongs to.
                    if (_timeline?.Row is { } sampleRow) { sampleRow.Text = chunk.Text; break; }
                    _streamed = chunk.Text;
                    ShowOutput(_prompt, _streamed);
                }
                break;
            case "job.completed":
                // Updates the recording summary even when the payload has no result, by passing a
                // default JSON element.
                RecordingState.Text = RecordingSummary(engineEvent.Params.TryGetProperty("result", out var recorded) ? recorded : default);
                // Results without a model are not treated as finished samples. With a walk active,
                // the result goes to the current stop instead of the main output.
                if (engineEvent.Params.TryGetProperty("result", out var result)
                    && JsonSerializer.Deserialize<SampleResult>(result, TorbetecJson.Wire) is { Model: not null } sample)
                {
                    if (_timeline is not null) FinishStop(sample);
                    else Finish(sample);
                }
                break;
            case "job.failed":
                var message = engineEvent.Params.TryGetProperty("message", out var detail) ? detail.GetString() ?? string.Empty : string.Empty;
                // A failure during a walk writes the message into the running row and ends the
                // walk.
                if (_timeline?.Row is { } failed) { failed.IsRunning = false; failed.Text = message; _timeline = null; }
                ApplyBusy();
                Notify(InfoBarSeverity.Error, "Generating failed", message);
                
                break;
        }
    }
    // Bound to the one result event of a successful run.
    private void Finish(SampleResult sample)
    {
        ApplyBusy();
        // Long outputs fall back to plain text when TokenInspection does not allow chips for that
        // many tokens.
        if (TokenInspection.CanInspect(sample.Tokens.Count)) ShowChips(sample);
        else ShowOutput(sample.Prompt, sample.Text);
        OutputStats.Text = GenerationDisplay.CompactSummary(Strings, sample.GeneratedTokens, sample.Seconds);
        SignatureText.Text = sample.Signature;
        SignatureRow.Visibility = Visibility.Visible;
        // Resets the button label, which OnCopySignature changes to "copied".
        CopySignatureButton.Content = Strings["Sample.Copy"];
        Remember(sample);
        if (sample.StopReason == "cancelled") Notify(InfoBarSeverity.Informational, Strings["Sample.Stopped"], Strings["Sample.StoppedBody"]);
        else if (GenerationDisplay.ImportantStopMessage(Strings, sample.StopReason) is { } stopped)
            Notify(InfoBarSeverity.Warning, Strings["Generation.Warning.Title"], stopped);
    }
    // Bounded history. Older reads fall off the end rather than accumulating.
    private void Remember(SampleResult sample)
    {
        // The result being replaced enters the history at the front, and anything beyond
        // RecentLimit is dropped from the end. After seven runs, the seventh is shown and the
        // history holds runs six to two.
        if (_shown is not null)
        {
            _recent.Insert(0, _shown);
            while (_recent.Count > RecentLimit) _recent.RemoveAt(_recent.Count - 1);
        }
        _shown = sample;
        RecentPanel.Visibility = _recent.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    private void OnCopySignature(object sender, RoutedEventArgs e)
    {
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(SignatureText.Text);
        // Places the signature text on the system clipboard through a WinRT data package.
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        CopySignatureButton.Content = Strings["Sample.Copied"];
    }
    // The prompt is muted. The chosen text keeps its own prominence, which is
    // the whole point of the split.
    private void ShowOutput(string prompt, string continuation)
    {
        // Kept in step with what is displayed, so scoring uses the same text.
        _textToScore = prompt + continuation;
        OutputBlock.Blocks.Clear();
        var paragraph = new Paragraph();
        if (prompt.Length > 0)
            paragraph.Inlines.Add(new Run { Text = prompt, Foreground = Brush("TextFillColorTertiaryBrush") });
        if (continuation.Length > 0) paragraph.Inlines.Add(new Run { Text = continuation });
        // With neither prompt nor continuation, a placeholder is shown instead of an empty block.
        if (prompt.Length == 0 && continuation.Length == 0)
            paragraph.Inlines.Add(new Run { Text = Strings["Sample.NothingYet"], Foreground = Brush("TextFillColorTertiaryBrush") });
        OutputBlock.Blocks.Add(paragraph);
    }
    // The text as a row of chips, each its own token and each coloured by how
    // readily the model gave it. The prompt is never chipped: the model did
    // not choose it, and chips are for choices.
    private void ShowChips(SampleResult sample)
    {
        _textToScore = sample.Prompt + sample.Text;
        ShowChips(sample.Prompt, sample.Tokens);
    }
    private void ShowChips(string prompt, IReadOnlyList<GeneratedToken> tokens, string? answer = null)
    {
        OutputBlock.Blocks.Clear();
        var paragraph = new Paragraph();
        if (prompt.Length > 0)
            paragraph.Inlines.Add(new Run { Text = prompt, Foreground = Brush("TextFillColorTertiaryBrush") });
        // External recordings pass the answer text. It is shown plainly, followed by a note
        // paragraph, and the chips go in a separate paragraph below.
        if (answer is not null)
        {
            paragraph.Inlines.Add(new Run { Text = answer });
            OutputBlock.Blocks.Add(paragraph);
            var note = new Paragraph();
            note.Inlines.Add(new Run { Text = Strings["Recording.Spellings"] });
            OutputBlock.Blocks.Add(note);
            paragraph = new Paragraph();
        } // A single reading portion can be large; keep the display responsive.
        // At most TokenInspection.Limit chips are created. Tokens past the limit are not drawn.
        foreach (var token in tokens.Take(TokenInspection.Limit)) paragraph.Inlines.Add(new InlineUIContainer { Child = Chip(token) });
        OutputBlock.Blocks.Add(paragraph);
    }
    private FrameworkElement Chip(GeneratedToken token)
    {
        var label = new TextBlock { FontFamily = OutputBlock.FontFamily, FontSize = 13, Foreground = Brush("TextFillColorPrimaryBrush") };
        // A leading dot marks a token that begins with a space. An empty token is drawn as ∅, so
        // it still has a visible chip.
        if (token.StartsWithSpace) label.Inlines.Add(new Run { Text = "·", Foreground = Brush("TextFillColorTertiaryBrush") });
        label.Inlines.Add(token.ChipText.Length == 0
            ? new Run { Text = "∅", Foreground = Brush("TextFillColorTertiaryBrush") }
            : new Run { Text = token.ChipText });
        // The background shade comes from the token's probability through the accent ramp.
        var chip = new Button
        {
            Background = _shades.At(token.Probability),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 1, 5, 1),
            Margin = new Thickness(0, 1, 2, 1),
            Content = label,
            BorderThickness = new Thickness(0),
        };
        // Both probabilities are shown as percentages with two decimals. For example, 0.1234
        // becomes "12.34". The same text serves as tooltip and accessible name.
        var tip = Strings.Format("Recording.Values", token.TokenId, (token.Probability * 100).ToString("0.00"), (token.SamplingProbability * 100).ToString("0.00"));
        ToolTipService.SetToolTip(chip, tip);
        AutomationProperties.SetName(chip, tip);
        // Clicking a chip puts the strip into recorded mode and shows the alternatives recorded
        // for that token, together with their recording status.
        chip.Click += (_, _) =>
        {
            _recordedCandidateMode = true;
            _recordedCandidateStatus = token.AlternativesStatus;
            _candidates.Clear();
            _candidates.AddRange(token.Alternatives);
            NativeNextPanel.Visibility = Visibility.Visible;
            ShowCandidates();
        };
        return chip;
    }
    // Who was considered. Every candidate is shown, including the ones
    // that were cut, so a choice is never hidden, only explained.
    private void ShowCandidates()
    { if (_recordedCandidateMode) EntropyText.Text = string.Empty;
    CandidateHeading.Text = Strings[_recordedCandidateMode ? "Recording.Alternatives" : "Sample.Next.Heading"];
CandidateIntro.Text = Strings[_recordedCandidateMode ? "Recording.RecordedCandidates" : "Sample.Next.Intro"];
CandidateStrip.Blocks.Clear();
        var paragraph = new Paragraph();
        // An empty list still draws a placeholder, so the strip never collapses to nothing.
        if (_candidates.Count == 0)
            paragraph.Inlines.Add(new Run { Text = Strings["Sample.NothingYet"], Foreground = Brush("TextFillColorTertiaryBrush") });
        foreach (var candidate in _candidates) paragraph.Inlines.Add(new InlineUIContainer { Child = CandidateChip(candidate) });
        CandidateStrip.Blocks.Add(paragraph);
        // In live mode a note appears only when the engine is busy and there are candidates,
        // because the chips are then not clickable.
        var busyReason = _busy.IsBusy && _candidates.Count > 0 ? Strings["Sample.CandidateBusy"] : null;
        // Recorded mode always shows a state line. It reads "recorded" when alternatives exist,
        // otherwise the stored status such as "not_requested".
        CandidateWhyNotText.Text = _recordedCandidateMode
            ? Strings["Recording.RecordedCandidates"] + " " + Strings["Recording.State." + GenerationRecordingText.StateKey(_candidates.Count > 0 ? "recorded" : _recordedCandidateStatus)]
            : busyReason ?? string.Empty;
        CandidateWhyNotText.Visibility = _recordedCandidateMode || busyReason is not null ? Visibility.Visible : Visibility.Collapsed;
    }
    // Shows one candidate the way it would be written.
    private FrameworkElement CandidateChip(TokenCandidate candidate)
    {
        var label = new TextBlock { FontFamily = CandidateStrip.FontFamily, FontSize = 13 };
        if (candidate.StartsWithSpace) label.Inlines.Add(new Run { Text = "·", Foreground = Brush("TextFillColorTertiaryBrush") });
        label.Inlines.Add(candidate.ChipText.Length == 0
            ? new Run { Text = "∅", Foreground = Brush("TextFillColorTertiaryBrush") }
            : new Run { Text = candidate.ChipText });
        label.Inlines.Add(new Run { Text = "  " + candidate.ProbabilityLabel, Foreground = Brush("TextFillColorTertiaryBrush") });
        // Only live candidates that can be appended become buttons, and only while the engine is
        // idle. All others are drawn as static borders.
        FrameworkElement chip = candidate.CanAppend && !_busy.IsBusy && !_recordedCandidateMode
            ? NewChipButton(candidate, label)
            : new Border
            {
                Background = _shades.At(candidate.Probability),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 3, 6, 3),
                Margin = new Thickness(0, 1, 3, 1),
                Child = label,
            };
        // In recorded mode, a known filter outcome sets full or 40% opacity. Otherwise the
        // candidate's own row opacity applies.
        chip.Opacity = _recordedCandidateMode && candidate.SurvivesFilter is bool survives ? (survives ? 1 : 0.40) : candidate.RowOpacity;
        // Candidates with a sampling share get the numeric tooltip plus a yes, no or unknown line
        // for the filter. Others show their reading text.
        var tip = candidate.SamplingProbability is double share
            ? Strings.Format("Recording.Values", candidate.TokenId, (candidate.Probability * 100).ToString("0.00"), (share * 100).ToString("0.00")) + "\n" + Strings.Format("Recording.Filter", candidate.SurvivesFilter is bool survived ? Strings[survived ? "Recording.Yes" : "Recording.No"] : Strings["Recording.State.Unknown"])
            : candidate.Reading;
        ToolTipService.SetToolTip(chip, tip);
        AutomationProperties.SetName(chip, tip);
        return chip;
    }
    private Button NewChipButton(TokenCandidate candidate, TextBlock label)
    {
        // Zero minimum size lets the button shrink to the chip's text instead of the default
        // button size.
        var button = new Button
        {
            MinWidth = 0, MinHeight = 0, Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 1, 3, 1),
            BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(4),
            Background = _shades.At(candidate.Probability),
            Content = label,
        };
        button.Click += (_, _) => Append(candidate);
        return button;
    }
    private void Append(TokenCandidate candidate)
    {
        // Checked again at click time, because a chip built earlier may be clicked after the mode
        // or busy state changed.
        if (_recordedCandidateMode) return;
        if (_busy.IsBusy || !candidate.CanAppend) return;
        // Appends the candidate's text to the prompt and moves the caret to the end with no
        // selection.
        PromptBox.Text += candidate.Text;
        PromptBox.SelectionStart = PromptBox.Text.Length;
        PromptBox.SelectionLength = 0;
    }
    // The same fragment, coloured by how surprised the model was by it.
    private void ShowScore(TextScore score)
    {
        ScoreBlock.Blocks.Clear();
        var paragraph = new Paragraph();
        foreach (var token in score.Tokens)
        {
            // Colour follows the engine's surprise label, with any unrecognised label drawn muted.
            // Only "shocking" tokens are also bold.
            var inline = new Run
            {
                Text = token.Text.Length == 0 ? "∅" : token.Text,
                Foreground = Brush(token.Surprise switch
                {
                    "expected" => "SystemFillColorSuccessBrush",
                    "plausible" => "TextFillColorPrimaryBrush",
                    "surprising" => "SystemFillColorCautionBrush",
                    "shocking" => "SystemFillColorCriticalBrush",
                    _ => "TextFillColorTertiaryBrush",
                }),
                FontWeight = token.Surprise == "shocking" ? FontWeights.SemiBold : FontWeights.Normal,
            };
            paragraph.Inlines.Add(inline);
        }
        ScoreBlock.Blocks.Add(paragraph);
    }
    private static Brush Brush(string key) => ThemeSwatch.For(key);
    private void Notify(InfoBarSeverity severity, string title, string message)
    {
        Notice.Severity = severity;
        Notice.Title = title;
        Notice.Message = message;
        Notice.IsOpen = true;
    }
    /// <summary>
    /// Engine call and start failures show their own message. An engine that exited gets a fixed
    /// explanation, and anything else shows its message.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    { EngineCallException e => e.Message, EngineGoneException => "The engine stopped. It will be restarted on the next attempt.", EngineStartException e => e.Message, _ => ex.Message };
}
