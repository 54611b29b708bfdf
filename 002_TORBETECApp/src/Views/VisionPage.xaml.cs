/*
 * Drives the vision screen around VisionService and VisionRunCoordinator. RefreshAsync rebuilds
 * the model, device, recording and captioner lists, and every long operation goes through Run,
 * which allows one at a time, dims the inputs and turns cancellation and errors into the status
 * line and notice bar. Downloads ask for consent in a dialog first, and a catalogue run first asks
 * for the generation runtime, then hands the request to the coordinator and opens the first
 * written file in the Explorer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Bootstrap.Provisioning;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;
using TORBETEC.Core.Vision;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace TORBETEC.App.Views;

/// <summary>
/// The vision screen: pictures with editable captions (computed or typed) that train the
/// captioner arms, a catalogue model or an own checkpoint that draws from a prompt on a chosen
/// device, the run review, and the recordings, which open in the Explorer.
/// </summary>
public sealed partial class VisionPage : Page
{
    readonly VisionService _vision = App.Services.GetRequiredService<VisionService>();
    readonly ObservableCollection<VisionImageRow> _images = [];
    readonly CaptionLossChart _chart;
    /// <summary>
    /// Non-null exactly while Run executes an operation; it is both the one-at-a-time guard and
    /// what Stop and closing the main window cancel.
    /// </summary>
    CancellationTokenSource? _active;
    /// <summary>
    /// Entries and free space from the last caption catalogue call, used to find the chosen
    /// captioner and to fill its download dialog.
    /// </summary>
    IReadOnlyList<CaptionCatalogEntry> _captioners = [];
    long? _captionFreeBytes;

    StringCatalogue Strings => App.Services.GetRequiredService<LanguageService>().Strings;

    public VisionPage()
    {
        InitializeComponent();
        PageSession.Keep(this);
        ImageList.ItemsSource = _images;
        _chart = new CaptionLossChart(this, LossPlot, LossEmpty);
        Loaded += async (_, _) => await RefreshAsync();
        App.MainWindow.Closed += (_, _) => _active?.Cancel();
    }

    async Task RefreshAsync()
    {
        try
        {
            // A failed catalogue refresh is shown, but the lists are still rebuilt from the
            // previous catalogue and local files.
            await _vision.RefreshCatalogAsync(CancellationToken.None);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ShowError(ex);
        }
        // The selection is kept by label across the rebuild; after the catalogue models come only
        // each run's newest checkpoint, so runs/alpha/step-400.pt is labelled alpha · step-400.
        var previous = (ModelBox.SelectedItem as VisionModelRow)?.Label;
        var models = _vision.Catalog.Select(m => new VisionModelRow(m.Name, "", m))
            .Concat(_vision.TrainingCheckpoints(true).Select(path => new VisionModelRow(
                Path.GetFileName(Path.GetDirectoryName(path)) + " · " + Path.GetFileNameWithoutExtension(path), path)))
            .ToArray();
        ModelBox.ItemsSource = models;
        ModelBox.SelectedItem = models.FirstOrDefault(m => m.Label == previous) ?? models.FirstOrDefault();
        var devices = _vision.Devices().Select(d => new VisionDeviceRow(
            d.IsGpu ? d.Name : Strings["Vision.DeviceCpu"], d)).ToArray();
        DeviceBox.ItemsSource = devices;
        // ??= fills only an empty selection, falling back to the first device, which is always the
        // CPU.
        DeviceBox.SelectedItem ??= devices.FirstOrDefault();
        // At most the 100 newest recordings, each labelled with its local write time in the short
        // general format.
        RecordingList.ItemsSource = _vision.Recordings().Take(100).Select(path => new VisionRecordingRow(
            Path.GetFileNameWithoutExtension(path) + " · " + File.GetLastWriteTime(path).ToString("g"), path)).ToArray();
        // Without the training Python the caption worker cannot start, so the captioner list is
        // left as it was.
        if (!_vision.HasPython) return;
        try
        {
            (var listing, _captionFreeBytes) = await _vision.CaptionCatalogAsync(CancellationToken.None);
            _captioners = listing.Entries;
            CaptionerBox.ItemsSource = _captioners.Select(entry => new CaptionChoice(
                entry.Name + (entry.Ready ? "" : " · " + entry.SizeLabel), entry.EntryId)).ToArray();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ShowError(ex);
        }
    }

    void ShowError(Exception ex)
    {
        Notice.Severity = InfoBarSeverity.Error;
        Notice.Title = Strings["Vision.ErrorTitle"];
        // Worker failures show a generic message; the diagnostic goes only to the log.
        Notice.Message = ex is VisionWorkerException ? Strings["Vision.OperationFailed"] : ex.Message;
        Notice.IsOpen = true;
        App.Services.GetRequiredService<AppLog>().Write(LogLevel.Error,
            "Vision operation: " + (ex is VisionWorkerException worker ? worker.Diagnostic : ex.ToString()));
    }

    /// <summary>One operation at a time; inputs are locked and Stop cancels it.</summary>
    async Task Run(Func<CancellationToken, Task> action)
    {
        // A request made while another operation runs is ignored, not queued.
        if (_active is not null) return;
        _active = new CancellationTokenSource();
        Inputs.IsHitTestVisible = false;
        Inputs.Opacity = 0.6;
        StopButton.Visibility = Progress.Visibility = Visibility.Visible;
        // Reset because progress callbacks of the previous operation may have switched the bar to
        // determinate.
        Progress.IsIndeterminate = true;
        Notice.IsOpen = false;
        StatusText.Text = Strings["Vision.Working"];
        try
        {
            await action(_active.Token);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = Strings["Vision.Stopped"];
        }
        catch (Exception ex)
        {
            ShowError(ex);
            StatusText.Text = Strings["Vision.Failed"];
        }
        finally
        {
            // The status text is not reset here, so whatever the action set on success stays
            // visible.
            _active.Dispose();
            _active = null;
            Inputs.IsHitTestVisible = true;
            Inputs.Opacity = 1;
            StopButton.Visibility = Progress.Visibility = Visibility.Collapsed;
        }
    }

    void OnStop(object sender, RoutedEventArgs e) => _active?.Cancel();

    /// <summary>Installs the image runtime a catalogue model runs on, once asked; true when it is there.</summary>
    async Task<bool> EnsureGenerationRuntimeAsync()
    {
        if (_vision.HasGenerationRuntime) return true;
        // Close is the default button, so pressing Enter declines the install.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Strings["Vision.ReviewPlan"],
            Content = new TextBlock { Text = Strings["Vision.InstallRuntime"], TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = Strings["Vision.ConfirmRun"],
            CloseButtonText = Strings["Vision.CancelRun"],
            DefaultButton = ContentDialogButton.Close
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return false;
        // Installed through Run so Stop can cancel it; if another operation is active, Run returns
        // at once and nothing is installed.
        await Run(async ct =>
        {
            await _vision.InstallRuntimeAsync(null, ct, VisionRuntimeProfile.Generation);
            StatusText.Text = Strings["Vision.RuntimeReady"];
        });
        // Readiness is read again, so a failed, stopped or skipped install returns false.
        return _vision.HasGenerationRuntime;
    }

    async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshAsync();

    async void OnAddImages(object sender, RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".png" } };
        // A WinUI desktop picker needs the main window's handle before it can open.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
        var files = await picker.PickMultipleFilesAsync();
        if (files is null) return;
        foreach (var path in files.Select(file => file.Path))
            if (_images.All(row => !string.Equals(row.Path, path, StringComparison.OrdinalIgnoreCase)))
                _images.Add(new VisionImageRow(path, () => StatusText.Text = ""));
    }

    void OnRemoveImage(object sender, RoutedEventArgs e)
    {
        if (ImageList.SelectedItem is VisionImageRow row) _images.Remove(row);
    }

    async void OnCaptionImage(object sender, RoutedEventArgs e)
    {
        if (ImageList.SelectedItem is not VisionImageRow row) return;
        await Run(async ct =>
        {
            // Asks in the page's current language and replaces whatever caption was typed.
            row.Caption = await _vision.CaptionAsync(row.Path, Strings.Language, ct);
            StatusText.Text = row.Caption;
        });
    }

    async void OnTrainCaptioners(object sender, RoutedEventArgs e) => await Run(async ct =>
    {
        // Only rows whose caption is not blank are sent, trimmed.
        var captioned = _images.Where(row => row.Caption.Trim().Length > 0)
            .Select(row => (row.Path, row.Caption.Trim())).ToArray();
        // An empty NumberBox reads NaN and falls back to 200 steps; other values are truncated and
        // raised to at least 1, so 0 gives 1 and 350.7 gives 350.
        var steps = double.IsFinite(CaptionStepsBox.Value) ? Math.Max(1, (int)CaptionStepsBox.Value) : 200;
        _chart.Clear();
        // Progress made here posts back to the UI thread; each line is one arm's validation loss.
        var progress = new Progress<string>(line =>
        {
            if (!line.StartsWith("{\"progress\"", StringComparison.Ordinal)) return;
            // Lines with missing or mistyped fields are dropped quietly, so one bad line does not
            // end the training.
            try
            {
                using var document = JsonDocument.Parse(line);
                var p = document.RootElement.GetProperty("progress");
                var arm = p.GetProperty("arm").GetString()!;
                // The arm name is both series key and label; the bar becomes determinate with the
                // first valid progress line.
                _chart.Add(arm, arm, p.GetProperty("step").GetInt32(), p.GetProperty("validation_loss").GetDouble());
                Progress.IsIndeterminate = false;
                Progress.Maximum = p.GetProperty("steps").GetInt32();
                Progress.Value = p.GetProperty("step").GetInt32();
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
            }
        });
        var summary = await _vision.TrainCaptionerAsync(captioned, steps, (int)SeedBox.Value, progress, ct);
        _chart.Redraw();
        // Each arm's best validation loss to three decimals, or a dash when the summary has none.
        StatusText.Text = string.Join(" · ", summary.Arms.Select(arm =>
            arm.Key + ": " + (arm.Value.BestValLoss is { } best ? best.ToString("0.000") : "–")));
    });

    async void OnDownloadCaptioner(object sender, RoutedEventArgs e)
    {
        // The choice stores only the entry id; the entry itself comes from the last catalogue
        // listing.
        if (CaptionerBox.SelectedItem is not CaptionChoice choice
            || _captioners.FirstOrDefault(entry => entry.EntryId == choice.Value) is not { } entry) return;
        if (!await new CaptionDownloadDialog(XamlRoot, Strings).ConfirmAsync(entry, _vision.CaptionsRoot, _captionFreeBytes))
            return;
        await Run(async ct =>
        {
            await _vision.DownloadCaptionerAsync(entry, new Progress<string>(_ => { }), ct);
            StatusText.Text = entry.Name;
        });
        // Refreshes even after a failure or stop, since Run has already reported those.
        await RefreshAsync();
    }

    async void OnDownloadModel(object sender, RoutedEventArgs e)
    {
        if (ModelBox.SelectedItem is not VisionModelRow { Catalog: { } model }) return;
        // The last argument tells the dialog whether the generation runtime is still missing; a
        // null consent means the user declined.
        var consent = await new VisionCatalogDialog(XamlRoot, Strings)
            .ConfirmAsync(model, _vision.ModelsRoot, _vision.CatalogFreeBytes, !_vision.HasGenerationRuntime);
        if (consent is null) return;
        // The download callback is a plain Action, so each update is queued on the dispatcher
        // before it touches the progress bar; a missing or non-positive total keeps the bar
        // indeterminate.
        await Run(ct => _vision.DownloadModelAsync(model, consent.Licence, consent.SafetyNotice, null, progress =>
            DispatcherQueue.TryEnqueue(() =>
            {
                if (!progress.TryGetProperty("total_bytes", out var total) || total.GetInt64() <= 0) return;
                Progress.IsIndeterminate = false;
                Progress.Maximum = total.GetInt64();
                Progress.Value = progress.GetProperty("downloaded_bytes").GetInt64();
            }), ct));
        await RefreshAsync();
        if (_vision.Catalog.Any(m => m.ModelId == model.ModelId && m.Downloaded)) await EnsureGenerationRuntimeAsync();
    }

    async void OnRun(object sender, RoutedEventArgs e)
    {
        if (ModelBox.SelectedItem is not VisionModelRow model)
        {
            ShowError(new InvalidOperationException(Strings["Shapes.Checkpoint"]));
            return;
        }
        if ((DeviceBox.SelectedItem as VisionDeviceRow)?.Device is not { } device)
        {
            ShowError(new InvalidOperationException(Strings["Vision.Device"]));
            return;
        }
        // Only catalogue models need the generation runtime; own checkpoints run on the training
        // overlay.
        if (model.Catalog is not null && !await EnsureGenerationRuntimeAsync()) return;
        IReadOnlyList<string>? files = null;
        await Run(async ct =>
        {
            // Own checkpoints always use the fixed OwnModelSize, while catalogue models take the
            // size box.
            var request = new VisionRunRequest(model.Catalog!, model.CheckpointPath, model.Label, device,
                PromptBox.Text.Trim(), (int)SeedBox.Value, (int)StepsBox.Value, GuidanceBox.Value,
                model.Catalog is null ? VisionRunCoordinator.OwnModelSize : (int)SizeBox.Value);
            // The coordinator gets one request, a confirm step that shows VisionRunDialog and a
            // step callback queued on the dispatcher; a null file list is shown as Stopped.
            files = await App.Services.GetRequiredService<VisionRunCoordinator>().RunAsync([request],
                runs => new VisionRunDialog(XamlRoot, Strings).ConfirmAsync(runs),
                (step, total, _) => DispatcherQueue.TryEnqueue(() =>
                {
                    Progress.IsIndeterminate = false;
                    Progress.Maximum = total;
                    Progress.Value = step;
                }), ct);
            StatusText.Text = files is null ? Strings["Vision.Stopped"] : Strings["Shapes.Done"];
        });
        // Lists are refreshed whether or not the run succeeded, and the Explorer opens only when
        // at least one file was written.
        await RefreshAsync();
        if (files is { Count: > 0 })
            App.Services.GetRequiredService<ExplorerWindowService>().OpenVision(files[0]);
    }

    void OnRecordingClicked(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not VisionRecordingRow row) return;
        try { App.Services.GetRequiredService<ExplorerWindowService>().OpenVision(row.Path); }
        catch (Exception ex) { ShowError(ex); }
    }
}
