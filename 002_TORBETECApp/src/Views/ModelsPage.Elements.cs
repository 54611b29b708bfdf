/*
 * Lets the models page download a model from an external catalogue, and builds the row elements
 * for library entries and their stages. The download asks twice before it starts: first a
 * combo-box dialog to pick a model, then a confirmation dialog that also sees the download root
 * and free space. After that it shows a progress panel while the service downloads, and hides the
 * panel again however the download ends. The element builders are static and build each row only
 * from the entry or stage passed in.
 */
using System;
using System.Collections.Generic;
using TORBETEC.Core.Models;
using TORBETEC.Core;
using TORBETEC.App.Services;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Threading;
using System.Threading.Tasks;

namespace TORBETEC.App.Views;

public sealed partial class ModelsPage
{
    /// <summary>
    /// Confirms, then downloads the selected model from the external catalog.
    /// </summary>
    private async Task DownloadExternalAsync(CancellationToken ct)
    {
        ExternalSection.IsExpanded = true;
        var service = App.Services.GetRequiredService<ExternalModelService>();
        var listing = await service.CatalogAsync(ct);
        var links = ExternalStore.List();
        // Offer only the models that are not linked yet.
        var offered = listing.Models.Where(m => ExternalCatalogLinker.LinkFor(links, m, service.DownloadRoot) is null).ToArray();
        // When every catalogue model is already linked, or the catalogue is empty, the user gets
        // an informational notice and no dialog opens.
        if (offered.Length == 0)
        {
            Notify(InfoBarSeverity.Informational, _strings["Models.Catalog.Button"],
                _strings["Models.Catalog.Empty"]);
            return;
        }

        var choice = new ComboBox { Header = _strings["Models.Catalog.Choose"], HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var model in offered)
            choice.Items.Add($"{(model.Downloaded ? _strings.Format("Models.Catalog.Downloaded", model.Name) : model.Name)} · {model.FamilyLabel} · {model.SizeLabel}");
        // FindIndex returns -1 when no model is a good first model, and Math.Max turns that into
        // 0. For offered [A, B*, C] it selects 1; with no starred model it selects 0.
        choice.SelectedIndex = Math.Max(0, Array.FindIndex(offered, m => m.GoodFirstModel));
        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ThemeSwatch.For("TextFillColorSecondaryBrush") };
        // Describe is the local function at the end of the method; the handler keeps the summary
        // in step with each new selection.
        choice.SelectionChanged += (_, _) => Describe();
        // Fills the summary for the first selection before the dialog opens.
        Describe();

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = _strings["Models.Catalog.Button"],
            Content = new StackPanel { Spacing = 10, Children = { choice, summary } },
            PrimaryButtonText = _strings["External.Trial.Continue"],
            CloseButtonText = _strings["Common.Cancel"],
            DefaultButton = ContentDialogButton.Primary
        };
        // Cancel, or no selection, ends the method quietly.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || choice.SelectedIndex < 0)
            return;
        var entry = offered[choice.SelectedIndex];
        // Declining the confirmation dialog returns before any UI or download work starts.
        if (!await new ExternalCatalogDialog(XamlRoot, _strings).ConfirmAsync(
                entry, service.DownloadRoot, listing.FreeBytes))
            return;
        // A cancellation that arrived while the dialogs were open throws here, before the progress
        // panel appears.
        ct.ThrowIfCancellationRequested();
        ExternalDownloadPanel.Visibility = Visibility.Visible;
        ExternalDownloadProgress.Value = 0;
        // The first status line shows the entry's partial byte count, formatted by Bytes, against
        // its size label.
        ExternalDownloadStatus.Text = _strings.Format("Models.Catalog.Progress",
            entry.Name, ExternalCatalogModel.Bytes(entry.PartialBytes), entry.SizeLabel);
        try
        {
            // The licence was accepted in the catalogue dialog above.
            var link = await service.DownloadAsync(entry, licenceAccepted: true,
                progress: p => DispatcherQueue.TryEnqueue(() =>
                {
                    // Math.Max stops the bar from moving backwards. At 40 with f = 0.35, the value
                    // stays 40 and does not drop to 35.
                    if (service.TryProgress(p, out var f))
                        ExternalDownloadProgress.Value = Math.Max(
                            ExternalDownloadProgress.Value, f * 100d);
                }), ct: ct, "models");
            // Stores the new link id in the navigation state.
            _navigation.ExternalModelSelectionId = link.Id;
            Notify(InfoBarSeverity.Success, _strings["Models.Catalog.Button"],
                _strings.Format("Models.Catalog.Done", link.Name));
        }
        finally { ExternalDownloadPanel.Visibility = Visibility.Collapsed; }

        void Describe()
        {
            // A selection of -1 gives null, so the summary is left empty.
            var selected = choice.SelectedIndex < 0 ? null : offered[choice.SelectedIndex];
            summary.Text = selected?.SummaryFor(_strings.Language) ?? string.Empty;
        }
    }

    /// <summary>
    /// Library entry row: stages, imported marker, name, expectation and details.
    /// </summary>
    private static Grid CreateLibraryEntryElement(LibraryEntry entry)
    {
        var stages = new ItemsRepeater { ItemsSource = entry.Stages };
        // The imported icon takes up no space at all unless the entry is imported.
        var importedIcon = new FontIcon { Visibility = entry.IsImported ? Visibility.Visible : Visibility.Collapsed };
        var name = new TextBlock { Text = entry.Name };
        var expectation = new TextBlock { Text = entry.Expectation };
        var details = new TextBlock();
        details.Inlines.Add(new Run { Text = entry.DisplayLossLabel });
        details.Inlines.Add(new Run { Text = entry.SizeLabel });
        details.Inlines.Add(new Run { Text = entry.ProvenanceLabel });
        return new Grid { Children = { stages, importedIcon, name, expectation, details } };
    }

    /// <summary>
    /// Stage marker: highlighted when it is the current stage.
    /// </summary>
    private static Grid CreateStageElement(ModelStage stage)
    {
        // The marker is shown only for the current stage.
        var currentMarker = new Border { Visibility = stage.IsCurrent ? Visibility.Visible : Visibility.Collapsed };
        var label = new TextBlock { Text = stage.ShortLabel };
        var currentLabel = new TextBlock { Text = stage.ShortLabel };
        return new Grid { Children = { currentMarker, label, currentLabel } };
    }

    /// <summary>
    /// Compact library entry: kind and name.
    /// </summary>
    private static Grid CreateLibraryEntrySummaryElement(LibraryEntry entry)
    {
        var kind = new TextBlock { Text = entry.KindLabel };
        var name = new TextBlock { Text = entry.Name };
        return new Grid { Children = { kind, name } };
    }
}
