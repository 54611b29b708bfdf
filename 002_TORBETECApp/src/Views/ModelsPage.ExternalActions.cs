using TORBETEC.App.Services;
using TORBETEC.Core;
using TORBETEC.Core.Models;
using TORBETEC.Engine.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace TORBETEC.App.Views;

public sealed partial class ModelsPage : Page
{
    /// <summary>
    /// Asks for consent before installing the CPU inference environment, then installs it. If no
    /// engine root is found it throws InvalidOperationException with a localized message before any
    /// dialog opens.
    /// </summary>
    private async Task SetupCpuInferenceAsync(CancellationToken ct)
    {
        var paths = App.Services.GetRequiredService<AppPaths>();
        var root = EngineLocator.FindEngineRoot() ?? throw new InvalidOperationException(_strings["Models.External.NoEngine"]);
        // The preview's RequirementsHash is shown to the user and later passed to the engine, so
        // the install request refers to the same requirements the user saw.
        var preview = TORBETEC.Bootstrap.Provisioning.CpuInferenceProvisioner.Preview(paths, root);
        // The text is selectable so the user can copy the environment path, package list and hash
        // out of the dialog.
        var facts = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Text = _strings["Models.External.CpuSetupHint"] + "\n\n" + preview.EnvironmentPath + "\n\n" +
                   string.Join("\n", preview.Packages.Select(p => p.Name + " " + p.Version)) +
                   "\n\nhttps://pypi.org/simple\nhttps://download.pytorch.org/whl/cpu\nhttps://github.com/astral-sh/uv/releases" +
                   "\n\n" + _strings["Models.External.DiskAvailable"] + ": " + MemorySize(preview.AvailableBytes) +
                   "\nSHA-256: " + preview.RequirementsHash
        };
        // The checkbox gates the install. Primary starts disabled and only the Checked handler can
        // enable it.
        var consent = new CheckBox { Content = new TextBlock { Text = _strings["Models.External.CpuSetupConsent"], TextWrapping = TextWrapping.Wrap } };
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(facts);
        body.Children.Add(consent);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = _strings["Models.External.SetupCpu"],
            Content = new ScrollViewer { MaxHeight = 440, Content = body },
            PrimaryButtonText = _strings["Models.External.InstallCpu"],
            CloseButtonText = _strings["Common.Cancel"],
            IsPrimaryButtonEnabled = false
        };
        // Checking consent enables Install only when preview.HasSpace is true, so a machine
        // without enough free disk can never start the install from this dialog.
        consent.Checked += (_, _) => dialog.IsPrimaryButtonEnabled = preview.HasSpace;
        consent.Unchecked += (_, _) => dialog.IsPrimaryButtonEnabled = false;
        // Closing or cancelling the dialog returns without installing and without any
        // notification.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) { return; }
        // The token is checked after the dialog because the user may have kept it open after the
        // operation was cancelled.
        ct.ThrowIfCancellationRequested();
        // The progress callback may arrive off the UI thread, so each text update is queued onto
        // the page's DispatcherQueue before it touches ExternalFacts.
        await _engine.SetupCpuInferenceAsync(preview.RequirementsHash, text =>
            DispatcherQueue.TryEnqueue(() => ExternalFacts.Text = text), ct);
        // This is reached only if the engine call returns without throwing.
        Notify(InfoBarSeverity.Success, _strings["Models.External.SetupCpu"], _strings["Models.External.CpuReady"]);
    }
}

public sealed partial class ModelsPage
{
    /// <summary>
    /// The new name is capped at 120 characters by the TextBox. The text is passed to the store
    /// exactly as typed, with no trimming or empty check here.
    /// </summary>
    private async Task RenameModelAsync(ExternalModelLink model, CancellationToken ct)
    {
        var name = new TextBox { Text = model.Name, MaxLength = 120, Header = _strings["Models.Browser.Rename"] };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = _strings["Models.Browser.Rename"],
            Content = name,
            PrimaryButtonText = _strings["Models.Browser.Save"],
            CloseButtonText = _strings["Common.Cancel"]
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // The token is checked after the dialog closes, so a cancelled operation does not
            // apply a rename the user confirmed late.
            ct.ThrowIfCancellationRequested();
            ExternalStore.Rename(model.Id, name.Text);
        }
    }

    /// <summary>
    /// Removes the model's registration by Id after confirmation. This method itself touches no
    /// files, and a cancel leaves the store unchanged.
    /// </summary>
    private async Task RemoveModelRegistrationAsync(ExternalModelLink model, CancellationToken ct)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = _strings["Models.External.Remove"],
            Content = _strings["Models.External.RemoveHint"],
            PrimaryButtonText = _strings["Models.External.Remove"],
            CloseButtonText = _strings["Common.Cancel"]
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            ct.ThrowIfCancellationRequested();
            ExternalStore.Remove(model.Id);
        }
    }
}

public sealed partial class ModelsPage
{
    private async Task ContinueExternalMemoryAsync(ExternalModelLink source, CancellationToken ct)
    {
        // The memory dialog always opens with the Automatic device target for the chosen source
        // model.
        var dialog = new ExternalMemoryDialog(XamlRoot, _strings, source, ExternalDeviceTarget.Automatic);
        // Progress text is assigned to ExternalFacts directly inside the callback, without going
        // through the DispatcherQueue.
        await dialog.ShowAsync(false, text => ExternalFacts.Text = text, ct);
    }
}

public sealed partial class ModelsPage
{
    /// <summary>
    /// Lets the user pick a catalog model, downloads it through the engine, and reports byte
    /// progress in the page's download bar and status text.
    /// </summary>
    private async Task PlanCatalogDownloadAsync(
        IReadOnlyList<ExternalModelLink> links,
        ExternalModelService service,
        ExternalCatalogModel? selected,
        CancellationToken ct)
    {
        var allOffered = ExternalCatalogModel.Available().Where(m => m.GoodFirstModel).ToArray();
        // Models that already have a link under the service's DownloadRoot are filtered out of the
        // default offer.
        var available = allOffered.Where(m => ExternalCatalogLinker.LinkFor(links, m, service.DownloadRoot) is null).ToArray();
        // A preselected model skips the linked filter and becomes the only entry, even if it is
        // already linked.
        var offered = selected is not null ? new[] { selected } : available;
        // The list is empty only when no model was preselected and every good-first model is
        // already linked.
        if (offered.Length == 0)
        {
            Notify(InfoBarSeverity.Informational, _strings["Models.Catalog.Download"], _strings["Models.Catalog.AlreadyLinked"]);
            return;
        }
        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var choice = new ComboBox { MinWidth = 360 };
        choice.ItemsSource = offered;
        // The summary is shown in the UI language for the selected entry. It is blank while
        // nothing is selected, when SelectedIndex is -1.
        void Update() => summary.Text = choice.SelectedIndex >= 0 ? offered[choice.SelectedIndex].SummaryFor(_strings.Language) : "";
        choice.SelectionChanged += (_, _) => Update();
        // With a preselected model the combo is fixed on its single entry and locked, and the
        // summary is filled immediately.
        if (selected is not null) { choice.SelectedIndex = 0; choice.IsEnabled = false; Update(); }
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = _strings["Models.Catalog.Download"],
            Content = new StackPanel { Spacing = 8, Children = { choice, new InfoBar {
                IsOpen = true, IsClosable = false, Severity = InfoBarSeverity.Informational,
                Message = _strings["Models.Catalog.FoundationOnly"] }, summary } },
            PrimaryButtonText = _strings["Common.Continue"], CloseButtonText = _strings["Common.Back"]
        };
        // Pressing Continue with nothing chosen is treated the same as going back.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || choice.SelectedIndex < 0) { return; }
        ct.ThrowIfCancellationRequested();
        var entry = offered[choice.SelectedIndex];
        ExternalDownloadProgress.IsIndeterminate = false;
        ExternalDownloadProgress.Visibility = Visibility.Visible;
        ExternalDownloadStatus.Visibility = Visibility.Visible;
        // The status starts at zero bytes out of the catalog's declared SizeBytes until the engine
        // reports real totals.
        ExternalDownloadStatus.Text = _strings.Format("Models.Catalog.Progress", entry.Name, ExternalCatalogModel.Bytes(0), ExternalCatalogModel.Bytes(entry.SizeBytes));
        try
        {
            await _engine.DownloadExternalModelAsync(entry.Repo, entry.Revision, entry.FolderName, value =>
                DispatcherQueue.TryEnqueue(() =>
                {
                    // Progress messages that lack integer downloaded_bytes or total_bytes, or
                    // whose total is zero or less, are ignored. This also prevents division by
                    // zero.
                    if (!value.TryGetProperty("downloaded_bytes", out var downloaded) ||
                        !value.TryGetProperty("total_bytes", out var total) ||
                        !downloaded.TryGetInt64(out var downloadedBytes) ||
                        !total.TryGetInt64(out var totalBytes) || totalBytes <= 0) { return; }
                    // The download-commit phase switches the status to the linking text, while the
                    // bar keeps the last byte ratio.
                    var finalizing = value.TryGetProperty("phase", out var phase) && phase.GetString() == "download-commit";
                    // For example, 250 of 1000 bytes sets Value to 0.25.
                    ExternalDownloadProgress.Value = (double)downloadedBytes / totalBytes;
                    ExternalDownloadStatus.Text = finalizing ? _strings["Models.Catalog.Linking"] :
                        _strings.Format("Models.Catalog.Progress", entry.Name, ExternalCatalogModel.Bytes(downloadedBytes), ExternalCatalogModel.Bytes(totalBytes));
                }), ct);
        }
        finally
        {
            // The bar and status are hidden on failure or cancellation too. Any exception still
            // propagates, so the success notice only follows a completed download.
            ExternalDownloadProgress.Visibility = Visibility.Collapsed;
            ExternalDownloadStatus.Visibility = Visibility.Collapsed;
        }
        Notify(InfoBarSeverity.Success, _strings["Models.Catalog.Download"], _strings["Models.Catalog.DownloadComplete"]);
    }
}

public sealed partial class ModelsPage
{
    private static void OnVariantChanged(ComboBox mode, RadioButtons variants)
    {
        // The mode selector is hidden only when the third variant, index 2, is selected. Any other
        // index, including -1 for no selection, shows it.
        mode.Visibility =
            variants.SelectedIndex == 2 ? Visibility.Collapsed : Visibility.Visible;
    }
}
