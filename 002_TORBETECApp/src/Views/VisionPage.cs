/*
 * Defines the row types the vision page binds to and a dialog for reviewing planned vision runs
 * before they start. VisionImageRow raises PropertyChanged and then calls a supplied callback
 * whenever its caption really changes. VisionRunDialog.ConfirmAsync builds one text block per run
 * showing the model, prompt, seed, steps, size and device. It adds memory and safety warnings,
 * then shows a ContentDialog. The result is true only when the user confirms and no run's measured
 * VRAM exceeds the free memory its device reports.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using TORBETEC.App.Services;
using TORBETEC.Core;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinImage = Microsoft.UI.Xaml.Controls.Image;

namespace TORBETEC.App.Views;

/// <summary>One committed vision result image.</summary>
public sealed class VisionImageRow : INotifyPropertyChanged
{
    private readonly System.Action _changed;
    /// <summary>
    /// The changed callback is stored without a null check and is invoked on every distinct caption
    /// assignment.
    /// </summary>
    public VisionImageRow(string path, System.Action changed)
    {
        _changed = changed;
        _caption = string.Empty;
        Path = path;
    }

    public string Path{ get; }
    public string FileName => System.IO.Path.GetFileName(Path);

    private string _caption;
    public string Caption
    {
        get => _caption;
        set
        {
            // An equal value returns early, so neither the event nor the callback fires; because
            // the caption starts empty, assigning an empty string does nothing.
            if (_caption == value)
                return;
            _caption = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Caption)));
            // The callback runs after bound views have been notified.
            _changed();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>One recording row with its label and path.</summary>
public sealed record VisionRecordingRow(string Label, string Path);

/// <summary>A selectable recommended or custom vision-model row.</summary>
public sealed record VisionModelRow(string Label, string CheckpointPath, VisionCatalogModel? Catalog = null);

/// <summary>One selectable accelerator (or the ordinary CPU fallback).</summary>
public sealed record VisionDeviceRow(string Label, VisionDevice? Device);

/// <summary>Shows the planned vision runs for review and asks for confirmation.</summary>
internal sealed class VisionRunDialog
{
    private readonly XamlRoot _root;
    private readonly StringCatalogue _strings;
    public VisionRunDialog(XamlRoot root, TORBETEC.Core.Localisation.StringCatalogue strings)
    {
        _root = root;
        _strings = strings;
    }

    public async Task<bool> ConfirmAsync(IReadOnlyList<VisionPlannedRun> runs)
    {
        var panel = new StackPanel{ Spacing = 14, MaxWidth = 560 };
        // This flag starts true and is only ever cleared, so one run over its memory budget blocks
        // confirmation of the whole batch.
        var enabled = true;
        foreach (var run in runs)
        {
            var request = run.Request;
            var device = request.Device;
            var detail = new List<string>
            {
                _strings["Vision.ModelChoice"] + ": " + (request.Model?.Name ?? request.Label),
                _strings["Vision.Prompt"] + ": " + request.Prompt,
                $"{_strings["Vision.Seed"]}: {request.Seed} · {_strings["Vision.Steps"]}: {request.Steps}",
                request.Model is null
                    ? $"{VisionRunCoordinator.OwnModelSize} × {VisionRunCoordinator.OwnModelSize} · {_strings["Vision.DeviceCpu"]}"
                    : request.Size + " × " + request.Size + " · " +
                      (device is { IsGpu: true } ? device.Name : _strings["Vision.DeviceCpu"]) +
                      " · FP32" +
                      (device?.FreeBytes is { } free ? " · " + _strings.Format("Vision.DeviceFree", [VisionCatalogModel.Bytes(free)]) : "")
            };

            // The VRAM check applies only to a GPU device with a catalog model. For example, 6 GiB
            // measured against 4 GiB free clears enabled. Unknown free memory or an unmeasured
            // model leaves it set.
            if (device is { IsGpu: true } && request.Model is { } model)
            {
                if (model.Measurement?.VramBytes is { } vram)
                {
                    detail.Add(_strings.Format("Vision.VramMeasured", [VisionCatalogModel.Bytes(vram)]));
                    if (device.FreeBytes is { } available && available < vram)
                        enabled = false;
                }
                else
                {
                    detail.Add(_strings["Vision.VramUnmeasured"]);
                }
            }

            panel.Children.Add(new TextBlock
            {
                Text = string.Join('\n', detail),
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true
            });

            // The pattern matches only a non-null model whose SafetyChecker is false, so own-model
            // runs get no warning.
            if (request.Model is { SafetyChecker: false })
                panel.Children.Add(new TextBlock
                {
                    Text = _strings["Vision.NoSafetyRun"],
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeSwatch.For("SystemFillColorCautionBrush")
                });

            // The plan hash is selectable so it can be copied and compared.
            panel.Children.Add(new TextBlock
            {
                Text = "Plan: " + run.PlanSha,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                Foreground = ThemeSwatch.For("TextFillColorSecondaryBrush")
            });
        }

        if (!enabled)
        {
            panel.Children.Add(new TextBlock
            {
                Text = _strings["Vision.VramTooLittle"],
                TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeSwatch.For("SystemFillColorCriticalBrush")
            });
        }

        var dialog = new ContentDialog
        {
            XamlRoot = _root,
            Title = _strings["Vision.ReviewPlan"],
            Content = new ScrollViewer
            {
                MaxHeight = 520,
                Content = panel
            },
            PrimaryButtonText = _strings["Vision.ConfirmRun"],
            CloseButtonText = _strings["Vision.CancelRun"],
            DefaultButton = ContentDialogButton.Close,
            IsPrimaryButtonEnabled = enabled
        };

        // The primary button is already disabled when enabled is false, and the extra check also
        // returns false in that case.
        return await dialog.ShowAsync() == ContentDialogResult.Primary && enabled;
    }
}
