/*
 * Runs the chat page, where one conversation can go to a native checkpoint through the engine's
 * chat service or to a linked external model through ExternalModelService. Selecting an item in
 * CheckpointBox sends control down one of these two paths: native checkpoints are loaded with
 * SelectAsync and answer through engine events that are filtered by a job event scope, while
 * external models are checked against the engine status and stream their replies through a
 * callback. Both paths share the bubble collection, the Turns builder, the token inspector and the
 * busy logic in ApplyBusy. Conversation, options and model choice are saved as a draft whenever
 * they change, and they are restored when the page is constructed.
 */
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core;
using TORBETEC.Core.Chat;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Json;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;
using TORBETEC.Core.Sampling;
using TORBETEC.Core.Ui;
using TORBETEC.Engine.Client;
using TORBETEC.Engine.Client.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using System.Collections.ObjectModel;
using System.Text.Json;
using Windows.System;

namespace TORBETEC.App.Views;

public sealed partial class ChatPage : Page
{
    /// <summary>
    /// Device chosen for the external model. It applies only while the selected external source
    /// matches _externalDeviceTargetSourceId; otherwise OnCheckpointSelected sets it back to
    /// Automatic.
    /// </summary>
    ExternalDeviceTarget _externalDeviceTarget = ExternalDeviceTarget.Automatic;
    /// <summary>
    /// Id of the external source that _externalDeviceTarget was chosen for. It comes from a
    /// navigation request or from the "external:" model key of a restored draft.
    /// </summary>
    string? _externalDeviceTargetSourceId;
    /// <summary>
    /// Null whenever the selected item is a native checkpoint or nothing, so many methods use a
    /// null check on it to choose between the external and native paths.
    /// </summary>
    ExternalModelLink? SelectedExternal =>
        CheckpointBox.SelectedItem is ExternalModelChoice choice ? choice.Source : null;

    /// <summary>
    /// Set to true only by RefreshExternalState, and only when the engine reports this source, its
    /// fingerprint, a matching device and chat capability.
    /// </summary>
    bool _externalReady;
    /// <summary>
    /// Source whose token recording is on screen. When the selection moves to a different source,
    /// the inspector is cleared so it never shows another model's tokens.
    /// </summary>
    string? _tokenRecordingSourceId;
    /// <summary>
    /// Not null while an external load dialog or external generation is running. Most handlers
    /// refuse to act while it is set, and Stop and Reset cancel it.
    /// </summary>
    CancellationTokenSource? _externalRun;
    /// <summary>
    /// Set whenever the external state is refreshed, so that coming back to a native checkpoint
    /// calls SelectAsync again instead of reusing the earlier load summary.
    /// </summary>
    bool _nativeNeedsReload;
    /// <summary>
    /// Makes OnCheckpointSelected ignore the selection changes that RefreshAsync causes while it
    /// rebuilds ItemsSource. RefreshAsync then calls the handler once at the end.
    /// </summary>
    bool _refreshingSelection;
    /// <summary>
    /// Lets the second Loaded handler skip its work on the first load, because OnLoaded already
    /// refreshes then.
    /// </summary>
    bool _sessionVisited;
    readonly ChatService _chat;
    readonly EngineService _engine;
    readonly BusyGuard _busy;
    readonly PageDraftBinding _draft;
    /// <summary>
    /// Model key taken from the restored draft. RefreshAsync uses it to select a model only when
    /// there is no request and no previous selection.
    /// </summary>
    string? _draftModelKey;
    string? _jobId;
    /// <summary>
    /// Token from _nativeChatEvents.Begin. Bind and Abandon are given it, so a reply that belongs
    /// to a reset turn cannot attach itself to the page.
    /// </summary>
    long _chatEventGeneration;
    /// <summary>
    /// The assistant bubble that is receiving streamed native text. It is null when no native reply
    /// is outstanding.
    /// </summary>
    ChatBubble? _pending;
    ChatReply? _inspected;
    bool _hasTokenRecordingResult;
    /// <summary>
    /// Index of the token currently highlighted in the inspector.
    /// </summary>
    int? _selected;
    bool _raw;
    ScrollViewer? _scroller;
    bool _ready;
    /// <summary>
    /// Cancels the previous transcript render, so only the latest edit produces a visible prompt.
    /// </summary>
    CancellationTokenSource? _promptDebounce;
    /// <summary>
    /// Last prompt shown. ShowContextUse recomputes with it when the token count options change,
    /// without rendering again.
    /// </summary>
    ChatPrompt? _lastPrompt;

    /// <summary>
    /// Opens the external memory dialog for the selected source. The device target is passed in,
    /// and the dialog's progress text is routed into the model status area.
    /// </summary>
    async void OnExternalResources(object sender, RoutedEventArgs e)
    {
        // Only one external operation at a time, and never while the engine runs a job.
        if (_engine.IsBusy || _externalRun is not null || SelectedExternal is not {} source) return;
        using var cancellation = new CancellationTokenSource();
        RuntimeResources.SetSource(source);
        // Publishing the run before awaiting makes ApplyBusy lock the controls, and lets Stop
        // cancel the dialog.
        _externalRun = cancellation;
        ExternalResourcesButton.IsEnabled = false; ApplyBusy();
        try
        {
            var plan = await new ExternalMemoryDialog(XamlRoot, _strings, source, _externalDeviceTarget)
                .ShowAsync(true, text => ShowModelStatus(_strings["Resources.Loading"], text),
                    cancellation.Token, "chat", null);
            // A null plan is treated as a dialog that was closed without loading, so no notice is
            // shown.
            if (plan is not null) Notify(InfoBarSeverity.Success, _strings["Models.External.Load"], _strings["External.Play.LoadedHere"]);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Notify(InfoBarSeverity.Error, _strings["Models.External.Load"], Describe(ex)); }
        finally { _externalRun = null; ExternalResourcesButton.IsEnabled = true; await RefreshExternalState(); }
    }

    ExternalModelService ExternalService => App.Services.GetRequiredService<ExternalModelService>();
    /// <summary>
    /// Works out whether the selected external model is loaded and able to chat, then updates the
    /// labels, status text and inspector to match.
    /// </summary>
    async Task RefreshExternalState()
    {
        if (SelectedExternal is not {} source) return;
        RuntimeResources.SetSource(source);
        _externalReady = false;
        ExternalDetailsPanel.Visibility = Visibility.Visible;
        ExternalResourcesButton.Visibility = Visibility.Visible;
        // The button text follows the device target, for example "External.Trial.LoadGpu" when the
        // target is Gpu.
        var resourcesLabel = _externalDeviceTarget == ExternalDeviceTarget.Cpu ? "External.Trial.LoadCpu"
            : _externalDeviceTarget == ExternalDeviceTarget.Gpu ? "External.Trial.LoadGpu" : "External.Play.Models";
        ExternalResourcesButton.Content = _strings[resourcesLabel];
        AutomationProperties.SetName(ExternalResourcesButton, _strings[resourcesLabel]);
        NativeInspector.Visibility = Visibility.Visible;
        NativeBaseNote.Visibility = Visibility.Collapsed;
        // Switching to a different source clears the token inspector and live resources, so the
        // previous model's recording is not left on screen.
        if (_tokenRecordingSourceId != source.Id)
        {
            ShowTokens(null);
            LiveResourcesText.Visibility = Visibility.Collapsed;
            _tokenRecordingSourceId = source.Id;
        }
        ChatPanel.Trailing = source.Name;
        _promptDebounce?.Cancel();
        // After external use, the native checkpoint must be selected again before it is trusted.
        _nativeNeedsReload = true;
        ShowTranscript(null, _strings["Unified.ExternalDetails"]);
        try
        {
            // The status is not queried while the engine is busy or stopped. A null status leaves
            // the model not ready.
            var status = _engine.IsBusy || !_engine.Status.IsRunning
                ? null : await ExternalService.StatusAsync();
            // The user may have changed the selection during the await. The result is then stale,
            // so it is dropped.
            if (SelectedExternal?.Id != source.Id) return;
            // The loaded model counts as this source only if both its id and its fingerprint
            // match. A relinked source with the same id but different files therefore is not
            // current.
            var current = status is { } value
                && value.GetProperty("source_id").GetString() == source.Id
                && value.TryGetProperty("source_fingerprint", out var fingerprint)
                && fingerprint.GetString() == source.Fingerprint;
            // The device string is read only when the status belongs to this source.
            var device = current && status is { } deviceValue
                && deviceValue.TryGetProperty("device", out var deviceProperty)
                    ? deviceProperty.GetString() : null;
            // Automatic accepts any device. Cpu needs exactly "cpu", ignoring case. Gpu needs a
            // device that starts with "cuda", so "cuda:0" matches but "cpu" does not, and a null
            // device does not match either.
            var deviceMatches = _externalDeviceTarget switch {
                ExternalDeviceTarget.Cpu => string.Equals(device, "cpu", StringComparison.OrdinalIgnoreCase),
                ExternalDeviceTarget.Gpu => device?.StartsWith("cuda", StringComparison.OrdinalIgnoreCase) ?? false,
                _ => true
            };
            // GetProperty throws if "capabilities" or "chat" is missing. The catch below then
            // shows the error as the model status.
            var chat = current && status is { } currentStatus
                && currentStatus.GetProperty("capabilities").GetProperty("chat").GetBoolean();
            _externalReady = current && deviceMatches && chat;
            // When the model is ready, a second line is added, for example "cuda:0 · bfloat16 ·
            // 4096 Tokens", built from the status fields device, weight_dtype and context_limit.
            var details = source.Name + " · " + source.ArchitectureLabel
                + (_externalReady && status is { } loaded
                    ? $"\n{loaded.GetProperty("device").GetString()} · {loaded.GetProperty("weight_dtype").GetString()} · {loaded.GetProperty("context_limit").GetInt32()} Tokens"
                    : "");
            // Messages are tried in order: loaded; then no chat template; then a device mismatch
            // naming the reported and the wanted device; then a prompt to load on the chosen
            // device, or in general when the target is Automatic.
            ShowModelStatus(_externalReady ? _strings["Chat.Loaded"]
                : !source.HasChatTemplate ? _strings["External.Play.NoTemplate"]
                : current && !deviceMatches ? _strings.Format("External.Trial.DeviceMismatch",
                    device ?? _strings["Comparison.Unknown"],
                    _strings[_externalDeviceTarget == ExternalDeviceTarget.Cpu ? "External.Trial.Cpu" : "External.Trial.Gpu"])
                : _strings[_externalDeviceTarget == ExternalDeviceTarget.Cpu ? "External.Trial.CpuSelected"
                    : _externalDeviceTarget == ExternalDeviceTarget.Gpu ? "External.Trial.GpuSelected" : "External.Play.LoadFirst"], details);
        }
        catch (Exception exception)
        {
            // An error is shown only if the source that failed is still the one selected.
            if (SelectedExternal?.Id == source.Id) ShowModelStatus(Describe(exception), null);
        }
        ApplyBusy();
    }

    /// <summary>
    /// Clears the resource source before unloading, so resource views stop following the external
    /// model even if the unload fails.
    /// </summary>
    async Task UnloadExternal()
    {
        RuntimeResources.SetSource(null);
        try
        {
            await ExternalService.UnloadAsync();
            _externalReady = false;
            ShowModelStatus(_strings["Models.External.Unloaded"], null);
        }
        catch (Exception exception) { ShowModelStatus(Describe(exception), null); }
        ApplyBusy();
    }

    /// <summary>
    /// Sends the typed message to the external model, streams the reply into a pending bubble, then
    /// records tokens, telemetry and stop reason.
    /// </summary>
    async Task SendExternal()
    {
        // Sending needs a ready model, an idle engine, no other external run and some text that is
        // not whitespace.
        if (SelectedExternal is not {} source || !_externalReady || _engine.IsBusy
            || _externalRun is not null || string.IsNullOrWhiteSpace(MessageBox.Text)) return;
        var input = MessageBox.Text.Trim();
        // The history is built before the new bubbles are added, with the input passed as the next
        // user turn, so the message is not counted twice.
        var turns = Turns(input);
        using var cancellation = new CancellationTokenSource();
        _externalRun = cancellation;
        ApplyBusy();
        var user = new ChatBubble("user", input); ReplyStats.Text = ""; ExternalDetailsText.Text = "";
        RecordingState.Text = _strings["Recording.Running"];
        LiveResourcesText.Text = "";
        LiveResourcesText.Visibility = Visibility.Collapsed;
        ShowRecordedTokens([]);
        var pending = new ChatBubble("assistant", "", true);
        _bubbles.Add(user); _bubbles.Add(pending); MessageBox.Text = "";
        Notice.IsOpen = false; ReplyProgress.IsIndeterminate = true; ScrollToEnd();
        try
        {
            // Each streamed value updates the telemetry and, if it carries "text", replaces the
            // pending bubble's content with the text generated so far.
            var result = await ExternalService.GenerateAsync(source, null, turns, CurrentOptions(),
                value => { ShowExternalTelemetry(value); if (value.TryGetProperty("text", out var text)) pending.Content = text.GetString() ?? ""; },
                cancellation.Token,
                RecordingAlternatives,
                null);
            // The final result replaces the streamed text, and the bubble stops showing as
            // pending.
            pending.Content = result.GetProperty("text").GetString() ?? "";
            pending.IsPending = false;
            var stopReason = result.GetProperty("stop_reason").GetString() ?? "";
            ReplyStats.Text = GenerationDisplay.CompactSummary(_strings, result.GetProperty("generated_tokens").GetInt32(), result.GetProperty("generation_seconds").GetDouble());
            ExternalDetailsText.Text = source.Name + "\n" + result;
            ShowRecordedTokens(RecordedTokenData.Read(result));
            _tokenRecordingSourceId = source.Id;
            RecordingState.Text = RecordingSummary(result);
            ShowExternalTelemetry(result);
            // A reply that was cancelled stays on screen, but both of its bubbles are marked
            // partial, so Turns leaves them out of every later request.
            if (stopReason == "cancelled")
            {
                _externalPartialTurns.Add(user);
                _externalPartialTurns.Add(pending);
                Notify(InfoBarSeverity.Informational, _strings["Chat.Notice.Stopped"], _strings["Generation.Warning.Cancelled"]);
            }
            else
            {
                var importantStop = GenerationDisplay.ImportantStopMessage(_strings, stopReason);
                if (importantStop is not null) Notify(InfoBarSeverity.Warning, _strings["Generation.Warning.Title"], importantStop);
            }
        }
        catch (OperationCanceledException)
        {
            pending.IsPending = false;
            _externalPartialTurns.Add(user); _externalPartialTurns.Add(pending);
            ReplyStats.Text = _strings["External.Play.Partial"];
        }
        catch (Exception exception)
        {
            RecordingState.Text = _strings["Recording.State.Failed"];
            // On failure the exchange is removed and the message text is put back, so the user can
            // retry without typing it again.
            _bubbles.Remove(user); _bubbles.Remove(pending); MessageBox.Text = input;
            Notify(InfoBarSeverity.Error, _strings["External.Play.Generate"], Describe(exception));
        }
        finally
        {
            // The draft is saved and readiness is checked again after every attempt, whether it
            // succeeded or failed.
            ReplyProgress.IsIndeterminate = false; _externalRun = null; _draft.Schedule();
            await RefreshExternalState();
        }
    }

    /// <summary>
    /// Shows live resource telemetry only when GenerationRecordingText can read some from the
    /// value. Otherwise the current text is left as it is.
    /// </summary>
    void ShowExternalTelemetry(JsonElement result)
    {
        var text = GenerationRecordingText.Telemetry(result, _strings);
        if (text is null) return;
        LiveResourcesText.Text = text;
        LiveResourcesText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Number of alternative candidates to record for each token: 32 when the expanded recording
    /// option is checked, otherwise 12.
    /// </summary>
    int RecordingAlternatives => ExpandedRecording.IsChecked == true ? 32 : 12;
    string RecordingSummary(JsonElement result)
        => GenerationRecordingText.Summary(result, _strings);

    void OnBrowseModels(object sender, RoutedEventArgs e)
    {
        if (_engine.IsBusy || _externalRun is not null) return;
        App.Services.GetRequiredService<NavigationService>().Navigate("models");
    }

    void OnTrainModel(object sender, RoutedEventArgs e)
    {
        if (_engine.IsBusy || _externalRun is not null) return;
        App.Services.GetRequiredService<NavigationService>().Navigate("runs");
    }

    void OnSwitchMode(object sender, RoutedEventArgs e)
    {
        if (_engine.IsBusy || _externalRun is not null) return;
        var navigation = App.Services.GetRequiredService<NavigationService>();
        if (SelectedExternal is { } external)
        {
            navigation.OpenExternal("sample", external, _externalDeviceTarget);
            return;
        }
        if (CheckpointBox.SelectedItem is CheckpointInfo checkpoint)
            navigation.OpenCheckpoint("sample", checkpoint);
    }

    /// <summary>
    /// The train button is shown only when no model is selected, and the switch button only when
    /// one is. Both are disabled while any job or external run is active.
    /// </summary>
    void RefreshWorkflowActions()
    {
        var busy = _engine.IsBusy || _externalRun != null;
        var hasModel = CheckpointBox.SelectedItem != null;
        BrowseModelsButton.IsEnabled = !busy;
        TrainModelButton.Visibility = hasModel ? Visibility.Collapsed : Visibility.Visible;
        TrainModelButton.IsEnabled = !busy;
        SwitchModeButton.Visibility = hasModel ? Visibility.Visible : Visibility.Collapsed;
        SwitchModeButton.IsEnabled = !busy && hasModel;
        ToolTipService.SetToolTip(SwitchModeButton, _strings["Workflow.SwitchHint"]);
    }

    /// <summary>
    /// Looked up on each access, so text follows the current language without being cached.
    /// </summary>
    StringCatalogue _strings => LanguageService.Current.Strings;
    /// <summary>
    /// Bubbles that stay visible but are left out of the context sent to models. They are saved in
    /// the draft as ExcludedFromContext.
    /// </summary>
    readonly HashSet<ChatBubble> _externalPartialTurns = [];
    /// <summary>
    /// Accepts only engine events for "chat.turn" jobs that this page started.
    /// </summary>
    readonly JobEventScope _nativeChatEvents = new("chat.turn");
    readonly ObservableCollection<ChatBubble> _bubbles = [];
    IReadOnlyList<ReplyToken> _displayTokens = [];
    /// <summary>
    /// Wires services, busy tracking, engine events, load handling and draft recovery, then
    /// restores any saved draft into the controls and the bubble list.
    /// </summary>
    public ChatPage()
    {
        InitializeComponent();
        // The page is marked to be kept, and the Unloaded handler below checks this before it
        // detaches from the engine.
        PageSession.Keep(this);
        _chat = App.Services.GetRequiredService<ChatService>();
        _engine = App.Services.GetRequiredService<EngineService>();
        MessageList.ItemsSource = _bubbles;

        // Every change to the conversation is a draft worth keeping — awaiting a
        // reply is the longest window one of these has, and a system prompt that
        // has to be typed twice is the quietest complaint the app receives.
        _bubbles.CollectionChanged += (_, _) =>
        {
            EmptyText.Visibility = _bubbles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The handler is attached before _draft is bound, so the null-conditional covers
            // collection changes that happen before then.
            _draft?.Schedule();
        };

        // The guard tracks the engine's "chat" jobs, calls UpdateInputState to enable controls,
        // and connects StopButton to stopping.
        _busy = new BusyGuard(_engine, "chat", UpdateInputState)
            .Watch(CheckpointBox, RefreshButton, UnloadButton, SystemBox, ResetButton, MessageBox,
                   TemperatureSlider, TopKBox, MaxTokensBox, SeedBox, SendButton)
            .StopWith(StopButton);
        _engine.EngineEventReceived += OnEngineEvent;
        _engine.BusyChanged += OnBusyChanged;
        Unloaded += (_, _) =>
        {
            // A kept page keeps its engine subscriptions across navigation. Only a page that is
            // really discarded detaches them.
            if (PageSession.IsKept(this)) return;
            _engine.EngineEventReceived -= OnEngineEvent;
            _engine.BusyChanged -= OnBusyChanged;
            _promptDebounce?.Cancel();
        };
        // OnLoaded is registered first, so on the first load it runs before the handler below and
        // removes itself afterwards.
        Loaded += OnLoaded;
        Loaded += async (_, _) =>
        {
            var navigation = App.Services.GetRequiredService<NavigationService>();
            // A pending external request always forces a full refresh, so the requested model and
            // device are selected.
            if (navigation.HasExternalRequest("chat"))
            {
                _sessionVisited = true;
                await RefreshAsync();
                return;
            }
            // When an external model is already selected and no checkpoint was requested, only its
            // readiness is checked again.
            if (SelectedExternal is not null && !navigation.HasCheckpointRequest("chat"))
            {
                _sessionVisited = true;
                await RefreshExternalState();
                return;
            }
            if (!_sessionVisited)
            {
                _sessionVisited = true;
                return;
            }
            // A live engine with the wrong checkpoint loaded is the one case where
            // merely arriving must change something; an idle page can do that
            // silently, and a busy one already holds a loaded checkpoint.
            if (navigation.HasCheckpointRequest("chat"))
                await RefreshAsync();
            else if (!_engine.IsBusy && CheckpointBox.SelectedItem is CheckpointInfo current && _chat.Selected?.Directory != current.Directory)
            {
                try { await _chat.SelectAsync(current); await RefreshTranscriptAsync(); }
                catch (Exception exception) { ShowModelStatus(Describe(exception)); }
            }
            ApplyBusy();
        };
        _ready = true;
        // The draft stores the listed controls together with extras: the model key, the device
        // target and the turns that are not pending.
        _draft = App.Services.GetRequiredService<DraftRecoveryService>().Bind("chat",
            [SystemBox, MessageBox, TemperatureSlider, TopKBox, MaxTokensBox, SeedBox, ExpandedRecording, RawToggle],
            () => new Dictionary<string, string>
            {
                ["model_key"] = ExternalModelChoice.Key(CheckpointBox.SelectedItem) ?? "",
                ["device_target"] = _externalDeviceTarget.ToString(),
                ["turns"] = JsonSerializer.Serialize(
                    _bubbles.Where(bubble => !bubble.IsPending)
                        .Select(bubble => new ChatDraftTurn(bubble.Role, bubble.Content,
                            _externalPartialTurns.Contains(bubble))).ToArray(), TorbetecJson.File),
            },
            extras =>
            {
                // An empty model key restores as null, so no selection is forced.
                _draftModelKey = extras.GetValueOrDefault("model_key") is { Length: > 0 } draftModelKey ? draftModelKey : null;
                if (Enum.TryParse<ExternalDeviceTarget>(extras.GetValueOrDefault("device_target"), true, out var target))
                    _externalDeviceTarget = target;
                // For a key such as "external:abc", the restored device target belongs to source
                // "abc". Checkpoint keys leave no source id, so OnCheckpointSelected later resets
                // the target.
                _externalDeviceTargetSourceId = _draftModelKey?.StartsWith("external:", StringComparison.Ordinal) == true
                    ? _draftModelKey["external:".Length..] : null;
                // Only user and assistant turns are restored. The system prompt returns through
                // SystemBox instead.
                if (extras.TryGetValue("turns", out var json)
                    && JsonSerializer.Deserialize<ChatDraftTurn[]>(json, TorbetecJson.File) is { } turns)
                    foreach (var turn in turns.Where(turn => turn.Role is "user" or "assistant"))
                    {
                        var bubble = new ChatBubble(turn.Role, turn.Content);
                        _bubbles.Add(bubble);
                        // Partial turns stay excluded from context after a restore.
                        if (turn.ExcludedFromContext) _externalPartialTurns.Add(bubble);
                    }
            });
        _draft.Restore();
    }

    void OnBusyChanged(object? sender, EngineJob? job) => ApplyBusy();

    /// <summary>
    /// Brings the notice, progress bar, controls, workflow buttons and status pill in line with the
    /// engine job and any external run.
    /// </summary>
    void ApplyBusy()
    {
        // The notice and the progress bar both want the same answer to "whose
        // job is this": if a generation is already underway, offer to watch it
        // rather than letting the user wonder why Send does nothing.
        BusyNotice.Message = _busy.ElsewhereNotice() ?? string.Empty;
        // External work has its own status; do not show an unrelated native notice.
        BusyNotice.IsOpen = _busy.IsElsewhere && _externalRun is null;
        // The bar spins only for a job owned by this page.
        ReplyProgress.IsIndeterminate = _busy.IsMine;
        _busy.Refresh();
        ExpandedRecording.IsEnabled = !_engine.IsBusy && _externalRun is null;
        RefreshWorkflowActions();
        // This runs after _busy.Refresh, so whatever the refresh enabled, every input ends
        // disabled during an external run, with only Stop left available.
        if (_externalRun is not null)
        {
            foreach (var control in new Control[] { CheckpointBox, RefreshButton, UnloadButton, MessageBox, SystemBox, SendButton, ResetButton, TemperatureSlider, TopKBox, MaxTokensBox, SeedBox })
                control.IsEnabled = false;
            StopButton.IsEnabled = true;
        }
        // The pill treats a native checkpoint as loaded when the loaded directory matches the
        // selection, ignoring case. An external model counts as loaded when it is ready.
        ChatStatus.Show(StatusPillState.ForGeneration(
            _engine.Status.State == EngineState.Ready, _engine.CurrentJob?.OwnerTag, "chat",
            CheckpointBox.SelectedItem is not null,
            SelectedExternal is null
                ? CheckpointBox.SelectedItem is CheckpointInfo selected
                    && string.Equals(_chat.Loaded?.CheckpointDir, selected.Directory, StringComparison.OrdinalIgnoreCase)
                : _externalReady));
    }

    /// <summary>
    /// Runs once, on the first load: it detaches itself, sets up the empty views, and refreshes the
    /// model list unless a job is already running.
    /// </summary>
    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoaded;
        DescribeOptions();
        ShowTokens(null);
        ShowTranscript(null, _strings["Chat.Transcript.ChooseCheckpoint"]);

        ApplyBusy();
        if (_busy.IsBusy) return;
        await RefreshAsync();
    }

    async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshAsync();

    /// <summary>
    /// Rebuilds the model list from native checkpoints and linked external models, takes any
    /// pending navigation requests, and chooses the selection.
    /// </summary>
    async Task RefreshAsync()
    {
        _refreshingSelection = true;
        try
        {
            var previous = ExternalModelChoice.Key(CheckpointBox.SelectedItem);
            var navigation = App.Services.GetRequiredService<NavigationService>();
            // Taking the requests consumes them, so a later load does not apply them again.
            var requested = navigation.TakeCheckpointRequest("chat");
            var requestedExternal = navigation.TakeExternalRequest("chat");
            var external = requestedExternal?.Model;
            if (requestedExternal is not null)
            {
                _externalDeviceTarget = requestedExternal.DeviceTarget;
                _externalDeviceTargetSourceId = requestedExternal.Model.Id;
            }
            List<CheckpointInfo> checkpoints;
            try { checkpoints = [.. await _chat.ListCheckpointsAsync()]; }
            catch (Exception ex)
            {
                // If listing fails, external models can still be offered, and a warning is shown.
                checkpoints = [];
                Notify(InfoBarSeverity.Warning, _strings["Unified.NativeListUnavailable"], Describe(ex));
            }
            // A requested checkpoint missing from the list is added, so it can still be selected.
            if (requested is not null && !checkpoints.Any(c => string.Equals(c.Directory, requested.Directory, StringComparison.OrdinalIgnoreCase)))
                checkpoints.Add(requested);
            if (requested is not null)
            {
                var index = checkpoints.FindIndex(c => string.Equals(c.Directory, requested.Directory, StringComparison.OrdinalIgnoreCase));
                // The requested display name replaces the listed one. Records are immutable, so
                // the entry is replaced with a copy made by `with`.
                checkpoints[index] = checkpoints[index] with { DisplayName = requested.DisplayName };
            }
            // The current selection is kept when nothing was requested, as long as its checkpoint
            // and tokenizer directories still exist on disk.
            if (requested is null && CheckpointBox.SelectedItem is CheckpointInfo retained
                && Directory.Exists(retained.Directory) && Directory.Exists(retained.TokenizerDir)
                && !checkpoints.Any(c => string.Equals(c.Directory, retained.Directory, StringComparison.OrdinalIgnoreCase))) checkpoints.Add(retained);
            var externalModels = new ExternalLinkStore(App.Services.GetRequiredService<AppPaths>()).List();
            var choices = checkpoints.Cast<object>().Concat(externalModels.Select(model => new ExternalModelChoice(model, _strings["Models.External.Title"]))).ToArray();
            CheckpointBox.ItemsSource = choices;
            // Order of preference: a requested checkpoint, then a requested external model, then
            // the previous selection, then the draft key. Keys are compared ignoring case against
            // ExternalModelChoice.Key for each choice.
            var wanted = requested is not null ? "checkpoint:" + requested.Directory
                : external is not null ? "external:" + external.Id
                : previous ?? _draftModelKey;
            // With no wanted key the first choice is taken. A wanted key that matches nothing
            // leaves the selection empty, and the status shows the missing selection.
            CheckpointBox.SelectedItem = wanted is null ? choices.FirstOrDefault()
                : choices.FirstOrDefault(choice => string.Equals(ExternalModelChoice.Key(choice), wanted, StringComparison.OrdinalIgnoreCase));
            if (wanted is not null && CheckpointBox.SelectedItem is null)
                ShowModelStatus(_strings["Unified.MissingSelection"]);
            if (choices.Length == 0) ShowModelStatus(_strings["Chat.NoModel"]);
        }
        catch (Exception ex) { ShowModelStatus(Describe(ex)); }
        finally { _refreshingSelection = false; }
        // It is called directly because the selection events were suppressed while the list was
        // rebuilt.
        OnCheckpointSelected(CheckpointBox, null);
        ApplyBusy();
    }

    /// <summary>
    /// Without details, the details panel is collapsed and its expander closed, so it does not
    /// reopen empty.
    /// </summary>
    void ShowModelStatus(string status, string? details = null)
    {
        ModelStatusText.Text = status;
        ModelText.Text = details ?? string.Empty;
        ModelDetailsPanel.Visibility = string.IsNullOrWhiteSpace(details)
            ? Visibility.Collapsed : Visibility.Visible;
        if (ModelDetailsPanel.Visibility == Visibility.Collapsed) ModelDetailsPanel.IsExpanded = false;
    }

    /// <summary>
    /// Responds to a new selection by sending external sources to RefreshExternalState and loading
    /// native checkpoints through the chat service.
    /// </summary>
    async void OnCheckpointSelected(object sender, SelectionChangedEventArgs? e)
    {
        if (_refreshingSelection) return;
        // A device target belongs to a single source. Selecting anything else sets it back to
        // Automatic.
        if ((SelectedExternal?.Id != _externalDeviceTargetSourceId))
        {
            _externalDeviceTarget = ExternalDeviceTarget.Automatic;
            _externalDeviceTargetSourceId = null;
        }
        _draft.Schedule();
        if (SelectedExternal is not null) { await RefreshExternalState(); return; }
        RuntimeResources.SetSource(null);
        _externalReady = false;
        ExternalDetailsPanel.Visibility = Visibility.Collapsed;
        ExternalResourcesButton.Visibility = Visibility.Collapsed;
        LiveResourcesText.Visibility = Visibility.Collapsed;
        NativeInspector.Visibility = Visibility.Visible;
        NativeBaseNote.Visibility = CheckpointBox.SelectedItem is CheckpointInfo ? Visibility.Visible : Visibility.Collapsed;
        if (CheckpointBox.SelectedItem is not CheckpointInfo checkpoint) return;

        ChatPanel.Trailing = _strings.Format("Chat.CheckpointStep", checkpoint.Step.ToString("N0"));
        // The loaded checkpoint is reused only when it is already selected, something is loaded,
        // and no external use since then has made a reload necessary.
        if (_chat.Selected?.Directory == checkpoint.Directory)
        {
            if (_chat.Loaded is { } loaded && !_nativeNeedsReload)
            {
                ShowModelStatus(_strings["Chat.Loaded"], loaded.Summary);
                ApplyBusy();
                RefreshTranscriptAsync();
                return;
            }
        }

        ShowModelStatus(_strings["Chat.Loading"]);
        ApplyBusy();
        try
        {
            // Selecting a checkpoint loads it, and clears the reload flag only if the load
            // succeeds.
            var loaded = await _chat.SelectAsync(checkpoint);
            _nativeNeedsReload = false;
            ShowModelStatus(_strings["Chat.Loaded"], loaded?.Summary);
            RefreshTranscriptAsync();
        }
        catch (Exception exception)
        {
            ShowModelStatus(Describe(exception));
            Notify(InfoBarSeverity.Error, "That checkpoint could not be loaded", Describe(exception));
        }
        ApplyBusy();
    }

    async void OnUnload(object sender, RoutedEventArgs e)
    {
        if (SelectedExternal is not null) { await UnloadExternal(); return; }
        // Unloading returns false when nothing was loaded, and the status says so.
        try { ShowModelStatus((await _chat.UnloadAsync()) ? _strings["Chat.Freed"] : _strings["Chat.NothingLoaded"]); }
        catch (Exception ex) when (ex is EngineCallException or EngineGoneException or EngineStartException)
        {
            Notify(InfoBarSeverity.Warning, "Could not free the model", Describe(ex));
        }
        finally { ApplyBusy(); }
    }

    /// <summary>
    /// Builds sampling options from the controls. The token limit is at least 1, so a box value of
    /// 0 gives 1. A TopK or seed of 0 or less is left null.
    /// </summary>
    SamplingOptions CurrentOptions() => new()
    {
        MaxNewTokens = Math.Max(1, (int)MaxTokensBox.Value),
        Temperature = TorbetecJson.BoundedDiagnosticNumber(TemperatureSlider.Value, 1d),
        TopK = (int)TopKBox.Value is > 0 and var v ? v : null,
        Seed = (int)SeedBox.Value is > 0 and var s ? s : null,
    };

    void DescribeOptions() => OptionsText.Text = CurrentOptions().Summary;
    void OnOptionsChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_ready) DescribeOptions();
    }

    void OnNumberChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // Changing the token count changes the context use, so it is recomputed from the last
        // prompt.
        if (_ready) { DescribeOptions(); ShowContextUse(_lastPrompt); }
    }

    void OnMessageChanged(object sender, TextChangedEventArgs e)
    {
        // Editing the message changes Send's enabled state and the preview of the prompt.
        if (_ready) { ApplyBusy(); RefreshTranscriptAsync(); }
    }

    void OnMessagePreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Enter sends the message and Shift+Enter is left to insert a newline.
        if (e.Key != VirtualKey.Enter) return;
        var shift = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift);
        if (shift.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)) return;
        // Plain Enter is always handled, so it never inserts a newline, even when Send is
        // disabled.
        e.Handled = true;
        if (SendButton.IsEnabled) SendAsync();
    }
    void UpdateInputState()
    {
        // A native send needs the selected checkpoint to be the one the chat service has selected,
        // comparing directories and ignoring case.
        var same = CheckpointBox.SelectedItem is CheckpointInfo selected && _chat.Selected is { } loaded
            && string.Equals(selected.Directory, loaded.Directory, StringComparison.OrdinalIgnoreCase);
        var hasText = MessageBox.Text.Trim().Length > 0;
        CheckpointBox.IsEnabled = true; RefreshButton.IsEnabled = true;
        UnloadButton.IsEnabled = SelectedExternal is not null ? _externalReady : _chat.Loaded is not null;
        SystemBox.IsEnabled = true; ResetButton.IsEnabled = true; MessageBox.IsEnabled = true;
        TemperatureSlider.IsEnabled = true; TopKBox.IsEnabled = true;
        MaxTokensBox.IsEnabled = true; SeedBox.IsEnabled = true;
        SendButton.IsEnabled = (SelectedExternal is not null ? _externalReady : same) && hasText;
    }

    // ----- The conversation --------------------------------------------

    List<ChatTurn> Turns(string? nextUserMessage = null)
    {
        // Builds the context in this order: system prompt, then history, then the optional next
        // message. For example, system "Be brief", bubbles user "hi" and assistant "hello", and
        // next "bye" give four turns.
        var turns = new List<ChatTurn>();
        var system = SystemBox.Text.Trim();
        if (system.Length > 0) turns.Add(new ChatTurn { Role = "system", Content = system });
        // Pending, empty and partial bubbles are skipped, so interrupted replies never reach the
        // model.
        foreach (var bubble in _bubbles)
            if (!bubble.IsPending && bubble.Content.Length > 0
                && !_externalPartialTurns.Contains(bubble))
                turns.Add(bubble.ToTurn());
        if (!string.IsNullOrEmpty(nextUserMessage))
            turns.Add(new ChatTurn { Role = "user", Content = nextUserMessage });
        return turns;
    }

    async void OnSend(object sender, RoutedEventArgs e) => await SendAsync();

    /// <summary>
    /// Sends the message to the native checkpoint as an engine job. The reply arrives later through
    /// OnEngineEvent.
    /// </summary>
    async Task SendAsync()
    {
        if (SelectedExternal is not null) { await SendExternal(); return; }
        var checkpoint = _chat.Selected;
        // Nothing is sent while a chat turn is active, or if the selection and the selected
        // checkpoint differ.
        if (checkpoint is null || _nativeChatEvents.IsActive
            || CheckpointBox.SelectedItem is not CheckpointInfo selected
            || !string.Equals(checkpoint.Directory, selected.Directory, StringComparison.OrdinalIgnoreCase))
            return;

        var message = MessageBox.Text.Trim();
        if (message.Length == 0) return;
        _bubbles.Add(new ChatBubble("user", message));
        _pending = new ChatBubble("assistant", "", true);
        _bubbles.Add(_pending);
        MessageBox.Text = string.Empty;
        Notice.IsOpen = false;
        ReplyStats.Text = string.Empty;
        ReplyProgress.IsIndeterminate = true;
        ScrollToEnd();

        // The generation starts before the await, so events and resets during the call are tied to
        // this turn.
        _chatEventGeneration = _nativeChatEvents.Begin();
        try
        {
            // Turns is called after the bubbles are added. The new user bubble is included and the
            // pending bubble is skipped.
            var jobId = await _chat.SendAsync(checkpoint, Turns(), CurrentOptions(), RecordingAlternatives);
            // The job id is kept only if this generation is still current. A Reset during the
            // await abandons it.
            if (_nativeChatEvents.Bind(_chatEventGeneration, jobId))
                _jobId = jobId;
        }
        catch (Exception ex)
        {
            _nativeChatEvents.Abandon(_chatEventGeneration);
            _bubbles.Remove(_pending);
            _pending = null;
            ReplyProgress.IsIndeterminate = false;
            MessageBox.Text = message;
            // Removes the user bubble that was just added, so a failed send leaves the
            // conversation as it was.
            if (_bubbles.Count > 0 && _bubbles[^1].Role == "user") _bubbles.RemoveAt(_bubbles.Count - 1);
            Notify(InfoBarSeverity.Error, "Could not send that", Describe(ex));
        }
        finally { ApplyBusy(); }
    }

    async void OnStop(object sender, RoutedEventArgs e)
    {
        // An external run is cancelled through its token. A native job is cancelled through the
        // engine, using the first known job id.
        if (_externalRun is not null) { _externalRun.Cancel(); return; }
        StopButton.IsEnabled = false;
        try { await _chat.CancelAsync(_jobId ?? _nativeChatEvents.JobId ?? _busy.Job?.JobId); }
        catch (Exception ex) when (ex is EngineCallException or EngineGoneException)
        {
            Notify(InfoBarSeverity.Warning, "Could not stop it", Describe(ex));
        }
        finally { ApplyBusy(); }
    }

    async void OnReset(object sender, RoutedEventArgs e)
    {
        // During an external run, Reset only cancels the run, and the conversation is kept.
        if (_externalRun is not null) { _externalRun.Cancel(); return; }
        _externalPartialTurns.Clear();
        // The job id is captured before abandoning the scope, because abandoning may clear the
        // scope's own id.
        var id = _jobId ?? _nativeChatEvents.JobId ?? _busy.Job?.JobId;
        _nativeChatEvents.Abandon(_chatEventGeneration);
        _jobId = null;
        _bubbles.Clear();
        _pending = null;
        ReplyStats.Text = string.Empty;
        ReplyProgress.IsIndeterminate = false;
        Notice.IsOpen = false;
        ShowTokens(null);
        ApplyBusy();
        RefreshTranscriptAsync();
        // The page is cleared first. Cancelling the job in the engine happens after that and may
        // fail without restoring anything.
        if (id is null) return;
        try { await _chat.CancelAsync(id); }
        catch (Exception ex) when (ex is EngineCallException or EngineGoneException)
        {
            Notify(InfoBarSeverity.Warning, "The reply could not be stopped",
                Describe(ex) + " It will finish in the background and be discarded.");
        }
    }

    // ----- The transcript, as fed ---------------------------------------

    async Task RefreshTranscriptAsync()
    {
        // Shows, for native checkpoints, the exact prompt the engine would render for the history
        // plus the typed message.
        if (SelectedExternal is not null) return;
        var checkpoint = _chat.Selected;
        if (checkpoint is null)
        {
            ShowTranscript(null, _strings["Chat.Transcript.ChooseCheckpoint"]);
            return;
        }
        // No preview is made during a turn, so it cannot compete with the job that is running.
        if (_nativeChatEvents.IsActive) return;
        var turns = Turns(MessageBox.Text.Trim());
        // With nothing to answer, or with an assistant turn last, there is no prompt to show.
        if (turns.Count == 0 || turns[^1].IsAssistant)
        {
            _promptDebounce?.Cancel();
            ShowTranscript(null, _strings["Chat.Transcript.AwaitingMessage"]);
            return;
        }

        // Debouncing keeps typing from stacking `render` invocations; the
        // cancellation makes sure a slow one cannot land after a faster one.
        _promptDebounce?.Cancel();
        var cancellation = new CancellationTokenSource();
        _promptDebounce = cancellation;
        try
        {
            // Waits 250 ms before rendering. A keystroke within that time cancels this call, and
            // only the last one renders.
            await Task.Delay(250, cancellation.Token);
            var prompt = await _chat.PromptAsync(checkpoint, turns, CurrentOptions(), cancellation.Token);
            // The check is repeated after the call, because a newer edit may cancel the token
            // without the call throwing.
            if (!cancellation.IsCancellationRequested)
                ShowTranscript(prompt, _strings["Chat.Transcript.NothingToShow"]);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is EngineCallException or EngineGoneException or EngineStartException)
        {
            ShowTranscript(null, Describe(ex));
        }
    }
    /// <summary>
    /// Shows the prompt coloured by part, or the absence message when there is no prompt or it is
    /// empty. The context use is updated to match.
    /// </summary>
    void ShowTranscript(ChatPrompt? prompt, string absence)
    {
        _lastPrompt = prompt;
        TranscriptBlock.Blocks.Clear();
        var paragraph = new Paragraph();
        if (prompt is null || prompt.Prompt.Length == 0)
        {
            paragraph.Inlines.Add(new Run { Text = absence, Foreground = Brush("TextFillColorTertiaryBrush") });
            TranscriptBlock.Blocks.Add(paragraph);
            TranscriptStats.Text = string.Empty;
            ShowContextUse(null);
            return;
        }

        // System text uses the accent colour, assistant text primary, user text secondary, and
        // template markup tertiary.
        foreach (var segment in PromptSegments.Split(prompt.Prompt, prompt.Template))
        {
            paragraph.Inlines.Add(new Run
            {
                Text = segment.Text,
                Foreground = Brush(segment.Part switch
                {
                    PromptPart.System => "AccentTextFillColorPrimaryBrush",
                    PromptPart.Assistant => "TextFillColorPrimaryBrush",
                    PromptPart.User => "TextFillColorSecondaryBrush",
                    _ => "TextFillColorTertiaryBrush",
                }),
            });
        }
        TranscriptBlock.Blocks.Add(paragraph);
        TranscriptStats.Text = prompt.StopSummary;
        ShowContextUse(prompt);
    }

    // ----- What the prompt costs, against the trained window ------------

    void ShowContextUse(ChatPrompt? prompt)
    {
        // Without a prompt, the label, bar and notice are cleared.
        if (prompt is null)
        {
            ContextText.Text = string.Empty;
            ContextBar.Value = 0;
            ContextNoticeText.Visibility = Visibility.Collapsed;
            return;
        }
        // The prompt tokens plus the tokens still to generate are measured against the loaded
        // block size, which is 0 when nothing is loaded.
        var use = new ContextUse(prompt.TokenCount, CurrentOptions().MaxNewTokens,
            _chat.Loaded?.BlockSize ?? 0);
        ContextText.Text = use.Label;
        ContextBar.Value = use.Fraction;
        ContextNoticeText.Text = use.Notice ?? string.Empty;
        ContextNoticeText.Visibility = use.Notice is null ? Visibility.Collapsed : Visibility.Visible;
    }

    // ----- What the engine sends while it is busy -----------------------

    void OnEngineEvent(object? sender, EngineEvent engineEvent)
    {
        // Chat turns receive their own events; everything else belongs to the
        // other pages. Checking before parsing keeps a busy app cheap.
        if (!_nativeChatEvents.Accept(engineEvent)) return;

        switch (engineEvent.Method)
        {
            // The streamed text replaces the pending content instead of being appended to it.
            case "run.sample":
                if (engineEvent.ParamsAs<SampleChunk>() is { } chunk && _pending != null)
                {
                    _pending.Content = chunk.Text;
                    ScrollToEnd();
                }
                break;
            case "job.completed":
                // The summary is written even when no result exists, using a default element.
                RecordingState.Text = RecordingSummary(engineEvent.Params.TryGetProperty("result", out var completed) ? completed : default);
                if (engineEvent.Params.TryGetProperty("result", out var result)
                    && JsonSerializer.Deserialize<ChatReply>(result, TorbetecJson.Wire) is { } reply)
                    Finish(reply);
                break;
            case "job.failed":
                Fail(engineEvent.Params.TryGetProperty("message", out var message)
                    ? message.GetString() ?? string.Empty : string.Empty);
                break;
        }
    }

    /// <summary>
    /// Completes a native reply: it fills in the pending bubble, shows statistics and tokens,
    /// updates the preview, and raises a notice for the way the reply ended.
    /// </summary>
    void Finish(ChatReply reply)
    {
        ReplyProgress.IsIndeterminate = false;
        _jobId = null;
        if (_pending != null) { _pending.Content = reply.Reply; _pending.IsPending = false; _pending = null; }
        ReplyStats.Text = GenerationDisplay.CompactSummary(_strings, reply.GeneratedTokens, reply.Seconds);
        ShowTokens(reply);
        ScrollToEnd();
        ApplyBusy();
        RefreshTranscriptAsync();

        // Checked in order: cancelled, then running into the next turn, then running out of room,
        // then any engine notice.
        var notice = reply is null ? null
            : reply.WasCancelled ? _strings["Generation.Warning.Cancelled"]
            : reply.RanIntoNextTurn ? _strings["Chat.Notice.RanOnBody"]
            : reply.RanOutOfRoom ? _strings["Generation.Warning.Length"]
            : string.IsNullOrEmpty(reply.EngineNotice) ? null : reply.EngineNotice;
        if (notice is not null)
        {
            // A cancellation is informational and titled "Stopped". Running into the next turn
            // warns as "Ran on". Every other notice, including engine notices, warns as "Cut off".
            var (severity, title) = reply is { WasCancelled: true }
                ? (InfoBarSeverity.Informational, _strings["Chat.Notice.Stopped"])
                : reply is { RanIntoNextTurn: true }
                ? (InfoBarSeverity.Warning, _strings["Chat.Notice.RanOn"])
                : ((InfoBarSeverity, string?))(InfoBarSeverity.Warning, _strings["Chat.Notice.CutOff"]);
            Notify(severity, title!, notice);
        }
        _draft.Schedule();
    }
    /// <summary>
    /// The failed reply's pending bubble is removed and the user's message is kept, so the send can
    /// be retried.
    /// </summary>
    void Fail(string message)
    {
        ReplyProgress.IsIndeterminate = false;
        _jobId = null;
        if (_pending != null) { _bubbles.Remove(_pending); _pending = null; }
        ApplyBusy();
        Notify(InfoBarSeverity.Error, "The reply failed", message);
    }

    // ----- What each reply was sampled from -----------------------------

    void ShowTokens(ChatReply? reply)
    {
        _inspected = reply;
        ShowRecordedTokens(reply?.Tokens ?? [], reply is not null);
    }

    /// <summary>
    /// When there are no tokens, hasResult decides the placeholder: "token unavailable" after a
    /// result, and the general prompt before any result.
    /// </summary>
    void ShowRecordedTokens(IReadOnlyList<ReplyToken> tokens, bool hasResult = true)
    {
        _hasTokenRecordingResult = hasResult;
        _displayTokens = tokens;
        _selected = null;
        CandidateList.ItemsSource = null;
        if (tokens.Count == 0)
        {
            SelectedTokenText.Text = string.Empty;
            RenderTokens();
            return;
        }
        SelectedTokenText.Text = tokens.Any(token => token.HasAlternatives)
            ? _strings["Chat.Inspector.ClickToken"] : _strings["Chat.Inspector.NoAlternatives"];
        RenderTokens();
    }

    /// <summary>
    /// Shows every token as a clickable link coloured by confidence, underlining the token at
    /// _selected.
    /// </summary>
    void RenderTokens()
    {
        TokenBlock.Blocks.Clear();
        var paragraph = new Paragraph();
        if (_displayTokens.Count == 0)
        {
            paragraph.Inlines.Add(new Run
            {
                Text = _hasTokenRecordingResult
                    ? _strings["Recording.TokenUnavailable"] : _strings["Chat.Inspector.Prompt"],
                Foreground = Brush("TextFillColorTertiaryBrush"),
            });
            TokenBlock.Blocks.Add(paragraph);
            return;
        }
        for (var position = 0; position < _displayTokens.Count; position++)
        {
            var token = _displayTokens[position];
            // A copy is needed because a C# for loop shares one variable across all its closures.
            // Without it, every link would inspect the index after the last token.
            var clicked = position;
            var selected = _selected == position;
            var link = new Hyperlink
            {
                UnderlineStyle = selected ? UnderlineStyle.Single : UnderlineStyle.None,
                Foreground = Brush(token.Confidence switch
                {
                    "high" => "SystemFillColorSuccessBrush",
                    "medium" => "TextFillColorPrimaryBrush",
                    _ => "SystemFillColorCautionBrush",
                }),
            };
            link.Inlines.Add(new Run
            {
                Text = _raw && token.Raw.Length > 0 ? token.Raw : Visible(token.Text),
                FontWeight = selected || token.Confidence == "low"
                    ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
            });
            AutomationProperties.SetName(link, _strings.Format("Chat.Inspector.TokenAt", Visible(token.Text), token.ProbabilityLabel));
            link.Click += (_, _) => Inspect(clicked);
            paragraph.Inlines.Add(link);
            // Outside raw view, newlines appear as ↵. Each one also gets a real line break, so
            // "a\n\n" shows two arrows followed by two breaks.
            if (!_raw)
                for (var i = token.Text.Count(character => character == '\n'); i > 0; i--)
                    paragraph.Inlines.Add(new LineBreak());
        }
        TokenBlock.Blocks.Add(paragraph);
    }

    /// <summary>
    /// Selects a token, renders again to underline it, and lists its recorded alternatives.
    /// </summary>
    void Inspect(int position)
    {
        if (position < 0 || position >= _displayTokens.Count) return;
        var token = _displayTokens[position];
        var rows = token.OtherCandidates.Select(candidate => new ChatCandidateRow(candidate, _raw)).ToList();

        _selected = position;
        RenderTokens();
        // Probabilities are shown as percentages with two decimals, so 0.1234 becomes "12.34".
        var probabilities = _strings.Format("Recording.Values", token.TokenId,
            (token.Probability * 100).ToString("0.00"), (token.SamplingProbability * 100).ToString("0.00"));
        var selectedText = _raw && token.Raw.Length > 0 ? token.Raw : Visible(token.Text);
        SelectedTokenText.Text = _strings.Format("Chat.Inspector.SelectedToken",
            position + 1, _displayTokens.Count, selectedText, probabilities) +
            (rows.Count > 0 ? _strings["Chat.Inspector.HasAlternatives"] : _strings["Chat.Inspector.NoRecorded"]);
        // The state is "recorded" when alternatives exist. Otherwise the token's own alternatives
        // status is used.
        WhyChosenText.Text = _strings["Recording.RecordedCandidates"] + " " + _strings["Recording.State." + GenerationRecordingText.StateKey(token.Alternatives.Count > 0 ? "recorded" : token.AlternativesStatus)];
        WhyChosenText.Visibility = WhyChosenText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        CandidateList.ItemsSource = rows;
    }

    void OnRawToggled(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _raw = RawToggle.IsOn;
        RawHint.Visibility = _raw ? Visibility.Visible : Visibility.Collapsed;
        RenderTokens();
        // The selected token is inspected again, so its candidate rows follow the raw setting.
        if (_selected is { } selected) Inspect(selected);
    }

    /// <summary>
    /// Makes whitespace visible and removes carriage returns, so "a b\r\n" becomes "a␣b↵".
    /// </summary>
    static string Visible(string text) =>
        text.Replace(" ", "␣").Replace("\n", "↵").Replace("\t", "⇥").Replace("\r", string.Empty);

    // ----- Plumbing ------------------------------------------------------

    void ScrollToEnd()
    {
        // The layout is updated first, so ScrollableHeight includes the bubble that was just
        // added.
        MessageList.UpdateLayout();
        _scroller ??= FindScrollViewer(MessageList);
        // If no ScrollViewer is found, the list falls back to bringing the last bubble into view.
        if (_scroller is { } scroller)
            scroller.ChangeView(null, scroller.ScrollableHeight, null, disableAnimation: true);
        else if (_bubbles.Count > 0)
            MessageList.ScrollIntoView(_bubbles[^1]);
    }

    /// <summary>
    /// Searches the visual tree depth-first and returns the first ScrollViewer it finds.
    /// </summary>
    static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer viewer) return viewer;
            if (FindScrollViewer(child) is { } found) return found;
        }
        return null;
    }

    static Microsoft.UI.Xaml.Media.Brush Brush(string key) => ThemeSwatch.For(key);

    void Notify(InfoBarSeverity severity, string title, string message)
    {
        Notice.Severity = severity;
        Notice.Title = title;
        Notice.Message = message;
        Notice.IsOpen = true;
    }

    /// <summary>
    /// Engine exceptions show their own message. A stopped engine gets a fixed explanation that it
    /// will be restarted.
    /// </summary>
    static string Describe(Exception ex) => ex switch
    {
        EngineCallException call => call.Message,
        EngineGoneException => "The engine stopped. It will be restarted on the next attempt.",
        EngineStartException start => start.Message,
        _ => ex.Message,
    };

    /// <summary>
    /// Shape of a turn saved in the draft, including whether it is left out of context.
    /// </summary>
    sealed record ChatDraftTurn(string Role, string Content, bool ExcludedFromContext);
}
