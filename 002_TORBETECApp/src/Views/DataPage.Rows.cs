/*
 * Builds the data page's row visuals in code and turns engine events from a running dataset
 * download into status text and progress-bar updates. OnDownloadEventAsync routes each event by
 * its method name, and the completed, cancelled and failed cases call FinishDownload and then
 * reload the catalog. CreateCatalogRow and CreateCorpusRow each turn one entry into a small
 * element tree. The catalog row gets its tone brush through LookupConverter and its provenance
 * chips from ProvenanceChipFactory. A null entry or chip yields an empty Border, so callers always
 * get an element back.
 */
using System.Text.Json;
using TORBETEC.Core.Data;
using TORBETEC.Core.Json;
using TORBETEC.Core.Trace;
using TORBETEC.Engine.Client;
using TORBETEC.Engine.Client.Protocol;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;

namespace TORBETEC.App.Views;

public sealed partial class DataPage : Page
{
    private async Task OnDownloadEventAsync(EngineEvent engineEvent)
    {
        // Method names not listed here match no case, so the page is left unchanged.
        switch (engineEvent.Method)
        {
            case "job.progress":
                var progress = engineEvent.ParamsAs<DownloadProgress>();
                // A missing payload, or one not marked as downloading, is ignored and leaves the
                // last status and bar value in place.
                if (progress is null || !progress.IsDownloading)
                {
                    return;
                }
                // When no download is tracked, _downloading?.Name is null and concatenates as
                // empty, giving text that starts with ": ".
                CatalogStatus.Text = _downloading?.Name + ": " + progress.Label;
                // With no fraction the bar goes indeterminate, and Value falls back to 0 through
                // GetValueOrDefault.
                DownloadProgressBar.IsIndeterminate = !progress.Fraction.HasValue;
                DownloadProgressBar.Value = progress.Fraction.GetValueOrDefault();
                break;

            case "log":
                if (engineEvent.Params.TryGetProperty("message", out var message))
                {
                    CatalogStatus.Text = message.GetString() ?? string.Empty;
                }
                break;

            case "job.completed":
                // FinishDownload has already run here even if the deserialization below throws.
                FinishDownload();
                if (engineEvent.Params.TryGetProperty("result", out var resultElement))
                {
                    var result = JsonSerializer.Deserialize<DownloadResult>(resultElement, TorbetecJson.Wire);
                    if (result is not null)
                    {
                        // For example, a result with no Dataset and a Summary of "3 files" shows
                        // "Download: 3 files".
                        CatalogStatus.Text = (result.Dataset?.Name ?? "Download") + ": " + result.Summary;
                    }
                }
                await RefreshCatalogAsync();
                break;

            case "job.cancelled":
                CatalogStatus.Text = "Stopped. What arrived is kept, so downloading again will continue from there.";
                FinishDownload();
                await RefreshCatalogAsync();
                break;

            case "job.failed":
                // The generic text is used both when "message" is absent and when its string value
                // is null.
                CatalogStatus.Text = engineEvent.Params.TryGetProperty("message", out var failure)
                    ? failure.GetString() ?? "The download failed."
                    : "The download failed.";
                FinishDownload();
                await RefreshCatalogAsync();
                break;
        }
    }

    private FrameworkElement CreateCorpusRow(CorpusEntry entry)
    {
        if (entry is null)
        {
            return new Border();
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // The three buttons carry only the corpus id as their Tag; they get no content or handler
        // here.
        actions.Children.Add(new Button { Tag = entry.CorpusId });
        actions.Children.Add(new Button { Tag = entry.CorpusId });
        actions.Children.Add(new Button { Tag = entry.CorpusId });

        var row = new StackPanel();
        row.Children.Add(new TextBlock { Text = entry.CorpusId });
        row.Children.Add(new TextBlock { Text = entry.Summary });
        row.Children.Add(actions);
        return row;
    }

    private FrameworkElement CreateCatalogRow(CatalogEntry entry)
    {
        if (entry is null)
        {
            return new Border();
        }

        // The brush is the "HexBrush" converter's output for entry.LicenceTone, cast to Brush.
        var toneBar = new Border
        {
            Background = (Brush)LookupConverter("HexBrush").Convert(entry.LicenceTone, typeof(Brush), null, null),
        };

        var heading = new TextBlock();
        heading.Inlines.Add(new Run { Text = entry.Name });
        heading.Inlines.Add(new Run { Text = entry.StateLabel });

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(new Button { Tag = entry.DatasetId });
        // The second button shows only while NotDownloaded is true, and the third and fourth only
        // while Downloaded is true; the first is always shown.
        actions.Children.Add(new Button { Tag = entry.DatasetId, Visibility = VisibleWhen(entry.NotDownloaded) });
        actions.Children.Add(new Button { Tag = entry.DatasetId, Visibility = VisibleWhen(entry.Downloaded) });
        actions.Children.Add(new Button { Tag = entry.DatasetId, Visibility = VisibleWhen(entry.Downloaded) });

        var body = new StackPanel();
        body.Children.Add(heading);
        body.Children.Add(new TextBlock { Text = entry.Summary });
        body.Children.Add(new ItemsRepeater
        {
            ItemsSource = entry.Provenance,
            ItemTemplate = new ProvenanceChipFactory(),
        });
        body.Children.Add(actions);

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(toneBar);
        row.Children.Add(body);
        return new Border { Child = row };
    }

    private IValueConverter LookupConverter(string key)
    {
        // The page's own resources are checked first, and application resources are used only when
        // the page lacks the key.
        return (IValueConverter)(Resources.ContainsKey(key) ? Resources[key] : Application.Current.Resources[key]);
    }

    private static Visibility VisibleWhen(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    private sealed class ProvenanceChipFactory : IElementFactory
    {
        public UIElement GetElement(ElementFactoryGetArgs args)
        {
            // Items that are not a ProvenanceChip get an empty Border.
            if (args.Data is not ProvenanceChip chip)
            {
                return new Border();
            }

            var linkText = new TextBlock();
            linkText.Inlines.Add(new Run { Text = chip.Display });

            // Plain text and hyperlink share one Grid cell; IsText and IsLink decide which one is
            // visible.
            var panel = new Grid();
            panel.Children.Add(new TextBlock { Text = chip.Display, Visibility = VisibleWhen(chip.IsText) });
            panel.Children.Add(new HyperlinkButton
            {
                Content = linkText,
                NavigateUri = chip.LinkUri,
                Visibility = VisibleWhen(chip.IsLink),
            });
            return new Border { Child = panel };
        }

        /// <summary>
        /// Recycling does nothing, so GetElement builds a fresh tree for every item it is asked
        /// for.
        /// </summary>
        public void RecycleElement(ElementFactoryRecycleArgs args)
        {
        }
    }
}
