/*
 * Drives the pretraining screen: the user picks a dataset and model size, the page builds a run
 * configuration, asks the run service for a plan, and starts, cancels or resumes runs, then shows
 * progress, a loss diagnosis, GPU memory and checkpoints. Setup flows from OnLoaded through
 * RefreshDatasetsAsync and OnDatasetSelected to UpdatePlanAsync, whose success sets _planIsValid,
 * the flag that unlocks starting. Run progress arrives through the run service's RunChanged event
 * and the engine's log and out-of-memory events, so a run keeps updating the page on every visit.
 * Version counters let each async step drop results that a newer request has replaced. A polling
 * loop reads GPU telemetry between Loaded and Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Bootstrap.Gpu;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Data;
using TORBETEC.Core.Hardware;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Metrics;
using TORBETEC.Core.Models;
using TORBETEC.Core.Runs;
using TORBETEC.Core.Trace;
using TORBETEC.Core.Ui;
using TORBETEC.Engine.Client;
using TORBETEC.Engine.Client.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace TORBETEC.App.Views;

/// <summary>Sets up and watches a training run, and picks up a checkpoint later.</summary>
public sealed partial class RunsPage : Page
{
    /// <summary>
    /// Services are resolved once in the constructor from App.Services and kept for the page's
    /// lifetime.
    /// </summary>
    private readonly RunService _runs;
    private readonly DataService _data;
    private readonly EngineService _engine;
    private readonly SetupService _setup;
    private readonly NavigationService _navigation;
    /// <summary>
    /// Both lists are bound as ItemsSource in the constructor and are cleared and refilled in place
    /// rather than replaced, so the bindings keep working.
    /// </summary>
    private readonly ObservableCollection<DatasetInfo> _datasets = [];
    private readonly ObservableCollection<CheckpointInfo> _checkpoints = [];
    /// <summary>
    /// Holds the text shown in the log pane; AppendLog trims it to its last 30000 characters.
    /// </summary>
    private readonly StringBuilder _log = new();
    private readonly TrainingLossChart _lossChart;
    private readonly BusyGuard _busy;
    private readonly PageDraftBinding _draft;
    /// <summary>
    /// Set while DatasetBox is being repopulated, so that OnDatasetSelected ignores the selection
    /// changes that clearing and refilling the list cause.
    /// </summary>
    private bool _refreshingDatasets;
    /// <summary>
    /// A dataset handed over by navigation; it stays set until it is found in a listing, so a later
    /// refresh can try again if it is missing.
    /// </summary>
    private TORBETEC.Core.Data.TrainingDatasetRequest? _requestedTrainingDataset;
    /// <summary>
    /// Once a handoff has happened, the draft restore callback no longer overrides the dataset
    /// selection with the saved directory.
    /// </summary>
    private bool _explicitDatasetHandoff;
    /// <summary>
    /// Raised by each dataset refresh; a refresh whose number is no longer current discards its
    /// results after its awaits.
    /// </summary>
    private int _datasetRefreshVersion;
    /// <summary>
    /// Cancellation source for PollGpuAsync, created on Loaded and cancelled and disposed on
    /// Unloaded.
    /// </summary>
    private CancellationTokenSource? _gpuPolling;
    /// <summary>
    /// Latest GPU reading, or null when none was taken or the live run is on a CPU device.
    /// </summary>
    private GpuTelemetry? _telemetry;
    /// <summary>
    /// The config used for the memory estimate when no run is live, always with its kind set to
    /// Pretrain.
    /// </summary>
    private RunConfig? _memoryPreview;
    private int _memoryRequest;
    /// <summary>
    /// Key of the last history report, so the same restored history is not logged and announced
    /// twice.
    /// </summary>
    private string? _reportedHistoryKey;
    /// <summary>
    /// Raised by anything that changes the plan's inputs; UpdatePlanAsync compares it after each
    /// await and gives up if a newer update has begun.
    /// </summary>
    private int _planVersion;
    /// <summary>
    /// The page instance is kept between visits, so Loaded fires on every return; only the first
    /// does the full setup.
    /// </summary>
    private bool _loadedOnce;
    /// <summary>
    /// True while the advice dialog writes its suggestion into the number boxes, so those writes do
    /// not start a plan update.
    /// </summary>
    private bool _applyingAdvice;
    /// <summary>
    /// Primary device from the hardware probe on first load, passed to SuggestConfig.
    /// </summary>
    private GpuInfo? _gpu;
    /// <summary>
    /// Working configuration: created by SuggestConfig, rebuilt from the controls by
    /// UpdatePlanAsync, and adjusted again by the advice dialog, start and resume.
    /// </summary>
    private RunConfig? _config;
    /// <summary>
    /// Latest tokenizer listing, used to match the selected dataset's TokenizerId.
    /// </summary>
    private TokenizerListing _tokenizers = new();
    /// <summary>
    /// True only after a successful PlanAsync for the current plan version; it enables StartButton
    /// and is checked again in OnStart.
    /// </summary>
    private bool _planIsValid;
    /// <summary>
    /// Set while RenderTrainingDiagnosis changes the slider itself, so the slider's change handler
    /// does not render again re-entrantly.
    /// </summary>
    private bool _updatingDiagnosis;

    private void OnAllRunModels(object sender, RoutedEventArgs e) => _navigation.Navigate("models");

    private void OnDiagnosisPointChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // Only a change made by the user re-renders; changes made during rendering are ignored.
        if (!_updatingDiagnosis && _runs.PretrainRun is { } run) RenderTrainingDiagnosis(run);
    }

    private void RenderTrainingDiagnosis(ActiveRun run)
    {
        // A comparison needs a start and an end point, so fewer than two points leave only the
        // hint text.
        var points = TrainingInterpretation.ComparisonPoints(run.History.Points);
        DiagnosisSource.Text = _strings.Format(
            "Runs.History.Source",
            string.IsNullOrWhiteSpace(run.Config.Name) ? run.Config.RunId : run.Config.Name);
        ToolTipService.SetToolTip(DiagnosisSource, run.OutputDirectory);
        DiagnosisSlider.IsEnabled = points.Count >= 2;
        DiagnosisSlider.Visibility = DiagnosisSliderLabel.Visibility =
            points.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
        if (points.Count < 2)
        {
            DiagnosisText.Text = _strings["Runs.P2.NeedPoints"];
            return;
        }
        _updatingDiagnosis = true;
        // The slider picks the start index from 0 to Count-2, so the start is always before the
        // last point, which is the end; with 5 points the maximum is 3 and the end is index 4.
        DiagnosisSlider.Maximum = points.Count - 2;
        // Keeps the user's start position when the history grows and pulls it back into range if
        // the maximum is lower.
        DiagnosisSlider.Value = Math.Min(DiagnosisSlider.Value, DiagnosisSlider.Maximum);
        _updatingDiagnosis = false;
        var start = points[(int)DiagnosisSlider.Value];
        var end = points[^1];
        // The invariant format is read-only, so it is cloned before its decimal separator is
        // changed.
        var numberFormat = (NumberFormatInfo)System.Globalization.CultureInfo.InvariantCulture
            .NumberFormat.Clone();
        // Only the decimal separator follows the language; German gets a comma, every other
        // language a point.
        numberFormat.NumberDecimalSeparator = _strings.Language == "de" ? "," : ".";
        // Missing, NaN or infinite losses show as a dash; G6 keeps six significant digits, so
        // 2.3456789 becomes 2.34568.
        static string Number(double? number, NumberFormatInfo format)
            => number is { } value && double.IsFinite(value) ? value.ToString("G6", format) : "—";
        // The explanation text is looked up under "Runs.P2." plus the key that
        // TrainingInterpretation.Explain returns for the two points.
        DiagnosisText.Text =
            $"{_strings.Format("Runs.P2.Points", start.Step, end.Step)}\n" +
            $"Training-Loss: {Number(start.TrainLoss, numberFormat)} → {Number(end.TrainLoss, numberFormat)}\n" +
            $"Validation-Loss: {Number(start.ValLoss, numberFormat)} → {Number(end.ValLoss, numberFormat)}\n\n" +
            _strings["Runs.P2." + TrainingInterpretation.Explain(start, end)] + "\n\n" +
            _strings["Runs.P2.DiagnosisLimits"];
    }

    private void StartGpuMonitoring(object sender, RoutedEventArgs e)
    {
        // Cancels a loop left from an earlier Loaded, so two loops never poll at once.
        _gpuPolling?.Cancel();
        _gpuPolling = new();
        // Not awaited; the loop ends itself when its token is cancelled.
        _ = PollGpuAsync(_gpuPolling.Token);
        // Draws the estimate for the current config at once, without waiting for the first
        // telemetry reading.
        _ = RefreshMemoryPreviewAsync();
    }

    private void StopGpuMonitoring(object sender, RoutedEventArgs e)
    {
        _gpuPolling?.Cancel();
        _gpuPolling?.Dispose();
        _gpuPolling = null;
        // Raised both here and by each preview refresh.
        _memoryRequest++;
    }

    private async Task PollGpuAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The run is captured at the start of each pass so the reading can be checked
                // against the run that is current when it arrives.
                var run = _runs.PretrainRun;
                // Nothing to measure on CPU runs, and polling while a run trains steals nothing
                // from it: NVML reads never touch the device's compute engine.
                var device = run is { IsFinished: false } ? run.Prepared?.Device : null;
                // A CPU device means no telemetry; otherwise the probe runs on a worker thread so
                // the UI thread never waits on it. Without a live run the device is null and the
                // probe receives a null id.
                var telemetry = device is { IsGpu: false }
                    ? null
                    : await Task.Run(() => NvmlProbe.ReadTelemetry(device?.Uuid), token);
                // A reading that arrives after Unloaded has cancelled the token is dropped instead
                // of being drawn.
                token.ThrowIfCancellationRequested();
                // If another run took over during the reading, the result is dropped and the loop
                // reads again at once, without the one-second pause.
                if (ReferenceEquals(_runs.PretrainRun, run))
                {
                    _telemetry = telemetry;
                    RenderGpuMemory();
                    // One reading per second; cancellation makes the delay throw, and the catch
                    // below ends the loop quietly.
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Completes synchronously; callers await it only to keep their step order.
    /// </summary>
    private Task RefreshMemoryPreviewAsync()
    {
        _memoryRequest++;
        // The calculation uses only the exposed shape-setting fields. A stored non-pretraining kind
        // must not make the Pretrain view calculate an estimate for another pipeline.
        _memoryPreview = _config is null ? null : _config with { Kind = RunKind.Pretrain };
        RenderGpuMemory();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Divides by 2^30 and keeps two decimals: 3,221,225,472 bytes gives "3.00 GiB", or "3,00 GiB"
    /// in German.
    /// </summary>
    private string Gib(long bytes)
    {
        var format = (NumberFormatInfo)System.Globalization.CultureInfo.InvariantCulture.NumberFormat
            .Clone();
        format.NumberDecimalSeparator = _strings.Language == "de" ? "," : ".";
        return (bytes / 1_073_741_824.0).ToString("0.00", format) + " GiB";
    }

    private void OnMemoryLegendSizeChanged(object sender, SizeChangedEventArgs e) => ArrangeMemoryLegend();

    /// <remarks>
    /// A <c>UniformGrid</c> pins every column to the widest item at every width. The estimate
    /// lists several long dynamic values, leaving most of the badges empty and measuring the frame
    /// well beyond the pane. Recompute one to four columns instead.
    /// </remarks>
    private void ArrangeMemoryLegend()
    {
        // Column count is the width divided by 340, clamped to 1–4: 900 pixels gives 2 columns,
        // 100 gives 0 and so 1, and 2000 gives 5 and so 4.
        const double MinIdealColumn = 340;
        var columns = Math.Clamp(
            (int)(MemoryLegend.ActualWidth / MinIdealColumn),
            1,
            4);
        // The definitions are rebuilt on each call because the column count follows the current
        // width.
        MemoryLegend.ColumnDefinitions.Clear();
        MemoryLegend.RowDefinitions.Clear();
        for (var column = 0; column < columns; column++)
        {
            MemoryLegend.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
        }

        // Items fill row by row, with a new auto-height row each time the index wraps; 7 items in
        // 3 columns land in rows 0,0,0,1,1,1,2.
        for (var index = 0; index < MemoryLegend.Children.Count; index++)
        {
            if (index % columns == 0)
                MemoryLegend.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Relies on every child being a FrameworkElement; RenderGpuMemory adds a Grid per
            // legend row.
            Grid.SetColumn((FrameworkElement)MemoryLegend.Children[index], index % columns);
            Grid.SetRow((FrameworkElement)MemoryLegend.Children[index], index / columns);
        }
    }

    /// <summary>
    /// Rebuilds the stacked estimate bar, its legend and the live telemetry text from scratch; it
    /// is called by the polling loop, by preview refreshes and on theme changes.
    /// </summary>
    private void RenderGpuMemory()
    {
        // Microsoft notifies the design-time DataContext before the generated fields from
        // InitializeComponent exist. Do not permit that host transition to throw.
        if (_strings is null || MemoryLegend is null) return;
        // A live run owns the visualisation while it is in progress. The selected config is only a preview.
        var liveRun = _runs.PretrainRun is { IsFinished: false } run ? run : null;
        // A live run's config wins over the preview; with neither, the estimate area shows the
        // need-config hint.
        RunConfig? config = liveRun?.Config ?? _memoryPreview;
        // Everything from the previous render is removed first, so no segment, legend row or
        // warning survives a change of config.
        MemoryEstimateBar.Children.Clear();
        MemoryEstimateBar.ColumnDefinitions.Clear();
        MemoryLegend.Children.Clear();
        MemoryLegend.RowDefinitions.Clear();
        MemoryWarning.IsOpen = false;
        MemoryWarning.Visibility = Visibility.Collapsed;
        ToolTipService.SetToolTip(MemoryEstimateText, null);
        // An invalid model shape gets no estimate, and the bar and its frame are hidden.
        if (config is null || !config.Model.Validate().IsValid)
        {
            MemoryEstimateText.Text = _strings["Runs.Gpu.NeedConfig"];
            MemoryEstimateBar.Visibility = Visibility.Collapsed;
            MemoryEstimateFrame.Visibility = Visibility.Collapsed;
        }
        else
        {
            // The estimate supplies the byte count of each part and their total.
            var estimate = TrainingMemory.Estimate(config);
            // Name what the run does: a measure chip would read every pretraining run as one.
            var measure = _strings[$"Runs.Gpu.{config.Kind}"];
            MemoryEstimateText.Text = _strings.Format("Runs.Gpu.Estimate", measure, Gib(estimate.Total));
            MemoryEstimateBar.Visibility = Visibility.Visible;
            MemoryEstimateFrame.Visibility = Visibility.Visible;
            // Used is what everything else on the device holds, the driver included; the card total is the only fixed capacity.
            var segments = new List<(string Name, long Bytes, string Brush)>
            {
                ("Weights",     estimate.Weights,           "ArticleqBrush"),
                ("Gradients",   estimate.Gradients,         "ArticlevBrush"),
                ("Optimizer",   estimate.Optimizer,         "ArticleconceptBrush"),
                ("Activations", estimate.Activations,       "SystemFillColorCautionBrush"),
                ("Reference",   estimate.Reference,         "ArticlekBrush"),
                // Peak matmul operands, no longer resident, shown before Occupied/Free so the
                // legend names the floor effective sequence length actually raises.
                ("Workspace",   estimate.Workspace,         "TextFillColorTertiaryBrush"),
            };
            // Occupied and Free are added only for a preview with a full reading; Free is what
            // would remain after current use and the estimate.
            if (liveRun is null && _telemetry?.Total is { } capacity && _telemetry.Used is { } used)
            {
                segments.Add(("Occupied", used, "TextFillColorSecondaryBrush"));
                // Free is floored at zero. With 8 GiB capacity, 2 GiB used and a 7 GiB estimate,
                // Free is 0 and the deficit is 7 − 6 = 1 GiB, which opens the warning.
                segments.Add(("Free",
                    Math.Max(0L, capacity - used - estimate.Total), "CardBackgroundFillColorSecondaryBrush"));
                var deficit = estimate.Total - (capacity - used);
                if (deficit > 0)
                {
                    MemoryWarning.IsOpen = true;
                    MemoryWarning.Visibility = Visibility.Visible;
                    MemoryWarning.Message = _strings.Format("Runs.Gpu.Deficit", Gib(deficit));
                }
            }
            // Zero-byte parts get no bar column and no legend row.
            foreach (var segment in segments.Where(segment => segment.Bytes > 0))
            {
                var brush = ThemeSwatch.For(segment.Brush);
                // Free is filled with its background brush and outlined with a secondary text
                // brush, so its swatch stays visible against the card.
                var actualBrush = segment.Name == "Free"
                    ? ThemeSwatch.For("TextFillColorSecondaryBrush") : brush;
                var border = new Border
                {
                    Background = brush,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                var label = _strings[$"Runs.Gpu.{segment.Name}"] + ": " + Gib(segment.Bytes);
                ToolTipService.SetToolTip(border, label);
                // The chart is decorative: the returned Grid exposes no automation header, and tooltips are invisible to keyboard and screen reader users.
                AutomationProperties.SetName(border, label);
                // Each border goes into the column added next, whose star width is its byte count,
                // so segments keep their byte ratios: 1 GiB of weights beside 2 GiB of gradients
                // takes one third of the bar.
                Grid.SetColumn(border, MemoryEstimateBar.ColumnDefinitions.Count);
                MemoryEstimateBar.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(segment.Bytes, GridUnitType.Star)
                });
                MemoryEstimateBar.Children.Add(border);

                // Each legend row is a swatch, a wrapping name and a selectable value.
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new Border
                {
                    Background = brush,
                    BorderBrush = actualBrush,
                    BorderThickness = new Thickness(1),
                    Width = 12,
                    Height = 12,
                    VerticalAlignment = VerticalAlignment.Center
                });
                var name = new TextBlock
                {
                    Text = _strings[$"Runs.Gpu.{segment.Name}"],
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var value = new TextBlock
                {
                    Text = Gib(segment.Bytes),
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsTextSelectionEnabled = true
                };
                Grid.SetColumn(name, 1);
                Grid.SetColumn(value, 2);
                row.Children.Add(name);
                row.Children.Add(value);
                MemoryLegend.Children.Add(row);
            }
            // Laid out after filling, because the row placement depends on how many rows were
            // added.
            ArrangeMemoryLegend();
            AutomationProperties.SetName(MemoryEstimateBar, MemoryEstimateText.Text);
        }
        // A positive total is required, since it is the divisor of the percentage below.
        var telemetryReady = _telemetry is { Total: > 0, Used: not null };
        GpuLiveMemory.Visibility = telemetryReady ? Visibility.Visible : Visibility.Collapsed;
        // Memory in use as a percentage clamped to 0–100; 6 GiB of 8 GiB gives 75.
        GpuLiveMemory.Value = telemetryReady
            ? Math.Clamp(_telemetry!.Used!.Value * 100.0 / _telemetry.Total!.Value, 0, 100)
            : 0;
        // Values missing from the reading show as dashes.
        GpuLiveText.Text = _strings.Format(
            "Runs.Gpu.Live", _telemetry?.Name ?? "—", _telemetry?.Used is { } usedBytes ? Gib(usedBytes) : "—",
            _telemetry?.Total is { } totalBytes ? Gib(totalBytes) : "—");
        GpuSensorText.Text = _strings.Format("Runs.Gpu.Sensors",
            _telemetry?.Load is { } load ? $"{load} %" : "—",
            _telemetry?.Temperature is { } temperature ? $"{temperature} °C" : "—");
        // The load bar is hidden when the reading has no load value.
        GpuLoadBar.Visibility = _telemetry?.Load is not null ? Visibility.Visible : Visibility.Collapsed;
        GpuLoadBar.Value = _telemetry?.Load ?? 0;
        AutomationProperties.SetName(GpuLiveMemory, GpuLiveText.Text);
        AutomationProperties.SetName(GpuLoadBar, GpuSensorText.Text);
    }

    private void OnOpenData(object sender, RoutedEventArgs e)
    {
        // Leaving for the data page is refused while the engine is busy.
        if (!_engine.IsBusy) _navigation.Navigate("data");
    }

    private void OnSampleCheckpoint(object sender, RoutedEventArgs e)
    {
        // Sampling and chat both need a checkpoint that reports CanSample and an idle engine.
        if (!_engine.IsBusy && SelectedCheckpoint is { CanSample: true } checkpoint)
            _navigation.OpenCheckpoint("sample", checkpoint);
    }

    private void OnChatCheckpoint(object sender, RoutedEventArgs e)
    {
        if (!_engine.IsBusy && SelectedCheckpoint is { CanSample: true } checkpoint)
            _navigation.OpenCheckpoint("chat", checkpoint);
    }

    /// <summary>
    /// Read on each access, so a language switch applies on the next render.
    /// </summary>
    private StringCatalogue _strings => LanguageService.Current.Strings;

    public RunsPage()
    {
        InitializeComponent();
        // Marks the page to be kept for reuse; the Unloaded handler below checks this before
        // dropping its subscriptions.
        PageSession.Keep(this);
        // The minimum-delta box shows up to six decimals in compact form.
        NumberBoxFormatting.UseCompactDecimal(EarlyDeltaBox, 6);
        Course.Attach("runs");
        _runs = App.Services.GetRequiredService<RunService>();
        _data = App.Services.GetRequiredService<DataService>();
        _engine = App.Services.GetRequiredService<EngineService>();
        _setup = App.Services.GetRequiredService<SetupService>();
        _navigation = App.Services.GetRequiredService<NavigationService>();
        // Telemetry polling runs only while the page is in the tree.
        Loaded += StartGpuMonitoring;
        Unloaded += StopGpuMonitoring;
        // Segment brushes are looked up through ThemeSwatch when drawing, so a theme change
        // redraws the bar.
        ActualThemeChanged += (_, _) => RenderGpuMemory();
        DatasetBox.ItemsSource = _datasets;
        CheckpointList.ItemsSource = _checkpoints;
        CheckpointList.SelectionChanged += OnCheckpointSelected;
        _lossChart = new(this, LossPlot, PlotEmpty);
        // The guard watches the listed controls and calls UpdateControls when it refreshes;
        // CancelButton is the control that stops the job.
        _busy = new BusyGuard(_engine, "runs", UpdateControls)
            .Watch(DatasetBox, PresetBox, StepsBox, MicroBatchBox, StartButton, OpenDataButton,
                SampleCheckpointButton, ChatCheckpointButton, ResumeButton, InspectButton,
                DeleteCheckpointButton, TargetTokensBox, EarlyStopBox, EarlyPatienceBox, EarlyDeltaBox)
            .StopWith(CancelButton);
        _engine.EngineEventReceived += OnEngineEvent;
        _engine.BusyChanged += OnBusyChanged;
        _runs.RunChanged += OnRunChanged;
        // Unsubscribing before the page had left broke the running-run display on the way
        // back: the page kept the instance (frame cache) but missed State, Log and Checkpoint
        // events, so controls stayed disabled and the plot empty until a fresh Metrics event.
        Unloaded += (_, _) =>
        {
            if (PageSession.IsKept(this)) return;
            _engine.EngineEventReceived -= OnEngineEvent;
            _engine.BusyChanged -= OnBusyChanged;
            _runs.RunChanged -= OnRunChanged;
        };
        // Saves the listed controls plus the selected dataset directory; on restore the dataset is
        // matched by directory without regard to case.
        _draft = App.Services.GetRequiredService<DraftRecoveryService>().Bind(
            "runs",
            [PresetBox, StepsBox, MicroBatchBox, TargetTokensBox, EarlyStopBox, EarlyPatienceBox, EarlyDeltaBox],
            () => new Dictionary<string, string>
            {
                ["dataset_dir"] = (DatasetBox.SelectedItem as DatasetInfo)?.Directory ?? ""
            },
            extras =>
            {
                // An explicit handoff from navigation wins over the directory saved in the draft.
                if (!_explicitDatasetHandoff &&
                    extras.TryGetValue("dataset_dir", out var datasetDirectory) &&
                    !string.IsNullOrWhiteSpace(datasetDirectory))
                {
                    DatasetBox.SelectedItem = _datasets.FirstOrDefault(dataset =>
                        string.Equals(dataset.Directory, datasetDirectory, StringComparison.OrdinalIgnoreCase));
                }
            });
        Loaded += OnLoaded;
    }

    private void OnBusyChanged(object? sender, EngineJob job) => ApplyBusy();
    /// <summary>
    /// Shows the banner when the engine is busy for another page, then refreshes the guarded
    /// controls and the status pill.
    /// </summary>
    private void ApplyBusy() { BusyNotice.Message = _busy.ElsewhereNotice() ?? string.Empty; BusyNotice.IsOpen = _busy.IsElsewhere; _busy.Refresh(); ApplyStatus(); }

    /// <summary>
    /// The pill reflects whether the engine is busy, which page owns the job, and the current run's
    /// phase.
    /// </summary>
    private void ApplyStatus() =>
        RunStatus.Show(StatusPillState.For(_engine.Status.State == EngineState.Busy, _engine.CurrentJob?.OwnerTag,
            "runs", _runs.PretrainRun?.Phase));

    private void UpdateControls()
    {
        // Inputs are enabled here without conditions; only the start and checkpoint buttons depend
        // on state.
        DatasetBox.IsEnabled = true;
        OpenDataButton.IsEnabled = true;
        PresetBox.IsEnabled = true;
        StepsBox.IsEnabled = true;
        MicroBatchBox.IsEnabled = true;
        TargetTokensBox.IsEnabled = true;
        EarlyStopBox.IsEnabled = true;
        EarlyPatienceBox.IsEnabled = true;
        EarlyDeltaBox.IsEnabled = true;
        // The own busyness does not enter here: a run being in flight replaces the plan panel,
        // so the start button stays out of reach for the run's duration.
        StartButton.IsEnabled = _planIsValid;
        var selected = SelectedCheckpoint;
        InspectButton.IsEnabled = selected is not null;
        // Resume needs a checkpoint that can resume, and sample and chat need one that can sample.
        ResumeButton.IsEnabled = selected?.CanResume == true;
        DeleteCheckpointButton.IsEnabled = selected is not null;
        SampleCheckpointButton.IsEnabled = selected?.CanSample == true;
        ChatCheckpointButton.IsEnabled = selected?.CanSample == true;
    }

    private void ShowPipeline(DatasetInfo dataset, TokenizerInfo tokenizer, long parameters)
    {
        PipelineData.Value = dataset.DisplayName;
        // N0 groups the file count in thousands with the current culture's separators.
        PipelineSources.Value = dataset.Source.FileCount.ToString("N0");
        PipelineTokenizer.Value = tokenizer.DisplayName;
        PipelineVocab.Value = MetricFormat.Compact(tokenizer.VocabSize);
        PipelineModel.Value = MetricFormat.Compact(parameters);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // On a return visit the page is the kept instance, so only the chart, busy state and
        // dataset list are refreshed, keeping the current selection.
        if (_loadedOnce)
        {
            _lossChart.Refresh();
            ApplyBusy();
            await RefreshDatasetsAsync(preserve: true);
            return;
        }
        _loadedOnce = true;
        // Hardware is probed once, on the first load.
        _gpu = _setup.ProbeHardware().PrimaryDevice;
        ApplyBusy();
        // Reattaching to a run comes before the dataset listing; the draft is restored after it,
        // so the saved directory can be matched against the filled list.
        Restore();
        await RefreshDatasetsAsync();
        _draft.Restore();
    }

    /// <remarks>
    /// Reattaches to a run that is still going or has just finished, so navigating away and back
    /// does not restart a GPU load for nothing or lose the result.
    /// </remarks>
    private void Restore()
    {
        var run = _runs.PretrainRun;
        if (run is null) return;
        _lossChart.Restore(run.History.Points);
        ApplyState(run);
        ApplyMetrics(run, plot: false);
        ShowCheckpoints(run.Checkpoints);
        if (run.IsFinished) Finish(run, EndingFor(run));
        else
        {
            ApplyBusy();
            AppendLog($"Reattached to {run.Config.Name}, which is still running.");
        }
        ReportRestoredHistory(run);
    }

    private void ReportRestoredHistory(ActiveRun run)
    {
        // Combines run id, observed point count and any problem kind and line, so a report is
        // logged once per distinct history state and not again on each return to the page.
        var key = $"{run.Config.RunId}:{run.History.TotalObserved}:{run.HistoryProblem?.Kind}:{run.HistoryProblem?.Line}";
        if (_reportedHistoryKey == key) return;
        _reportedHistoryKey = key;
        if (run.History.TotalObserved > 0)
        {
            AppendLog(_strings.Format("Runs.History.Restored",
                run.History.TotalObserved.ToString("N0"),
                run.History.Latest?.Step.ToString("N0") ?? "—"));
        }
        if (run.HistoryProblem is { } problem)
        {
            // Oversized and invalid-line problems get their own texts; any other kind shows its
            // detail.
            var detail = problem.Kind switch
            {
                "too_large" => _strings["Runs.History.TooLarge"],
                "invalid_line" => _strings.Format("Runs.History.InvalidLine",
                    problem.Line?.ToString("N0") ?? "—"),
                _ => _strings.Format("Runs.History.ReadFailed", problem.Detail)
            };
            Notify(InfoBarSeverity.Warning, _strings["Runs.History.LoadProblemTitle"], detail);
        }
    }

    private async Task RefreshDatasetsAsync(bool preserve = false)
    {
        // Taken before any await, so later awaits can tell whether a newer refresh has started.
        var version = ++_datasetRefreshVersion;
        // A navigation handoff clears the selection under the refresh guard, invalidates the plan
        // and shows a loading text until the list arrives.
        if (_navigation.TakeTrainingDatasetRequest() is { } request)
        {
            _explicitDatasetHandoff = true;
            _requestedTrainingDataset = request;
            _refreshingDatasets = true;
            DatasetBox.SelectedItem = null;
            _refreshingDatasets = false;
            _config = null;
            _planIsValid = false;
            _planVersion++;
            PlanText.Text = _strings.Format("Runs.LoadingRequestedDataset", request.Name);
            PipelineData.Value = PipelineTokenizer.Value = PipelineSources.Value =
                PipelineVocab.Value = PipelineModel.Value = "—";
            ApplyBusy();
        }
        try
        {
            // Both listings are awaited before the version check, so a newer refresh started in
            // between makes this one return without touching the page.
            var datasets = await _data.ListDatasetsAsync();
            var tokenizers = await _data.ListTokenizersAsync();
            if (version != _datasetRefreshVersion) return;
            _tokenizers = tokenizers;
            // The selected directory is read before Clear, which also clears the selection.
            var selected = preserve ? (DatasetBox.SelectedItem as DatasetInfo)?.Directory : null;
            // The guard stays on while the list is rebuilt, since clearing and adding fire
            // SelectionChanged.
            _refreshingDatasets = true;
            _datasets.Clear();
            foreach (var dataset in datasets.Datasets) _datasets.Add(dataset);
            if (_requestedTrainingDataset is { } requestedDataset)
            {
                // If the requested dataset is not in the list, the request is kept so the next
                // refresh can try again.
                DatasetBox.SelectedItem = requestedDataset.Resolve(_datasets);
                _planIsValid = false;
                _planVersion++;
                _refreshingDatasets = false;
                if (DatasetBox.SelectedItem is null)
                {
                    PlanText.Text = _strings.Format("Runs.RequestedDatasetMissing", requestedDataset.Name);
                    DatasetWarning.Text = PlanText.Text;
                    DatasetWarning.Visibility = Visibility.Visible;
                    ApplyBusy();
                }
                else
                {
                    _requestedTrainingDataset = null;
                    // SelectionChanged already suppressed this population; run the normal
                    // selection path exactly once, after the marker has been cleared.
                    OnDatasetSelected(DatasetBox, null!);
                }
            }
            else if (selected is not null)
            {
                // The previous selection is matched by exact directory string.
                DatasetBox.SelectedItem = _datasets.FirstOrDefault(d => d.Directory == selected);
                // The plan is dropped if the dataset or its tokenizer has gone; otherwise the
                // existing plan stays valid.
                if (DatasetBox.SelectedItem is null || SelectedTokenizer() is null)
                {
                    _planIsValid = false;
                    _config = null;
                    _planVersion++;
                }
                _refreshingDatasets = false;
                ApplyBusy();
            }
            else if (_datasets.Count > 0)
            {
                // The guard is released before selecting the first dataset, so the selection
                // handler runs and builds a config for it.
                _refreshingDatasets = false;
                DatasetBox.SelectedIndex = 0;
            }
            else
            {
                // With no datasets there is no config and no plan, only the hint to create one.
                _planIsValid = false;
                _config = null;
                _planVersion++;
                PlanText.Text = _strings["Runs.NoDatasetYet"];
                ApplyBusy();
            }
        }
        catch (Exception exception) when (
            exception is EngineCallException or EngineGoneException or EngineStartException)
        {
            // A failure from a refresh that is no longer current is ignored.
            if (version != _datasetRefreshVersion) return;
            PlanText.Text = Describe(exception);
            _planIsValid = false;
            _planVersion++;
            ApplyBusy();
        }
        finally { if (version == _datasetRefreshVersion) _refreshingDatasets = false; }
    }

    private TokenizerInfo? SelectedTokenizer()
    {
        if (DatasetBox.SelectedItem is not DatasetInfo dataset) return null;
        // Returns null when no dataset is selected or no listed tokenizer has the dataset's
        // TokenizerId.
        return _tokenizers.Tokenizers.FirstOrDefault(t => t.TokenizerId == dataset.TokenizerId);
    }

    private async void OnDatasetSelected(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes caused by repopulating the list are ignored.
        if (_refreshingDatasets) return;
        // Schedules a draft save of the new selection.
        _draft.Schedule();
        _planVersion++;
        _planIsValid = false;
        var dataset = DatasetBox.SelectedItem as DatasetInfo;
        if (dataset is null) { ApplyBusy(); return; }
        _requestedTrainingDataset = null;
        var tokenizer = SelectedTokenizer();
        // Without its tokenizer the dataset cannot be planned: the warning names the missing id
        // and start is disabled.
        if (tokenizer is null)
        {
            DatasetWarning.Text = _strings.Format("Runs.TokenizerMissing", dataset.TokenizerId);
            DatasetWarning.Visibility = Visibility.Visible;
            StartButton.IsEnabled = false;
            return;
        }
        // A dataset without a validation split shows a warning but can still be used.
        DatasetWarning.Visibility = dataset.HasValidation ? Visibility.Collapsed : Visibility.Visible;
        if (!dataset.HasValidation) DatasetWarning.Text = _strings["Runs.NoValidation"];
        // The suggested config from dataset, tokenizer and GPU sets the micro batch and preset;
        // the final UpdatePlanAsync has the newest plan version, so it replaces any update started
        // by these control changes.
        _config = _runs.SuggestConfig(dataset, tokenizer, _gpu);
        MicroBatchBox.Value = _config.Optimizer.MicroBatchSize;
        SelectPresetFor(_config.Model);
        await UpdatePlanAsync();
    }

    private void SelectPresetFor(ModelConfig model)
    {
        // Chooses by parameter count: up to 5 million is tiny, up to 80 million small, and larger
        // gpt2_small; 30 million gives small. Without an item tagged with the preset, the
        // selection stays as it is.
        var preset = model.ParameterCount switch
        {
            <= 5_000_000 => "tiny",
            <= 80_000_000 => "small",
            _ => "gpt2_small"
        };
        foreach (var item in PresetBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag as string == preset) { PresetBox.SelectedItem = item; return; }
        }
    }

    private void OnConfigValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // Ignored while the advice dialog writes its suggestion into the boxes.
        if (!_applyingAdvice) _ = UpdatePlanAsync();
    }
    private void OnConfigChanged(object sender, SelectionChangedEventArgs e) => _ = UpdatePlanAsync();

    private async Task UpdatePlanAsync()
    {
        // Incremented at once, so an older update still awaiting sees a different version and
        // stops.
        var planVersion = ++_planVersion;
        _planIsValid = false;
        if (_config is null || DatasetBox.SelectedItem is not DatasetInfo dataset) return;
        ApplyBusy();
        var tokenizer = SelectedTokenizer();
        // Without a tokenizer the plan simply stays invalid.
        if (tokenizer is null) return;
        // A missing selection or an unknown tag falls back to the small model.
        var model = (PresetBox.SelectedItem as ComboBoxItem)?.Tag as string switch
        {
            "gpt2_small" => ModelConfig.Gpt2Small,
            "tiny" => ModelConfig.Tiny,
            _ => ModelConfig.Small
        };
        // Rebuilt from the controls: vocab from the tokenizer, micro batch at least 1, target
        // tokens 524,288 when the box is empty, and warmup steps/50 with a floor of 1, so 5000
        // steps give 100 and 20 give 1.
        _config = _config with
        {
            Model = model with { VocabSize = tokenizer.VocabSize },
            Optimizer = _config.Optimizer with
            {
                MaxSteps = (int)StepsBox.Value,
                MicroBatchSize = Math.Max(1, (int)MicroBatchBox.Value),
                TargetTokensPerStep = double.IsFinite(TargetTokensBox.Value)
                    ? Math.Max(1, (int)TargetTokensBox.Value) : 524_288,
                WarmupSteps = Math.Max(1, (int)StepsBox.Value / 50)
            }
        };
        // Validated and captured before the await, so an edit during the await cannot change which
        // config is planned.
        var validation = _config.Validate();
        var configForPlan = _config;
        await RefreshMemoryPreviewAsync();
        if (planVersion != _planVersion) return;
        if (!validation.IsValid)
        {
            // Each validation error is shown on its own line.
            PlanText.Text = string.Join(Environment.NewLine, validation.Errors.Select(error => error.ToString()));
            _planIsValid = false;
            ApplyBusy();
            return;
        }
        try
        {
            // A null plan leaves the previous text and keeps the plan invalid.
            var plan = await _runs.PlanAsync(configForPlan);
            if (planVersion != _planVersion) return;
            if (plan is null) return;
            // Passes over the data are planned tokens divided by training tokens: 1 billion
            // planned over 250 million gives 4.0; the count is 0 when the dataset reports no
            // training tokens.
            var passes = dataset.Train is { TokenCount: > 0 } ? (double)plan.TotalTokens / dataset.Train.TokenCount : 0;
            PlanText.Text = LabelledLines.Format([
                ("parameters", $"{plan.ParameterMillions:0.#} M ({plan.OptimizerStateGigabytes:0.00} GB of optimizer state)"),
                ("per step", $"{plan.EffectiveTokensPerStep:N0} tokens, {plan.GradientAccumulationSteps} accumulation step(s) of {plan.TokensPerMicroStep:N0}"),
                ("whole run", $"{plan.TotalBillionTokens:0.###} B tokens over {plan.MaxSteps:N0} steps " +
                              $"({passes:0.#} passes over this dataset)"),
                ("precision", plan.Precision)
            ]);
            ShowPipeline(dataset, tokenizer, plan.Parameters);
            // Start is enabled only through this success path, by the ApplyBusy call that follows.
            _planIsValid = true;
        }
        catch (Exception exception) when (
            exception is EngineCallException or EngineGoneException or EngineStartException)
        {
            if (planVersion != _planVersion) return;
            PlanText.Text = Describe(exception);
            _planIsValid = false;
        }
        finally { ApplyBusy(); }
    }

    private async void OnStart(object sender, RoutedEventArgs e)
    {
        // Checks again what the button's state implies, since the state can change between
        // enabling and clicking.
        if (!_planIsValid || _engine.IsBusy || _config is null || DatasetBox.SelectedItem is not DatasetInfo dataset) return;
        var tokenizer = SelectedTokenizer();
        if (tokenizer is null) return;
        StartButton.IsEnabled = false;
        RunNotice.IsOpen = false;
        ResetPlot();
        _log.Clear();
        LogText.Text = string.Empty;
        try
        {
            // Each start gets a new id, 32 hex digits without hyphens in the "n" format.
            _config = _config with { RunId = Guid.NewGuid().ToString("n") };
            // The advice step may cancel the start or rewrite _config, so the start call reads
            // _config only afterwards.
            if (!await ConfirmTrainingAdviceAsync(dataset.Train?.TokenCount ?? 0,
                    dataset.Validation?.TokenCount ?? 0)) return;
            await _runs.StartPretrainAsync(_config, dataset, tokenizer, null);
            // Shown until the run's own state events replace it.
            PhaseText.Text = _strings["Runs.Starting"];
        }
        catch (Exception exception)
        {
            // Any exception from the advice step or the start ends up in the notice.
            Notify(InfoBarSeverity.Error, "Could not start the run", Describe(exception));
        }
        finally { ApplyBusy(); }
    }

    private async void OnCancel(object sender, RoutedEventArgs e)
    {
        // Disabled at once so a second click cannot send another cancel; ApplyBusy sets it again
        // afterwards.
        CancelButton.IsEnabled = false;
        PhaseText.Text = _strings["Runs.Stopping"];
        try { await _runs.CancelAsync(); }
        catch (Exception exception) when (
            exception is EngineCallException or EngineGoneException)
        {
            Notify(InfoBarSeverity.Warning, "Could not stop the run", Describe(exception));
        }
        finally { ApplyBusy(); }
    }

    private async Task<bool> ConfirmTrainingAdviceAsync(long tokens, long validation, int? examples = null)
    {
        // Refuses when the engine has picked up other work since the click.
        if (_config is null || _engine.IsBusy) return false;
        // Early stopping watches validation loss, so it cannot start without validation tokens.
        if (EarlyStopBox.IsChecked == true && validation <= 0)
        {
            Notify(InfoBarSeverity.Warning,
                _strings["Runs.Advice.EarlyStop"], _strings["Runs.Advice.NoValidation"]);
            return false;
        }
        // An empty patience or delta box, whose value is NaN, cancels the start without a message.
        if (!double.IsFinite(EarlyPatienceBox.Value) || !double.IsFinite(EarlyDeltaBox.Value))
        {
            return false;
        }
        // Patience 0 turns early stopping off; the minimum delta goes through EditableDecimal with
        // six decimals.
        _config = _config with
        {
            Optimizer = _config.Optimizer with
            {
                EarlyStoppingPatience = EarlyStopBox.IsChecked == true
                    ? (int)EarlyPatienceBox.Value : 0,
                EarlyStoppingMinDelta = ExternalInputNumbers.EditableDecimal(
                    EarlyDeltaBox.Value, 6)
            }
        };
        // Without a warning the start continues with the config as it is.
        if (!TrainingAdvice.NeedsWarning(
                tokens, validation, _config.EffectiveTokensPerStep, examples)) return true;
        // The suggestion depends on the training token count and the model's block size.
        var suggestion = TrainingAdvice.Suggest(tokens, _config.Model.BlockSize);
        var body = _strings.Format(
            "Runs.Advice.SmallBody",
            tokens.ToString("N0"),
            examples?.ToString("N0") ?? "—",
            _config.Optimizer.MaxSteps.ToString("N0"),
            _config.EffectiveTokensPerStep.ToString("N0"),
            suggestion.Steps, suggestion.TargetTokens);
        if (validation <= 0) body += "\n\n" + _strings["Runs.Advice.NoValidation"];
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = _strings["Runs.Advice.SmallTitle"],
            Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, MaxWidth = 480 },
            PrimaryButtonText = _strings["Runs.Advice.UseSuggestion"],
            SecondaryButtonText = _strings["Runs.Advice.Keep"],
            CloseButtonText = _strings["Common.Cancel"],
            DefaultButton = ContentDialogButton.Close
        };
        var result = await dialog.ShowAsync();
        // Closing the dialog cancels; so does an engine that became busy while it was open.
        if (result == ContentDialogResult.None || _engine.IsBusy) return false;
        if (result == ContentDialogResult.Primary)
        {
            // Warmup is min(5, steps/10), evaluation every steps/10 and checkpoints every steps/2,
            // each at least 1 except warmup: 200 steps give 5, 20 and 100; 30 steps give 3, 3 and
            // 15.
            _config = _config with
            {
                Optimizer = _config.Optimizer with
                {
                    MaxSteps = suggestion.Steps,
                    MicroBatchSize = suggestion.MicroBatch,
                    TargetTokensPerStep = suggestion.TargetTokens,
                    WarmupSteps = Math.Min(5, suggestion.Steps / 10),
                    EvalEverySteps = Math.Max(1, suggestion.Steps / 10),
                    CheckpointEverySteps = Math.Max(1, suggestion.Steps / 2)
                }
            };
            // Without the flag, writing the boxes would start UpdatePlanAsync, which rebuilds
            // warmup as steps/50 from the boxes and marks the plan invalid.
            _applyingAdvice = true;
            try
            {
                StepsBox.Value = suggestion.Steps;
                MicroBatchBox.Value = suggestion.MicroBatch;
                TargetTokensBox.Value = suggestion.TargetTokens;
            }
            finally { _applyingAdvice = false; }
        }
        // Both the suggestion and keeping the settings continue the start.
        return true;
    }

    private CheckpointInfo? SelectedCheckpoint => CheckpointList.SelectedItem as CheckpointInfo;

    private void ShowCheckpoints(IEnumerable<CheckpointInfo> checkpoints)
    {
        // The source belongs to the run, which may have ended while the checkpoints are still on
        // disk, and it is the one thing that cannot be rediscovered once the list empties.
        ToolTipService.SetToolTip(CheckpointRunSource, _runs.PretrainRun?.OutputDirectory);
        CheckpointRunSource.Text = _runs.PretrainRun is { } detailsRun
            ? _strings.Format("Runs.History.Source",
                string.IsNullOrWhiteSpace(detailsRun.Config.Name)
                    ? detailsRun.Config.RunId : detailsRun.Config.Name)
            : _strings["Runs.History.NoRun"];
        // Clearing the list also clears its selection, so the selected checkpoint is remembered
        // by id and chosen again once the list is filled.
        var selected = SelectedCheckpoint?.CheckpointId;
        _checkpoints.Clear();
        foreach (var checkpoint in checkpoints) _checkpoints.Add(checkpoint);
        if (selected is not null)
            CheckpointList.SelectedItem =
                _checkpoints.FirstOrDefault(c => c.CheckpointId == selected);
        CheckpointEmpty.Visibility = _checkpoints.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Total size in MiB with one decimal: checkpoints totalling 157,286,400 bytes show as 150.
        var total = _checkpoints.Sum(c => c.SizeBytes);
        CheckpointSummary.Text = _checkpoints.Count == 0
            ? _strings["Runs.Checkpoints.Intro"]
            : _strings.Format("Runs.Checkpoints.Summary", _checkpoints.Count, (total / 1_048_576.0).ToString("0.#"));
        // Refreshes the guard, whose UpdateControls enables the checkpoint buttons for the new
        // selection.
        UpdateCheckpointButtons();
    }

    private void UpdateCheckpointButtons() => ApplyBusy();
    private void OnCheckpointSelected(object sender, SelectionChangedEventArgs e)
    {
        // Hides the details of the previously inspected checkpoint.
        CheckpointDetailText.Visibility = Visibility.Collapsed;
        UpdateCheckpointButtons();
    }

    private async void OnRefreshCheckpoints(object sender, RoutedEventArgs e) => await RefreshCheckpointsAsync();

    private async Task RefreshCheckpointsAsync()
    {
        // The run being watched comes before the config: the page is reachable while a run is in
        // flight, and the two can name different runs (different RunId or different directory).
        var runId = _runs.PretrainRun?.Config.RunId ?? _config?.RunId;
        // Without a run id there is nothing to list, and the empty state is shown.
        if (string.IsNullOrEmpty(runId)) { ShowCheckpoints(Array.Empty<CheckpointInfo>()); return; }
        try
        {
            var listing = await _runs.ListCheckpointsAsync(runId);
            ShowCheckpoints(listing?.Checkpoints ?? Array.Empty<CheckpointInfo>());
        }
        catch (Exception exception) when (exception is EngineCallException or EngineGoneException or EngineStartException)
        {
            Notify(InfoBarSeverity.Warning, "Could not read the checkpoints", Describe(exception));
        }
    }

    private async void OnInspectCheckpoint(object sender, RoutedEventArgs e)
    {
        if (SelectedCheckpoint is not { } checkpoint) return;
        try
        {
            // A null answer leaves the details hidden.
            if (await _runs.InspectCheckpointAsync(checkpoint) is not { } details) return;
            var rows = new List<(string, string)>
            {
                ("directory", details.Directory),
                ("step", details.Step.ToString("N0")),
                ("written", CheckpointReason.Describe(checkpoint.Reason)),
                ("resume", details.CanResume ? "yes, optimizer state included" : "weights only")
            };
            // One row per file, with its size in MB to one decimal.
            rows.AddRange(details.Files.Select(file => ("file", $"{file.Name} ({file.SizeBytes / 1_048_576.0:0.#} MB)")));
            CheckpointDetailText.Text = LabelledLines.Format(rows);
            CheckpointDetailText.Visibility = Visibility.Visible;
        }
        catch (Exception exception) when (exception is EngineCallException or EngineGoneException or EngineStartException)
        {
            Notify(InfoBarSeverity.Warning, "Could not read that checkpoint", Describe(exception));
        }
    }

    private async void OnDeleteCheckpoint(object sender, RoutedEventArgs e)
    {
        if (SelectedCheckpoint is not { } checkpoint) return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = _strings.Format("Runs.Delete.Title", checkpoint.Step.ToString("N0")),
            Content = checkpoint.IsBest
                ? _strings["Runs.Delete.BestBody"]
                : _strings["Runs.Delete.Body"],
            PrimaryButtonText = _strings["Common.Delete"],
            CloseButtonText = _strings["Common.Keep"],
            DefaultButton = ContentDialogButton.Close
        };
        // Only the primary button deletes; Keep and Escape leave the checkpoint.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        try
        {
            await _runs.DeleteCheckpointAsync(checkpoint);
            // The list is read again so the deleted entry and the size summary update.
            await RefreshCheckpointsAsync();
        }
        catch (Exception exception) when (exception is EngineCallException or EngineGoneException or EngineStartException)
        {
            Notify(InfoBarSeverity.Error, "Could not delete that checkpoint", Describe(exception));
        }
    }

    private async void OnResume(object sender, RoutedEventArgs e)
    {
        if (SelectedCheckpoint is not { } checkpoint || _config is null ||
            DatasetBox.SelectedItem is not DatasetInfo dataset || SelectedTokenizer() is not { } tokenizer) return;
        // A checkpoint at or beyond the configured step count leaves nothing to train: with 1000
        // steps, a checkpoint at step 1000 is refused.
        if (_config.Optimizer.MaxSteps <= checkpoint.Step)
        {
            Notify(InfoBarSeverity.Warning, _strings["Runs.NothingLeft"],
                _strings.Format("Runs.NothingLeftBody", checkpoint.Step.ToString("N0"), _config.Optimizer.MaxSteps.ToString("N0")));
            return;
        }
        ResumeButton.IsEnabled = false;
        RunNotice.IsOpen = false;
        ResetPlot();
        try
        {
            // The resumed run keeps the checkpoint's run id.
            _config = _config with { RunId = checkpoint.RunId };
            var run = await _runs.ResumeAsync(checkpoint, _config, dataset, tokenizer);
            ApplyBusy();
            AppendLog(_strings.Format("Runs.Resuming", checkpoint.CheckpointId, checkpoint.Step.ToString("N0")));
            // Reports the history that the resumed run loaded.
            ReportRestoredHistory(run);
        }
        catch (Exception exception)
        {
            // After a failure the buttons are refreshed, re-enabling resume for the selection.
            UpdateCheckpointButtons();
            Notify(InfoBarSeverity.Error, "Could not resume", Describe(exception));
        }
    }

    private void OnEngineEvent(object? sender, TORBETEC.Engine.Client.Protocol.EngineEvent engineEvent)
    {
        // Log lines count only when their job id is the current pretraining run's id.
        if (engineEvent.Method == "log" && engineEvent.JobId == _runs.PretrainRun?.RunId &&
            engineEvent.Params.TryGetProperty("message", out var message))
        {
            AppendLog(message.GetString() ?? string.Empty);
        }
        else if (engineEvent.Method == "run.oom" && engineEvent.JobId == _runs.PretrainRun?.RunId
                 && engineEvent.ParamsAs<RunOomEvent>() is { } oom)
        {
            Notify(InfoBarSeverity.Warning,
                oom.BudgetPreserved ? _strings["Runs.OomPreserved"] : _strings["Runs.OomMoved"],
                oom.Message);
            AppendLog(oom.Message);
            // The micro batch box takes the size the run fell back to after running out of memory.
            MicroBatchBox.Value = oom.MicroBatchSize;
        }
    }

    /// <summary>The run's events, routed by the service so they reach every visit to this page.</summary>
    private void OnRunChanged(object? sender, RunChange change)
    {
        var run = change.Run;
        // Runs of other kinds are ignored by this page.
        if (run.Config.Kind != RunKind.Pretrain) return;
        switch (change.Method)
        {
            case "run.state": ApplyState(run); ApplyStatus(); break;
            case "run.metrics": ApplyMetrics(run); break;
            case "run.checkpoint":
                ShowCheckpoints(run.Checkpoints);
                // Names the first entry in the run's checkpoint list and marks it if it is the
                // best so far.
                AppendLog("Wrote " + (run.Checkpoints.FirstOrDefault()?.CheckpointId ?? "a checkpoint") +
                    (run.Checkpoints.FirstOrDefault()?.IsBest == true ? " (best so far)." : "."));
                break;
        }
        // IsTerminal rather than drain_complete here too, so the two writers of the ending can
        // no longer disagree about what a result means.
        if (change.IsTerminal)
        {
            Finish(run, EndingFor(run));
            if (run.Failure is { } failure) Notify(InfoBarSeverity.Error, _strings["Runs.RunFailed"], failure);
        }
    }

    /// <summary>Words for the run's outcome that do not claim it finished on schedule.</summary>
    private string EndingFor(ActiveRun? run) => run switch
    {
        { Result.StopReason: "validation_plateau" } => _strings["Runs.Advice.EarlyStopped"],
        { Failure: { } failure } => failure,
        { Phase: "cancelled" } => _strings["Runs.Ending.Cancelled"],
        _ => _strings["Runs.Ending.Finished"]
    };

    private void ApplyState(ActiveRun run)
    {
        RunPanel.Trailing = run.Config.Name;
        // The phase message is preferred over the bare phase name.
        PhaseText.Text = run.PhaseMessage ?? run.Phase;
        // Phases not listed use the glyph that Finish shows for a run without failure.
        PhaseIcon.Glyph = run.Phase switch
        {
            "running" => "\uE768",
            "validating" => "\uE9D9",
            "preparing" or "prepared" => "\uE895",
            _ => "\uE73E"
        };
        // Once the run is prepared, its real parameter count and device details replace the
        // planned values.
        if (run.Prepared is { } prepared)
        {
            PipelineModel.Value = MetricFormat.Compact(prepared.Parameters);
            DetailText.Text = LabelledLines.Format(PreparedRows(prepared));
        }
    }

    /// <summary>
    /// Rows for the details panel; without a measured peak the run is described as a CPU run.
    /// </summary>
    private static List<(string, string)> PreparedRows(RunStateEvent prepared) =>
    [
        ("device", $"{prepared.Device?.Name ?? "unknown"} ({prepared.Dtype})"),
        ("parameters", $"{prepared.Parameters:N0}"),
        ("data", $"{prepared.TrainTokens:N0} training tokens, {prepared.ValTokens:N0} for validation"),
        ("per step", $"{prepared.EffectiveTokensPerStep:N0} tokens in {prepared.GradientAccumulationSteps} accumulation step(s)"),
        ("peak", prepared.PeakTflops is { } peak ? $"{peak:0.#} TFLOP/s measured on this card" : "not measured (CPU run)")
    ];

    private void ApplyMetrics(ActiveRun run, bool plot = true)
    {
        // The diagnosis is drawn even before any metric event exists.
        RenderTrainingDiagnosis(run);
        // The low-loss plateau advice is shown only while the run is still going.
        LossAdvice.IsOpen = !run.IsFinished &&
            TrainingAdvice.LowLossPlateau(run.History.Points.Select(p => p.TrainLoss));
        // Without any metrics yet, the cards keep their current values.
        if (run.Latest is not { } latest) return;
        RunProgress.Value = latest.Progress;
        StepValue.Value = latest.Step.ToString("N0");
        TrainLossValue.Value = MetricFormat.TrainLoss(latest.TrainLoss);
        // Full precision behind the rounded value, so the exact number the JSONL log holds
        // stays reachable without leaving the card.
        ToolTipService.SetToolTip(TrainLossValue, latest.TrainLoss?.ToString("G8"));
        // Falls back to the best validation loss when the latest event has none.
        ValLossValue.Value = MetricFormat.OptionalLoss(latest.ValLoss ?? latest.BestValLoss);
        LearningRateValue.Value = MetricFormat.LearningRate(latest.LearningRate);
        ThroughputValue.Value = MetricFormat.Throughput(latest.TokensPerSecond);
        ElapsedValue.Value = MetricFormat.Duration(latest.ElapsedSeconds);
        // The step text gains ETA, utilisation and out-of-memory suffixes only when each value is
        // present.
        PhaseText.Text = _strings.Format("Runs.Phase.Step", latest.Step.ToString("N0"), latest.MaxSteps.ToString("N0")) +
            (latest.EtaSeconds is { } eta ? _strings.Format("Runs.Phase.EtaSuffix", MetricFormat.Duration(eta)) : string.Empty) +
            (latest.Utilisation is { } utilisation ? _strings.Format("Runs.Phase.UtilisationSuffix", utilisation.ToString("P0")) : string.Empty) +
            (run.OutOfMemoryEvents > 0 ? _strings.Format("Runs.Phase.MemorySuffix", run.OutOfMemoryEvents) : string.Empty);
        // Restore passes plot: false because the chart was already filled from the stored history.
        if (plot) AppendPoint(latest);
    }

    private void AppendPoint(RunMetricEvent latest) => _lossChart.Append(latest);

    /// <summary>
    /// Clears the chart and the metric cards before a new or resumed run.
    /// </summary>
    private void ResetPlot()
    {
        LossAdvice.IsOpen = false;
        _lossChart.Clear(notify: true);
        RunProgress.Value = 0;
        StepValue.Value = "-";
        TrainLossValue.Value = "-";
        ValLossValue.Value = "-";
        LearningRateValue.Value = "-";
        ThroughputValue.Value = "-";
        ElapsedValue.Value = "-";
    }

    private void Finish(ActiveRun run, string message)
    {
        LossAdvice.IsOpen = false;
        ApplyBusy();
        // A failed run gets its own glyph.
        PhaseIcon.Glyph = run.Failure is null ? "\uE73E" : "\uEA39";
        ShowCheckpoints(run.Checkpoints);
        if (run.Result is { } result)
        {
            // With a result, the phase text carries the ending plus steps, tokens and elapsed
            // time, and the best validation loss to three decimals when known.
            PhaseText.Text = _strings.Format("Runs.Phase.Finished", message, result.Steps.ToString("N0"), result.TokensSeen.ToString("N0"), result.Elapsed) +
                (result.BestValLoss is { } best ? _strings.Format("Runs.Phase.BestValSuffix", best.ToString("0.000")) : string.Empty);
            // Prepared details come first when the run has them, then the outcome rows.
            var rows = run.Prepared is { } prepared ? PreparedRows(prepared) : [];
            rows.Add(("finished", $"{result.Steps:N0} steps in {result.Elapsed} at {result.TokensPerSecond:N0} tokens/s"));
            rows.Add(("utilisation", result.Utilisation is { } utilisation
                ? $"{utilisation:P0} of the measured matmul peak"
                : string.Empty));
            rows.Add(("memory", result.OutOfMemoryEvents > 0
                ? $"the micro batch was reduced {result.OutOfMemoryEvents} time(s), ending at {result.MicroBatchSize}"
                : string.Empty));
            DetailText.Text = LabelledLines.Format(rows);
        }
        else
        {
            PhaseText.Text = message;
        }
        // Redraws the chart with the final history.
        _lossChart.Refresh();
    }

    // ---- helpers ------------------------------------------------------

    private void Notify(InfoBarSeverity severity, string title, string message)
    {
        // The page has a single notice bar, so each notice replaces the previous one.
        RunNotice.Severity = severity;
        RunNotice.Title = title;
        RunNotice.Message = message;
        RunNotice.IsOpen = true;
    }

    private void AppendLog(string line)
    {
        // Blank lines are skipped.
        if (string.IsNullOrWhiteSpace(line)) return;
        _log.AppendLine($"{DateTime.Now:HH:mm:ss}  {line}");
        // Removes from the front so the newest 30000 characters remain; the oldest kept line can
        // start mid-line.
        if (_log.Length > 30000) _log.Remove(0, _log.Length - 30000);
        LogText.Text = _log.ToString();
        // Scrolls to the end so the newest line is visible.
        LogScroller.ChangeView(null, LogScroller.ScrollableHeight, null);
    }

    /// <summary>
    /// Engine call errors show the engine's message; any other exception shows its own.
    /// </summary>
    private static string Describe(Exception exception) => exception switch
    {
        EngineCallException call => call.Error.Message,
        EngineGoneException => "The engine is not running. Open Settings to start it.",
        EngineStartException start => start.Message,
        _ => exception.Message
    };
}
