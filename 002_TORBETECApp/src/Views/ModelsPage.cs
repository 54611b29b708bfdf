/*
 * Handles three model-library actions on this page: importing a package file, renaming a browser
 * entry, and reviewing an external model folder before linking it. Each starts from a picker or
 * dialog shown over the main window, and results reach the user through Notify. An import first
 * inspects the package and asks for confirmation. It then reserves a token from _importEvents
 * before starting the job, and marks the page busy only if the token binds to the returned job id.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using TORBETEC.Core.Models;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Popups;
using WinRT.Interop;

namespace TORBETEC.App.Views
{
    public sealed partial class ModelsPage : Page
    {
        private async void ImportPackage_Click(object sender, RoutedEventArgs e)
        {
            var picker = new FileOpenPicker { FileTypeFilter = { ".torbetec" } };
            // WinUI desktop pickers must be tied to the main window's handle before they can be
            // shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
            var file = await picker.PickSingleFileAsync();
            // A null file means the user cancelled the picker.
            if (file is null)
                return;
            try
            {
                var inspection = await _library.InspectAsync(file.Path);
                var manifest = inspection?.Manifest;
                // A null inspection and a package without a manifest are reported the same way.
                if (manifest is null)
                {
                    Notify(InfoBarSeverity.Error, "That is not a model package", file.Path);
                    return;
                }
                if (!await ConfirmImportAsync(manifest, inspection))
                    return;
                _exporting = false;
                // The token is taken before StartImportAsync so the job id can be bound to it
                // afterwards.
                long token = _importEvents.Begin();
                try
                {
                    string job = await _library.StartImportAsync(file.Path);
                    // When Bind returns false, _jobId and the busy state are left unchanged.
                    if (_importEvents.Bind(token, job))
                    {
                        _jobId = job;
                        SetBusy(true, _strings["Models.BusyImport"]);
                    }
                }
                catch
                {
                    // Releases the token when starting fails, then rethrows so the outer handler
                    // clears _jobId, ends the busy state and reports the error.
                    _importEvents.Abandon(token);
                    throw;
                }
            }
            catch (Exception exception)
            {
                _jobId = null;
                SetBusy(false);
                Notify(InfoBarSeverity.Error, _strings["Models.Error.Import"], Describe(exception));
            }
        }

        private async void Rename_Click(object sender, RoutedEventArgs e)
        {
            CheckpointBrowserNode? selected = SelectedNode;
            if (selected is null) return;
            // MaxLength caps the name at 120 characters, but the text is passed on untrimmed and
            // may be empty.
            var name = new TextBox { Text = selected.Name, MaxLength = 120, Header = _strings["Models.Browser.DisplayName"] };
            var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = _strings["Models.Browser.Rename"], Content = name, PrimaryButtonText = _strings["Models.Browser.Save"], CloseButtonText = _strings["Common.Cancel"] };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            try
            {
                // If Rename throws, the refresh is skipped and only the exception message is
                // shown.
                _library.Activity.Rename(selected.Key, name.Text);
                await RefreshAsync();
            }
            catch (Exception exception)
            {
                Notify(InfoBarSeverity.Error, _strings["Models.Browser.Rename"], exception.Message);
            }
        }

        private async Task<ExternalModelLink?> ConfirmExternalLinkAsync(CancellationToken ct)
        {
            var picker = new FolderPicker { FileTypeFilter = { "*" } };
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
            StorageFolder? folder = await picker.PickSingleFolderAsync();
            if (folder is null)
                return null;
            // The folder scan runs off the UI thread; the check after it catches a cancellation
            // that arrives once the scan has already returned.
            ExternalModelLink link = await Task.Run(() => ExternalModelLink.FromFolder(folder.Path, ct), ct);
            ct.ThrowIfCancellationRequested();
            // The review shows the link description, then one "name → resolved path" line for each
            // source file.
            string review = ExternalDescription(link) + "\n\n" +
                _strings["Models.External.SourceFiles"] + "\n" +
                string.Join("\n", link.Files.Select(f => f.Name + " → " + f.ResolvedPath));
            var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = _strings["Models.External.Review"], Content = new ScrollViewer { MaxHeight = 440, Content = new TextBlock { Text = review, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true } }, PrimaryButtonText = _strings["Models.External.Confirm"], CloseButtonText = _strings["Common.Cancel"] };
            // Null stands for both a cancelled folder pick and a declined review.
            return await dialog.ShowAsync() == ContentDialogResult.Primary ? link : null;
        }

    }
}
