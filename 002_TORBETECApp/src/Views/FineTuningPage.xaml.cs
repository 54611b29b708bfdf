/*
 * Drives fine-tuning of an existing checkpoint, either supervised (SFT) on conversation files or
 * preference training (DPO or ORPO) on chosen/rejected pairs. Selecting a base model inspects its
 * tokenizer and architecture into _tokenizer and _model, and nearly every later step depends on
 * those two fields: building a RunConfig, estimating the plan, preparing data and enabling
 * buttons. Source files are turned into prepared datasets by engine jobs, whose events come back
 * through JobEventScope filters. Start handlers check the prepared data, can offer a smaller
 * schedule, and then hand the run to RunService, whose RunChanged events feed the loss chart,
 * metrics and checkpoint list. Revision counters throw away async results that have gone stale,
 * and a loop polls GPU telemetry once a second while the page is loaded.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Data;
using TORBETEC.Core.Dpo;
using TORBETEC.Core.Hardware;
using TORBETEC.Core.Json;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;
using TORBETEC.Core.Runs;
using TORBETEC.Core.Ui;
using TORBETEC.Engine.Client;
using TORBETEC.Engine.Client.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System.Collections.ObjectModel;
using System.Globalization;
using WinRT.Interop;
using Windows.Storage.Pickers;

namespace TORBETEC.App.Views;

/// <summary>Fine-tunes a base checkpoint on chosen conversations or preference judgements.</summary>
public sealed partial class FineTuningPage : Page
{
    /// <summary>
    /// Token source for the current telemetry loop. StartGpuMonitoring cancels the previous loop
    /// before it starts a new one, and StopGpuMonitoring sets this field back to null.
    /// </summary>
    private CancellationTokenSource? _gpuPolling;
    /// <summary>
    /// Latest telemetry reading, used by RenderGpuTelemetry. It is null when the active device is a
    /// CPU or when the probe returned nothing.
    /// </summary>
    private GpuTelemetry? _telemetry;
    private readonly RunService _runs;
    private readonly DataService _data;
    private readonly EngineService _engine;
    private readonly SetupService _setup;
    private readonly NavigationService _navigation;
    private readonly BusyGuard _busy;
    /// <summary>
    /// Draft binding under the "fine-tuning" key. Schedule is called after each change that should
    /// be saved, and Restore is called once, on the first load.
    /// </summary>
    private readonly PageDraftBinding _draft;
    private readonly TrainingLossChart _lossChart;
    /// <summary>
    /// Stays false until the constructor has finished wiring. Handlers fired by InitializeComponent
    /// or by the constructor's own SelectedIndex and Value assignments return early while it is
    /// false, so they neither write settings back to RunService nor refresh the plan too soon.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// The first Loaded probes hardware, seeds the batch boxes and restores the draft. Every later
    /// Loaded only reloads the model list and keeps the current selection.
    /// </summary>
    private bool _loadedOnce;
    /// <summary>
    /// Re-entrancy flag for RefreshModelsAsync. A second call made while one is still awaiting the
    /// checkpoint list returns at once.
    /// </summary>
    private bool _refreshingModels;
    /// <summary>
    /// Raised on every base-model change. An inspection that finishes is applied only if the
    /// counter still matches, so a slow inspection of an older selection cannot overwrite a newer
    /// one.
    /// </summary>
    private int _sourceRevision;
    /// <summary>
    /// Raised on every plan refresh. Only the newest RefreshPlanAsync call may write PlanText and
    /// MemoryText.
    /// </summary>
    private int _planRevision;
    /// <summary>
    /// Null until the selected base model has been inspected successfully. This field and _model
    /// gate BuildConfig, the prepare handlers, the lessons and the Prepare/Start buttons.
    /// </summary>
    private TokenizerInfo? _tokenizer;
    private ModelConfig? _model;
    /// <summary>
    /// Primary device taken from the hardware probe on first load. Until then it is null, and it
    /// feeds CudaRequirements.RecommendedOptimizer.
    /// </summary>
    private GpuInfo? _gpu;
    /// <summary>
    /// Tokenizer directory of the last base model that was inspected successfully. It is compared
    /// after a re-inspection to detect that the tokenizer changed under the same source checkpoint.
    /// </summary>
    private string? _sourceTokenizerDirectory;

    [System.Diagnostics.CodeAnalysis.SuppressMessage("IDisposableAnalyzers.Correctness", "IDISP008:Don't assign member with injected and created disposables",
        Justification = "Page-lifetime services; the parameterless constructor re-resolves when XAML reloads the page.")]
    public FineTuningPage()
    {
        InitializeComponent();
        PageSession.Keep(this);
        Course.Attach("fine-tuning");
        // Chart helper that draws losses into LossPlot and shows PlotEmpty when there is nothing
        // to plot.
        _lossChart = new(this, LossPlot, PlotEmpty);
        _runs = App.Services.GetRequiredService<RunService>();
        _data = App.Services.GetRequiredService<DataService>();
        _engine = App.Services.GetRequiredService<EngineService>();
        _setup = App.Services.GetRequiredService<SetupService>();
        _navigation = App.Services.GetRequiredService<NavigationService>();
        // Both lists are bound to their ObservableCollections once. Later refreshes change the
        // collections in place instead of swapping ItemsSource.
        BaseModelBox.ItemsSource = _baseModels;
        CheckpointList.ItemsSource = _checkpoints;
        BuildSftExamples();
        BuildDpoExamples();
        // Display precision matches the rounding used when the values are stored: 2 decimals for
        // beta and the ORPO weight, 6 for the early-stopping delta.
        NumberBoxFormatting.UseCompactDecimal(BetaBox, 2);
        NumberBoxFormatting.UseCompactDecimal(OrpoLambdaBox, 2);
        NumberBoxFormatting.UseCompactDecimal(EarlyDeltaBox, 6);
        // Restores the tabs from RunService's current kind: ORPO selects objective 1, and any kind
        // other than SFT selects the preference tab (index 1). Because _initialized is still
        // false, the selection-changed handlers do not write the kind back.
        PreferenceObjectiveBox.SelectedIndex = _runs.FineTuningKind == RunKind.Orpo ? 1 : 0;
        ModePivot.SelectedIndex = _runs.FineTuningKind != RunKind.Sft ? 1 : 0;
        // Values are assigned before ValueChanged is subscribed, so loading the stored beta and
        // ORPO weight does not immediately call SetFineTuningDpo or SetFineTuningOrpo.
        BetaBox.Value = _runs.FineTuningDpo.Beta;
        BetaBox.ValueChanged += OnDpoSettingsChanged;
        OrpoLambdaBox.Value = _runs.FineTuningOrpo.PreferenceWeight;
        OrpoLambdaBox.ValueChanged += OnOrpoSettingsChanged;
        // Gives the busy guard every input and action of the page under the "fine-tuning" owner
        // tag, passes UpdateControls as its refresh callback, and passes CancelButton as the stop
        // control.
        _busy = new BusyGuard(_engine, "fine-tuning", UpdateControls).Watch(BaseModelBox, ModePivot, StepsBox, MicroBatchBox, TargetTokensBox,
            ChooseConversationsButton, DownloadSftButton, EditExamplesButton, PrepareSftButton, PreviewMaskingButton, StartSftButton,
            ChooseJudgementsButton, DownloadDpoButton, EditDpoExamplesButton, PrepareDpoButton, PreferenceObjectiveBox, BetaBox, OrpoLambdaBox,
            DpoLessonButton, OrpoLessonButton, StartDpoButton, StartOrpoButton,
            EarlyStopBox, EarlyPatienceBox, EarlyDeltaBox,
            SampleCheckpointButton, ChatCheckpointButton, CompareCheckpointButton, ExploreCheckpointButton)
            .StopWith(CancelButton);
        // These services live longer than the page, so the handlers are detached again in
        // Unloaded.
        _engine.EngineEventReceived += OnEngineEvent;
        _engine.BusyChanged += OnBusyChanged;
        _runs.RunChanged += OnRunChanged;
        _runs.SftSourceChanged += OnFineTuningSourceChanged;
        _runs.PreferenceSourceChanged += OnFineTuningSourceChanged;
        Unloaded += (_, _) =>
        {
            // A page that PageSession still keeps stays subscribed across an unload, so engine and
            // run events keep reaching it. Only a page that is no longer kept detaches.
            if (PageSession.IsKept(this)) return;
            _engine.EngineEventReceived -= OnEngineEvent;
            _engine.BusyChanged -= OnBusyChanged;
            _runs.RunChanged -= OnRunChanged;
            _runs.SftSourceChanged -= OnFineTuningSourceChanged;
            _runs.PreferenceSourceChanged -= OnFineTuningSourceChanged;
        };
        // Saves the listed controls and four string extras. The restore callback receives the
        // extras and reapplies them to the page and to RunService.
        _draft = App.Services.GetRequiredService<DraftRecoveryService>().Bind("fine-tuning",
            [PreferenceObjectiveBox, BetaBox, OrpoLambdaBox, StepsBox, MicroBatchBox, TargetTokensBox, EarlyStopBox, EarlyPatienceBox, EarlyDeltaBox],
            () => new Dictionary<string, string>
            {
                ["base_model_dir"] = (BaseModelBox.SelectedItem as CheckpointInfo)?.Directory ?? "",
                ["mode"] = ModePivot.SelectedIndex.ToString(CultureInfo.InvariantCulture),
                ["sft_files"] = JsonSerializer.Serialize(_runs.SftSourceFiles, TorbetecJson.File),
                ["dpo_files"] = JsonSerializer.Serialize(_runs.PreferenceSourceFiles, TorbetecJson.File)
            },
            extras =>
        {
            // Matches the saved directory without regard to case. When no loaded model matches,
            // the selection becomes null.
            if (extras.TryGetValue("base_model_dir", out var directory))
                BaseModelBox.SelectedItem = _baseModels.FirstOrDefault(model => string.Equals(model.Directory, directory, StringComparison.OrdinalIgnoreCase));
            // Parsed modes are clamped to the two tabs, so a stored "5" selects index 1 and "-1"
            // selects index 0.
            if (extras.TryGetValue("mode", out var modeRaw) && int.TryParse(modeRaw, out var mode)) ModePivot.SelectedIndex = Math.Clamp(mode, 0, 1);
            // Saved file lists are applied only when RunService has no files yet, so a source
            // chosen in this session, for example one handed over by the DPO editor, takes
            // precedence over the draft.
            if (_runs.SftSourceFiles.Count == 0 && extras.TryGetValue("sft_files", out var sftRaw)
                && JsonSerializer.Deserialize<string[]>(sftRaw, TorbetecJson.File) is { } sftFiles)
                _runs.SetSftSource(sftFiles);
            if (_runs.PreferenceSourceFiles.Count == 0 && extras.TryGetValue("dpo_files", out var prefRaw)
                && JsonSerializer.Deserialize<string[]>(prefRaw, TorbetecJson.File) is { } prefFiles)
                _runs.SetPreferenceSource(prefFiles);
        });
        // OnLoaded and StartGpuMonitoring both run on every Loaded, and polling stops on every
        // Unloaded.
        Loaded += OnLoaded;
        Loaded += StartGpuMonitoring;
        Unloaded += StopGpuMonitoring;
        // From here on the handlers respond. Presentation and plan are applied once by hand;
        // because _model is still null at this point, RefreshPlanAsync only shows the "need
        // source" hint.
        _initialized = true;
        ApplyModePresentation();
        _ = RefreshPlanAsync();
    }

    private void StartGpuMonitoring(object sender, RoutedEventArgs e)
    {
        // Stops any loop left over from an earlier Loaded before a new token source replaces it.
        _gpuPolling?.Cancel();
        _gpuPolling?.Dispose();
        _gpuPolling = new CancellationTokenSource();
        _ = PollGpuAsync(_gpuPolling.Token);
    }

    private void StopGpuMonitoring(object sender, RoutedEventArgs e)
    {
        _gpuPolling?.Cancel();
        _gpuPolling?.Dispose();
        _gpuPolling = null;
    }

    /// <summary>
    /// Runs until the token is cancelled. Each pass probes telemetry, renders it and then waits one
    /// second.
    /// </summary>
    private async Task PollGpuAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var run = _runs.FineTuningRun;
                // A device is known only while a fine-tuning run exists, has not finished and has
                // prepared data. In every other case device is null and the probe is asked for a
                // default GPU.
                var device = run is not null && !run.IsFinished ? run.Prepared?.Device : null;
                // A run on a CPU device skips the NVML probe and leaves telemetry null. Otherwise
                // the probe runs on the thread pool with the device UUID, or with null when there
                // is no active device.
                var telemetry = device is not null && !device.IsGpu
                    ? null
                    : await Task.Run(() => TORBETEC.Bootstrap.Gpu.NvmlProbe.ReadTelemetry(device?.Uuid), token);
                // The page may have unloaded while the probe ran. This check stops the loop before
                // it renders anything.
                token.ThrowIfCancellationRequested();
                // If the run was replaced during the probe, the reading belongs to the old device
                // and is dropped. The loop then starts over at once, without the one-second delay.
                if (!ReferenceEquals(_runs.FineTuningRun, run)) continue;
                _telemetry = telemetry;
                RenderGpuTelemetry(device);
                await Task.Delay(TimeSpan.FromSeconds(1), token);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Picks one of three texts: CPU name for a CPU run, "unavailable" when total or used memory is
    /// missing, and otherwise a GPU line in which load and temperature each fall back to "Unknown"
    /// on their own.
    /// </summary>
    private void RenderGpuTelemetry(RunDeviceInfo? activeDevice)
    {
        if (activeDevice?.IsGpu == false)
        {
            GpuTelemetryText.Text = Strings.Format("FineTuning.LiveCpu", activeDevice.Name);
            return;
        }
        if (_telemetry?.Total is not { } total || _telemetry.Used is not { } used)
        {
            GpuTelemetryText.Text = Strings["FineTuning.LiveUnavailable"];
            return;
        }
        var load = _telemetry.Load is { } percent ? $"{percent} %" : Strings["Comparison.Unknown"];
        var temperature = _telemetry.Temperature is { } heat ? $"{heat} °C" : Strings["Comparison.Unknown"];
        GpuTelemetryText.Text = Strings.Format("FineTuning.LiveGpu", _telemetry.Name, Gib(used), Gib(total), load, temperature);
    }

    private async void OnSftLesson(object sender, RoutedEventArgs e)
        => await ShowTrainingLessonAsync(null);

    private async void OnDpoLesson(object sender, RoutedEventArgs e)
        => await ShowTrainingLessonAsync(RunKind.Dpo);

    private async void OnOrpoLesson(object sender, RoutedEventArgs e)
        => await ShowTrainingLessonAsync(RunKind.Orpo);

    /// <summary>
    /// Builds a modal lesson that tokenizes an example through the engine and shows which tokens
    /// count as training targets. A null kind gives the SFT form. DPO and ORPO both use the pair
    /// form and differ only in their texts.
    /// </summary>
    private async Task ShowTrainingLessonAsync(RunKind? preferenceKind)
    {
        // Both preference kinds work on chosen/rejected pairs, so dpo is true for ORPO as well.
        var dpo = preferenceKind.HasValue;
        var orpo = preferenceKind == RunKind.Orpo;
        if (_engine.IsBusy) return;
        var tokenizer = _tokenizer;
        // The lesson needs the base model's tokenizer, because the engine tokenizes with
        // tokenizer.Directory. Without a successful inspection it shows a warning and stops.
        if (tokenizer is null)
        {
            Notify(InfoBarSeverity.Warning, Strings["Runs.P2.Title"], Strings["FineTuning.NeedSource"]);
            return;
        }

        // Multiline input limited to 8192 characters, with a height between 65 and 100 pixels.
        static TextBox Field(string heading, string text) => new()
        {
            Header = heading,
            Text = text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 100,
            MinHeight = 65,
            MaxLength = 8192
        };

        var prompt = Field(Strings["Runs.P2.Prompt"], Strings["Runs.Dpo.Question"]);
        var system = Field(Strings["Runs.P2.System"], string.Empty);
        var answer = Field(Strings[dpo ? "Runs.P2.Chosen" : "Runs.P2.Answer"], Strings["Runs.Dpo.Correct"]);
        var rejected = Field(Strings["Runs.P2.Rejected"], Strings["Runs.Dpo.Incorrect"]);

        var preview = new StackPanel { Spacing = 10 };
        var source = new TextBlock { Text = Strings["Runs.P2.ExerciseOnly"], TextWrapping = TextWrapping.Wrap };
        var inspect = new Button { Content = Strings["Runs.P2.Inspect"], HorizontalAlignment = HorizontalAlignment.Left };
        var contextPanel = new StackPanel { Spacing = 8 };
        // Context messages in display order, each with its role and its text box. Context()
        // rebuilds the message list from these fields.
        var contextFields = new List<(string Role, TextBox Field)>();
        // True while a pair file is being read. It keeps a second load from starting and keeps the
        // Load button disabled.
        var loadingExample = false;
        // True while a loaded pair is written into the fields, so the resulting edits do not clear
        // the loaded-pair label.
        var applyingExample = false;
        var inspecting = false;
        // Bumped on every edit and on every pair load. Each async read or preview checks it
        // afterwards and drops its result if the input has moved on.
        var inputRevision = 0;
        // Pair from a file that the fields currently show. It is reset to null once an edit makes
        // the fields differ from it.
        DpoLessonFile? loadedPair = null;

        IReadOnlyList<DpoMessage> Context()
            => contextFields.Select(item => new DpoMessage(item.Role, item.Field.Text)).ToArray();
        // True only when the context messages, chosen text and rejected text all still equal the
        // loaded pair.
        bool MatchesLoadedPair()
            => loadedPair is { } pair && pair.Context.SequenceEqual(Context()) && answer.Text == pair.Chosen
                && rejected.Text == pair.Rejected;

        // Runs on every edit: it clears the preview and, unless a pair is being applied, compares
        // the fields with the loaded pair and falls back to the "exercise only" label when they
        // differ. loadedPair is set only in the pair form, so in the SFT form every edit resets
        // the label.
        void UpdateLessonState()
        {
            ++inputRevision;
            preview.Children.Clear();
            if (!applyingExample && !(dpo ? MatchesLoadedPair() : loadedPair is { } pair
                    && pair.Context.FirstOrDefault(message => message.Role == "system") is { } loadedSystem
                    && system.Text == loadedSystem.Content
                    && prompt.Text == pair.Context[^1].Content
                    && answer.Text == pair.Chosen
                    && rejected.Text == pair.Rejected))
            {
                loadedPair = null;
                source.Text = Strings["Runs.P2.ExerciseOnly"];
                ToolTipService.SetToolTip(source, null);
            }
        }

        void TrackField(TextBox field)
            => field.TextChanged += (_, _) => UpdateLessonState();

        // Replaces the context fields with one tracked text box per message. Any role other than
        // "system" or "assistant" is labelled as a user message.
        void RenderContext(IReadOnlyList<DpoMessage> messages)
        {
            contextPanel.Children.Clear();
            contextFields.Clear();
            foreach (var message in messages)
            {
                var label = message.Role switch
                {
                    "system" => Strings["DpoEditor.Role.System"],
                    "assistant" => Strings["DpoEditor.Role.Assistant"],
                    _ => Strings["DpoEditor.Role.User"]
                };
                var contextField = Field(label, message.Content);
                contextFields.Add((message.Role, contextField));
                contextPanel.Children.Add(contextField);
                TrackField(contextField);
            }
        }

        var panel = new StackPanel { Spacing = 10, MaxWidth = 640 };
        panel.Children.Add(new TextBlock { Text = Strings[orpo ? "FineTuning.OrpoLessonIntro" : dpo ? "Runs.P2.DpoIntro" : "Runs.P2.SftIntro"], TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock
        {
            Text = Strings.Format("FineTuning.LessonTokenizer", tokenizer.DisplayName, tokenizer.VocabSize.ToString("N0")),
            TextWrapping = TextWrapping.Wrap
        });

        // The pair form starts with a single user question, offers the page's preference files
        // with the first one selected, and lets a line number choose the pair inside the file.
        if (dpo)
        {
            RenderContext([new DpoMessage("user", Strings["Runs.Dpo.Question"])]);
            var pairFiles = new ComboBox { Header = Strings["Runs.P2.SourceFile"], HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var path in _runs.PreferenceSourceFiles) pairFiles.Items.Add(path);
            if (pairFiles.Items.Count > 0) pairFiles.SelectedIndex = 0;
            var pairLine = new NumberBox
            {
                Header = Strings["Runs.P2.SourceLine"],
                Minimum = 1,
                Maximum = 1_000_000,
                Value = 1,
                SmallChange = 1,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
            };
            var openPair = new Button { Content = Strings["Runs.P2.OpenPair"] };
            var loadPair = new Button { Content = Strings["Runs.P2.LoadPair"], IsEnabled = pairFiles.SelectedItem is not null };
            // Load is enabled only while a file is selected and no load is running.
            pairFiles.SelectionChanged += (_, _) => loadPair.IsEnabled = pairFiles.SelectedItem is not null && !loadingExample;

            // Reads one pair from the chosen file and line. It returns without doing anything if
            // no file is selected, a load is already running, or the line is not a finite whole
            // number: 3.5 is rejected, 3 is read.
            async Task LoadPairAsync()
            {
                if (pairFiles.SelectedItem is not string path || loadingExample ||
                    !double.IsFinite(pairLine.Value) ||
                    pairLine.Value != Math.Truncate(pairLine.Value)) return;
                loadingExample = true;
                openPair.IsEnabled = false;
                loadPair.IsEnabled = false;
                // The bump makes any preview still in flight stale and marks the start of this
                // load.
                var revision = ++inputRevision;
                preview.Children.Clear();
                try
                {
                    var requestedLine = (int)pairLine.Value;
                    // File reading runs off the UI thread. The line is captured before the await
                    // so it cannot change during the read.
                    var pair = await Task.Run(() => DpoLessonFile.Read(path, requestedLine));
                    // An edit made during the read leaves the user's text in place and drops the
                    // pair.
                    if (revision != inputRevision) return;
                    loadedPair = pair;
                    // RenderContext and the two assignments raise TextChanged. The flag keeps
                    // those changes from counting as user edits.
                    applyingExample = true;
                    try
                    {
                        RenderContext(pair.Context);
                        answer.Text = pair.Chosen;
                        rejected.Text = pair.Rejected;
                    }
                    finally { applyingExample = false; }
                    source.Text = Strings.Format("Runs.P2.LoadedPair", Path.GetFileName(pair.Path), pair.Line);
                    ToolTipService.SetToolTip(source, pair.Path);
                }
                catch (Exception)
                {
                    if (revision == inputRevision)
                        preview.Children.Add(new TextBlock { Text = Strings["Runs.P2.PairReadFailed"], TextWrapping = TextWrapping.Wrap });
                }
                finally
                {
                    loadingExample = false;
                    loadPair.IsEnabled = pairFiles.SelectedItem is not null;
                    openPair.IsEnabled = true;
                }
            }

            loadPair.Click += async (_, _) => await LoadPairAsync();
            openPair.Click += async (_, _) =>
            {
                var picker = new FileOpenPicker { FileTypeFilter = { ".jsonl" } };
                // A desktop WinUI picker must be tied to the main window handle before it can be
                // shown.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
                var file = await picker.PickSingleFileAsync();
                if (file is null) return;
                if (!pairFiles.Items.Contains(file.Path)) pairFiles.Items.Add(file.Path);
                pairFiles.SelectedItem = file.Path;
                pairLine.Value = 1;
                await LoadPairAsync();
            };
            panel.Children.Add(pairFiles);
            panel.Children.Add(pairLine);
            var pairActions = new HorizontalFlowPanel();
            pairActions.Children.Add(openPair);
            pairActions.Children.Add(loadPair);
            panel.Children.Add(pairActions);
        }

        // Sends the current example to the engine and renders the token mask. It returns silently
        // while the engine is busy, and shows a busy note if an inspection is already running.
        async Task ShowUsingCurrentExampleAsync()
        {
            if (_engine.IsBusy) return;
            if (inspecting)
            {
                preview.Children.Add(new TextBlock { Text = Strings["Common.Busy"], TextWrapping = TextWrapping.Wrap });
                return;
            }
            inspecting = true;
            inspect.IsEnabled = false;
            try
            {
                // Compared after the engine call, together with the captured texts, to decide
                // whether the result still fits the fields.
                var revision = inputRevision;
                // Capture all fields once. Typing while an inspection is in flight must
                // not make a reference example inspect one request and display another.
                var exercisePrompt = prompt.Text;
                var exerciseAnswer = answer.Text;
                var exerciseRejected = rejected.Text;
                var exerciseSystem = system.Text;
                var exerciseContext = dpo ? Context() : [];
                preview.Children.Clear();
                if (dpo)
                {
                    try
                    {
                        // The "dpo.preview" call sends the context, chosen and rejected texts. The
                        // returned object carries one masking result under "chosen" and one under
                        // "rejected".
                        var mask = await _engine.CallAsync<JsonElement>("dpo.preview", new
                        {
                            tokenizerDir = tokenizer.Directory,
                            context = exerciseContext.Select(message => new { role = message.Role, content = message.Content }).ToArray(),
                            chosen = exerciseAnswer,
                            rejected = exerciseRejected
                        }, cancellationToken: default);
                        // Drops the result if any edit happened or any captured text differs from
                        // the current fields.
                        if (revision != inputRevision || !exerciseContext.SequenceEqual(Context())
                            || exerciseAnswer != answer.Text || exerciseRejected != rejected.Text) return;
                        // Renders the chosen side and then the rejected side, each under its own
                        // label. A missing property makes GetProperty throw, and the catch below
                        // shows that message.
                        foreach (var (name, catalogue) in new[] { ("chosen", "Runs.P2.Chosen"), ("rejected", "Runs.P2.Rejected") })
                            if (JsonSerializer.Deserialize<MaskingPreview>(mask.GetProperty(name), TorbetecJson.Wire) is { } result)
                                AddMaskingLesson(preview, result, Strings[catalogue]);
                        preview.Children.Add(new TextBlock
                        {
                            Text = Strings[orpo ? "FineTuning.OrpoLessonReference" : "Runs.P2.Reference"],
                            TextWrapping = TextWrapping.Wrap
                        });
                    }
                    catch (Exception exception)
                    {
                        preview.Children.Add(new TextBlock
                        {
                            Text = Describe(exception),
                            TextWrapping = TextWrapping.Wrap
                        });
                    }
                }
                else
                {
                    try
                    {
                        // The "sft.preview" call tokenizes system, prompt and answer as one
                        // conversation.
                        var result = await _engine.CallAsync<MaskingPreview>("sft.preview",
                            new { tokenizerDir = tokenizer.Directory, system = exerciseSystem, prompt = exercisePrompt, answer = exerciseAnswer }, cancellationToken: default);
                        // As in the pair form, the result is shown only if system, prompt and
                        // answer are unchanged.
                        if (revision != inputRevision || exerciseSystem != system.Text || exercisePrompt != prompt.Text || exerciseAnswer != answer.Text) return;
                        if (result is not null) AddMaskingLesson(preview, result, Strings["Runs.P2.Answer"]);
                    }
                    catch (Exception exception)
                    {
                        preview.Children.Add(new TextBlock { Text = Describe(exception), TextWrapping = TextWrapping.Wrap });
                    }
                }
            }
            finally
            {
                inspecting = false;
                inspect.IsEnabled = true;
            }
        }

        panel.Children.Add(source);
        // The pair form shows the shared context. The SFT form shows separate system and prompt
        // fields instead.
        if (dpo)
        {
            panel.Children.Add(new TextBlock { Text = Strings["DpoEditor.SharedContext"], FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            panel.Children.Add(contextPanel);
        }
        else
        {
            panel.Children.Add(system);
            panel.Children.Add(prompt);
        }
        panel.Children.Add(answer);
        if (dpo)
        {
            panel.Children.Add(rejected);
            var swap = new Button { Content = Strings["Runs.P2.Swap"], HorizontalAlignment = HorizontalAlignment.Left };
            // Exchanges chosen and rejected and clears the stale preview. The text changes also
            // pass through UpdateLessonState.
            swap.Click += (_, _) => { (answer.Text, rejected.Text) = (rejected.Text, answer.Text); preview.Children.Clear(); };
            panel.Children.Add(swap);
        }
        // System and prompt are tracked in the pair form too, although only the SFT form shows
        // them.
        foreach (var field in new[] { system, prompt, answer, rejected }) TrackField(field);
        panel.Children.Add(inspect);
        panel.Children.Add(new TextBlock { Text = Strings["Runs.P2.MaskLegend"], TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(preview);
        inspect.Click += async (_, _) => await ShowUsingCurrentExampleAsync();

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Strings[orpo ? "FineTuning.OrpoLesson" : dpo ? "Runs.P2.DpoTitle" : "Runs.P2.SftTitle"],
            Content = new ScrollViewer { Content = panel, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            CloseButtonText = Strings["Common.Close"]
        };
        // All lesson state is local to this call and goes away when the dialog closes.
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Appends a labelled mask view: a header with target and total token counts, the tokens in one
    /// paragraph with target tokens in semibold accent colour, and a collapsed list of positions.
    /// </summary>
    private void AddMaskingLesson(StackPanel panel, MaskingPreview result, string label)
    {
        panel.Children.Add(new TextBlock
        {
            Text = label + " · " + Strings.Format("Runs.P2.MaskCounts", result.TargetCount, result.TokenCount),
            TextWrapping = TextWrapping.Wrap
        });
        // One Run per token, so each token can have its own colour and weight.
        var inline = new Paragraph();
        foreach (var token in result.Tokens)
            inline.Inlines.Add(new Run
            {
                Text = token.Text,
                Foreground = ThemeSwatch.For(token.IsTarget ? "ArticlevBrush" : "TextFillColorSecondaryBrush"),
                FontWeight = token.IsTarget ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal
            });
        var tokenText = new RichTextBlock
        {
            FontFamily = new("Consolas"),
            IsTextSelectionEnabled = true,
            Margin = new(0, 0, 18, 0)
        };
        tokenText.Blocks.Add(inline);
        panel.Children.Add(tokenText);
        // Each line reads "index: ID tokenId · role · text", with the text JSON-quoted so that
        // spaces and newlines stay visible. A target token 3 with ID 42 and text " Paris" appears
        // as 3: ID 42 · <target> · " Paris".
        var positions = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            FontFamily = new("Consolas"),
            Text = string.Join("\n", result.Tokens.Select((token, index) =>
                $"{index}: ID {token.TokenId} · {(token.IsTarget ? Strings["Runs.P2.TargetPosition"] : Strings["Runs.P2.ContextPosition"])} · {JsonSerializer.Serialize(token.Text)}"))
        };
        panel.Children.Add(new Expander { Header = Strings["Runs.P2.Positions"], HorizontalAlignment = HorizontalAlignment.Stretch, Content = positions, IsExpanded = false });
        // Adds the slice note when the engine returned fewer tokens than it counted or set its
        // truncated flag.
        if (result.Tokens.Count < result.TokenCount || result.Truncated)
            panel.Children.Add(new TextBlock { Text = Strings["Runs.P2.Slice"], TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>
    /// Read again on every access, so texts built later use the current language.
    /// </summary>
    private StringCatalogue Strings => LanguageService.Current.Strings;

    private readonly ObservableCollection<CheckpointInfo> _baseModels = new();
    private readonly ObservableCollection<CheckpointInfo> _checkpoints = new();
    /// <summary>
    /// Each scope follows one engine job kind. Begin starts a generation, Bind attaches the job id,
    /// Abandon drops a failed start, and Accept lets through only events for the bound job.
    /// </summary>
    private readonly JobEventScope _sftPrepare = new("sft.prepare");
    private readonly JobEventScope _dpoPrepare = new("dpo.prepare");
    private readonly JobEventScope _download = new("catalog.download");
    /// <summary>
    /// Log of the current fine-tuning run, trimmed to its last 30,000 characters.
    /// </summary>
    private readonly StringBuilder _log = new();
    /// <summary>
    /// Kind of the catalogue download in flight ("sft" or a preference kind). It is set when the
    /// download starts, so completion can send the file to the matching source list.
    /// </summary>
    private string _downloadKind = "sft";

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The editor was a separate intent. Taking the pending file once applies it.
        var editor = App.Services.GetRequiredService<DpoEditorService>();
        if (editor.PendingTrainingFile is { } pendingDpo)
        {
            _runs.SetPreferenceSource([pendingDpo]);
            editor.PendingTrainingFile = null;
        }

        // On the first load the recommended micro-batch and token target seed the boxes, the
        // models load, and the draft is restored afterwards. That order lets the draft find the
        // base model by directory in the filled list and override the seeded values.
        if (!_loadedOnce)
        {
            _loadedOnce = true;
            _gpu = _setup.ProbeHardware().PrimaryDevice;
            var optimizer = CudaRequirements.RecommendedOptimizer(_gpu);
            MicroBatchBox.Value = optimizer.MicroBatchSize;
            TargetTokensBox.Value = optimizer.TargetTokensPerStep;
            await RefreshModelsAsync();
            _draft.Restore();
        }
        else
        {
            // On later loads the list is refreshed while the current base model stays selected.
            await RefreshModelsAsync(preserve: true);
        }
        ShowSources();
        ApplyRun(_runs.FineTuningRun);
        ApplyBusy();
    }

    private void OnBusyChanged(object? sender, EngineJob? job)
    {
        ApplyBusy();
    }


    /// <summary>
    /// File lists are saved as draft extras, so a change of source schedules a draft save before
    /// labels and buttons update.
    /// </summary>
    private void OnFineTuningSourceChanged(object? sender, EventArgs e)
    {
        _draft.Schedule();
        ShowSources();
        ApplyBusy();
    }

    /// <summary>
    /// Shows the busy notice only when another part of the app holds the engine, refreshes the
    /// guarded controls, and updates the status pill.
    /// </summary>
    private void ApplyBusy()
    {
        BusyNotice.Message = _busy.ElsewhereNotice() ?? string.Empty;
        BusyNotice.IsOpen = _busy.IsElsewhere;
        _busy.Refresh();
        ApplyStatus();
    }

    private void ApplyStatus()
        => RunStatus.Show(StatusPillState.For(_engine.Status.State == EngineState.Ready, _engine.CurrentJob?.OwnerTag, "fine-tuning", _runs.FineTuningRun?.Phase));

    /// <summary>
    /// Enables all inputs first, then gates each action. Prepare needs its tab, an inspected base
    /// and source files. Start needs its tab, an inspected base and prepared data. DPO versus ORPO
    /// also follows the objective box.
    /// </summary>
    private void UpdateControls()
    {
        BaseModelBox.IsEnabled = ModePivot.IsEnabled = StepsBox.IsEnabled = MicroBatchBox.IsEnabled =
            TargetTokensBox.IsEnabled = ChooseConversationsButton.IsEnabled = DownloadSftButton.IsEnabled = EditExamplesButton.IsEnabled =
            PreviewMaskingButton.IsEnabled = ChooseJudgementsButton.IsEnabled = DownloadDpoButton.IsEnabled = EditDpoExamplesButton.IsEnabled =
            BetaBox.IsEnabled = OrpoLambdaBox.IsEnabled = PreferenceObjectiveBox.IsEnabled = EarlyStopBox.IsEnabled = EarlyPatienceBox.IsEnabled =
            EarlyDeltaBox.IsEnabled = true;
        // Having a selection is not enough: both tokenizer and model must have been inspected,
        // which is false while an inspection is still running.
        var hasBase = BaseModelBox.SelectedItem is CheckpointInfo && _tokenizer is not null && _model is not null;
        PrepareSftButton.IsEnabled = ModePivot.SelectedIndex == 0 && hasBase && _runs.SftSourceFiles.Count > 0;
        StartSftButton.IsEnabled = ModePivot.SelectedIndex == 0 && hasBase && _runs.PreparedSftDirectory is not null;
        PrepareDpoButton.IsEnabled = ModePivot.SelectedIndex == 1 && hasBase && _runs.PreferenceSourceFiles.Count > 0;
        var readyPreference = ModePivot.SelectedIndex == 1 && hasBase && _runs.PreparedPreferenceDirectory is not null;
        StartDpoButton.IsEnabled = readyPreference && SelectedPreferenceKind() == RunKind.Dpo;
        StartOrpoButton.IsEnabled = readyPreference && SelectedPreferenceKind() == RunKind.Orpo;

        var selected = CheckpointList.SelectedItem as CheckpointInfo;
        SampleCheckpointButton.IsEnabled = selected?.CanSample == true;
        ChatCheckpointButton.IsEnabled = selected?.CanSample == true;
        // Comparing needs a sampleable checkpoint that is not the base model itself. Directories
        // are compared without regard to case.
        CompareCheckpointButton.IsEnabled = selected?.CanSample == true
            && BaseModelBox.SelectedItem is CheckpointInfo baseModel
            && !string.Equals(baseModel.Directory, selected.Directory, StringComparison.OrdinalIgnoreCase);
        ExploreCheckpointButton.IsEnabled = selected?.CanSample == true;
    }

    private async void OnRefreshModels(object sender, RoutedEventArgs e)
        => await RefreshModelsAsync(preserve: true);

    /// <summary>
    /// Reloads the list of checkpoints that can serve as a base. The selection is kept by
    /// directory: the current one when preserve is true, otherwise RunService's fine-tuning source.
    /// With no match the first model is selected.
    /// </summary>
    private async Task RefreshModelsAsync(bool preserve = false)
    {
        if (_refreshingModels) return;
        _refreshingModels = true;
        var selected = preserve
            ? (BaseModelBox.SelectedItem as CheckpointInfo)?.Directory
            : null;
        // Also fills in when preserve is true but nothing was selected, so RunService's source is
        // the fallback in both cases.
        selected ??= _runs.FineTuningSource?.Directory;
        try
        {
            var models = await App.Services.GetRequiredService<SampleService>().ListCheckpointsAsync();
            // If the dropdown is open once the list arrives, the list is left as it is.
            if (BaseModelBox.IsDropDownOpen) return;
            _baseModels.Clear();
            foreach (var model in models) _baseModels.Add(model);
            // The directory match is case-sensitive here. Setting SelectedItem raises
            // OnBaseModelChanged, which starts the inspection.
            BaseModelBox.SelectedItem = _baseModels.FirstOrDefault(model => model.Directory == selected) ?? _baseModels.FirstOrDefault();
        }
        catch (Exception exception) when (exception is EngineCallException or EngineGoneException or EngineStartException)
        {
            Notify(InfoBarSeverity.Warning, Strings["Models.Error.Read"], Describe(exception));
        }
        finally
        {
            _refreshingModels = false;
        }
    }

    /// <summary>
    /// Inspects the newly selected base model. Tokenizer and model are cleared first so that
    /// dependent buttons and the plan show the "need source" state until inspection succeeds.
    /// </summary>
    private async void OnBaseModelChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized) return;
        var revision = ++_sourceRevision;
        var previousTokenizer = _sourceTokenizerDirectory;
        _tokenizer = null;
        _model = null;
        BaseModelDetail.Text = Strings["FineTuning.SourceHint"];
        _draft.Schedule();
        // With nothing selected the page stays in the cleared state and only plan and buttons are
        // refreshed.
        if (BaseModelBox.SelectedItem is not CheckpointInfo checkpoint)
        {
            await RefreshPlanAsync();
            ApplyBusy();
            return;
        }
        // Measured before SetFineTuningSource replaces RunService's source, so it says whether a
        // different checkpoint was chosen.
        var sourceChanged = !string.Equals(_runs.FineTuningSource?.Directory, checkpoint.Directory, StringComparison.OrdinalIgnoreCase);
        _runs.SetFineTuningSource(checkpoint);
        try
        {
            // Tokenizer and checkpoint details are read at the same time, and both must finish
            // before either is used.
            var tokenizerTask = _data.InspectTokenizerAsync(checkpoint.TokenizerDir);
            var detailsTask = _runs.InspectCheckpointAsync(checkpoint);
            await Task.WhenAll(tokenizerTask, detailsTask);
            // A newer selection has already started its own inspection, so this result is thrown
            // away without touching the UI.
            if (revision != _sourceRevision) return;
            // A null result from either inspection is turned into an exception, so the catch below
            // shows it as a source failure.
            _tokenizer = tokenizerTask.Result ?? throw new InvalidDataException(Strings["FineTuning.TokenizerUnavailable"]);
            var details = detailsTask.Result ?? throw new InvalidDataException(Strings["FineTuning.CheckpointUnavailable"]);
            _model = CheckpointArchitecture.Read(details);
            _sourceTokenizerDirectory = _tokenizer.Directory;

            // Prepared data is dropped only when the same source checkpoint is inspected again and
            // its tokenizer directory now differs from the last one. Data tokenized with the old
            // vocabulary would not match the new tokenizer.
            if (!sourceChanged && previousTokenizer is not null &&
                !string.Equals(previousTokenizer, _sourceTokenizerDirectory, StringComparison.OrdinalIgnoreCase))
            {
                _runs.InvalidatePreparedSft();
                _runs.InvalidatePreparedPreference();
            }

            BaseModelDetail.Text = Strings.Format("FineTuning.SourceReady",
                checkpoint.SelectionLabel, _tokenizer.DisplayName,
                _tokenizer.VocabSize.ToString("N0"), _model.BlockSize.ToString("N0"));
        }
        catch (Exception exception)
        {
            if (revision == _sourceRevision)
                BaseModelDetail.Text = Strings.Format("FineTuning.SourceFailed", Describe(exception));
        }
        // Runs after success and failure alike, so labels, plan and buttons match whatever
        // inspection produced.
        ShowSources();
        await RefreshPlanAsync();
        ApplyBusy();
    }

    /// <summary>
    /// Tab 1 uses the objective box (DPO or ORPO), and tab 0 is SFT. The kind is stored in
    /// RunService before presentation and plan are updated.
    /// </summary>
    private void OnModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized) return;
        _runs.SetFineTuningKind(ModePivot.SelectedIndex == 1 ? SelectedPreferenceKind() : RunKind.Sft);
        ApplyModePresentation();
        _draft.Schedule();
        _ = RefreshPlanAsync();
        ApplyBusy();
    }

    /// <summary>
    /// The objective is stored as the run kind only while the preference tab is active. On the SFT
    /// tab it only changes what the preference panel would show.
    /// </summary>
    private void OnPreferenceObjectiveChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized) return;
        if (ModePivot.SelectedIndex == 1) _runs.SetFineTuningKind(SelectedPreferenceKind());
        ApplyModePresentation();
        _draft.Schedule();
        _ = RefreshPlanAsync();
        ApplyBusy();
    }

    /// <summary>
    /// Resolves to DPO when the objective box is not assigned yet or has any index other than 1.
    /// </summary>
    private RunKind SelectedPreferenceKind()
        => PreferenceObjectiveBox?.SelectedIndex == 1 ? RunKind.Orpo : RunKind.Dpo;

    /// <summary>
    /// Returns while the panel field is still null. Otherwise it shows the preference panel only on
    /// tab 1. DPO and ORPO intros, lesson buttons and start buttons follow the objective alone.
    /// </summary>
    private void ApplyModePresentation()
    {
        if (PreferenceSettingsPanel is null) return;
        var preference = ModePivot.SelectedIndex == 1;
        var orpo = preference && SelectedPreferenceKind() == RunKind.Orpo;
        PreferenceSettingsPanel.Visibility = preference ? Visibility.Visible : Visibility.Collapsed;
        DpoSettingsPanel.Visibility = preference && !orpo ? Visibility.Visible : Visibility.Collapsed;
        OrpoSettingsPanel.Visibility = orpo ? Visibility.Visible : Visibility.Collapsed;
        DpoIntroText.Visibility = orpo ? Visibility.Collapsed : Visibility.Visible;
        OrpoIntroText.Visibility = orpo ? Visibility.Visible : Visibility.Collapsed;
        DpoLessonButton.Visibility = orpo ? Visibility.Collapsed : Visibility.Visible;
        OrpoLessonButton.Visibility = orpo ? Visibility.Visible : Visibility.Collapsed;
        StartDpoButton.Visibility = orpo ? Visibility.Collapsed : Visibility.Visible;
        StartOrpoButton.Visibility = orpo ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A cleared NumberBox reports NaN, which is ignored here. Otherwise beta is stored rounded to
    /// 2 decimals.
    /// </summary>
    private void OnDpoSettingsChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (!_initialized || !double.IsFinite(BetaBox.Value)) return;
        _runs.SetFineTuningDpo(_runs.FineTuningDpo with { Beta = ExternalInputNumbers.EditableDecimal(BetaBox.Value, 2) });
    }

    private void OnOrpoSettingsChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (!_initialized || !double.IsFinite(OrpoLambdaBox.Value)) return;
        _runs.SetFineTuningOrpo(_runs.FineTuningOrpo with { PreferenceWeight = ExternalInputNumbers.EditableDecimal(OrpoLambdaBox.Value, 2) });
    }

    /// <summary>
    /// Step, batch and early-stopping changes save the draft and recalculate the plan.
    /// </summary>
    private void OnConfigChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (!_initialized) return;
        _draft.Schedule();
        _ = RefreshPlanAsync();
    }

    /// <summary>
    /// Builds a run configuration from the boxes and the inspected base model. It returns null
    /// until tokenizer and model are known. Empty boxes fall back to 200 steps, a micro-batch of 1
    /// and one block of tokens per step, and every value is at least 1.
    /// </summary>
    private RunConfig? BuildConfig(RunKind kind)
    {
        if (_model is null || _tokenizer is null || BaseModelBox.SelectedItem is not CheckpointInfo checkpoint) return null;
        var steps = double.IsFinite(StepsBox.Value) ? Math.Max(1, (int)StepsBox.Value) : 200;
        var micro = double.IsFinite(MicroBatchBox.Value) ? Math.Max(1, (int)MicroBatchBox.Value) : 1;
        var target = double.IsFinite(TargetTokensBox.Value)
            ? Math.Max(1, (int)TargetTokensBox.Value)
            : _model.BlockSize;
        var baseOptimizer = CudaRequirements.RecommendedOptimizer(_gpu);
        // Learning rates are divided by learningRateDivisor: 8 for SFT, 12 for ORPO and 20 for DPO. A
        // base rate of 0.0006 becomes 0.000075, 0.00005 and 0.00003.
        var learningRateDivisor = kind == RunKind.Sft ? 8d : kind == RunKind.Orpo ? 12d : 20d;
        // The schedule follows the step count. With 200 steps: warmup min(max(1,4),199) = 4,
        // evaluation every 20, checkpoints and samples every 100. With 1 step: warmup 0 and every
        // interval 1.
        var optimizer = baseOptimizer with
        {
            MaxSteps = steps,
            MicroBatchSize = micro,
            TargetTokensPerStep = target,
            WarmupSteps = Math.Min(Math.Max(1, steps / 50), Math.Max(0, steps - 1)),
            EvalEverySteps = Math.Max(1, steps / 10),
            CheckpointEverySteps = Math.Max(1, steps / 2),
            SampleEverySteps = Math.Max(1, steps / 2),
            LearningRate = baseOptimizer.LearningRate / learningRateDivisor,
            MinLearningRate = baseOptimizer.MinLearningRate / learningRateDivisor,
            EarlyStoppingPatience = EarlyStopBox.IsChecked == true && double.IsFinite(EarlyPatienceBox.Value)
                ? (int)EarlyPatienceBox.Value : 0,
            EarlyStoppingMinDelta = double.IsFinite(EarlyDeltaBox.Value)
                ? ExternalInputNumbers.EditableDecimal(EarlyDeltaBox.Value, 6) : 0.001
        };
        // Before preparation a placeholder name stands in for the dataset, so a plan can still be
        // estimated. DatasetId keeps only the last path segment of the prepared directory.
        var dataset = kind is RunKind.Dpo or RunKind.Orpo ? _runs.PreparedPreferenceDirectory ?? "preferences" : _runs.PreparedSftDirectory ?? "conversations";
        return new RunConfig
        {
            Name = kind switch { RunKind.Dpo => $"{checkpoint.DisplayName} DPO", RunKind.Orpo => $"{checkpoint.DisplayName} ORPO", _ => $"{checkpoint.DisplayName} SFT" },
            Kind = kind,
            Model = _model,
            Optimizer = optimizer,
            Data = new DataConfig
            {
                DatasetId = Path.GetFileName(dataset),
                TokenizerId = _tokenizer.TokenizerId,
                ValidationFraction = 0.05
            },
            InitFromCheckpoint = checkpoint.Directory
        };
    }

    /// <summary>
    /// Shows step, token and precision figures and a memory estimate for the current mode. The
    /// revision check lets only the latest call write to the two text blocks.
    /// </summary>
    private async Task RefreshPlanAsync()
    {
        if (!_initialized) return;
        var revision = ++_planRevision;
        var kind = ModePivot.SelectedIndex == 1 ? SelectedPreferenceKind() : RunKind.Sft;
        var config = BuildConfig(kind);
        if (config is null)
        {
            PlanText.Text = Strings["FineTuning.NeedSource"];
            MemoryText.Text = string.Empty;
            return;
        }
        try
        {
            var plan = await _runs.PlanAsync(config);
            // A stale or null plan leaves the texts from the newer call in place.
            if (revision != _planRevision || plan is null) return;
            var memory = TrainingMemory.Estimate(config);
            PlanText.Text = Strings.Format("FineTuning.PlanSummary", LocalNumber(plan.ParameterMillions, "0.0"),
                plan.MaxSteps.ToString("N0"), plan.EffectiveTokensPerStep.ToString("N0"), plan.Precision);
            MemoryText.Text = Strings.Format("FineTuning.MemorySummary", Gib(memory.Total), Gib(13L * 1024 * 1024 * 1024));
        }
        catch (Exception exception)
        {
            // Errors from superseded calls are dropped as well.
            if (revision != _planRevision)
                return;
            PlanText.Text = Describe(exception);
            MemoryText.Text = string.Empty;
        }
    }

    /// <summary>
    /// Converts bytes to GiB with two decimals: 3,221,225,472 bytes gives "3.00 GiB", or "3,00 GiB"
    /// in German.
    /// </summary>
    private string Gib(long bytes) => LocalNumber(bytes / 1024.0 / 1024 / 1024, "0.00") + " GiB";

    /// <summary>
    /// Copies the invariant format and swaps only the decimal separator: a comma for "de", a point
    /// for every other language. For example, 0.1 formatted with "0.00" gives "0,10" in German.
    /// </summary>
    private string LocalNumber(double value, string pattern)
    {
        var format = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        format.NumberDecimalSeparator = Strings.Language == "de" ? "," : ".";
        return value.ToString(pattern, format);
    }

    /// <summary>
    /// Shows the prepared directory when there is one. Otherwise it shows the number of chosen
    /// files, or nothing when no files are chosen.
    /// </summary>
    private void ShowSources()
    {
        SftDataText.Text = _runs.PreparedSftDirectory
            ?? (_runs.SftSourceFiles.Count == 0 ? string.Empty : Strings.Format("Runs.SftChosen", _runs.SftSourceFiles.Count));
        DpoDataText.Text = _runs.PreparedPreferenceDirectory
            ?? (_runs.PreferenceSourceFiles.Count == 0 ? string.Empty : Strings.Format("Runs.JudgementsChosen", _runs.PreferenceSourceFiles.Count));
    }

    private void OnEditExamples(object sender, RoutedEventArgs e)
        => _navigation.Navigate("sft-editor");

    private void OnEditDpoExamples(object sender, RoutedEventArgs e)
        => _navigation.Navigate("dpo-editor");

    /// <summary>
    /// A cancelled picker returns no files and leaves the current selection unchanged.
    /// </summary>
    private async void OnChooseConversations(object sender, RoutedEventArgs e)
    {
        var files = await PickJsonFilesAsync();
        if (files.Count == 0) return;
        _runs.SetSftSource(files);
    }

    private async void OnChooseJudgements(object sender, RoutedEventArgs e)
    {
        var files = await PickJsonFilesAsync();
        if (files.Count == 0) return;
        _runs.SetPreferenceSource(files);
    }

    /// <summary>
    /// Lets the user pick several .jsonl, .json or .ndjson files and returns their paths. If the
    /// picker returns no list, the result is empty.
    /// </summary>
    private static async Task<IReadOnlyList<string>> PickJsonFilesAsync()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".jsonl", ".json", ".ndjson" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
        var files = await picker.PickMultipleFilesAsync();
        return files?.Select(static file => file.Path).ToArray() ?? [];
    }

    /// <summary>
    /// Starts the engine job that tokenizes the chosen conversations with the base tokenizer, up to
    /// its block size, with a 5% validation split. Its completion arrives in HandleSftPrepare
    /// through the bound scope.
    /// </summary>
    private async void OnPrepareSft(object sender, RoutedEventArgs e)
    {
        if (_tokenizer is null || _model is null || _runs.SftSourceFiles.Count == 0) return;
        var generation = _sftPrepare.Begin();
        try
        {
            var (jobId, _) = await _runs.StartFineTuneDataAsync("chats", _tokenizer.Directory, _runs.SftSourceFiles, _model.BlockSize, 0.05);
            _sftPrepare.Bind(generation, jobId);
            SftDataText.Text = Strings["Runs.Preparing"];
        }
        catch (Exception exception)
        {
            // A start that fails abandons the generation, so no later event is taken as this
            // job's.
            _sftPrepare.Abandon(generation);
            SftDataText.Text = Describe(exception);
        }
        ApplyBusy();
    }

    /// <summary>
    /// Preference counterpart of OnPrepareSft, which reports to HandleDpoPrepare.
    /// </summary>
    private async void OnPrepareDpo(object sender, RoutedEventArgs e)
    {
        if (_tokenizer is null || _model is null || _runs.PreferenceSourceFiles.Count == 0) return;
        var generation = _dpoPrepare.Begin();
        try
        {
            var (jobId, _) = await _runs.StartPreferenceDataAsync("preferences", _tokenizer.Directory, _runs.PreferenceSourceFiles, _model.BlockSize, 0.05);
            _dpoPrepare.Bind(generation, jobId);
            DpoDataText.Text = Strings["Runs.Preparing"];
        }
        catch (Exception exception)
        {
            _dpoPrepare.Abandon(generation);
            DpoDataText.Text = Describe(exception);
        }
        ApplyBusy();
    }

    /// <summary>
    /// Checks the prepared conversations, lets the advice dialog adjust or cancel the run, and
    /// starts SFT under a fresh 32-character hex run id. Every failure becomes an error notice.
    /// </summary>
    private async void OnStartSft(object sender, RoutedEventArgs e)
    {
        if (_runs.PreparedSftDirectory is not { } directory || _tokenizer is null
            || BaseModelBox.SelectedItem is not CheckpointInfo checkpoint
            || BuildConfig(RunKind.Sft) is not { } config) return;
        try
        {
            var data = await _runs.InspectFineTuneDataAsync(directory) ??
                throw new InvalidDataException(Strings["FineTuning.ConversationsUnavailable"]);
            // A prepared set with no training examples is rejected before any dialog is shown.
            if (data.TrainExamples <= 0) throw new InvalidDataException(Strings["FineTuning.NoTrainingExamples"]);
            var advised = await ConfirmTrainingAdviceAsync(config, data.TotalTokens, data.ValExamples, data.TrainExamples);
            // Null means the dialog was cancelled, the engine became busy, or early stopping
            // cannot work. In each case no run starts.
            if (advised is null) return;
            config = advised;
            await _runs.StartFineTuneAsync(config with { RunId = Guid.NewGuid().ToString("n") }, directory, _tokenizer, checkpoint);
            SftStatus.Text = Strings.Format("Runs.SftFrom", checkpoint.Step.ToString("N0"));
            ApplyRun(_runs.FineTuningRun);
        }
        catch (Exception exception)
        {
            Notify(InfoBarSeverity.Error, Strings["FineTuning.StartFailed"], Describe(exception));
        }
        ApplyBusy();
    }

    /// <summary>
    /// Same flow as SFT for pairs. Beta falls back to 0.1 when its box is empty and is saved
    /// through SetFineTuningDpo before the run starts.
    /// </summary>
    private async void OnStartDpo(object sender, RoutedEventArgs e)
    {
        if (_runs.PreparedPreferenceDirectory is not { } directory || _tokenizer is null
            || BaseModelBox.SelectedItem is not CheckpointInfo checkpoint
            || BuildConfig(RunKind.Dpo) is not { } config) return;
        try
        {
            var data = await _runs.InspectPreferenceDataAsync(directory) ??
                throw new InvalidDataException(Strings["FineTuning.PreferencesUnavailable"]);
            if (data.TrainPairs <= 0) throw new InvalidDataException(Strings["FineTuning.NoPreferencePairs"]);
            var advised = await ConfirmTrainingAdviceAsync(config, data.TotalTokens, data.ValPairs, data.TrainPairs);
            if (advised is null) return;
            config = advised;
            var settings = _runs.FineTuningDpo with
            {
                Beta = double.IsFinite(BetaBox.Value) ? BetaBox.Value : 0.1
            };
            _runs.SetFineTuningDpo(settings);
            await _runs.StartPreferenceAsync(config with { RunId = Guid.NewGuid().ToString("n") }, directory, _tokenizer, checkpoint, settings);
            DpoStatus.Text = Strings.Format("Runs.DpoFrom", checkpoint.Step.ToString("N0"), Strings.Format("FineTuning.DpoSettings", LocalNumber(settings.Beta, "0.00")));
            ApplyRun(_runs.FineTuningRun);
        }
        catch (Exception exception)
        {
            Notify(InfoBarSeverity.Error, Strings["FineTuning.StartFailed"], Describe(exception));
        }
        ApplyBusy();
    }

    /// <summary>
    /// ORPO variant. The preference weight falls back to 0.1 and is saved before StartOrpoAsync.
    /// </summary>
    private async void OnStartOrpo(object sender, RoutedEventArgs e)
    {
        if (_runs.PreparedPreferenceDirectory is not { } directory || _tokenizer is null
            || BaseModelBox.SelectedItem is not CheckpointInfo checkpoint
            || BuildConfig(RunKind.Orpo) is not { } config) return;
        try
        {
            var data = await _runs.InspectPreferenceDataAsync(directory) ??
                throw new InvalidDataException(Strings["FineTuning.PreferencesUnavailable"]);
            if (data.TrainPairs <= 0) throw new InvalidDataException(Strings["FineTuning.NoPreferencePairs"]);
            var advised = await ConfirmTrainingAdviceAsync(config, data.TotalTokens, data.ValPairs, data.TrainPairs);
            if (advised is null) return;
            config = advised;
            var settings = _runs.FineTuningOrpo with
            {
                PreferenceWeight = double.IsFinite(OrpoLambdaBox.Value) ? OrpoLambdaBox.Value : 0.1
            };
            _runs.SetFineTuningOrpo(settings);
            await _runs.StartOrpoAsync(config with { RunId = Guid.NewGuid().ToString("n") }, directory,
                _tokenizer, checkpoint, settings);
            DpoStatus.Text = Strings.Format("FineTuning.OrpoFrom", checkpoint.Step.ToString("N0"), LocalNumber(settings.PreferenceWeight, "0.00"));
            ApplyRun(_runs.FineTuningRun);
        }
        catch (Exception exception)
        {
            Notify(InfoBarSeverity.Error, Strings["FineTuning.StartFailed"], Describe(exception));
        }
        ApplyBusy();
    }

    /// <summary>
    /// Returns the config to start with, or null to abort. It re-reads the early-stopping boxes,
    /// warns when no validation data exists for early stopping, and asks about a smaller schedule
    /// when TrainingAdvice flags the data as too small for the plan.
    /// </summary>
    private async Task<RunConfig?> ConfirmTrainingAdviceAsync(RunConfig config, long tokens, long validation, int examples)
    {
        if (_engine.IsBusy)
            return null;
        if (EarlyStopBox.IsChecked == true && validation <= 0)
        {
            Notify(InfoBarSeverity.Warning, Strings["Runs.Advice.EarlyStop"], Strings["Runs.Advice.NoValidation"]);
            return null;
        }
        // An empty patience or delta box aborts without a message.
        if (!double.IsFinite(EarlyPatienceBox.Value) || !double.IsFinite(EarlyDeltaBox.Value)) return null;
        config = config with
        {
            Optimizer = config.Optimizer with
            {
                EarlyStoppingPatience = EarlyStopBox.IsChecked == true ? (int)EarlyPatienceBox.Value : 0,
                EarlyStoppingMinDelta = ExternalInputNumbers.EditableDecimal(EarlyDeltaBox.Value, 6)
            }
        };
        // When no warning is needed, the config with refreshed early-stopping values is returned
        // as is.
        if (!TrainingAdvice.NeedsWarning(tokens, validation, config.EffectiveTokensPerStep, examples)) return config;

        var suggestion = TrainingAdvice.Suggest(tokens, config.Model.BlockSize);
        var body = Strings.Format("Runs.Advice.SmallBody", tokens.ToString("N0"), examples.ToString("N0"),
            config.Optimizer.MaxSteps.ToString("N0"), config.EffectiveTokensPerStep.ToString("N0"),
            suggestion.Steps, suggestion.TargetTokens);
        if (validation <= 0) body += "\n\n" + Strings["Runs.Advice.NoValidation"];
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Strings["Runs.Advice.SmallTitle"],
            Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, MaxWidth = 480 },
            PrimaryButtonText = Strings["Runs.Advice.UseSuggestion"],
            SecondaryButtonText = Strings["Runs.Advice.Keep"],
            CloseButtonText = Strings["Common.Cancel"],
            DefaultButton = ContentDialogButton.Close
        };
        var choice = await dialog.ShowAsync();
        // Close (the default button) cancels. A job that started while the dialog was open cancels
        // as well.
        if (choice == ContentDialogResult.None || _engine.IsBusy) return null;
        if (choice == ContentDialogResult.Primary)
        {
            // Applies the suggested schedule. For 120 steps this gives warmup min(5,12) = 5,
            // evaluation every 12 and checkpoints every 60. For 30 steps it gives 3, 3 and 15.
            // Sample interval and learning rates stay as BuildConfig set them.
            config = config with
            {
                Optimizer = config.Optimizer with
                {
                    MaxSteps = suggestion.Steps,
                    MicroBatchSize = suggestion.MicroBatch,
                    TargetTokensPerStep = suggestion.TargetTokens,
                    WarmupSteps = Math.Min(5, suggestion.Steps / 10),
                    EvalEverySteps = Math.Max(1, suggestion.Steps / 10),
                    CheckpointEverySteps = Math.Max(1, suggestion.Steps / 2)
                }
            };
            // Writes the suggestion back into the boxes. Their ValueChanged handlers then save the
            // draft and refresh the plan.
            StepsBox.Value = suggestion.Steps;
            MicroBatchBox.Value = suggestion.MicroBatch;
            TargetTokensBox.Value = suggestion.TargetTokens;
        }
        return config;
    }

    private async void OnCancel(object sender, RoutedEventArgs e)
    {
        try { await _runs.CancelAsync(); }
        catch (Exception exception) { Notify(InfoBarSeverity.Warning, Strings["Common.Stop"], Describe(exception)); }
    }

    /// <summary>
    /// Sends each engine event to the scope whose job it belongs to. Log lines are kept only when
    /// their job id equals the current fine-tuning run's id.
    /// </summary>
    private void OnEngineEvent(object? sender, EngineEvent engineEvent)
    {
        if (_sftPrepare.Accept(engineEvent))
            HandleSftPrepare(engineEvent);
        if (_dpoPrepare.Accept(engineEvent))
            HandleDpoPrepare(engineEvent);
        if (_download.Accept(engineEvent))
            HandleDownload(engineEvent);
        if (engineEvent.Method == "log")
        {
            if (engineEvent.JobId == _runs.FineTuningRun?.RunId && engineEvent.Params.TryGetProperty("message", out var message))
                AppendLog(message.GetString() ?? string.Empty);
        }
    }

    /// <summary>
    /// A completed job whose result parses as a dataset records the prepared directory and shows
    /// its summary. A failed or cancelled job shows the engine's message. Any other event only
    /// refreshes the busy state.
    /// </summary>
    private void HandleSftPrepare(EngineEvent engineEvent)
    {
        if (engineEvent.Method == "job.completed"
            && engineEvent.Params.TryGetProperty("result", out var result)
            && JsonSerializer.Deserialize<SftDatasetInfo>(result, TorbetecJson.Wire) is { } data)
        {
            _runs.SetPreparedSft(data.Directory);
            SftDataText.Text = data.Summary;
        }
        else if (engineEvent.Method is "job.failed" or "job.cancelled")
        {
            SftDataText.Text = FailureMessage(engineEvent);
        }
        ApplyBusy();
    }

    private void HandleDpoPrepare(EngineEvent engineEvent)
    {
        if (engineEvent.Method == "job.completed"
            && engineEvent.Params.TryGetProperty("result", out var result)
            && JsonSerializer.Deserialize<PreferenceDatasetInfo>(result, TorbetecJson.Wire) is { } data)
        {
            _runs.SetPreparedPreference(data.Directory);
            DpoDataText.Text = data.Summary;
            // The prepared preference data may come with a warning, which stays visible until the
            // next preparation finishes.
            DpoWarning.Message = data.Warning ?? string.Empty;
            DpoWarning.IsOpen = data.Warning is not null;
        }
        else if (engineEvent.Method is "job.failed" or "job.cancelled")
        {
            DpoDataText.Text = FailureMessage(engineEvent);
        }
        ApplyBusy();
    }

    /// <summary>
    /// Gives an empty string when the event has no "message" or its value is null.
    /// </summary>
    private static string FailureMessage(EngineEvent engineEvent)
        => engineEvent.Params.TryGetProperty("message", out var message) ? message.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Ignores runs of other kinds. Metric events extend the chart point by point, while every
    /// other change rebuilds it from the run's history. A new checkpoint or a finished run triggers
    /// a checkpoint reload.
    /// </summary>
    private void OnRunChanged(object? sender, RunChange change)
    {
        if (change.Run.Config.Kind is not (RunKind.Sft or RunKind.Dpo or RunKind.Orpo)) return;
        if (change.Method == "run.metrics" && change.Run.Latest is { } latest)
            _lossChart.Append(latest);
        ApplyRun(change.Run, change.Method != "run.metrics");
        if (change.Method == "run.checkpoint" || change.IsTerminal) _ = RefreshCheckpointsAsync();
    }

    /// <summary>
    /// Puts the run's state on screen, or the empty state when there is no fine-tuning run. The
    /// phase text prefers the failure, then the phase message, then the raw phase.
    /// </summary>
    private void ApplyRun(ActiveRun? run, bool restoreChart = true)
    {
        if (run is null || run.Config.Kind is not (RunKind.Sft or RunKind.Dpo or RunKind.Orpo))
        {
            _lossChart.Clear(true);
            RunProgress.Value = 0;
            PhaseText.Text = Strings["FineTuning.NoRun"];
            MetricText.Text = string.Empty;
            ShowCheckpoints([]);
            ApplyStatus();
            return;
        }
        if (restoreChart) _lossChart.Restore(run.History.Points);
        PhaseText.Text = run.Failure ?? run.PhaseMessage ?? run.Phase;
        if (run.Latest is { } metrics)
        {
            RunProgress.Value = metrics.Progress;
            MetricText.Text = Strings.Format("FineTuning.Metrics", metrics.Step.ToString("N0"), metrics.TrainLoss is { } loss ? LocalNumber(loss, "0.0000") : "—",
                metrics.ValLoss is { } val ? LocalNumber(val, "0.0000") : "—", metrics.TokensPerSecond.ToString("N0"));
            // The DPO line needs both accuracy and reward margin. The margin carries its sign, for
            // example "+0.125", "-0.125" or "0.000".
            if (run.Config.Kind == RunKind.Dpo && metrics.PreferenceAccuracy is { } accuracy
                && metrics.RewardMargin is { } margin)
                MetricText.Text += "\n" + Strings.Format("FineTuning.PreferenceMetrics", accuracy.ToString("P0"),
                    LocalNumber(margin, "+0.000;-0.000;0.000"), metrics.PairsSeen is { } pairs ? pairs.ToString("N0") : "—");
            // The ORPO line needs accuracy and log-odds margin. NLL loss, odds-ratio loss and
            // pairs seen each show "—" when missing.
            if (run.Config.Kind == RunKind.Orpo && metrics.PreferenceAccuracy is { } preferred
                && metrics.PreferenceMargin is { } logOdds)
                MetricText.Text += "\n" + Strings.Format("FineTuning.OrpoMetrics", preferred.ToString("P0"),
                    LocalNumber(logOdds, "+0.000;-0.000;0.000"), metrics.NllLoss is { } nll ? LocalNumber(nll, "0.0000") : "—",
                    metrics.OddsRatioLoss is { } ratio ? LocalNumber(ratio, "0.0000") : "—",
                    metrics.PairsSeen is { } pairs ? pairs.ToString("N0") : "—");
        }
        else
        {
            // With no metrics yet, the bar is full only for a finished run.
            RunProgress.Value = run.IsFinished ? 1 : 0;
            MetricText.Text = string.Empty;
        }
        ShowCheckpoints(run.Checkpoints);
        ApplyStatus();
        ApplyBusy();
    }

    private async void OnRefreshCheckpoints(object sender, RoutedEventArgs e) => await RefreshCheckpointsAsync();

    /// <summary>
    /// Lists checkpoints for the current run's id. Without a run the list is emptied, and read
    /// failures become a warning.
    /// </summary>
    private async Task RefreshCheckpointsAsync()
    {
        if (_runs.FineTuningRun is not { } run)
        {
            ShowCheckpoints([]);
            return;
        }
        try
        {
            var listing = await _runs.ListCheckpointsAsync(run.Config.RunId);
            ShowCheckpoints(listing?.Checkpoints ?? Array.Empty<CheckpointInfo>());
        }
        catch (Exception exception) { Notify(InfoBarSeverity.Warning, Strings["Models.Error.Read"], Describe(exception)); }
    }

    /// <summary>
    /// Refills the list and keeps the previous selection when its directory (compared with case) is
    /// still present, otherwise selects the first entry. Three checkpoints with 157,286,400 bytes
    /// in total show as "150" MiB.
    /// </summary>
    private void ShowCheckpoints(IEnumerable<CheckpointInfo> checkpoints)
    {
        var selected = (CheckpointList.SelectedItem as CheckpointInfo)?.Directory;
        _checkpoints.Clear();
        foreach (var checkpoint in checkpoints) _checkpoints.Add(checkpoint);
        CheckpointList.SelectedItem = _checkpoints.FirstOrDefault(checkpoint => checkpoint.Directory == selected) ?? _checkpoints.FirstOrDefault();
        CheckpointSummary.Text = _checkpoints.Count == 0
            ? Strings["Runs.Checkpoints.Empty"]
            : Strings.Format("Runs.Checkpoints.Summary", _checkpoints.Count, (_checkpoints.Sum(checkpoint => checkpoint.SizeBytes) / 1048576.0).ToString("0.#"));
        // Selection decides which checkpoint buttons are enabled, so the controls are updated
        // after every refill.
        UpdateControls();
    }

    private void OnCheckpointSelected(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized) return;
        ApplyBusy();
    }

    private void OnSampleCheckpoint(object sender, RoutedEventArgs e)
    {
        if (CheckpointList.SelectedItem is CheckpointInfo checkpoint)
            _navigation.OpenCheckpoint("sample", checkpoint);
    }

    private void OnChatCheckpoint(object sender, RoutedEventArgs e)
    {
        if (CheckpointList.SelectedItem is CheckpointInfo checkpoint)
            _navigation.OpenCheckpoint("chat", checkpoint);
    }

    private void OnCompareCheckpoint(object sender, RoutedEventArgs e)
    {
        if (CheckpointList.SelectedItem is CheckpointInfo checkpoint && BaseModelBox.SelectedItem is CheckpointInfo baseModel)
            _navigation.OpenAnswerComparison(checkpoint, baseModel);
    }

    private void OnExploreCheckpoint(object sender, RoutedEventArgs e)
    {
        if (CheckpointList.SelectedItem is CheckpointInfo checkpoint)
            _navigation.OpenCheckpoint("trace", checkpoint);
    }

    private void OnAllModels(object sender, RoutedEventArgs e)
        => _navigation.Navigate("models");

    /// <summary>
    /// Adds one tab per sample conversation. Each tab shows indented JSON with relaxed escaping, so
    /// non-ASCII text stays readable, and the compact default-escaped JSON is passed to BuildCode
    /// as its second argument.
    /// </summary>
    private void BuildSftExamples()
    {
        var renderer = new ChapterRenderer();
        void Example(string title, (string Role, string Text)[] turns)
        {
            var messages = turns.Select(t => new Dictionary<string, string> { ["role"] = t.Role, ["content"] = t.Text }).ToArray();
            var example = new { messages };
            var escaped = JsonSerializer.Serialize(example);
            var pretty = JsonSerializer.Serialize(example, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            SftExamples.Items.Add(new PivotItem { Header = Strings[title], Content = renderer.BuildCode(new("json", pretty), escaped) });
        }
        Example("Runs.Sft.ExampleSimple", [
            ("user", Strings["Runs.Sft.ExampleQuestion"]),
            ("assistant", Strings["Runs.Sft.ExampleAnswer"])
        ]);
        Example("Runs.Sft.ExampleSystem", [
            ("system", Strings["Runs.Sft.ExampleInstruction"]),
            ("user", Strings["Runs.Sft.ExampleQuestion"]),
            ("assistant", Strings["Runs.Sft.ExampleAnswer"])
        ]);
    }

    /// <summary>
    /// Same rendering as the SFT samples, for prompt/chosen/rejected records.
    /// </summary>
    private void BuildDpoExamples()
    {
        var renderer = new ChapterRenderer();
        void Example(string title, object example)
        {
            var pretty = JsonSerializer.Serialize(example, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            DpoExamples.Items.Add(new PivotItem { Header = Strings[title], Content = renderer.BuildCode(new("json", pretty), JsonSerializer.Serialize(example)) });
        }
        Example("Runs.Dpo.ExampleCorrect", new
        {
            prompt = Strings["Runs.Dpo.Question"], chosen = Strings["Runs.Dpo.Correct"], rejected = Strings["Runs.Dpo.Incorrect"]
        });
        Example("Runs.Dpo.ExampleStyle", new
        {
            prompt = Strings["Runs.Dpo.ShortQuestion"], chosen = Strings["Runs.Dpo.ShortAnswer"], rejected = Strings["Runs.Dpo.LongAnswer"]
        });
    }

    /// <summary>
    /// Offers the catalogue datasets of the kind named by the button's Tag ("sft" when there is
    /// none) and starts the chosen download after licence consent. Its completion arrives in
    /// HandleDownload.
    /// </summary>
    private async void OnTrainingCatalog(object sender, RoutedEventArgs e)
    {
        if (_engine.IsBusy) return;
        var kind = (sender as FrameworkElement)?.Tag as string ?? "sft";
        try
        {
            var listing = await _data.ListCatalogAsync();
            var entries = listing.Datasets.Where(entry => entry.Kind == kind).ToArray();
            var picker = new ComboBox
            {
                ItemsSource = entries,
                DisplayMemberPath = nameof(CatalogEntry.Name),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                SelectedIndex = entries.Length == 0 ? -1 : 0
            };
            var gate = new LicenceConsent(Strings["Runs.Download.Consent"], Strings["Models.Catalog.OpenLicenceFirst"]);
            var confirm = gate.Box;
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = Strings["Runs.Download.Title"],
                PrimaryButtonText = Strings["Runs.Download.Use"],
                CloseButtonText = Strings["Common.Cancel"],
                IsPrimaryButtonEnabled = false
            };
            var note = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var facts = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = ThemeSwatch.For("TextFillColorSecondaryBrush")
            };
            var licenceLink = new HyperlinkButton { Content = Strings["Runs.Download.ReadLicence"], Padding = new(0, 4, 12, 4) };
            var sourceLink = new HyperlinkButton { Content = Strings["Runs.Download.Source"], Padding = new(0, 4, 12, 4) };
            gate.UnlockWith(licenceLink);

            // Updates the note, facts and links for the selected entry, then resets consent and
            // disables the primary button. Consent given for one entry therefore does not carry
            // over to another.
            void Describe()
            {
                var selected = picker.SelectedItem as CatalogEntry;
                note.Text = selected is null ? string.Empty : TrainingDownloadNote(selected);
                facts.Text = selected is null ? string.Empty
                    : Strings.Format("Runs.Download.Facts", selected.SizeLabel, LanguageName(selected.Language), selected.Licence);
                // Only absolute https links are set, and a link without a valid URL is hidden.
                licenceLink.NavigateUri = selected is null ? null : SafeLink(selected.LicenceUrl);
                licenceLink.Visibility = licenceLink.NavigateUri is null ? Visibility.Collapsed : Visibility.Visible;
                sourceLink.NavigateUri = selected is null ? null : SafeLink(selected.SourceUrl);
                sourceLink.Visibility = sourceLink.NavigateUri is null ? Visibility.Collapsed : Visibility.Visible;
                gate.Reset();
                dialog.IsPrimaryButtonEnabled = false;
            }

            picker.SelectionChanged += (_, _) => Describe();
            Describe();
            // Checking the consent box enables Use only while an entry is selected. Unchecking it
            // disables Use again.
            confirm.Checked += (_, _) => dialog.IsPrimaryButtonEnabled = picker.SelectedItem is CatalogEntry;
            confirm.Unchecked += (_, _) => dialog.IsPrimaryButtonEnabled = false;
            dialog.Content = new ScrollViewer { Content = new StackPanel
            {
                Spacing = 10, MaxWidth = 520,
                Children =
                {
                    picker, note, facts,
                    new StackPanel { Orientation = Orientation.Horizontal, Children = { licenceLink, sourceLink } },
                    new TextBlock
                    {
                        Text = Strings["Runs.Download.Hint"], TextWrapping = TextWrapping.Wrap,
                        FontSize = 12, Foreground = ThemeSwatch.For("TextFillColorTertiaryBrush")
                    },
                    confirm,
                    gate.Hint
                }
            } };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary
                || picker.SelectedItem is not CatalogEntry selected) return;
            // Recorded before the job starts so HandleDownload knows which source list receives
            // the file.
            _downloadKind = kind;
            var generation = _download.Begin();
            try
            {
                var jobId = await _data.StartDownloadAsync(selected, ownerTag: "fine-tuning");
                _download.Bind(generation, jobId);
            }
            catch
            {
                _download.Abandon(generation);
                throw;
            }
        }
        catch (Exception exception) { Notify(InfoBarSeverity.Error, Strings["Runs.Download.Title"], Describe(exception)); }
        ApplyBusy();
    }

    /// <summary>
    /// Known dataset ids map to localised notes. An unknown id or a missing catalogue key falls
    /// back to the entry's own description.
    /// </summary>
    private string TrainingDownloadNote(CatalogEntry entry)
    {
        var key = entry.DatasetId switch
        {
            "sft-dolly-15k" => "Runs.Download.Dolly",
            "sft-alpaca" => "Runs.Download.Alpaca",
            "dpo-orca-pairs" => "Runs.Download.Orca",
            "sft-alpaca-cleaned" => "Runs.Download.AlpacaCleaned",
            "sft-wizardlm-evol-70k" => "Runs.Download.WizardLm",
            "sft-alpaca-gpt4-de" => "Runs.Download.AlpacaGpt4De",
            "dpo-hh-rlhf-helpful" => "Runs.Download.HhRlhf",
            _ => null
        };
        return key is not null && Strings.TryGet(key, out var note) ? note : entry.Description;
    }

    /// <summary>
    /// "de" looks up "Data.Language.De". An unknown code is shown in upper case, for example "xx"
    /// becomes "XX", and an empty code stays empty.
    /// </summary>
    private string LanguageName(string code) => code.Length > 0
        && Strings.TryGet("Data.Language." + char.ToUpperInvariant(code[0]) + code[1..], out var name)
        ? name : code.ToUpperInvariant();

    /// <summary>
    /// Accepts only absolute https URLs. Relative, http and malformed URLs give null.
    /// </summary>
    private static Uri? SafeLink(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null;

    /// <summary>
    /// A completed download counts only if its "path" names a file that exists. That file replaces
    /// the SFT or preference source list, depending on the remembered kind.
    /// </summary>
    private void HandleDownload(EngineEvent engineEvent)
    {
        if (engineEvent.Method == "job.completed"
            && engineEvent.Params.TryGetProperty("result", out var result)
            && result.TryGetProperty("path", out var pathNode)
            && pathNode.GetString() is { } path && File.Exists(path))
        {
            if (_downloadKind == "sft") _runs.SetSftSource([path]);
            else _runs.SetPreferenceSource([path]);
            Notify(InfoBarSeverity.Success, Strings["Runs.Download.Title"], Strings["Runs.Download.Ready"]);
        }
        else if (engineEvent.Method is "job.failed" or "job.cancelled")
        {
            Notify(InfoBarSeverity.Warning, Strings["Runs.Download.Title"], FailureMessage(engineEvent));
        }
        ApplyBusy();
    }

    private void Notify(InfoBarSeverity severity, string title, string message)
    {
        PageNotice.Severity = severity;
        PageNotice.Title = title;
        PageNotice.Message = message;
        PageNotice.IsOpen = true;
    }

    /// <summary>
    /// Adds a local-time stamp and keeps only the last 30,000 characters. At 30,050 characters the
    /// first 50 are removed. Blank lines are skipped.
    /// </summary>
    private void AppendLog(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        _log.AppendLine($"{DateTime.Now:HH:mm:ss}  {line}");
        if (_log.Length > 30_000) _log.Remove(0, _log.Length - 30_000);
        LogText.Text = _log.ToString();
    }

    /// <summary>
    /// Prefers the engine's error message for call failures and a localised text when the engine
    /// process is gone. Every other exception shows its own message.
    /// </summary>
    private string Describe(Exception exception) => exception switch
    {
        EngineCallException { Error: { } error } => error.Message,
        EngineGoneException => Strings["FineTuning.EngineUnavailable"],
        EngineStartException startException => startException.Message,
        _ => exception.Message
    };
}
