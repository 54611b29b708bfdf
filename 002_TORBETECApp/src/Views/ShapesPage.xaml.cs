/*
 * Drives a page that loads a zip archive of shape scenes, trains checkpoints on it, resumes them
 * and generates images from them through VisionService. Loading, creating, training, resuming and
 * generating all run through ShapesAction. ShapesAction uses the shared _active token source to
 * let one job run at a time, disables the inputs, and turns cancellation or failure into a status
 * line. Training and generation first get a JSON plan from VisionService; ExecuteShapes shows it
 * for confirmation, then runs it while JSON progress lines move the bar. Picking an example
 * decodes its 256-pixel picture for the preview and the pixel readout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Vision;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace TORBETEC.App.Views;

public sealed partial class ShapesPage: Page {
    /// <summary>
    /// Resolved once from the app's service container when the page is built; every runtime check
    /// and job goes through it.
    /// </summary>
    readonly VisionService _vision = App.Services.GetRequiredService<VisionService>();
    /// <summary>
    /// Non-null only while a job or runtime install runs. It is both the one-job-at-a-time gate and
    /// the source of the token that Stop and window closing cancel.
    /// </summary>
    CancellationTokenSource? _active;
    /// <summary>
    /// Path of the loaded scene archive, and path of the recording written by the last generation,
    /// which the explorer button opens.
    /// </summary>
    string? _shapesDataset, _shapesRecording;
    /// <summary>
    /// RGBA bytes of the selected example at its unscaled 256 by 256 size, read by ShowShapesPixel.
    /// </summary>
    byte[]? _shapesPixels;
    /// <summary>
    /// Raised for each example selection so a slower, earlier decode can see it has been overtaken
    /// and drop its result.
    /// </summary>
    int _shapesPreviewRevision;
    /// <summary>
    /// Checkpoint path whose size was last read, so choosing the same selection again does not
    /// reread its metadata.
    /// </summary>
    string? _shapesSizeFor;
    /// <summary>
    /// Number of training-split scenes per lesson, plus an "all" total; empty until an archive is
    /// loaded.
    /// </summary>
    Dictionary<string, int> _trainingScenes = [];

    /// <summary>
    /// Colour IDs looked up by ExampleLabel. The index of a match picks the name key from
    /// ColourKeys, so both arrays must keep the same order and length.
    /// </summary>
    static readonly int[] NamedColours = [3874, 623, 692, 4066, 2621, 3970, 546, 733];
    static readonly string[] ColourKeys = ["Red", "Blue", "Green", "Yellow", "Purple", "Orange", "DarkGray", "Cyan"];

    /// <summary>
    /// Resolved on each access, so text follows the language that is current at the moment of the
    /// call.
    /// </summary>
    StringCatalogue Strings => App.Services.GetRequiredService<LanguageService>().Strings;

    public ShapesPage() {
        InitializeComponent();
        PageSession.Keep(this);
        InitializeShapes();
        // Closing the main window cancels whatever job is still running.
        App.MainWindow.Closed += (_, _) => _active?.Cancel();
    }

    /// <summary>
    /// Entering busy also closes and clears any notice left by a previous job. RefreshRuntime runs
    /// last because it reads _active, which callers set before going busy and clear before going
    /// idle.
    /// </summary>
    void SetBusy(bool busy) {
        SetShapesEnabled(ShapesInputs, !busy);
        ShapesStop.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ShapesProgress.Visibility = ShapesStop.Visibility;
        if (busy) {
            Notice.IsOpen = false;
            Notice.Title = string.Empty;
        }
        RefreshRuntime();
    }

    /// <summary>
    /// The notice appears when either Python or the training runtime is absent, and names Python
    /// first. The install button appears only when Python is present but the runtime is not, and it
    /// can be pressed only while no job holds _active.
    /// </summary>
    void RefreshRuntime() {
        var missing = !_vision.HasPython || !_vision.HasTrainingRuntime;
        RuntimeStatus.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;
        RuntimeStatus.Text = !_vision.HasPython ? Strings["Vision.NeedsPython"] : Strings["Vision.RuntimeMissing"];
        ShapesInstallRuntime.Visibility = _vision.HasPython && !_vision.HasTrainingRuntime
            ? Visibility.Visible : Visibility.Collapsed;
        ShapesInstallRuntime.IsEnabled = _active is null;
    }

    /// <summary>
    /// Worker failures show a generic message on screen while the log gets their Diagnostic text;
    /// other exceptions show their own message and are logged in full.
    /// </summary>
    void ShowError(Exception ex) {
        Notice.Severity = InfoBarSeverity.Error;
        Notice.Title = Strings["Vision.ErrorTitle"];
        Notice.Message = ex is VisionWorkerException ? Strings["Vision.OperationFailed"] : ex.Message;
        Notice.IsOpen = true;
        App.Services.GetRequiredService<AppLog>().Write(LogLevel.Error, "Shapes operation: " + (ex is VisionWorkerException v ? v.Diagnostic : ex.ToString()));
    }

    void OnOpenLogs(object sender, RoutedEventArgs e) {
        try { App.Services.GetRequiredService<AppLog>().OpenFolder(); } catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Close is the default button, so pressing Enter cancels; only the primary button returns
    /// true.
    /// </summary>
    async Task<bool> ConfirmAsync(string details) {
        var dialog = new ContentDialog {
            XamlRoot = XamlRoot,
            Title = Strings["Vision.ReviewPlan"],
            Content = new TextBlock { Text = details, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
            PrimaryButtonText = Strings["Vision.ConfirmRun"],
            CloseButtonText = Strings["Vision.CancelRun"],
            DefaultButton = ContentDialogButton.Close
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Accepts only a finite whole value from 0 to maximum and otherwise throws with a message that
    /// ShapesAction shows. With maximum 16, the values 2.5, -1 and 17 are rejected, while 16.0
    /// gives 16.
    /// </summary>
    static int Whole(NumberBox box, int maximum) {
        var value = box.Value;
        if (!double.IsFinite(value) || value < 0 || value > maximum || value != Math.Truncate(value))
            throw new ArgumentException("Enter a whole number within the shown range.");
        // The range check above keeps the value inside int, so the checked cast cannot overflow
        // here.
        return checked((int)value);
    }

    /// <summary>
    /// Installs the runtime outside ShapesAction, because ShapesAction refuses to start without it.
    /// The confirmation comes before _active is set, so declining changes nothing.
    /// </summary>
    async void OnInstallRuntime(object sender, RoutedEventArgs e) {
        if (_active is not null) return;
        if (!await ConfirmAsync(Strings["Vision.InstallRuntime"] + "\nPillow 11.3.0")) return;
        _active = new CancellationTokenSource();
        SetBusy(true);
        ShapesStatus.Text = Strings["Vision.Working"];
        try {
            await _vision.InstallRuntimeAsync(null, _active.Token);
            ShapesStatus.Text = Strings["Vision.RuntimeReady"];
        } catch (OperationCanceledException) {
            ShapesStatus.Text = Strings["Vision.Stopped"];
        } catch (Exception ex) {
            ShowError(ex);
            ShapesStatus.Text = Strings["Vision.Failed"];
        } finally {
            // Cleared before SetBusy so RefreshRuntime sees the page idle and enables the install
            // button again.
            _active.Dispose();
            _active = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Only requests cancellation; the running job's own catch and finally reset the page.
    /// </summary>
    void OnStop(object sender, RoutedEventArgs e) => _active?.Cancel();

    /// <summary>
    /// Fills the size and lesson pickers. Lesson keys are built by upper-casing the first letter,
    /// so "single" reads the string Shapes.Lesson.Single, while the raw value is what the plan
    /// receives.
    /// </summary>
    void InitializeShapes() {
        ShapesSize.ItemsSource = new[] { 64, 128, 256 };
        ShapesSize.SelectedIndex = 0;
        ShapesImageSize.ItemsSource = new[] { 64, 128, 256 };
        ShapesImageSize.SelectedIndex = 0;
        ShapesLesson.ItemsSource = new[] { "all", "single", "multiple", "overlap", "house" }
            .Select(v => new ShapesChoice(Strings["Shapes.Lesson." + char.ToUpperInvariant(v[0]) + v[1..]], v)).ToArray();
        ShapesLesson.SelectedIndex = 0;
        // Loaded can fire more than once for a kept page. The bundled material loads automatically
        // only while nothing is loaded, nothing runs, the runtime is present and the file exists.
        Loaded += async (_, _) => {
            RefreshRuntime();
            RefreshShapesModels();
            if (_shapesDataset is null && _active is null && _vision.HasPython && _vision.HasTrainingRuntime && File.Exists(_vision.ShapesMaterial))
                await ShapesAction(ct => LoadShapesMaterial(_vision.ShapesMaterial, ct));
        };
    }

    /// <summary>
    /// Rebuilds both pickers and keeps the earlier choice when it is still listed, matching
    /// checkpoints by path and devices by Id. Without an earlier model the first one is chosen, and
    /// without an earlier device the first non-GPU one is. A previous device that is gone leaves no
    /// device selected.
    /// </summary>
    void RefreshShapesModels() {
        var previous = (ShapesModel.SelectedItem as ShapesChoice)?.Value;
        var models = _vision.ShapesCheckpoints().Select(p => new ShapesChoice(ShapesCheckpointLabel(p), p)).ToArray();
        ShapesModel.ItemsSource = models;
        ShapesModel.SelectedItem = models.FirstOrDefault(v => v.Value == previous) ?? models.FirstOrDefault();
        var previousDevice = (ShapesDevice.SelectedItem as VisionDeviceRow)?.Device.Id;
        var devices = _vision.Devices().Select(d => new VisionDeviceRow(d.Name, d)).ToArray();
        ShapesDevice.ItemsSource = devices;
        ShapesDevice.SelectedItem = previousDevice is null ? devices.FirstOrDefault(d => !d.Device.IsGpu)
            : devices.FirstOrDefault(d => d.Device.Id == previousDevice);
    }

    /// <summary>
    /// Walks the visual tree depth-first and sets IsEnabled on every Control it finds, including
    /// ones nested inside other controls.
    /// </summary>
    static void SetShapesEnabled(DependencyObject root, bool enabled) {
        if (root is Control control) control.IsEnabled = enabled;
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            SetShapesEnabled(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i), enabled);
    }

    /// <summary>
    /// Runs one job at a time: a second call while _active is set returns at once without any
    /// message. Missing Python or runtime is raised inside the try, so it reaches the same catch as
    /// job failures and shows in both the notice and the status line. Cancellation only sets a
    /// Stopped status.
    /// </summary>
    async Task ShapesAction(Func<System.Threading.CancellationToken, Task> action) {
        if (_active is not null) return;
        _active = new CancellationTokenSource();
        SetBusy(true);
        ShapesProgress.Value = 0;
        ShapesStatus.Text = Strings["Vision.Working"];
        try {
            if (!_vision.HasPython) throw new InvalidOperationException(Strings["Vision.NeedsPython"]);
            if (!_vision.HasTrainingRuntime) throw new InvalidOperationException(Strings["Vision.RuntimeMissing"]);
            await action(_active.Token);
        } catch (OperationCanceledException) {
            ShapesStatus.Text = Strings["Vision.Stopped"];
        } catch (Exception ex) {
            ShowError(ex);
            ShapesStatus.Text = ex.Message;
        } finally {
            // Cleared before SetBusy(false) so the runtime install button is enabled again.
            _active.Dispose();
            _active = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// The archive path is stored only after inspection succeeds, so a failed load keeps the
    /// previous archive. Each example shows the first caption in the current language.
    /// </summary>
    async Task LoadShapesMaterial(string path, CancellationToken ct) {
        var inspection = await _vision.InspectShapesAsync(path, ct);
        _shapesDataset = path;
        var language = Strings.Language;
        ShapesExamples.ItemsSource = inspection.GetProperty("scenes").EnumerateArray().Select(s => {
            var id = s.GetProperty("id").GetString()!;
            var caption = s.GetProperty("captions").GetProperty(language)[0].GetString()!;
            return new ShapesExample(ExampleLabel(s), id, caption);
        }).ToArray();
        ShapesExamples.SelectedIndex = 0;
        // Counts come from training-split scenes only, and the "all" entry is their sum: 300
        // single and 100 overlap give all = 400. These counts must be filled before ShowEpochs
        // reads them.
        _trainingScenes = inspection.GetProperty("scenes").EnumerateArray()
            .Where(s => s.GetProperty("split").GetString() == "train")
            .GroupBy(s => s.GetProperty("lesson").GetString()!).ToDictionary(g => g.Key, g => g.Count());
        _trainingScenes["all"] = _trainingScenes.Values.Sum();
        ShowEpochs();
        ShapesStatus.Text = Strings.Format("Shapes.Ready", inspection.GetProperty("scenes").GetArrayLength());
    }

    /// <summary>
    /// Builds a label of the form "Shape (Colour), Shape (Colour) · id · split". Shape names come
    /// from string keys with a capitalised first letter.
    /// </summary>
    string ExampleLabel(JsonElement scene) {
        var objects = scene.GetProperty("objects").EnumerateArray().Select(o => {
            var shape = o.GetProperty("shape").GetString()!;
            var color = o.GetProperty("color").GetInt32();
            // A known colour ID gets its localised name. Any other ID is read as three 4-bit
            // channels, each scaled by 17 to a byte, so 291 (0x123) becomes #112233.
            var index = Array.IndexOf(NamedColours, color);
            var colourName = index >= 0 ? Strings["Shapes.Colour." + ColourKeys[index]]
                : "#" + string.Concat(new[] { color >> 8, (color >> 4) & 15, color & 15 }.Select(c => (c * 17).ToString("X2", CultureInfo.InvariantCulture)));
            return Strings["Shapes.Shape." + char.ToUpperInvariant(shape[0]) + shape[1..]] + " (" + colourName + ")";
        });
        // Any split value other than the three named ones is labelled as a combination.
        var split = scene.GetProperty("split").GetString() switch {
            "train" => Strings["Shapes.Split.Train"],
            "validation" => Strings["Shapes.Split.Validation"],
            "test" => Strings["Shapes.Split.Test"],
            _ => Strings["Shapes.Split.Combination"]
        };
        return string.Join(", ", objects) + " · " + scene.GetProperty("id").GetString() + " · " + split;
    }

    void OnShapesTrainingSize(NumberBox sender, NumberBoxValueChangedEventArgs e) => ShowEpochs();

    void OnShapesLessonChanged(object sender, SelectionChangedEventArgs e) => ShowEpochs();

    /// <summary>
    /// Shows how many passes over the lesson's training scenes the chosen steps and batch make. The
    /// text is hidden when no archive is loaded, the lesson has no training scenes, or steps or
    /// batch are missing or below one.
    /// </summary>
    void ShowEpochs() {
        if (ShapesEpochs is null || ShapesSteps is null || ShapesBatch is null) return;
        var lesson = (ShapesLesson.SelectedItem as ShapesChoice)?.Value ?? "all";
        if (!_trainingScenes.TryGetValue(lesson, out var scenes) || scenes == 0
            || !double.IsFinite(ShapesSteps.Value) || !double.IsFinite(ShapesBatch.Value)
            || ShapesSteps.Value < 1 || ShapesBatch.Value < 1) {
            ShapesEpochs.Visibility = Visibility.Collapsed;
            return;
        }
        // Fractional inputs are truncated, so 2.9 steps count as 2.
        var steps = (int)ShapesSteps.Value;
        var batch = (int)ShapesBatch.Value;
        // Steps times batch over scenes, computed in double so large products do not overflow:
        // 1000 steps of batch 8 over 400 scenes give 20 epochs. Values under 10 keep one decimal,
        // such as 2.5, and larger ones are rounded to whole numbers.
        var epochs = (double)steps * batch / scenes;
        ShapesEpochs.Text = Strings.Format("Shapes.Epochs", steps.ToString("N0", CultureInfo.CurrentCulture), batch,
            epochs.ToString(epochs < 10 ? "0.#" : "N0", CultureInfo.CurrentCulture), scenes);
        ShapesEpochs.Visibility = Visibility.Visible;
    }

    async void OnShapesMaterial(object sender, RoutedEventArgs e) =>
        await ShapesAction(ct => LoadShapesMaterial(_vision.ShapesMaterial, ct));

    /// <summary>
    /// Creates a new archive of at most 4096 scenes, then loads it like any other.
    /// </summary>
    async void OnShapesCreate(object sender, RoutedEventArgs e) => await ShapesAction(async ct => {
        var path = await _vision.CreateShapesAsync(Whole(ShapesCount, 4096), ct);
        await LoadShapesMaterial(path, ct);
    });

    /// <summary>
    /// Shows the example's caption and tokens, copies the caption into the prompt box, then decodes
    /// that scene's 256-pixel picture from the archive.
    /// </summary>
    async void OnShapesExample(object sender, SelectionChangedEventArgs e) {
        if (_shapesDataset is null || ShapesExamples.SelectedItem is not ShapesExample scene) return;
        ShapesExampleText.Text = scene.Caption;
        ShapesPrompt.Text = scene.Caption;
        ShapesTokenText.Text = _vision.ShapesTokens(scene.Caption);
        // Taken before the first await. After each decode the number is compared again, so if
        // another example was picked meanwhile, this call stops without touching the preview or
        // pixel data.
        var revision = ++_shapesPreviewRevision;
        try {
            using var archive = System.IO.Compression.ZipFile.OpenRead(_shapesDataset);
            // Pictures are read from the 256 folder of the archive. A missing entry makes this
            // line throw, which ends in the error notice.
            using var source = archive.GetEntry("256/" + scene.Id + ".png")!.Open();
            using var stream = new InMemoryRandomAccessStream();
            byte[] bytes;
            // The zip entry is copied into memory and then into a random-access stream, since
            // BitmapDecoder reads from an IRandomAccessStream.
            using (var memory = new MemoryStream()) {
                await source.CopyToAsync(memory);
                bytes = memory.ToArray();
            }
            using (var writer = new DataWriter(stream.GetOutputStreamAt(0))) {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
            }
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // Decoded once at native size as RGBA without colour management, so the stored bytes
            // are the file's own channel values for the pixel readout.
            var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Rgba8, BitmapAlphaMode.Ignore,
                new(), ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
            if (revision != _shapesPreviewRevision) return;
            _shapesPixels = pixels.DetachPixelData();
            // Rewound so the same PNG can be decoded a second time, enlarged for display.
            stream.Seek(0);
            var bitmap = await SharpBitmapAsync(stream, 512);
            if (revision != _shapesPreviewRevision) return;
            ShapesPreview.Source = bitmap;
            ShapesPreview.Visibility = Visibility.Visible;
            ShowShapesPixel();
        } catch (Exception ex) {
            ShowError(ex);
        }
    }

    void OnShapesPixel(NumberBox sender, NumberBoxValueChangedEventArgs e) => ShowShapesPixel();

    /// <summary>
    /// Reads one pixel from the 256 by 256 RGBA buffer. Coordinates are truncated and clamped to
    /// 0..255, so 300 reads column 255. Each pixel is four bytes, so x 3, y 2 starts at (2 × 256 +
    /// 3) × 4 = 2060.
    /// </summary>
    void ShowShapesPixel() {
        if (_shapesPixels is null || ShapesPixelX is null || ShapesPixelY is null || ShapesPixelText is null) return;
        if (!double.IsFinite(ShapesPixelX.Value) || !double.IsFinite(ShapesPixelY.Value)) return;
        var x = Math.Clamp((int)ShapesPixelX.Value, 0, 255);
        var y = Math.Clamp((int)ShapesPixelY.Value, 0, 255);
        var i = (y * 256 + x) * 4;
        var r = _shapesPixels[i];
        var green = _shapesPixels[i + 1];
        var b = _shapesPixels[i + 2];
        // Each channel is divided by 17 in integer arithmetic to a 4-bit value, and the three are
        // packed as red, green and blue nibbles. RGB (255, 34, 0) gives 15, 2, 0 and ID 3872.
        ShapesPixelText.Text = $"({x}, {y}) · RGB444 ID {(r / 17 << 8) | (green / 17 << 4) | (b / 17)} · RGB ({r}, {green}, {b}) · #{r:X2}{green:X2}{b:X2}";
    }

    /// <summary>
    /// Throws with the localised device message when no device is selected, so a plan is not
    /// requested without one.
    /// </summary>
    string ShapesSelectedDevice =>
        (ShapesDevice.SelectedItem as VisionDeviceRow)?.Device.Id ?? throw new InvalidOperationException(Strings["Vision.Device"]);

    /// <summary>
    /// Shows a summary of a plan from VisionService, runs it only once confirmed, and handles the
    /// result. Memory figures are bytes turned into whole MiB by integer division, so 1.5 MiB shows
    /// as 1.
    /// </summary>
    async Task ExecuteShapes(JsonElement plan, CancellationToken ct) {
        var sb = new StringBuilder();
        sb.Append(Strings.Format("Shapes.Plan", plan.GetProperty("size").GetInt32(), plan.GetProperty("device").GetString()!,
            plan.GetProperty("resources").GetProperty("required_memory_bytes").GetInt64() / 1048576L,
            plan.GetProperty("plan_sha256").GetString()!));
        if (plan.GetProperty("resources").TryGetProperty("required_ram_bytes", out var ram))
            sb.Append('\n').Append(Strings.Format("Shapes.Ram", ram.GetInt64() / 1048576L));
        sb.Append('\n').Append(ShapesTiming(plan));
        sb.Append('\n').Append(Strings["Shapes.Seed"]).Append(": ").Append(plan.GetProperty("seed").GetInt32());
        // Training plans list their optimisation settings, sample prompt and checkpoint interval,
        // and any other operation lists temperature and prompt instead. The change weight line is
        // added only when its value differs from 1.
        if (plan.GetProperty("operation").GetString() == "train") sb.Append('\n').Append(Strings["Shapes.Steps"]).Append(": ")
                .Append(plan.GetProperty("steps").GetInt32()).Append('\n').Append(Strings["Shapes.Batch"]).Append(": ")
                .Append(plan.GetProperty("batch_size").GetInt32()).Append('\n').Append(Strings["Shapes.Rate"]).Append(": ")
                .Append(plan.GetProperty("learning_rate").GetDouble()).Append('\n').Append(ShapesSchedule(plan))
                .Append('\n').Append(ShapesOwnRows(plan))
                .Append('\n').Append(ShapesTrainingSizes(plan))
                .Append(plan.TryGetProperty("change_weight", out var change) && change.GetDouble() != 1
                    ? "\n" + Strings.Format("Shapes.ChangeWeight", change.GetDouble().ToString(CultureInfo.CurrentCulture)) : "")
                .Append('\n').Append(Strings["Shapes.Interval"]).Append(": ")
                .Append(plan.GetProperty("checkpoint_every").GetInt32()).Append('\n').Append(Strings["Vision.Prompt"])
                .Append(": ").Append(plan.GetProperty("sample_prompt").GetString());
        else sb.Append('\n').Append(Strings["Shapes.Temperature"]).Append(": ")
                .Append(plan.GetProperty("temperature").GetDouble())
                .Append('\n').Append(Strings["Vision.Prompt"]).Append(": ")
                .Append(plan.GetProperty("prompt").GetString());
        // Declining ends the job normally with a Stopped status, and ShapesAction still resets the
        // page.
        if (!await ConfirmAsync(sb.ToString())) { ShapesStatus.Text = Strings["Vision.Stopped"]; return; }
        var training = plan.GetProperty("operation").GetString() == "train";
        // Progress is created on the UI thread, so its callback runs there and may touch controls.
        // Lines that are not JSON are ignored. Only lines with a progress object move the bar,
        // counted in steps when training and in rows when generating.
        var progress = new Progress<string>(line => {
            try {
                using var doc = JsonDocument.Parse(line);
                if (doc.RootElement.TryGetProperty("progress", out var p)) {
                    var value = p.GetProperty(training ? "step" : "row").GetInt32();
                    ShapesProgress.Maximum = plan.GetProperty(training ? "steps" : "size").GetInt32();
                    ShapesProgress.Value = value;
                    ShapesStatus.Text = Strings.Format("Shapes.Progress", value, ShapesProgress.Maximum);
                    if (p.TryGetProperty("training_loss", out var loss))
                        ShapesStatus.Text += " · " + Strings["Shapes.Loss"] + ": " + loss.GetDouble().ToString("0.000");
                }
            } catch (JsonException) {}
        });
        // For generation the returned path is a recording JSON file; for training it is used as
        // the run folder that ShapesBest reads.
        var recording = await _vision.RunShapesAsync(plan, progress, ct);
        if (!training) {
            _shapesRecording = recording;
            ShapesExplore.IsEnabled = true;
            var json = await File.ReadAllTextAsync(recording, ct);
            using var doc = JsonDocument.Parse(json);
            ShowShapesEvaluation(doc.RootElement);
            // The final image is a data URL, and everything after the first comma is base64 PNG.
            // With no comma, IndexOf gives -1, so the whole string is decoded.
            var imageDataUrl = doc.RootElement.GetProperty("final_image").GetString()!;
            using var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream.GetOutputStreamAt(0))) {
                writer.WriteBytes(Convert.FromBase64String(imageDataUrl[(imageDataUrl.IndexOf(',') + 1)..]));
                await writer.StoreAsync();
            }
            stream.Seek(0);
            ShapesResult.Source = await SharpBitmapAsync(stream, 512);
            ShapesResult.Visibility = Visibility.Visible;
        }
        ShapesStatus.Text = Strings["Shapes.Done"] + (training ? ShapesBest(recording) : "");
        // Lists are rebuilt so checkpoints written by training appear.
        RefreshShapesModels();
    }

    /// <summary>
    /// Upper limits here are int.MaxValue for the seed, 100000 for steps and interval, and 16 for
    /// the batch. The learning rate is passed as entered, and the size comes from the picker's
    /// boxed int.
    /// </summary>
    async void OnShapesTrain(object sender, RoutedEventArgs e) => await ShapesAction(async ct => {
        if (_shapesDataset is null) throw new InvalidOperationException(Strings["Shapes.Material"]);
        var plan = await _vision.PlanShapesTrainingAsync(_shapesDataset, (int)ShapesSize.SelectedItem,
            (ShapesLesson.SelectedItem as ShapesChoice)!.Value, ShapesSelectedDevice, Whole(ShapesSeed, int.MaxValue),
            Whole(ShapesSteps, 100_000), Whole(ShapesBatch, 16), ShapesRate.Value, Whole(ShapesInterval, 100_000),
            ShapesPrompt.Text, ct);
        await ExecuteShapes(plan, ct);
    });

    /// <summary>
    /// Continues from the chosen checkpoint with the size, lesson, seed, batch, learning rate and
    /// sample prompt from its run's plan.json. Only steps, interval and device come from the page,
    /// and the checkpoint path is passed last.
    /// </summary>
    async void OnShapesResume(object sender, RoutedEventArgs e) => await ShapesAction(async ct => {
        if (ShapesModel.SelectedItem is not ShapesChoice model)
            throw new InvalidOperationException(Strings["Shapes.Checkpoint"]);
        var runFolder = Path.GetDirectoryName(model.Value)!;
        var previous = await File.ReadAllTextAsync(Path.Combine(runFolder, "plan.json"), ct);
        using var old = JsonDocument.Parse(previous);
        var dataset = old.RootElement.GetProperty("dataset").GetProperty("path").GetString()!;
        // If the recorded archive no longer exists, the loaded archive is used, or the bundled
        // material when none is loaded.
        if (!File.Exists(dataset)) dataset = _shapesDataset ?? _vision.ShapesMaterial;
        var plan = await _vision.PlanShapesTrainingAsync(dataset, old.RootElement.GetProperty("size").GetInt32(),
            old.RootElement.GetProperty("lesson").GetString()!, ShapesSelectedDevice,
            old.RootElement.GetProperty("seed").GetInt32(), Whole(ShapesSteps, 100_000),
            old.RootElement.GetProperty("batch_size").GetInt32(), old.RootElement.GetProperty("learning_rate").GetDouble(),
            Whole(ShapesInterval, 100_000), old.RootElement.GetProperty("sample_prompt").GetString()!, ct, model.Value);
        await ExecuteShapes(plan, ct);
    });

    /// <summary>
    /// Needs both a checkpoint and a selected example. The example supplies the prompt caption and
    /// a scene id sent with the archive path, and the output size comes from the image size picker.
    /// </summary>
    async void OnShapesGenerate(object sender, RoutedEventArgs e) => await ShapesAction(async ct => {
        if (ShapesModel.SelectedItem is not ShapesChoice model)
            throw new InvalidOperationException(Strings["Shapes.Checkpoint"]);
        if (_shapesDataset is null || ShapesExamples.SelectedItem is not ShapesExample scene)
            throw new InvalidOperationException(Strings["Shapes.ChooseExample"]);
        var plan = await _vision.PlanShapesGenerationAsync(model.Value, scene.Caption, ShapesSelectedDevice,
            Whole(ShapesSeed, int.MaxValue), ShapesTemperature.Value, ct, _shapesDataset, scene.Id,
            (int)ShapesImageSize.SelectedItem);
        await ExecuteShapes(plan, ct);
    });

    /// <summary>
    /// Sets the output size picker to the size stored next to the checkpoint, in a file named by
    /// swapping its extension for .meta.json. The path is remembered before reading, so a failing
    /// file is not reread until another checkpoint is chosen. The listed failures leave the picker
    /// unchanged, and sizes other than 64, 128 or 256 are ignored.
    /// </summary>
    void OnShapesModelChanged(object sender, SelectionChangedEventArgs e) {
        if (ShapesModel.SelectedItem is not ShapesChoice selected || selected.Value == _shapesSizeFor) return;
        _shapesSizeFor = selected.Value;
        try {
            using var meta = JsonDocument.Parse(File.ReadAllText(Path.ChangeExtension(selected.Value, ".meta.json")));
            var size = meta.RootElement.GetProperty("size").GetInt32();
            if (size is 64 or 128 or 256) ShapesImageSize.SelectedItem = size;
        } catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException or UnauthorizedAccessException) {}
    }

    /// <summary>
    /// Builds a label from the run folder and plan.json: folder, seed, step, size in px and
    /// material, plus own-rows, change weight and best marks when they apply. A 32-character hex
    /// folder name is cut to its first 8 characters. Any listed failure falls back to folder and
    /// file name.
    /// </summary>
    string ShapesCheckpointLabel(string path) {
        var run = Path.GetDirectoryName(path)!;
        var folder = Path.GetFileName(run);
        if (folder.Length == 32 && folder.All(Uri.IsHexDigit)) folder = folder[..8];
        var step = Path.GetFileNameWithoutExtension(path);
        try {
            using var plan = JsonDocument.Parse(File.ReadAllText(Path.Combine(run, "plan.json")));
            var root = plan.RootElement;
            // The step number is the text after the last hyphen of the file name, so step-1200
            // gives 1200.
            var number = int.Parse(step.Split('-')[^1], CultureInfo.InvariantCulture);
            var material = Path.GetFileNameWithoutExtension(root.GetProperty("dataset").GetProperty("path").GetString()!);
            var labels = new List<string> { folder };
            labels.Add(Strings.Format("Shapes.CheckpointSeed", root.GetProperty("seed").GetInt32()));
            labels.Add(Strings.Format("Shapes.CheckpointStep", number));
            labels.Add(root.GetProperty("size").GetInt32().ToString() + " px");
            // The material name drops every occurrence of the palette-shapes- prefix.
            labels.Add(material.Replace("palette-shapes-", "", StringComparison.Ordinal));
            if (root.TryGetProperty("own_rows", out var own) && own.GetDouble() > 0)
                labels.Add(Strings.Format("Shapes.CheckpointOwnRows", own.GetDouble().ToString("P0", CultureInfo.CurrentCulture)));
            if (root.TryGetProperty("change_weight", out var change) && change.GetDouble() != 1)
                labels.Add(Strings.Format("Shapes.CheckpointChangeWeight", change.GetDouble().ToString(CultureInfo.CurrentCulture)));
            var summaryPath = Path.Combine(run, "summary.json");
            if (File.Exists(summaryPath)) {
                using var summary = JsonDocument.Parse(File.ReadAllText(summaryPath));
                // The best mark needs a summary whose best_checkpoint is an object with the same
                // step as this file.
                if (summary.RootElement.TryGetProperty("best_checkpoint", out var best)
                    && best.ValueKind == JsonValueKind.Object && best.GetProperty("step").GetInt32() == number)
                    labels.Add(Strings["Shapes.CheckpointBest"]);
            }
            return string.Join(" · ", labels);
        } catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException or UnauthorizedAccessException)
        {
            return folder + " · " + step;
        }
    }

    /// <summary>
    /// Scales a PNG to a side by side square with nearest-neighbour sampling, so each source pixel
    /// stays a sharp block; 256 becomes 512 with every pixel drawn as 2 by 2. BGRA premultiplied
    /// matches the layout of WriteableBitmap's buffer, and a non-square source is stretched.
    /// </summary>
    static async Task<WriteableBitmap> SharpBitmapAsync(IRandomAccessStream png, uint side) {
        var decoder = await BitmapDecoder.CreateAsync(png);
        var transform = new BitmapTransform {
            ScaledWidth = side, ScaledHeight = side,
            InterpolationMode = BitmapInterpolationMode.NearestNeighbor
        };
        var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            transform, ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
        var bitmap = new WriteableBitmap((int)side, (int)side);
        var bytes = pixels.DetachPixelData();
        using (var buffer = bitmap.PixelBuffer.AsStream()) {
            await buffer.WriteAsync(bytes);
        }
        // Needed so the image redraws with the bytes just written.
        bitmap.Invalidate();
        return bitmap;
    }

    /// <summary>
    /// Cosine schedules show their minimum rate and step count; a missing or different schedule
    /// reads as constant.
    /// </summary>
    string ShapesSchedule(JsonElement plan) =>
        plan.TryGetProperty("lr_schedule", out var schedule) && schedule.GetString() == "cosine"
            ? Strings.Format("Shapes.ScheduleCosine", plan.GetProperty("min_learning_rate").GetDouble(),
                plan.GetProperty("schedule_steps").GetInt32())
            : Strings["Shapes.ScheduleConstant"];

    /// <summary>
    /// An array of sizes is listed as mixed sizes; otherwise the single plan size is shown.
    /// </summary>
    string ShapesTrainingSizes(JsonElement plan) =>
        plan.TryGetProperty("sizes", out var sizes) && sizes.ValueKind == JsonValueKind.Array
            ? Strings.Format("Shapes.MixedSizes", string.Join(" · ", sizes.EnumerateArray().Select(s => s.GetInt32() + " px")))
            : Strings.Format("Shapes.OneSize", plan.GetProperty("size").GetInt32() + " px");

    /// <summary>
    /// Shows own_rows as a whole percentage when it is above zero. The second value is half the
    /// schedule steps, at least 1, plus 1: 1000 steps give 501, and 1 step gives 2.
    /// </summary>
    string ShapesOwnRows(JsonElement plan) =>
        plan.TryGetProperty("own_rows", out var own) && own.GetDouble() > 0
            ? Strings.Format("Shapes.OwnRows", own.GetDouble().ToString("P0", CultureInfo.CurrentCulture),
                Math.Max(1, plan.GetProperty("schedule_steps").GetInt32() / 2) + 1)
            : Strings["Shapes.OwnRowsNone"];

    /// <summary>
    /// Returns a suffix with a leading space for the done status. It returns an empty string when
    /// the summary is missing, unreadable or has no best checkpoint object.
    /// </summary>
    string ShapesBest(string runFolder) {
        try {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(runFolder, "summary.json")));
            if (!doc.RootElement.TryGetProperty("best_checkpoint", out var best)
                || best.ValueKind != JsonValueKind.Object) return "";
            return " " + Strings.Format("Shapes.Best", best.GetProperty("step").GetInt32(),
                best.GetProperty("object_iou_mean").GetDouble().ToString("0.00", CultureInfo.CurrentCulture),
                best.GetProperty("shape_match_fraction").GetDouble().ToString("P0", CultureInfo.CurrentCulture));
        } catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException) {
            return "";
        }
    }

    /// <summary>
    /// Without a timing object, training plans get an unknown-timing note and other operations get
    /// nothing. Under 90 seconds the estimate is whole seconds. Under 600 it is minutes with one
    /// decimal, so 450 s gives 7.5, and longer runs are whole minutes, so 1200 s gives 20.
    /// </summary>
    string ShapesTiming(JsonElement plan) {
        if (!plan.TryGetProperty("timing", out var timing) || timing.ValueKind != JsonValueKind.Object)
            return plan.GetProperty("operation").GetString() == "train" ? Strings["Shapes.TimingUnknown"] : "";
        var total = timing.GetProperty("total_seconds").GetDouble();
        var estimated = total < 90 ? Strings.Format("Shapes.Seconds", Math.Round(total))
            : Strings.Format("Shapes.Minutes", Math.Round(total / 60, total < 600 ? 1 : 0));
        var text = Strings.Format("Shapes.Timing", estimated,
            timing.GetProperty("seconds_per_batch").GetDouble().ToString("0.0#"),
            timing.GetProperty("measured_on").GetString()!);
        // The slow-on-CPU warning is added only when recommended is present and false.
        if (timing.TryGetProperty("recommended", out var recommended) && !recommended.GetBoolean())
            text += "\n" + Strings["Shapes.SlowOnCpu"];
        return text;
    }

    /// <summary>
    /// Hidden when the recording has no evaluation. Pixel fractions become percentages rounded to
    /// one decimal, so 0.8734 shows as 87.3, and matched shapes are shown against the count of
    /// evaluated objects.
    /// </summary>
    void ShowShapesEvaluation(JsonElement recording) {
        if (!recording.TryGetProperty("evaluation", out var evaluation)) {
            ShapesEvaluation.Visibility = Visibility.Collapsed;
            return;
        }
        var shapes = evaluation.GetProperty("objects").GetArrayLength();
        ShapesEvaluation.Text = Strings.Format("Shapes.Evaluation", evaluation.GetProperty("scene").GetString()!,
            evaluation.GetProperty("split").GetString()!,
            Math.Round(evaluation.GetProperty("pixel_exact").GetDouble() * 100, 1),
            Math.Round(evaluation.GetProperty("pixel_near").GetDouble() * 100, 1),
            evaluation.GetProperty("shapes_matched").GetInt32(), shapes,
            evaluation.GetProperty("object_iou_mean").GetDouble().ToString("0.00"));
        ShapesEvaluation.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Does nothing until a generation has produced a recording.
    /// </summary>
    void OnShapesExplore(object sender, RoutedEventArgs e) {
        if (_shapesRecording is not null) App.Services.GetRequiredService<ExplorerWindowService>().OpenShapes(_shapesRecording);
    }
}
