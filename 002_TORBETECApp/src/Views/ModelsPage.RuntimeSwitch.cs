/*
 * Dialog-driven actions for the models page: confirming a package import, deleting the selected
 * node's entries, exporting the selected entry to a package file, choosing how to try an external
 * model, and offering to switch the inference runtime. Each handler first checks the current
 * selection or state, then shows a ContentDialog anchored to the page's XamlRoot and acts only
 * when the primary button is chosen. Export reserves a transfer with _exportEvents before starting
 * the job and abandons it if starting throws. The external trial dialog either opens answer
 * comparison or opens external evaluation with a chosen mode and device.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TORBETEC.App.Services;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;
using TORBETEC.Core.Settings;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using UIColor = Windows.UI.Color;
using UIColorHelper = Microsoft.UI.ColorHelper;

namespace TORBETEC.App.Views;

/// <summary>
/// Checkpoints, runs, curves, evaluation, and packages are filesystem artifacts. Present them as
/// a lineage, not as three unrelated folder trees or a trainer's metric dump.
/// </summary>
public sealed partial class ModelsPage : Page
{
    /// <summary>
    /// Nested helper that holds the page through its primary constructor and uses the page's
    /// strings, engine and Notify to offer a switch of inference profile.
    /// </summary>
    sealed class RuntimeSwitchPrompt(ModelsPage page)
    {
        /// <summary>
        /// The cpu flag picks both the dialog title and the success text, and is passed straight to
        /// SelectInferenceProfileAsync along with ct.
        /// </summary>
        public async Task OfferAsync(bool cpu, CancellationToken ct)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = page.XamlRoot,
                Title = page._strings[cpu ? "Models.External.UseCpu" : "Models.External.UseTraining"],
                Content = page._strings["Models.External.SwitchRuntimeHint"],
                PrimaryButtonText = page._strings["Models.External.SwitchRuntime"],
                CloseButtonText = page._strings["Common.Cancel"]
            };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                // Notify runs only after this await completes, so a failed or cancelled switch
                // shows no success message and its exception reaches the caller.
                await page._engine.SelectInferenceProfileAsync(cpu, ct);
                page.Notify(InfoBarSeverity.Success, page._strings["Models.External.Device"],
                    page._strings[cpu ? "Models.External.CpuReady" : "Models.External.TrainingSelected"]);
            }
        }
    }

    /// <summary>
    /// Builds a summary of the package manifest plus file name and size, and returns true only when
    /// Import is chosen; Cancel or dismissing the dialog yields false.
    /// </summary>
    async Task<bool> ConfirmImportAsync(ModelPackage manifest, ModelPackageInfo info)
    {
        var panel = new StackPanel { Spacing = 8, Width = 460 };
        panel.Children.Add(new TextBlock { Text = manifest.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = manifest.Expectation, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock
        {
            Text = $"{manifest.Summary}\n{info.FileName}, {info.SizeLabel}",
            FontFamily = new FontFamily("Consolas"),
            TextWrapping = TextWrapping.Wrap
        });
        // Notes get their own block only when non-empty, so an empty string adds no blank line to
        // the panel.
        if (manifest.Notes.Length > 0)
        {
            panel.Children.Add(new TextBlock { Text = manifest.Notes, TextWrapping = TextWrapping.Wrap });
        }
        panel.Children.Add(new TextBlock
        {
            Text = _strings["Models.Confirm.Safetensors"],
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeSwatch.For("TextFillColorSecondaryBrush")
        });
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = _strings["Models.Confirm.Title"],
            PrimaryButtonText = _strings["Models.Confirm.Import"],
            CloseButtonText = _strings["Common.Cancel"],
            DefaultButton = ContentDialogButton.Primary,
            Content = panel
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    async void OnDelete(object sender, RoutedEventArgs e)
    {
        if (SelectedNode is not { } node)
        {
            return;
        }
        // The body shows size in MiB, e.g. 5242880 bytes gives "5.0", then lists at most 12 entry
        // names; with 15 entries, 12 names are followed by an ellipsis line.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = _strings.Format("Models.Delete.Title", node.Name),
            Content = new TextBlock
            {
                Text = _strings.Format("Models.Browser.DeleteBody", node.Entries.Count,
                    (node.Bytes / 1048576d).ToString("N1")) + "\n\n" + string.Join("\n", node.Entries.Take(12).Select(e => e.Name))
                + (node.Entries.Count > 12 ? "\n…" : ""),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 500
            },
            PrimaryButtonText = _strings["Common.Delete"],
            CloseButtonText = _strings["Common.Keep"],
            DefaultButton = ContentDialogButton.Close
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // Deletion and refresh share one try, so a failure in either lands in the catch below.
            try { await _library.DeleteAsync(node.Entries); await RefreshAsync(); }
            catch (Exception error)
            {
                Notify(InfoBarSeverity.Error, _strings["Models.Error.Delete"], Describe(error));
                // Refresh runs again after a failure so the view matches whatever the library now
                // holds.
                await RefreshAsync();
            }
        }
    }

    async void OnExport(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } entry)
        {
            return;
        }
        // Only the .torbetec package type is offered, and the picker must be tied to the main
        // window's handle before it can be shown from this desktop app.
        var picker = new FileSavePicker { SuggestedFileName = LibraryService.SuggestedFileName(entry) };
        picker.FileTypeChoices.Add(_strings["Models.PackageType"], [".torbetec"]);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));

        // A cancelled picker returns null and the handler ends without touching export state.
        if (await picker.PickSaveFileAsync() is not { } file)
        {
            return;
        }
        try
        {
            _exporting = true;
            // The transfer is obtained before the job exists; Bind then ties the returned job id
            // to it.
            var transfer = _exportEvents.Begin();
            try
            {
                var job = await _library.StartExportAsync(entry, file.Path, null, null);
                // Only when Bind accepts the job does the page record _jobId and show the busy
                // state.
                if (_exportEvents.Bind(transfer, job))
                {
                    _jobId = job;
                    SetBusy(true, _strings["Models.BusyExport"]);
                }
            }
            catch
            {
                // The reserved transfer is released and the error rethrown, so the outer catch
                // clears the job, the busy state and reports the error.
                _exportEvents.Abandon(transfer);
                throw;
            }
        }
        catch (Exception error)
        {
            _jobId = null;
            SetBusy(false, null);
            Notify(InfoBarSeverity.Error, _strings["Models.Error.Export"], Describe(error));
        }
    }

    async void OnExternal(object sender, RoutedEventArgs e)
    {
        // Nothing opens while the engine is busy, an external run is pending, no external model is
        // selected, or its architecture is unsupported.
        if (_engine.IsBusy || _externalCancellation is not null || ExternalSelected is not { } model
            || !model.SupportedArchitecture)
        {
            return;
        }
        var variants = new RadioButtons
        {
            Header = _strings["External.Trial.Choose"],
            SelectedIndex = 0
        };
        variants.Items.Add(TrialOption("External.Trial.Cpu", "External.Trial.CpuDescription"));
        variants.Items.Add(TrialOption("External.Trial.Gpu", "External.Trial.GpuDescription"));
        variants.Items.Add(TrialOption("External.Trial.Compare", "External.Trial.CompareDescription"));
        var continuation = new ComboBoxItem { Content = _strings["Comparison.Mode.Continuation"] };
        // Chat is selectable only for models with a chat template, and is then the preselected
        // mode (index 1); otherwise continuation (index 0) is preselected.
        var chat = new ComboBoxItem { Content = _strings["Comparison.Mode.Chat"], IsEnabled = model.HasChatTemplate };
        var mode = new ComboBox { Header = _strings["External.Trial.Mode"], HorizontalAlignment = HorizontalAlignment.Stretch, SelectedIndex = model.HasChatTemplate ? 1 : 0 };
        mode.Items.Add(continuation);
        mode.Items.Add(chat);
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = _strings.Format("External.Trial.Selected", model.Name), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(variants);
        panel.Children.Add(mode);
        panel.Children.Add(new TextBlock
        {
            Text = _strings["External.Trial.DialogHint"],
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeSwatch.For("TextFillColorSecondaryBrush")
        });
        void UpdateAvailability()
        {
            // Index 2 is the comparison choice, which takes no mode, so the mode box is disabled
            // while it is selected.
            mode.IsEnabled = variants.SelectedIndex != 2;
        }
        variants.SelectionChanged += (_, _) => UpdateAvailability();
        // Called once directly so the initial state matches the preselected variant before any
        // selection change fires.
        UpdateAvailability();
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = _strings["External.Trial.Title"],
            Content = panel,
            PrimaryButtonText = _strings["External.Trial.Continue"],
            CloseButtonText = _strings["Common.Cancel"],
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // Comparison bypasses mode and device and navigates straight to answer comparison.
            if (variants.SelectedIndex == 2)
            {
                _navigation.OpenAnswerComparison(model);
                return;
            }
            // Mode index 1 maps to "chat", anything else to "sample"; variant index 0 maps to CPU
            // and index 1 to GPU.
            var evaluationMode = mode.SelectedIndex == 1 ? "chat" : "sample";
            var device = variants.SelectedIndex == 0 ? ExternalDeviceTarget.Cpu : ExternalDeviceTarget.Gpu;
            _navigation.OpenExternal(evaluationMode, model, device);
        }
    }
}
