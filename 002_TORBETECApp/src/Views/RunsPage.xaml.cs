/*
 * Drives the pretraining page: it loads datasets and tokenizers, builds a draft run configuration
 * from a suggested config plus the page's controls, asks the run service for a plan, and starts,
 * resumes or cancels runs and manages their checkpoints. An optional training capture adds its own
 * settings and a review dialog with consent and a resource check before a run may start. Progress
 * arrives through the run service's change events and the engine's log and out-of-memory events,
 * and is routed into the state, metric, chart and finish views. Version counters let newer dataset
 * refreshes and plans discard older async results, and `_planIsValid` gates the Start button.
 * While the page is loaded a loop polls GPU telemetry once a second and redraws the memory
 * estimate.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Data;
using TORBETEC.Core.Hardware;
using TORBETEC.Core.Metrics;
using TORBETEC.Core.Models;
using TORBETEC.Core.Runs;
using TORBETEC.Core.Trace;
using TORBETEC.Core.Ui;
using TORBETEC.Engine.Client;
using TORBETEC.Engine.Client.Protocol;
using Gpu = TORBETEC.Bootstrap.Gpu;

namespace TORBETEC.App.Views;

public sealed partial class RunsPage : Page
{
    /// <summary>
    /// Optimizer settings saved before capture mode overrides them; OnCaptureToggle puts them back
    /// into `_config` when capture is switched off. It is only set with `??=`, so the first saved
    /// value survives later edits until it is cleared.
    /// </summary>
    private OptimizerConfig? _captureBaseOptimizer;
    /// <summary>
    /// True while OnStart shows the capture review; UpdateCaptureControls then disables every run
    /// and capture control so the draft cannot change under the open dialog.
    /// </summary>
    private bool _captureReviewing;
    /// <summary>
    /// Set while RenderTrainingDiagnosis writes the slider's maximum and value, so
    /// OnDiagnosisPointChanged does not re-render in the middle of that update.
    /// </summary>
    private bool _updatingDiagnosis;
    /// <summary>
    /// Cancellation source for the telemetry loop; a new one is created on each Loaded and
    /// cancelled and disposed on Unloaded.
    /// </summary>
    private CancellationTokenSource? _gpuPolling;
    /// <summary>
    /// Latest GPU sample from the polling loop; null when the monitored run is on a non-GPU device
    /// or no reading came back.
    /// </summary>
    private GpuTelemetry? _telemetry;
    /// <summary>
    /// Copy of the draft config with Kind forced to Pretrain, used for the memory estimate when no
    /// unfinished run is being monitored.
    /// </summary>
    private RunConfig? _memoryPreview;
    /// <summary>
    /// Counter increased on each memory preview refresh and when monitoring stops.
    /// </summary>
    private int _memoryRequest;

    /// <summary>
    /// Services come from the application container when the page is built; GetRequiredService
    /// throws if one is not registered.
    /// </summary>
    private readonly RunService _runs = App.Services.GetRequiredService<RunService>();
    private readonly DataService _data = App.Services.GetRequiredService<DataService>();
    private readonly EngineService _engine = App.Services.GetRequiredService<EngineService>();
    private readonly SetupService _setup = App.Services.GetRequiredService<SetupService>();
    private readonly NavigationService _navigation = App.Services.GetRequiredService<NavigationService>();

    /// <summary>
    /// Set while code repopulates or reselects the dataset combo box, so OnDatasetSelected returns
    /// at once instead of rebuilding the config.
    /// </summary>
    private bool _refreshingDatasets;
    /// <summary>
    /// Dataset handed over from the Data page; it stays pending until a refresh resolves it to a
    /// listed dataset and it is selected.
    /// </summary>
    private TrainingDatasetRequest? _requestedTrainingDataset;
    /// <summary>
    /// Once set, restoring the saved draft no longer overrides the dataset selection.
    /// </summary>
    private bool _explicitDatasetHandoff;
    /// <summary>
    /// Increased at the start of every dataset refresh; a refresh whose captured number no longer
    /// matches drops its results.
    /// </summary>
    private int _datasetRefreshVersion;
    /// <summary>
    /// Key of the last history report, so reloading the page does not log or warn about the same
    /// restored history twice.
    /// </summary>
    private string? _reportedHistoryKey;

    private readonly ObservableCollection<DatasetInfo> _datasets = [];
    private readonly ObservableCollection<CheckpointInfo> _checkpoints = [];
    private readonly StringBuilder _log = new();
    /// <summary>
    /// Increased by every change that invalidates the current plan; UpdatePlanAsync compares its
    /// captured value after each await and drops stale results.
    /// </summary>
    private int _planVersion;
    private bool _loadedOnce;
    /// <summary>
    /// Set while code writes several controls in a row; value-change handlers then skip replanning
    /// and OnCaptureToggle returns early.
    /// </summary>
    private bool _applyingAdvice;
    /// <summary>
    /// Primary device from the hardware probe on first load, passed to SuggestConfig when a dataset
    /// is selected.
    /// </summary>
    private GpuInfo? _gpu;
    private TokenizerListing _tokenizers = new();
    /// <summary>
    /// Current draft run configuration; null until a dataset with a known tokenizer is selected,
    /// and cleared whenever the selection becomes unusable.
    /// </summary>
    private RunConfig? _config;
    private readonly TrainingLossChart _lossChart;

    /// <summary>
    /// Free system RAM, free device memory and free disk space in bytes; null marks a value that
    /// could not be measured.
    /// </summary>
    private sealed record CaptureResources(long? Ram, long? Device, long? Disk);

    /// <summary>
    /// Reads the probes on the thread pool. Free device memory is total minus used, and only when
    /// both are known and used does not exceed total: 8 GiB total with 3 GiB used gives 5 GiB,
    /// while a missing reading gives null. No GPU probe is made for a null or "cpu" UUID.
    /// </summary>
    private async Task<CaptureResources> CaptureResourcesAsync(string output, string? gpuUuid)
        => await Task.Run(() =>
        {
            var memory = Gpu.SystemMemoryProbe.Read();
            var telemetry = gpuUuid is not null and not "cpu" ? Gpu.NvmlProbe.ReadTelemetry(gpuUuid) : null;
            long? device = telemetry is { Total: { } total, Used: { } used } && used <= total
                ? total - used : null;
            // Free disk space is taken from the root of the drive that holds the output directory,
            // and is null when that drive is not ready.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(output))!);
            return new CaptureResources(memory.Available, device, drive.IsReady ? drive.AvailableFreeSpace : null);
        });

    /// <summary>
    /// Prepares the capture review through the run service, estimates the capture budget, measures
    /// free resources and shows a dialog with model, device, positions, limits, the SHA-256 hash
    /// and the JSON payload. Returns the review only when the user checked consent, pressed Start,
    /// the budget fits and the engine is still idle; resources are measured again after the dialog
    /// closes, and a budget that no longer fits throws instead of returning.
    /// </summary>
    private async Task<TrainingCaptureReview?> ConfirmCaptureAsync(DatasetInfo dataset, TokenizerInfo tokenizer)
    {
        if (_config is null) return null;

        var (review, response) = await _runs.PrepareCaptureReviewAsync(
            _config, dataset, tokenizer);
        // OnStart calls this only when the draft has a capture, so the prepared review config is
        // expected to carry one.
        var capture = review.Config.TrainingCapture!;
        var runtime = response.GetProperty("runtime");
        var runtimeDevice = runtime.GetProperty("device_uuid").GetString();
        // A device starting with "cuda:" counts as GPU training, which makes the fit check weigh
        // free device memory rather than RAM.
        var gpuTraining = capture.Device.StartsWith("cuda:", StringComparison.Ordinal);
        // The budget combines the reviewed config with the engine's estimate of extra tensor bytes
        // the capture adds.
        var budget = TrainingCaptureBudget.Estimate(review.Config,
            response.GetProperty("resources").GetProperty("estimated_additional_tensor_bytes").GetInt64());
        var resources = await CaptureResourcesAsync(
            _runs.OutputDirectory(review.Config.RunId), runtimeDevice);
        var fits = budget.Fits(resources.Ram, resources.Device, resources.Disk, gpuTraining);

        var panel = new StackPanel { Spacing = 12, MaxWidth = 560 };
        void Add(string value) => panel.Children.Add(new TextBlock
        {
            Text = value,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        });
        Add(_strings["TrainingCapture.Experimental"]);
        Add($"{_strings["TrainingCapture.Material"]}: {dataset.DisplayName} / {tokenizer.DisplayName}");
        Add($"{_strings["TrainingCapture.Model"]}: {review.Config.Model.NLayer} × {review.Config.Model.NEmbd} · context {review.Config.Model.BlockSize} · vocab {review.Config.Model.VocabSize} · Float32");
        Add($"{_strings["TrainingCapture.Device"]}: {capture.Device} · {runtime.GetProperty("device_name").GetString()} · {runtimeDevice}");
        Add($"Seed {review.Config.Optimizer.Seed} · {_strings["Runs.Rail.Steps"]}: {review.Config.Optimizer.MaxSteps} · {_strings["TrainingCapture.Step"]}: {capture.Step}");
        Add($"{_strings["TrainingCapture.Positions"]}: {string.Join(", ", capture.Positions)}\n" +
            $"{_strings["TrainingCapture.Rows"]}: {string.Join(", ", capture.Rows)}\n" +
            $"{_strings["TrainingCapture.Components"]}: {string.Join(", ", capture.Components)} · Top-k {capture.TopK}");
        Add(_strings["TrainingCapture.Profile"]);
        Add(_strings.Format("TrainingCapture.Counts", dataset.Train?.TokenCount ?? 0,
            dataset.Validation?.TokenCount ?? 0, review.Config.TotalTokens,
            review.Config.EffectiveTokensPerStep, review.Config.GradientAccumulationSteps));
        var limits = response.GetProperty("resources");
        Add(_strings.Format("TrainingCapture.Limits",
            CaptureMiB(limits.GetProperty("max_file_bytes").GetInt64()),
            CaptureMiB(limits.GetProperty("max_training_hash_bytes").GetInt64())));
        // The third figure shows free device memory for GPU training and free RAM otherwise,
        // matching what Fits checks.
        Add(_strings.Format("TrainingCapture.Estimate", CaptureMiB(budget.Ram),
            CaptureMiB(resources.Ram), CaptureMiB(gpuTraining ? resources.Device : resources.Ram)));
        Add(_strings.Format("TrainingCapture.Disk", CaptureMiB(budget.Disk), CaptureMiB(resources.Disk)));
        Add("SHA-256 " + review.Hash);
        // The raw JSON that the hash was computed for is placed in an expander, so it can be read
        // and compared without filling the dialog.
        var json = new Expander { Header = "JSON · SHA-256", HorizontalAlignment = HorizontalAlignment.Stretch, Content = new TextBlock { Text = review.Payload.GetRawText(), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, MaxWidth = 520 } };
        panel.Children.Add(json);
        Add(_strings["TrainingCapture.Privacy"]);
        if (!fits) Add(_strings["TrainingCapture.NoSpace"]);
        // Consent starts unchecked and the primary button starts disabled, so starting needs a
        // deliberate tick.
        var consent = new CheckBox { Content = new TextBlock { Text = _strings["TrainingCapture.Consent"], TextWrapping = TextWrapping.Wrap }, IsChecked = false };
        panel.Children.Add(consent);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = _strings["TrainingCapture.Review"],
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 600 },
            PrimaryButtonText = _strings["TrainingCapture.Start"],
            CloseButtonText = _strings["Common.Cancel"],
            DefaultButton = ContentDialogButton.Close,
            IsPrimaryButtonEnabled = false,
        };
        // Ticking consent enables Start only when the budget fits; with too little space the
        // button stays disabled even after consent.
        consent.Checked += (_, _) => dialog.IsPrimaryButtonEnabled = fits;
        consent.Unchecked += (_, _) => dialog.IsPrimaryButtonEnabled = false;
        // Every condition is checked again after the dialog closes, because the engine may have
        // become busy or switched to the CPU inference profile while it was open.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || consent.IsChecked != true || !fits || _engine.IsBusy || _engine.UsesCpuInferenceProfile)
            return null;

        // Free space is measured again, as it may have shrunk while the dialog waited for the
        // user.
        resources = await CaptureResourcesAsync(
            _runs.OutputDirectory(review.Config.RunId), runtimeDevice);
        if (!budget.Fits(resources.Ram, resources.Device, resources.Disk, gpuTraining))
            throw new InvalidOperationException(_strings["TrainingCapture.NoSpace"]);
        return review;
    }

    /// <summary>
    /// Divides by 1,048,576 bytes per MiB with up to two decimals: 3,145,728 bytes gives "3 MiB",
    /// 1,572,864 gives "1.5 MiB"; null gives a dash.
    /// </summary>
    private static string CaptureMiB(long? value) => value is { } actual
        ? $"{actual / 1_048_576d:0.##} MiB" : "—";

    /// <summary>
    /// Switching capture on saves the current optimizer; switching it off restores that optimizer
    /// into the draft and forgets it. Capture runs may be as short as one step, while normal runs
    /// need at least ten. A replan then follows.
    /// </summary>
    private void OnCaptureToggle(object sender, RoutedEventArgs e)
    {
        if (_engine is null || _applyingAdvice) return;

        if (CaptureEnabledBox.IsChecked == true)
        {
            // `??=` keeps an optimizer saved earlier, so toggling capture on again does not save
            // settings already changed by capture mode.
            _captureBaseOptimizer ??= _config?.Optimizer;
        }
        else
        {
            if (_config is not null && _captureBaseOptimizer is not null)
                _config = _config with { Optimizer = _captureBaseOptimizer };
            _captureBaseOptimizer = null;
        }
        StepsBox.Minimum = CaptureEnabledBox.IsChecked == true ? 1 : 10;
        _ = UpdatePlanAsync();
        ApplyBusy();
    }

    private void OnCaptureTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_applyingAdvice || _config is null) return;
        _ = UpdatePlanAsync();
    }

    /// <summary>
    /// Applies a small capture setup in one go: capture on, the tiny preset, 10 steps, micro batch
    /// 1, and target tokens per step equal to the capture context length. `_applyingAdvice`
    /// suppresses the per-field replans and the toggle handler, which is why the base optimizer is
    /// saved here directly; a single replan follows.
    /// </summary>
    private void OnCaptureCompact(object sender, RoutedEventArgs e)
    {
        if (_engine.IsBusy) return;
        _applyingAdvice = true;
        try
        {
            _captureBaseOptimizer ??= _config?.Optimizer;
            CaptureEnabledBox.IsChecked = true;
            StepsBox.Minimum = 1;
            // First throws if the preset list holds no item tagged "tiny".
            PresetBox.SelectedItem = PresetBox.Items.OfType<ComboBoxItem>().First(item => (string?)item.Tag == "tiny");
            StepsBox.Value = 10;
            MicroBatchBox.Value = 1;
            TargetTokensBox.Value = CaptureContextBox.Value;
        }
        finally
        {
            _applyingAdvice = false;
        }
        _ = UpdatePlanAsync();
    }

    /// <summary>
    /// Asks the engine for its torch environment and fills the capture device with "cuda:0" when
    /// CUDA is reported, else "cpu". The CPU inference profile is checked again after the call,
    /// since it may change while the call runs. The button stays disabled during the probe, and
    /// ApplyBusy sets its state afterwards.
    /// </summary>
    private async void OnCaptureRuntime(object sender, RoutedEventArgs e)
    {
        if (_engine.IsBusy) return;
        if (_engine.UsesCpuInferenceProfile)
        {
            Notify(InfoBarSeverity.Warning, _strings["TrainingCapture.Title"],
                _strings["TrainingCapture.RuntimeBlocked"]);
            return;
        }

        CaptureRuntimeButton.IsEnabled = false;
        try
        {
            var probe = await _engine.CallAsync<JsonElement>("env.torch", null);
            if (_engine.UsesCpuInferenceProfile)
                throw new InvalidOperationException(_strings["TrainingCapture.RuntimeBlocked"]);
            // A missing or false "available" flag is reported as a blocked runtime, the same as
            // the CPU inference profile.
            if (!probe.TryGetProperty("available", out var available) || !available.GetBoolean())
                throw new InvalidOperationException(_strings["TrainingCapture.RuntimeBlocked"]);
            CaptureDeviceBox.Text = probe.GetProperty("cuda_available").GetBoolean() ? "cuda:0" : "cpu";
        }
        catch (Exception exception)
        {
            Notify(InfoBarSeverity.Error, _strings["TrainingCapture.Failure"], Describe(exception));
        }
        finally
        {
            ApplyBusy();
        }
    }

    /// <summary>
    /// Accepts only finite whole numbers within the inclusive range: 3.0 gives 3, while 3.5, a
    /// value below minimum or NaN from an empty number box throws ArgumentException.
    /// </summary>
    private static int Whole(double value, int minimum, int maximum)
    {
        if (!double.IsFinite(value) || value != Math.Truncate(value) || value < minimum || value > maximum)
            throw new ArgumentException("Invalid integer field.");
        return (int)value;
    }

    /// <summary>
    /// Returns null when capture is off. The seed, context, step, micro batch and target token
    /// boxes are checked first because UpdatePlanAsync later casts those values directly into the
    /// config; any failure surfaces there as one message.
    /// </summary>
    private TrainingCaptureConfig? ReadCapture()
    {
        if (CaptureEnabledBox.IsChecked != true) return null;
        Whole(CaptureSeedBox.Value, 0, int.MaxValue);
        Whole(CaptureContextBox.Value, 8, 64);
        Whole(StepsBox.Value, 1, 1_000_000);
        Whole(MicroBatchBox.Value, 1, 4);
        Whole(TargetTokensBox.Value, 1, 10_000_000);
        return new TrainingCaptureConfig
        {
            Step = Whole(CaptureStepBox.Value, 1, 1_000_000),
            Positions = TrainingCaptureConfig.ParseIndices(CapturePositionsBox.Text),
            Rows = TrainingCaptureConfig.ParseIndices(CaptureRowsBox.Text),
            Components = TrainingCaptureConfig.ParseIndices(CaptureComponentsBox.Text),
            Device = CaptureDeviceBox.Text.Trim(),
            TopK = Whole(CaptureTopKBox.Value, 1, 32),
        };
    }

    /// <summary>
    /// Runs last in UpdateControls, so its disabling overrides what that method enabled. Capture
    /// fields are editable only when capture is on and no review is open; during a review every run
    /// control is disabled; with capture on under the CPU inference profile, Start is disabled and
    /// a note explains why.
    /// </summary>
    private void UpdateCaptureControls()
    {
        var enabled = CaptureEnabledBox.IsChecked == true && !_captureReviewing;
        foreach (var control in new Control[]
        {
            CaptureSeedBox, CaptureStepBox, CaptureContextBox, CapturePositionsBox,
            CaptureRowsBox, CaptureComponentsBox, CaptureTopKBox, CaptureDeviceBox,
            CaptureRuntimeButton,
        }) control.IsEnabled = enabled;
        CaptureEnabledBox.IsEnabled = CaptureCompactButton.IsEnabled = !_captureReviewing;
        CaptureRuntimeNote.Text = CaptureEnabledBox.IsChecked == true && _engine.UsesCpuInferenceProfile
            ? _strings["TrainingCapture.RuntimeBlocked"] : "";
        CaptureRuntimeNote.Visibility = CaptureRuntimeNote.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        if (_captureReviewing)
        {
            foreach (var control in new Control[]
            {
                DatasetBox, PresetBox, StepsBox, MicroBatchBox, StartButton,
                OpenDataButton, SampleCheckpointButton, ChatCheckpointButton,
                ResumeButton, InspectButton, DeleteCheckpointButton, TargetTokensBox,
                EarlyStopBox, EarlyPatienceBox, EarlyDeltaBox,
            }) control.IsEnabled = false;
        }
        if (CaptureEnabledBox.IsChecked == true && _engine.UsesCpuInferenceProfile)
            StartButton.IsEnabled = false;

        var run = _runs.PretrainRun;
        // The open-recording button appears only for a finished run that had a capture and whose
        // expected capture file exists for the configured step; a finished capture run without
        // that file shows the no-recording message instead.
        var available = run is { IsFinished: true, Config.TrainingCapture: not null }
            && File.Exists(TrainingCaptureReview.ExpectedFile(run.OutputDirectory, run.Config.TrainingCapture.Step));
        OpenTrainingCaptureButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        OpenTrainingCaptureButton.IsEnabled = available && !_captureReviewing;
        var missing = run is { IsFinished: true, Config.TrainingCapture: not null } && !available;
        CaptureOutcomeText.Text = missing ? _strings["TrainingCapture.NoRecording"] : "";
        CaptureOutcomeText.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Consumes a capture request from the run service, if one is pending, by expanding the capture
    /// section and switching capture on.
    /// </summary>
    private void ApplyCaptureRequest()
    {
        if (!_runs.TakeTrainingCaptureRequest()) return;
        CaptureExpander.IsExpanded = true;
        CaptureEnabledBox.IsChecked = true;
    }

    private void OnOpenTrainingCapture(object sender, RoutedEventArgs e)
    {
        // Only a finished pretraining run can be opened in the explorer window, and not while the
        // engine is busy.
        if (_engine.IsBusy || _runs.PretrainRun is not { IsFinished: true } run) return;
        try
        {
            App.Services.GetRequiredService<ExplorerWindowService>().OpenTraining(run);
        }
        catch (Exception exception)
        {
            Notify(InfoBarSeverity.Error, _strings["TrainingCapture.Failure"], Describe(exception));
        }
    }

    private void OnAllRunModels(object sender, RoutedEventArgs e)
        => _navigation.Navigate("models");

    private void OnDiagnosisPointChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_updatingDiagnosis) return;
        if (_runs.PretrainRun is { } run) RenderTrainingDiagnosis(run);
    }

    /// <summary>
    /// Compares an initial comparison point chosen with the slider against the final point. With
    /// fewer than two points only a hint is shown. The slider ranges over 0 to Count − 2, so with 5
    /// points the initial index is 0–3 and the final one is always index 4, never the same point.
    /// The explanation text is looked up from the catalogue key that TrainingInterpretation.Explain
    /// returns.
    /// </summary>
    private void RenderTrainingDiagnosis(ActiveRun run)
    {
        var points = TrainingInterpretation.ComparisonPoints(run.History.Points);
        DiagnosisSource.Text = _strings.Format("Runs.History.Source",
            string.IsNullOrWhiteSpace(run.Config.Name) ? run.Config.RunId : run.Config.Name);
        ToolTipService.SetToolTip(DiagnosisSource, run.OutputDirectory);
        DiagnosisSlider.IsEnabled = points.Count >= 2;
        DiagnosisSlider.Visibility = DiagnosisSliderLabel.Visibility = points.Count >= 2
            ? Visibility.Visible : Visibility.Collapsed;
        if (points.Count < 2)
        {
            DiagnosisText.Text = _strings["Runs.P2.NeedPoints"];
            return;
        }

        _updatingDiagnosis = true;
        DiagnosisSlider.Maximum = points.Count - 2;
        // The value is clamped because the point list can shrink, for example after a new run
        // starts, leaving the old slider position out of range.
        DiagnosisSlider.Value = Math.Min(DiagnosisSlider.Value, DiagnosisSlider.Maximum);
        _updatingDiagnosis = false;
        var initial = points[(int)DiagnosisSlider.Value];
        var final = points[^1];
        var numberFormat = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        // Invariant formatting with only the decimal separator swapped, so German shows 2,345 and
        // other languages 2.345.
        numberFormat.NumberDecimalSeparator = _strings.Language == "de" ? "," : ".";
        // Null or non-finite losses show as a dash; others use six significant digits.
        static string text(double? number, NumberFormatInfo format)
            => number is not { } value || !double.IsFinite(value) ? "—" : value.ToString("G6", format);
        DiagnosisText.Text = string.Join('\n',
            _strings.Format("Runs.P2.Points", initial.Step, final.Step),
            $"Training-Loss: {text(initial.TrainLoss, numberFormat)} → {text(final.TrainLoss, numberFormat)}",
            $"Validation-Loss: {text(initial.ValLoss, numberFormat)} → {text(final.ValLoss, numberFormat)}",
            string.Empty,
            _strings[$"Runs.P2.{TrainingInterpretation.Explain(initial, final)}"],
            string.Empty,
            _strings["Runs.P2.DiagnosisLimits"]);
    }

    /// <summary>
    /// Any earlier loop is cancelled before a new one starts, so repeated Loaded events never leave
    /// two loops polling.
    /// </summary>
    private void StartGpuMonitoring(object sender, RoutedEventArgs e)
    {
        _gpuPolling?.Cancel();
        _gpuPolling = new CancellationTokenSource();
        _ = PollGpuAsync(_gpuPolling.Token);
        _ = RefreshMemoryPreviewAsync();
    }

    private void StopGpuMonitoring(object sender, RoutedEventArgs e)
    {
        _gpuPolling?.Cancel();
        _gpuPolling?.Dispose();
        _gpuPolling = null;
        _memoryRequest++;
    }

    /// <summary>
    /// Each pass reads telemetry for the device of the unfinished pretraining run, reads with no
    /// UUID when there is no such run, and skips reading for a known non-GPU device. A sample is
    /// stored and drawn only if the run is still the same object; otherwise it is dropped and the
    /// loop reads again at once, without the one-second wait. Cancellation ends the loop without an
    /// error.
    /// </summary>
    private async Task PollGpuAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var run = _runs.PretrainRun;
                var device = run is { IsFinished: false } ? run.Prepared?.Device : null;
                var telemetry = device is { IsGpu: false }
                    ? null
                    : await Task.Run(() => Gpu.NvmlProbe.ReadTelemetry(device?.Uuid), token);
                token.ThrowIfCancellationRequested();
                if (ReferenceEquals(_runs.PretrainRun, run))
                {
                    _telemetry = telemetry;
                    RenderGpuMemory();
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    // These predictions never mutate the draft or control concurrent validation.
    private Task RefreshMemoryPreviewAsync()
    {
        // Runs synchronously on the UI thread and returns a completed task, so callers awaiting it
        // see the preview already drawn.
        _memoryRequest++;
        _memoryPreview = _config is null
            ? null
            : _config with { Kind = RunKind.Pretrain };
        RenderGpuMemory();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Divides by 1,073,741,824 bytes per GiB with two decimals: 3,221,225,472 bytes gives "3.00
    /// GiB", or "3,00 GiB" in German.
    /// </summary>
    private string Gib(long bytes)
    {
        var numberFormat = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        numberFormat.NumberDecimalSeparator = _strings.Language == "de" ? "," : ".";
        return (bytes / 1_073_741_824d).ToString("0.00", numberFormat) + " GiB";
    }

    private void OnMemoryLegendSizeChanged(object sender, SizeChangedEventArgs e) => ArrangeMemoryLegend();

    /// <summary>
    /// Lays the legend out in one to four equal columns of about 340 pixels each. At a width of
    /// 1000, 1000/340 gives 2 columns, so 7 entries fill 4 rows with entry i at column i % 2 and
    /// row i / 2; a width of zero still gives one column.
    /// </summary>
    private void ArrangeMemoryLegend()
    {
        var columns = Math.Clamp((int)(MemoryLegend.ActualWidth / 340), 1, 4);
        MemoryLegend.ColumnDefinitions.Clear();
        MemoryLegend.RowDefinitions.Clear();
        for (var index = 0; index < columns; index++)
            MemoryLegend.ColumnDefinitions.Add(new ColumnDefinition
            { Width = new GridLength(1, GridUnitType.Star) });
        for (var index = 0; index < MemoryLegend.Children.Count; index++)
        {
            if (index % columns == 0) MemoryLegend.RowDefinitions.Add(new RowDefinition
            { Height = GridLength.Auto });
            Grid.SetColumn((FrameworkElement)MemoryLegend.Children[index], index % columns);
            Grid.SetRow((FrameworkElement)MemoryLegend.Children[index], index / columns);
        }
    }

    /// <summary>
    /// Returns early until the strings and legend exist, since the theme event can fire before
    /// then. It uses the unfinished run's config, else the draft preview, and rebuilds the stacked
    /// bar and legend from scratch each time. An invalid or missing model hides the bar and asks
    /// for a config.
    /// </summary>
    private void RenderGpuMemory()
    {
        if (_strings is null || MemoryLegend is null) return;
        var monitoredRun = _runs.PretrainRun is { IsFinished: false } run ? run : null;
        var config = monitoredRun?.Config ?? _memoryPreview;
        MemoryEstimateBar.Children.Clear();
        MemoryEstimateBar.ColumnDefinitions.Clear();
        MemoryLegend.Children.Clear();
        MemoryLegend.RowDefinitions.Clear();
        MemoryWarning.IsOpen = false;
        MemoryWarning.Visibility = Visibility.Collapsed;
        ToolTipService.SetToolTip(MemoryEstimateText, null);

        if (config is null || !config.Model.Validate().IsValid)
        {
            MemoryEstimateText.Text = _strings["Runs.Gpu.NeedConfig"];
            MemoryEstimateBar.Visibility = Visibility.Collapsed;
            MemoryEstimateFrame.Visibility = Visibility.Collapsed;
        }
        else
        {
            var estimate = TrainingMemory.Estimate(config);
            MemoryEstimateText.Text = _strings.Format("Runs.Gpu.Estimate",
                _strings[$"Runs.Gpu.{config.Kind}"], Gib(estimate.Total));
            MemoryEstimateBar.Visibility = Visibility.Visible;
            MemoryEstimateFrame.Visibility = Visibility.Visible;
            // Segment names double as catalogue keys under Runs.Gpu, and the brush names are theme
            // resource keys.
            var segments = new List<(string Name, long Bytes, string Brush)>
            {
                ("Weights", estimate.Weights, "ArticleqBrush"),
                ("Gradients", estimate.Gradients, "ArticlevBrush"),
                ("Optimizer", estimate.Optimizer, "ArticleconceptBrush"),
                ("Activations", estimate.Activations, "SystemFillColorCautionBrush"),
                ("Reference", estimate.Reference, "ArticlekBrush"),
                ("Workspace", estimate.Workspace, "TextFillColorTertiaryBrush"),
            };
            // Occupied and free memory are added only when previewing, not while a run is being
            // monitored. With 8 GiB capacity, 2 GiB occupied and a 7 GiB estimate, free is clamped
            // to 0 and the 1 GiB deficit opens the warning.
            if (monitoredRun is null && _telemetry is { Total: { } capacity, Used: { } occupiedUsed })
            {
                segments.Add(("Occupied", occupiedUsed, "TextFillColorSecondaryBrush"));
                var free = Math.Max(0, capacity - occupiedUsed - estimate.Total);
                segments.Add(("Free", free, "CardBackgroundFillColorSecondaryBrush"));
                var deficit = estimate.Total - (capacity - occupiedUsed);
                if (deficit > 0)
                {
                    MemoryWarning.IsOpen = true;
                    MemoryWarning.Visibility = Visibility.Visible;
                    MemoryWarning.Message = _strings.Format("Runs.Gpu.Deficit", Gib(deficit));
                }
            }
            // Zero-byte segments are skipped, so the bar never gets empty columns; each remaining
            // segment takes a star column weighted by its bytes, so widths stay proportional to
            // the estimate.
            foreach (var segment in segments.Where(segment => segment.Bytes > 0))
            {
                var brush = ThemeSwatch.For(segment.Brush);
                var isFree = segment.Name == "Free";
                // The free segment's legend swatch gets a visible outline, while the others are
                // outlined in their own fill colour.
                var stroke = isFree ? ThemeSwatch.For("TextFillColorSecondaryBrush") : brush;
                var bar = new Border { Background = brush, HorizontalAlignment = HorizontalAlignment.Stretch };
                var name = _strings[$"Runs.Gpu.{segment.Name}"];
                var label = $"{name}: {Gib(segment.Bytes)}";
                ToolTipService.SetToolTip(bar, label);
                AutomationProperties.SetName(bar, label);
                // Read before the column is added, the count is the index the new column will
                // take.
                Grid.SetColumn(bar, MemoryEstimateBar.ColumnDefinitions.Count);
                MemoryEstimateBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(segment.Bytes, GridUnitType.Star) });
                MemoryEstimateBar.Children.Add(bar);
                var panel = new Grid { ColumnSpacing = 8 };
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                panel.Children.Add(new Border
                {
                    Background = brush, BorderBrush = stroke, BorderThickness = new(1),
                    Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center,
                });
                var text = new TextBlock
                {
                    Text = name,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var value = new TextBlock
                {
                    Text = Gib(segment.Bytes),
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsTextSelectionEnabled = true,
                };
                Grid.SetColumn(text, 1);
                Grid.SetColumn(value, 2);
                panel.Children.Add(text);
                panel.Children.Add(value);
                MemoryLegend.Children.Add(panel);
            }
            ArrangeMemoryLegend();
            AutomationProperties.SetName(MemoryEstimateBar, MemoryEstimateText.Text);
        }
        // Live memory needs a positive total and a known used value; the percentage is clamped to
        // 0–100, so 6 GiB of 8 GiB shows 75.
        var liveGpuMemory = _telemetry is { Total: > 0, Used: not null };
        GpuLiveMemory.Visibility = liveGpuMemory ? Visibility.Visible : Visibility.Collapsed;
        GpuLiveMemory.Value = !liveGpuMemory
            ? 0
            : Math.Clamp(_telemetry!.Used!.Value * 100.0 / _telemetry.Total!.Value, 0, 100);
        GpuLiveText.Text = _strings.Format("Runs.Gpu.Live", _telemetry?.Name ?? "—",
            _telemetry?.Used is { } used ? Gib(used) : "—",
            _telemetry?.Total is { } total ? Gib(total) : "—");
        GpuSensorText.Text = _strings.Format("Runs.Gpu.Sensors",
            _telemetry?.Load is { } load ? $"{load} %" : "—",
            _telemetry?.Temperature is { } temperature ? $"{temperature} °C" : "—");
        GpuLoadBar.Visibility = _telemetry?.Load is null ? Visibility.Collapsed : Visibility.Visible;
        GpuLoadBar.Value = _telemetry?.Load ?? 0;
        AutomationProperties.SetName(GpuLiveMemory, GpuLiveText.Text);
        AutomationProperties.SetName(GpuLoadBar, GpuSensorText.Text);
    }

    private void OnOpenData(object sender, RoutedEventArgs e)
    {
        if (!_engine.IsBusy) _navigation.Navigate("data");
    }

    /// <summary>
    /// Sampling and chat open only for a checkpoint that reports it can be sampled, and never while
    /// the engine is busy.
    /// </summary>
    private void OnSampleCheckpoint(object sender, RoutedEventArgs e)
    {
        if (_engine.IsBusy) return;
        if (SelectedCheckpoint is { CanSample: true } checkpoint)
            _navigation.OpenCheckpoint("sample", checkpoint);
    }

    private void OnChatCheckpoint(object sender, RoutedEventArgs e)
    {
        if (_engine.IsBusy) return;
        if (SelectedCheckpoint is { CanSample: true } checkpoint)
            _navigation.OpenCheckpoint("chat", checkpoint);
    }

    /// <summary>
    /// Read from the language service on every access, so text built afterwards follows a language
    /// switch.
    /// </summary>
    private TORBETEC.Core.Localisation.StringCatalogue _strings => LanguageService.Current.Strings;

    /// <summary>
    /// Refreshes the watched controls against the engine's busy state and calls UpdateControls.
    /// </summary>
    private readonly BusyGuard _busy;
    private readonly PageDraftBinding _draft;
    /// <summary>
    /// True only after the current plan version came back from the run service and nothing
    /// invalidated it since; Start depends on it.
    /// </summary>
    private bool _planIsValid;

    /// <summary>
    /// Wires the page to the services: controls bound to collections, GPU monitoring tied to Loaded
    /// and Unloaded, the busy guard over every run and capture control, and the draft binding.
    /// </summary>
    public RunsPage()
    {
        InitializeComponent();
        PageSession.Keep(this);
        NumberBoxFormatting.UseCompactDecimal(EarlyDeltaBox, 6);
        Course.Attach("runs");
        Loaded += StartGpuMonitoring;
        Unloaded += StopGpuMonitoring;
        ActualThemeChanged += (_, _) => RenderGpuMemory();
        DatasetBox.ItemsSource = _datasets;
        CheckpointList.ItemsSource = _checkpoints;
        CheckpointList.SelectionChanged += OnCheckpointSelected;
        _lossChart = new TrainingLossChart(this, LossPlot, PlotEmpty);

        _busy = new BusyGuard(_engine, "runs", UpdateControls)
            .Watch(DatasetBox, PresetBox, StepsBox, MicroBatchBox, StartButton, OpenDataButton, SampleCheckpointButton, ChatCheckpointButton,
                ResumeButton, InspectButton, DeleteCheckpointButton, TargetTokensBox, EarlyStopBox, EarlyPatienceBox, EarlyDeltaBox)
            .Watch(CaptureEnabledBox, CaptureCompactButton, CaptureSeedBox, CaptureStepBox,
                CaptureContextBox, CapturePositionsBox, CaptureRowsBox, CaptureComponentsBox,
                CaptureTopKBox, CaptureDeviceBox, CaptureRuntimeButton, OpenTrainingCaptureButton)
            .StopWith(CancelButton);
        _engine.EngineEventReceived += OnEngineEvent;
        _engine.BusyChanged += OnBusyChanged;
        _runs.RunChanged += OnRunChanged;
        // While PageSession still keeps the page, the service subscriptions stay in place across
        // Unloaded, so run events keep updating the cached page.
        Unloaded += (_, _) =>
        {
            if (PageSession.IsKept(this)) return;
            _engine.EngineEventReceived -= OnEngineEvent;
            _engine.BusyChanged -= OnBusyChanged;
            _runs.RunChanged -= OnRunChanged;
        };

        // The draft stores the listed controls plus the selected dataset's directory as an extra
        // value; the restore callback maps that directory back to a listed dataset, ignoring case.
        _draft = App.Services.GetRequiredService<DraftRecoveryService>().Bind("runs",
            [PresetBox, StepsBox, MicroBatchBox, TargetTokensBox, EarlyStopBox, EarlyPatienceBox, EarlyDeltaBox],
            () => new Dictionary<string, string>
            {
                // Keyed by directory, so a restored draft finds the same dataset.
                ["dataset_dir"] = (DatasetBox.SelectedItem as DatasetInfo)?.Directory ?? "",
            },
            extras =>
            {
                // An explicit dataset handoff wins over the restored selection.
                if (!_explicitDatasetHandoff
                    && extras.TryGetValue("dataset_dir", out var directory)
                    && !string.IsNullOrWhiteSpace(directory))
                    DatasetBox.SelectedItem = _datasets.FirstOrDefault(dataset =>
                        string.Equals(dataset.Directory, directory, StringComparison.OrdinalIgnoreCase));
            });

        Loaded += OnLoaded;
    }

    private void OnBusyChanged(object? sender, EngineJob? job) => ApplyBusy();

    /// <summary>
    /// Only pretraining runs are shown here. State changes refresh the phase view and status pill,
    /// metrics update the readouts and chart, and checkpoint writes refresh the list and log the
    /// first entry of the run's checkpoint list. Any terminal change finishes the view and reports
    /// a failure.
    /// </summary>
    private void OnRunChanged(object? sender, RunChange change)
    {
        var run = change.Run;
        if (run.Config.Kind != RunKind.Pretrain) return;
        switch (change.Method)
        {
            case "run.state":
                ApplyState(run);
                ApplyStatus();
                break;
            case "run.metrics":
                ApplyMetrics(run);
                break;
            case "run.checkpoint":
                ShowCheckpoints(run.Checkpoints);
                AppendLog($"Wrote {run.Checkpoints.FirstOrDefault()?.CheckpointId ?? "a checkpoint"}"
                    + (run.Checkpoints.FirstOrDefault()?.IsBest == true ? " (best so far)." : "."));
                break;
        }

        if (change.IsTerminal)
        {
            Finish(run, EndingFor(run));
            if (run.Failure is { } failure)
                Notify(InfoBarSeverity.Error, _strings["Runs.RunFailed"], failure);
        }
    }

    /// <summary>
    /// The ending is chosen in this order: a validation plateau stop gives the early-stop text,
    /// then the failure message, then the cancelled text for a cancelled phase, and otherwise the
    /// finished text, which is also used for a null run.
    /// </summary>
    private string EndingFor(ActiveRun? run)
        => run?.Result?.StopReason == "validation_plateau"
            ? _strings["Runs.Advice.EarlyStopped"]
            : run?.Failure ?? (run?.Phase == "cancelled"
                ? _strings["Runs.Ending.Cancelled"] : _strings["Runs.Ending.Finished"]);

    /// <summary>
    /// Only events whose job id matches the current pretraining run are handled. A log event
    /// appends its message, and an out-of-memory event warns, logs and copies the reduced micro
    /// batch size into its box so the controls match what the run now uses.
    /// </summary>
    private void OnEngineEvent(object? sender, EngineEvent engineEvent)
    {
        if (engineEvent.Method == "log" && engineEvent.JobId == _runs.PretrainRun?.RunId)
        {
            var line = engineEvent.Params.TryGetProperty("message", out var message)
                ? message.GetString() ?? string.Empty
                : string.Empty;
            AppendLog(line);
        }
        else if (engineEvent.Method == "run.oom" && engineEvent.JobId == _runs.PretrainRun?.RunId
                 && engineEvent.ParamsAs<RunOomEvent>() is { } oom)
        {
            Notify(InfoBarSeverity.Warning,
                oom.BudgetPreserved ? _strings["Runs.OomPreserved"] : _strings["Runs.OomMoved"],
                oom.Message);
            AppendLog(oom.Message);
            MicroBatchBox.Value = oom.MicroBatchSize;
        }
    }

    /// <summary>
    /// Shows the busy notice when another page owns the engine, refreshes the guarded controls and
    /// then the status pill.
    /// </summary>
    private void ApplyBusy()
    {
        BusyNotice.Message = _busy.ElsewhereNotice() ?? string.Empty;
        BusyNotice.IsOpen = _busy.IsElsewhere;
        _busy.Refresh();
        ApplyStatus();
    }

    private void ApplyStatus() => RunStatus.Show(StatusPillState.For(
        _engine.Status.State == EngineState.Ready,
        _engine.CurrentJob?.OwnerTag, "runs", _runs.PretrainRun?.Phase));

    /// <summary>
    /// Sets the base enabled states: dataset and planning controls stay usable, Start follows
    /// `_planIsValid`, and checkpoint actions follow the selected checkpoint's resume and sample
    /// flags. UpdateCaptureControls is called last so capture review and the CPU profile can still
    /// disable them.
    /// </summary>
    private void UpdateControls()
    {
        DatasetBox.IsEnabled = true;
        OpenDataButton.IsEnabled = true;
        // Presets, step counts and evaluation settings plan offline at every runtime point.
        PresetBox.IsEnabled = StepsBox.IsEnabled = MicroBatchBox.IsEnabled = TargetTokensBox.IsEnabled = true;
        EarlyStopBox.IsEnabled = EarlyPatienceBox.IsEnabled = EarlyDeltaBox.IsEnabled = true;
        StartButton.IsEnabled = _planIsValid;

        var selected = SelectedCheckpoint;
        InspectButton.IsEnabled = selected is not null;
        ResumeButton.IsEnabled = selected?.CanResume == true;
        DeleteCheckpointButton.IsEnabled = selected is not null;
        SampleCheckpointButton.IsEnabled = selected?.CanSample == true;
        ChatCheckpointButton.IsEnabled = selected?.CanSample == true;
        UpdateCaptureControls();
    }

    private void ShowPipeline(DatasetInfo dataset, TokenizerInfo tokenizer, long parameters)
    {
        PipelineData.Value = dataset.DisplayName;
        PipelineSources.Value = dataset.Source.FileCount.ToString("N0");
        PipelineTokenizer.Value = tokenizer.DisplayName;
        PipelineVocab.Value = MetricFormat.Compact(tokenizer.VocabSize);
        PipelineModel.Value = MetricFormat.Compact(parameters);
    }

    /// <summary>
    /// The first load probes hardware, reattaches to any existing run, loads datasets, then
    /// restores the draft; the draft comes after the refresh so its saved directory can match a
    /// listed dataset. Later loads only redraw the chart and refresh datasets while keeping the
    /// current selection. Both paths then pick up a pending capture request.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_loadedOnce)
        {
            _lossChart.Refresh();
            ApplyBusy();
            await RefreshDatasetsAsync(preserve: true);
            ApplyCaptureRequest();
            return;
        }

        _loadedOnce = true;
        _gpu = _setup.ProbeHardware().PrimaryDevice;
        ApplyBusy();
        Restore();
        await RefreshDatasetsAsync();
        _draft.Restore();
        ApplyCaptureRequest();
    }

    /// <summary>
    /// Reattaches to a pretraining run that exists in the run service. The chart is rebuilt from
    /// stored history, so metrics are applied without plotting the latest point a second time.
    /// </summary>
    private void Restore()
    {
        var run = _runs.PretrainRun;
        if (run is null) return;
        _lossChart.Restore(run.History.Points);
        ApplyState(run);
        ApplyMetrics(run, plot: false);
        ShowCheckpoints(run.Checkpoints);
        if (run.IsFinished) Finish(run, EndingFor(run));
        else { ApplyBusy(); AppendLog($"Reattached to {run.Config.Name}, which is still running."); }
        ReportRestoredHistory(run);
    }

    private void ReportRestoredHistory(ActiveRun run)
    {
        // The key combines run id, observed point count and any history problem, so the same run
        // reloaded with the same history produces no second report.
        var key = $"{run.Config.RunId}:{run.History.TotalObserved}:{run.HistoryProblem?.Kind}:{run.HistoryProblem?.Line}";
        if (_reportedHistoryKey == key) return;
        _reportedHistoryKey = key;
        if (run.History.TotalObserved > 0)
            AppendLog(_strings.Format("Runs.History.Restored", run.History.TotalObserved.ToString("N0"),
                run.History.Latest?.Step.ToString("N0") ?? "—"));
        if (run.HistoryProblem is { } problem)
        {
            // Problem kinds map to a size message, an invalid-line message with the line number,
            // or a generic message carrying the problem detail.
            var detail = problem.Kind switch
            {
                "too_large" => _strings["Runs.History.TooLarge"],
                "invalid_line" => _strings.Format("Runs.History.InvalidLine", problem.Line?.ToString("N0") ?? "—"),
                _ => _strings.Format("Runs.History.ReadFailed", problem.Detail),
            };
            Notify(InfoBarSeverity.Warning, _strings["Runs.History.LoadProblemTitle"], detail);
        }
    }

    /// <summary>
    /// Takes a pending Data-page handoff first: the selection, draft config and plan are cleared
    /// and a loading message shown. It then lists datasets and tokenizers and, if still the latest
    /// refresh, either resolves the handed-over dataset, reselects the previous directory, selects
    /// the first dataset, or reports that there are none. Engine failures show their cause and
    /// leave Start ineligible.
    /// </summary>
    private async Task RefreshDatasetsAsync(bool preserve = false)
    {
        // Invalidate first, so an older refresh cannot claim the result.
        var refreshVersion = ++_datasetRefreshVersion;
        if (_navigation.TakeTrainingDatasetRequest() is { } requestedDataset)
        {
            _explicitDatasetHandoff = true;
            _requestedTrainingDataset = requestedDataset;
            _refreshingDatasets = true;
            // The selection is cleared with `_refreshingDatasets` set, so OnDatasetSelected does
            // not plan for the old dataset.
            DatasetBox.SelectedItem = null;
            _refreshingDatasets = false;
            _config = null;
            _planIsValid = false;
            _planVersion++;
            PlanText.Text = _strings.Format("Runs.LoadingRequestedDataset", requestedDataset.Name);
            PipelineData.Value = PipelineTokenizer.Value = PipelineSources.Value =
                PipelineVocab.Value = PipelineModel.Value = "—";
            ApplyBusy();
        }
        try
        {
            var datasetListing = await _data.ListDatasetsAsync();
            var tokenizers = await _data.ListTokenizersAsync();
            // When several Data-page launchers interleave, only the latest request
            // owns the combo box, page metrics, and Start eligibility.
            if (refreshVersion != _datasetRefreshVersion) return;
            _tokenizers = tokenizers;
            // The previous directory is read before the collection is cleared, because clearing
            // the list also drops the current selection.
            var selected = preserve ? (DatasetBox.SelectedItem as DatasetInfo)?.Directory : null;
            _refreshingDatasets = true;
            _datasets.Clear();
            foreach (var dataset in datasetListing.Datasets) _datasets.Add(dataset);
            // A newly requested dataset wins over preservation of the old combo-box selection.
            if (_requestedTrainingDataset is { } requested)
            {
                // The item is assigned while selection handling is still suppressed, so the plan
                // for the resolved dataset is built by the explicit OnDatasetSelected call below
                // rather than by the selection event.
                DatasetBox.SelectedItem = requested.Resolve(_datasets);
                _planIsValid = false; _planVersion++;
                _refreshingDatasets = false;
                if (DatasetBox.SelectedItem is null)
                {
                    PlanText.Text = _strings.Format("Runs.RequestedDatasetMissing", requested.Name);
                    DatasetWarning.Text = PlanText.Text;
                    DatasetWarning.Visibility = Visibility.Visible;
                    ApplyBusy();
                }
                else
                {
                    _requestedTrainingDataset = null;
                    OnDatasetSelected(DatasetBox, null!);
                }
            }
            else if (selected is not null)
            {
                // Reselection compares directories exactly; a dataset that vanished or whose
                // tokenizer is no longer listed invalidates the draft.
                DatasetBox.SelectedItem = _datasets.FirstOrDefault(dataset => dataset.Directory == selected);
                if (DatasetBox.SelectedItem is null || SelectedTokenizer() is null)
                {
                    _planIsValid = false; _config = null; _planVersion++;
                }
                // Preservation only refreshes ownership, eligibility and the toolbar.
                // OnDatasetSelected would discard explicit capture and run settings.
                _refreshingDatasets = false;
                ApplyBusy();
            }
            else if (_datasets.Count > 0)
            {
                _refreshingDatasets = false;
                // Set after the flag is lifted, so the selection change is not suppressed and can
                // build a suggested config for the first dataset.
                DatasetBox.SelectedIndex = 0;
            }
            else
            {
                _planIsValid = false; _config = null; _planVersion++;
                PlanText.Text = _strings["Runs.NoDatasetYet"];
                ApplyBusy();
            }
        }
        // A direct load failure restores Start ineligibility and exposes the cause to the user.
        catch (Exception exception) when (exception is EngineCallException or EngineGoneException or EngineStartException)
        {
            // Only the latest refresh owns the reported result and Start eligibility.
            if (refreshVersion != _datasetRefreshVersion) return;
            PlanText.Text = Describe(exception);
            _planIsValid = false; _planVersion++;
            ApplyBusy();
        }
        finally
        {
            // Only the latest refresh resets the flag, so an older one finishing late cannot lift
            // it while a newer refresh is still repopulating.
            if (refreshVersion == _datasetRefreshVersion) _refreshingDatasets = false;
        }
    }

    /// <summary>
    /// Finds the tokenizer whose id matches the selected dataset's; null when nothing is selected
    /// or the tokenizer is not in the last listing.
    /// </summary>
    private TokenizerInfo? SelectedTokenizer()
        => DatasetBox.SelectedItem is DatasetInfo dataset
            ? _tokenizers.Tokenizers.FirstOrDefault(t => t.TokenizerId == dataset.TokenizerId)
            : null;

    /// <summary>
    /// Invalidates the plan and schedules a draft save, then builds a suggested config for the new
    /// dataset. A missing tokenizer shows a warning and disables Start, leaving the draft config
    /// unchanged. Outside capture mode the suggested micro batch and preset are copied into the
    /// controls; in capture mode the user's capture settings stay, and only the saved base
    /// optimizer is replaced with the suggestion.
    /// </summary>
    private async void OnDatasetSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshingDatasets) return;
        _draft.Schedule();
        _planVersion++;
        _planIsValid = false;
        if (DatasetBox.SelectedItem is not DatasetInfo dataset) { ApplyBusy(); return; }
        // Only an actual dataset selection consumes a Data-page launcher request.
        _requestedTrainingDataset = null;

        var tokenizer = SelectedTokenizer();
        if (tokenizer is null)
        {
            DatasetWarning.Text = _strings.Format("Runs.TokenizerMissing", dataset.TokenizerId);
            DatasetWarning.Visibility = Visibility.Visible;
            StartButton.IsEnabled = false;
            return;
        }

        // The warning area doubles as a notice for datasets without a validation split.
        DatasetWarning.Visibility = dataset.HasValidation ? Visibility.Collapsed : Visibility.Visible;
        if (!dataset.HasValidation)
            DatasetWarning.Text = _strings["Runs.NoValidation"];

        _config = _runs.SuggestConfig(dataset, tokenizer, _gpu);
        if (CaptureEnabledBox.IsChecked == true)
            _captureBaseOptimizer = _config.Optimizer;
        if (CaptureEnabledBox.IsChecked != true)
        {
            MicroBatchBox.Value = _config.Optimizer.MicroBatchSize;
            SelectPresetFor(_config.Model);
        }
        await UpdatePlanAsync();
    }

    /// <summary>
    /// Picks the preset from the suggested parameter count: above 80 million gives gpt2_small,
    /// above 5 million small, otherwise tiny, so 12 million gives small. If no item carries that
    /// tag the selection is left as it is.
    /// </summary>
    private void SelectPresetFor(ModelConfig model)
    {
        var tag = model.ParameterCount switch { > 80_000_000 => "gpt2_small", > 5_000_000 => "small", _ => "tiny" };
        foreach (var item in PresetBox.Items.OfType<ComboBoxItem>())
            if (item.Tag as string == tag) { PresetBox.SelectedItem = item; return; }
    }

    private void OnConfigValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (!_applyingAdvice) _ = UpdatePlanAsync();
    }

    private void OnConfigChanged(object sender, SelectionChangedEventArgs e) => _ = UpdatePlanAsync();

    /// <summary>
    /// Rebuilds the draft from the controls and asks the run service for a plan. The model always
    /// comes from the selected preset, with an unknown tag falling back to Small, and its
    /// vocabulary from the tokenizer; in capture mode the context length comes from the capture
    /// box. Results are applied only if no newer change bumped the version during the awaits.
    /// </summary>
    private async Task UpdatePlanAsync()
    {
        var version = ++_planVersion;
        _planIsValid = false;
        if (_config is null || DatasetBox.SelectedItem is not DatasetInfo dataset) return;
        ApplyBusy();
        var tokenizer = SelectedTokenizer();
        if (tokenizer is null) return;

        var preset = (PresetBox.SelectedItem as ComboBoxItem)?.Tag as string;
        var model = preset switch { "gpt2_small" => ModelConfig.Gpt2Small, "tiny" => ModelConfig.Tiny, _ => ModelConfig.Small };
        TrainingCaptureConfig? capture;
        try { capture = ReadCapture(); }
        catch (ArgumentException)
        {
            // Any out-of-range capture or run field read by ReadCapture ends up here with this one
            // message.
            PlanText.Text = _strings["TrainingCapture.SeedRequired"];
            ApplyBusy(); return;
        }
        if (capture is not null) _captureBaseOptimizer ??= _config.Optimizer;
        _config = _config with
        {
            Model = model with
            {
                VocabSize = tokenizer.VocabSize,
                BlockSize = capture is null ? model.BlockSize : (int)CaptureContextBox.Value,
            },
            TrainingCapture = capture,
            Optimizer = _config.Optimizer with
            {
                MaxSteps = (int)StepsBox.Value,
                MicroBatchSize = Math.Max(1, (int)MicroBatchBox.Value),
                TargetTokensPerStep = double.IsFinite(TargetTokensBox.Value)
                    ? Math.Max(1, (int)TargetTokensBox.Value)
                    : 524_288,
                WarmupSteps = capture is null
                    ? Math.Max(1, ((int)StepsBox.Value) / 50) : 0,
                // Boundary capture touches one selected row per component; production
                // compilation must not replace the intended forward/Top-k implementation.
                Precision = capture is null ? _config.Optimizer.Precision : Precision.Float32,
                UseTorchCompile = capture is null && _config.Optimizer.UseTorchCompile,
                Seed = capture is null ? _config.Optimizer.Seed : (int)CaptureSeedBox.Value,
                EvalBatches = capture is null ? _config.Optimizer.EvalBatches : 1,
                EvalEverySteps = capture is null
                    ? _config.Optimizer.EvalEverySteps : (int)StepsBox.Value,
                CheckpointEverySteps = capture is null
                    ? _config.Optimizer.CheckpointEverySteps : (int)StepsBox.Value,
                SampleEverySteps = capture is null ? _config.Optimizer.SampleEverySteps : 0,
            },
        };

        // Validate before using the snapshot. Action controls stay disabled while stale.
        var validation = _config.Validate();
        // The snapshot is taken so that a later edit replacing `_config` during the awaits does
        // not change what is planned.
        var requestedConfig = _config;
        await RefreshMemoryPreviewAsync();
        if (version != _planVersion) return;
        if (!validation.IsValid)
        {
            PlanText.Text = string.Join(Environment.NewLine, validation.Errors.Select(error => error.ToString()));
            _planIsValid = false; ApplyBusy();
            return;
        }

        try
        {
            var plan = await _runs.PlanAsync(requestedConfig);
            if (version != _planVersion || plan is null) return; // A newer selection or edit owns the page.
            // Passes are planned tokens over training tokens: 2,000,000 planned over a
            // 500,000-token split gives 4.0 passes; a split with no tokens shows 0.
            var passes = dataset.Train is { TokenCount: > 0 } split
                ? (double)plan.TotalTokens / split.TokenCount : 0;
            PlanText.Text = LabelledLines.Format(
                ("parameters", $"{plan.ParameterMillions:0.#} M ({plan.OptimizerStateGigabytes:0.00} GB of optimizer state)"),
                ("per step", $"{plan.EffectiveTokensPerStep:N0} tokens, {plan.GradientAccumulationSteps} accumulation step(s) of {plan.TokensPerMicroStep:N0}"),
                ("whole run", $"{plan.TotalBillionTokens:0.###} B tokens over {plan.MaxSteps:N0} steps " +
                    $"({passes:0.#} passes over this dataset)"),
                ("precision", plan.Precision));
            ShowPipeline(dataset, tokenizer, plan.Parameters);
            _planIsValid = true;
        }
        catch (Exception exception) when (exception is EngineCallException or EngineGoneException or EngineStartException)
        {
            // Never let a slow old request repopulate the page after its successor won.
            if (version != _planVersion) return;
            PlanText.Text = Describe(exception);
            _planIsValid = false;
        }
        finally
        {
            ApplyBusy();
        }
    }

    /// <summary>
    /// Starts a fresh run from the current valid plan. It resets the chart and log, gives the
    /// config a new run id, runs the small-dataset advice dialog, and for capture runs shows the
    /// capture review; cancelling either dialog returns without starting. The review flag is
    /// cleared and controls restored whichever way it ends.
    /// </summary>
    private async void OnStart(object sender, RoutedEventArgs e)
    {
        if (_captureReviewing || !_planIsValid || _engine.IsBusy || _config is null
            || DatasetBox.SelectedItem is not DatasetInfo dataset || SelectedTokenizer() is not { } tokenizer) return;

        StartButton.IsEnabled = false;
        _captureReviewing = _config.TrainingCapture is not null;
        if (_captureReviewing) ApplyBusy();
        RunNotice.IsOpen = false;
        ResetPlot();
        _log.Clear();
        LogText.Text = string.Empty;
        try
        {
            // Always a brand-new identifier; the checkpoints already on disk are never overwritten.
            _config = _config with { RunId = Guid.NewGuid().ToString("n") };

            if (!await ConfirmTrainingAdviceAsync(dataset.Train?.TokenCount ?? 0,
                dataset.Validation?.TokenCount ?? 0)) return;

            TrainingCaptureReview? review = null;
            if (_config.TrainingCapture is not null)
            {
                // Capture overrides are applied again after the advice dialog, because accepting a
                // suggestion rewrites steps, warmup, evaluation and checkpoint intervals; with 200
                // suggested steps, warmup returns to 0 and evaluation and checkpointing move to
                // step 200.
                _config = _config with { Optimizer = _config.Optimizer with
                {
                    WarmupSteps = 0,
                    EvalBatches = 1,
                    EvalEverySteps = _config.Optimizer.MaxSteps,
                    CheckpointEverySteps = _config.Optimizer.MaxSteps,
                    SampleEverySteps = 0,
                } };
                review = await ConfirmCaptureAsync(dataset, tokenizer);
                if (review is null) return;
                // The reviewed config is what gets started, so the run matches the payload the
                // user hashed and consented to.
                _config = review.Config;
            }
            await _runs.StartPretrainAsync(_config, dataset, tokenizer, trainingCaptureReview: review);
            PhaseText.Text = _strings["Runs.Starting"];
        }
        catch (Exception exception)
        {
            Notify(InfoBarSeverity.Error, "Could not start the run", Describe(exception));
        }
        finally
        {
            _captureReviewing = false;
            ApplyBusy();
        }
    }

    /// <summary>
    /// Writes the early-stop settings into the draft, with patience 0 when early stopping is off,
    /// and returns false when early stopping lacks validation tokens or a field is not a finite
    /// number. A warning dialog appears only when TrainingAdvice flags the dataset: Primary applies
    /// the suggestion, Secondary keeps the settings, and Close or a busy engine cancels the start.
    /// </summary>
    private async Task<bool> ConfirmTrainingAdviceAsync(long tokens, long validation, int? examples = null)
    {
        if (_config is null || _engine.IsBusy) return false;
        if (EarlyStopBox.IsChecked == true && validation <= 0)
        {
            Notify(InfoBarSeverity.Warning, _strings["Runs.Advice.EarlyStop"], _strings["Runs.Advice.NoValidation"]);
            return false;
        }
        if (!double.IsFinite(EarlyPatienceBox.Value) || !double.IsFinite(EarlyDeltaBox.Value))
            return false;
        _config = _config with
        {
            Optimizer = _config.Optimizer with
            {
                EarlyStoppingPatience = EarlyStopBox.IsChecked == true ? (int)EarlyPatienceBox.Value : 0,
                EarlyStoppingMinDelta = ExternalInputNumbers.EditableDecimal(
                    EarlyDeltaBox.Value,
                    6),
            },
        };
        if (!TrainingAdvice.NeedsWarning(tokens, validation, _config.EffectiveTokensPerStep, examples)) return true;
        var suggestion = TrainingAdvice.Suggest(tokens, _config.Model.BlockSize);
        var body = _strings.Format("Runs.Advice.SmallBody", tokens.ToString("N0"), examples?.ToString("N0") ?? "—",
            _config.Optimizer.MaxSteps.ToString("N0"), _config.EffectiveTokensPerStep.ToString("N0"),
            suggestion.Steps, suggestion.TargetTokens);
        if (validation <= 0) body += "\n\n" + _strings["Runs.Advice.NoValidation"];
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = _strings["Runs.Advice.SmallTitle"],
            Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, MaxWidth = 480 },
            PrimaryButtonText = _strings["Runs.Advice.UseSuggestion"],
            SecondaryButtonText = _strings["Runs.Advice.Keep"],
            CloseButtonText = _strings["Common.Cancel"],
            DefaultButton = ContentDialogButton.Close,
        };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.None || _engine.IsBusy) return false;
        if (result == ContentDialogResult.Primary)
        {
            // A suggestion of 40 steps gives warmup min(5, 4) = 4, evaluation every 4 steps and a
            // checkpoint every 20.
            _config = _config with
            {
                Optimizer = _config.Optimizer with
                {
                    MaxSteps = suggestion.Steps,
                    MicroBatchSize = suggestion.MicroBatch,
                    TargetTokensPerStep = suggestion.TargetTokens,
                    WarmupSteps = Math.Min(5, suggestion.Steps / 10),
                    EvalEverySteps = Math.Max(1, suggestion.Steps / 10),
                    CheckpointEverySteps = Math.Max(1, suggestion.Steps / 2),
                },
            };
            // Because value-change replans are suppressed while the boxes are set, `_config` keeps
            // the suggested warmup and intervals instead of being rebuilt from the controls.
            _applyingAdvice = true; // one adjustment warns at most once, not once per field.
            try
            {
                StepsBox.Value = suggestion.Steps;
                MicroBatchBox.Value = suggestion.MicroBatch;
                TargetTokensBox.Value = suggestion.TargetTokens;
            }
            finally { _applyingAdvice = false; }
        }
        return true;
    }

    /// <summary>
    /// The button is disabled and the phase shows stopping while the request runs; ApplyBusy
    /// afterwards sets the controls from the engine's actual state.
    /// </summary>
    private async void OnCancel(object sender, RoutedEventArgs e)
    {
        CancelButton.IsEnabled = false;
        PhaseText.Text = _strings["Runs.Stopping"];
        try
        {
            await _runs.CancelAsync();
        }
        catch (Exception exception) when (exception is EngineCallException or EngineGoneException)
        {
            Notify(InfoBarSeverity.Warning, "Could not stop the run", Describe(exception));
        }
        finally
        {
            ApplyBusy();
        }
    }

    private CheckpointInfo? SelectedCheckpoint => CheckpointList.SelectedItem as CheckpointInfo;

    /// <summary>
    /// Repopulates the checkpoint list for the current run, keeping the same checkpoint selected by
    /// id when it is still listed. The summary totals sizes in MiB, so checkpoints of 300 MiB and
    /// 200 MiB show 500.
    /// </summary>
    private void ShowCheckpoints(IEnumerable<CheckpointInfo> checkpoints)
    {
        ToolTipService.SetToolTip(CheckpointRunSource, _runs.PretrainRun?.OutputDirectory);
        CheckpointRunSource.Text = _runs.PretrainRun is { } run
            ? _strings.Format("Runs.History.Source",
                string.IsNullOrWhiteSpace(run.Config.Name) ? run.Config.RunId : run.Config.Name)
            : _strings["Runs.History.NoRun"];
        var selected = SelectedCheckpoint?.CheckpointId;
        _checkpoints.Clear();
        foreach (var checkpoint in checkpoints) _checkpoints.Add(checkpoint);
        if (selected is not null)
            CheckpointList.SelectedItem = _checkpoints.FirstOrDefault(c => c.CheckpointId == selected);
        var empty = _checkpoints.Count == 0;
        CheckpointEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        var bytes = _checkpoints.Sum(c => c.SizeBytes);
        CheckpointSummary.Text = empty
            ? _strings["Runs.Checkpoints.Intro"]
            : _strings.Format("Runs.Checkpoints.Summary", _checkpoints.Count, (bytes / 1_048_576d).ToString("0.#"));
        UpdateCheckpointButtons();
    }

    /// <summary>
    /// Checkpoint buttons are set by UpdateControls, which ApplyBusy reaches through the busy
    /// guard.
    /// </summary>
    private void UpdateCheckpointButtons()
    {
        ApplyBusy();
    }

    private void OnCheckpointSelected(object sender, SelectionChangedEventArgs e)
    {
        // Details from an earlier inspection are hidden because they describe the previous
        // selection.
        CheckpointDetailText.Visibility = Visibility.Collapsed;
        UpdateCheckpointButtons();
    }

    private async void OnRefreshCheckpoints(object sender, RoutedEventArgs e) => await RefreshCheckpointsAsync();

    /// <summary>
    /// Lists checkpoints for the monitored run, else for the draft's run id; with neither, or a
    /// null listing, the list is shown empty.
    /// </summary>
    private async Task RefreshCheckpointsAsync()
    {
        var runId = _runs.PretrainRun?.Config.RunId ?? _config?.RunId;
        if (string.IsNullOrEmpty(runId)) { ShowCheckpoints([]); return; }
        try
        {
            var listing = await _runs.ListCheckpointsAsync(runId);
            ShowCheckpoints(listing?.Checkpoints ?? []);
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
            var details = await _runs.InspectCheckpointAsync(checkpoint);
            if (details is null) return;
            var rows = new List<(string Label, string Value)>
            {
                ("directory", details.Directory),
                ("step", details.Step.ToString("N0")),
                ("written", CheckpointReason.Describe(checkpoint.Reason)),
                ("resume", details.CanResume ? "yes, optimizer state included" : "weights only"),
            };
            // Each file adds its own row, with its size in units of 1,048,576 bytes.
            rows.AddRange(details.Files.Select(file => ("file", $"{file.Name} ({file.SizeBytes / 1_048_576d:0.#} MB)")));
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
        // Deleting the best checkpoint shows a different body text; Keep is the default button.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = _strings.Format("Runs.Delete.Title", checkpoint.Step.ToString("N0")),
            Content = checkpoint.IsBest ? _strings["Runs.Delete.BestBody"] : _strings["Runs.Delete.Body"],
            PrimaryButtonText = _strings["Common.Delete"],
            CloseButtonText = _strings["Common.Keep"], DefaultButton = ContentDialogButton.Close,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        try
        {
            await _runs.DeleteCheckpointAsync(checkpoint);
            await RefreshCheckpointsAsync();
        }
        catch (Exception exception) when (exception is EngineCallException or EngineGoneException or EngineStartException)
        {
            Notify(InfoBarSeverity.Error, "Could not delete that checkpoint", Describe(exception));
        }
    }

    /// <summary>
    /// Resumes from the selected checkpoint with the current dataset, tokenizer and draft settings.
    /// The draft's step limit must exceed the checkpoint's step: a checkpoint at step 500 with 500
    /// max steps leaves nothing to run and only warns. On failure the buttons are restored and the
    /// error shown.
    /// </summary>
    private async void OnResume(object sender, RoutedEventArgs e)
    {
        if (SelectedCheckpoint is not { } checkpoint || _config is null
            || DatasetBox.SelectedItem is not DatasetInfo dataset
            || SelectedTokenizer() is not { } tokenizer) return;
        if (_config.Optimizer.MaxSteps <= checkpoint.Step)
        {
            Notify(InfoBarSeverity.Warning, _strings["Runs.NothingLeft"],
                _strings.Format("Runs.NothingLeftBody", checkpoint.Step.ToString("N0"),
                    _config.Optimizer.MaxSteps.ToString("N0")));
            return;
        }

        ResumeButton.IsEnabled = false;
        RunNotice.IsOpen = false;
        ResetPlot();
        try
        {
            // Same identifier so new checkpoints sit beside the ones being resumed.
            _config = _config with { RunId = checkpoint.RunId };
            var run = await _runs.ResumeAsync(checkpoint, _config, dataset, tokenizer);
            ApplyBusy();
            AppendLog(_strings.Format("Runs.Resuming", checkpoint.CheckpointId, checkpoint.Step.ToString("N0")));
            ReportRestoredHistory(run);
        }
        catch (Exception exception)
        {
            UpdateCheckpointButtons();
            Notify(InfoBarSeverity.Error, "Could not resume", Describe(exception));
        }
    }

    private void ApplyState(ActiveRun run)
    {
        RunPanel.Trailing = run.Config.Name;
        PhaseText.Text = run.PhaseMessage ?? run.Phase;
            // The phase icon depends only on the phase name, with one shared glyph for preparing
            // and prepared and a fallback for every other phase.
            PhaseIcon.Glyph = run.Phase switch
            {
                "running" => "\uE768", "validating" => "\uE9D9", "preparing" or "prepared" => "\uE895", _ => "\uE73E",
            };
        if (run.Prepared is { } prepared)
        {
            PipelineModel.Value = MetricFormat.Compact(prepared.Parameters);
            DetailText.Text = LabelledLines.Format(PreparedRows(prepared));
        }
    }

    /// <summary>
    /// Builds a new list on each call, so Finish can append its own rows without touching other
    /// callers' rows.
    /// </summary>
    private static List<(string Label, string Value)> PreparedRows(RunStateEvent prepared) =>
    [
        ("device", $"{prepared.Device?.Name ?? "unknown"} ({prepared.Dtype})"),
        ("parameters", prepared.Parameters.ToString("N0")),
        ("data", $"{prepared.TrainTokens:N0} training tokens, {prepared.ValTokens:N0} for validation"),
        ("per step", $"{prepared.EffectiveTokensPerStep:N0} tokens in {prepared.GradientAccumulationSteps} accumulation step(s)"),
        ("peak", prepared.PeakTflops is { } peak
            ? $"{peak:0.#} TFLOP/s measured on this card" : "not measured (CPU run)"),
    ];

    /// <summary>
    /// Updates the diagnosis, the low-loss plateau advice while the run is still going, and the
    /// readouts from the latest metric. The phase line adds ETA, utilisation and out-of-memory
    /// counts only when present. Restore passes plot false because the chart was already filled
    /// from history.
    /// </summary>
    private void ApplyMetrics(ActiveRun run, bool plot = true)
    {
        RenderTrainingDiagnosis(run);
        LossAdvice.IsOpen = !run.IsFinished && TrainingAdvice.LowLossPlateau(
            run.History.Points.Select(p => p.TrainLoss));
        if (run.Latest is not { } latest) return;
        RunProgress.Value = latest.Progress;
        StepValue.Value = latest.Step.ToString("N0");
        TrainLossValue.Value = MetricFormat.TrainLoss(latest.TrainLoss);
        ToolTipService.SetToolTip(TrainLossValue, latest.TrainLoss?.ToString("G8"));
        ValLossValue.Value = MetricFormat.OptionalLoss(latest.ValLoss ?? latest.BestValLoss);
        LearningRateValue.Value = MetricFormat.LearningRate(latest.LearningRate);
        ThroughputValue.Value = MetricFormat.Throughput(latest.TokensPerSecond);
        ElapsedValue.Value = MetricFormat.Duration(latest.ElapsedSeconds);
        PhaseText.Text = _strings.Format("Runs.Phase.Step", latest.Step.ToString("N0"), latest.MaxSteps.ToString("N0"))
            + (latest.EtaSeconds is { } eta ? _strings.Format("Runs.Phase.EtaSuffix", MetricFormat.Duration(eta)) : string.Empty)
            + (latest.Utilisation is { } use ? _strings.Format("Runs.Phase.UtilisationSuffix", use.ToString("P0")) : string.Empty)
            + (run.OutOfMemoryEvents > 0 ? _strings.Format("Runs.Phase.MemorySuffix", run.OutOfMemoryEvents) : string.Empty);
        if (plot) AppendPoint(latest);
    }

    private void AppendPoint(RunMetricEvent latest) => _lossChart.Append(latest);

    /// <summary>
    /// Clears the chart, advice, progress bar and every readout before a new or resumed run.
    /// </summary>
    private void ResetPlot()
    {
        LossAdvice.IsOpen = false;
        _lossChart.Clear(redraw: true);
        RunProgress.Value = 0;
        (StepValue.Value, TrainLossValue.Value, ValLossValue.Value, LearningRateValue.Value, ThroughputValue.Value, ElapsedValue.Value) = ("-", "-", "-", "-", "-", "-");
    }

    /// <summary>
    /// Shows the final state. With a result, the phase line gives the steps, tokens, time and best
    /// validation loss, and the details append finish, utilisation and memory rows to the prepared
    /// rows, leaving the latter two blank when not reported. Without a result only the ending
    /// message is shown.
    /// </summary>
    private void Finish(ActiveRun run, string message)
    {
        LossAdvice.IsOpen = false;
        ApplyBusy();
        PhaseIcon.Glyph = run.Failure is null ? "\uE73E" : "\uEA39";
        ShowCheckpoints(run.Checkpoints);
        if (run.Result is { } result)
        {
            PhaseText.Text = _strings.Format("Runs.Phase.Finished", message, result.Steps.ToString("N0"),
                result.TokensSeen.ToString("N0"), result.Elapsed)
                + (result.BestValLoss is { } best ? _strings.Format("Runs.Phase.BestValSuffix", best.ToString("0.000")) : string.Empty);
            var prepared = run.Prepared;
            var rows = prepared is not null
                ? PreparedRows(prepared)
                : [];
            rows.Add(("finished", $"{result.Steps:N0} steps in {result.Elapsed} at {result.TokensPerSecond:N0} tokens/s"));
            rows.Add(("utilisation", result.Utilisation is { } final ? $"{final:P0} of the measured matmul peak" : string.Empty));
            rows.Add(("memory", result.OutOfMemoryEvents > 0 ? $"the micro batch was reduced {result.OutOfMemoryEvents} time(s), ending at {result.MicroBatchSize}" : string.Empty));
            DetailText.Text = LabelledLines.Format(rows);
        }
        else PhaseText.Text = message;
        _lossChart.Refresh();
    }

    /// <summary>
    /// All notices share one InfoBar, so a new notice replaces the previous one.
    /// </summary>
    private void Notify(InfoBarSeverity severity, string title, string message)
    {
        RunNotice.Severity = severity;
        RunNotice.Title = title;
        RunNotice.Message = message;
        RunNotice.IsOpen = true;
    }

    /// <summary>
    /// Blank lines are skipped. Each line is stamped with local time and the buffer keeps only its
    /// last 30,000 characters: at 30,120 the oldest 120 are removed, which can cut the first line.
    /// The view then scrolls to the bottom.
    /// </summary>
    private void AppendLog(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        _log.AppendLine($"{DateTime.Now:HH:mm:ss}  {line}");
        if (_log.Length > 30_000) _log.Remove(0, _log.Length - 30_000);
        LogText.Text = _log.ToString();
        LogScroller.ChangeView(null, LogScroller.ScrollableHeight, null);
    }

    /// <summary>
    /// Engine call errors show the engine's own message, a missing engine gets a fixed hint, and
    /// any other exception its message.
    /// </summary>
    private static string Describe(Exception exception) => exception switch
    {
        EngineCallException call => call.Error.Message,
        EngineGoneException => "The engine is not running. Open Settings to start it.",
        EngineStartException start => start.Message,
        _ => exception.Message,
    };
}
