/*
 * Event handlers for the data page: they open pickers and dialogs, then hand the user's choices to
 * the page's shared state and the `_data` service. Picked file and folder paths are appended to
 * `_selectedPaths`, followed by `RefreshFilesAsync`. Pasted text goes to `AssessAsync` and its
 * signals are shown as aligned lines. Catalogue rows either show their details or start a
 * download. A download claims a ticket from `_downloadEvents` first, binds it to the returned job
 * id, and gives it up on failure. Corpus rows show their crawl report with counts padded into a
 * column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORBETEC.Core.Data;
using TORBETEC.Core.Trace;
using TORBETEC.Engine.Client;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using ContentDialog = Microsoft.UI.Xaml.Controls.ContentDialog;

namespace TORBETEC.App.Views;

/// <summary>
/// Data page: choosing corpus files, checking pasted text, and downloading
/// from the catalogue.
/// </summary>
public sealed partial class DataPage : Page
{
    /// <summary>
    /// Chooses, without reading. The chosen files are added to the selection
    /// and the preview is refreshed.
    /// </summary>
    private async void OnAddFiles(object? sender, RoutedEventArgs e)
    {
        // The filter limits which files the picker shows. `InitializeWithWindow` is called before
        // the picker is shown.
        var picker = new FileOpenPicker { FileTypeFilter = { ".txt", ".text", ".jsonl", ".ndjson" } };
        InitializeWithWindow(picker);

        var chosen = await picker.PickMultipleFilesAsync();

        // The property pattern is false for both null and an empty list, so cancelling the picker
        // leaves the selection and preview unchanged.
        if (chosen is { Count: > 0 })
        {
            // Only the paths are kept, appended to the end of `_selectedPaths`; the refresh after
            // it updates the preview to match.
            _selectedPaths.AddRange(chosen.Select(file => file.Path));
            await RefreshFilesAsync();
        }
    }

    /// <summary>Picks a folder and adds it to the selection.</summary>
    private async void OnAddFolder(object sender, RoutedEventArgs e)
    {
        var picker = new FolderPicker { FileTypeFilter = { "*" } };
        InitializeWithWindow(picker);

        var folder = await picker.PickSingleFolderAsync();

        if (folder is not null)
        {
            // The folder is stored as one path entry; it is not expanded into its files here.
            _selectedPaths.Add(folder.Path);
            await RefreshFilesAsync();
        }
    }

    /// <summary>
    /// Pastes text and says how much the scrubbing would remove, and whether
    /// the text would be kept.
    /// </summary>
    private async void OnAssessText(object? sender, RoutedEventArgs e)
    {
        var text = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 160,
            PlaceholderText = _strings["Data.Assess.Placeholder"]
        };

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = _strings["Data.Assess.Title"],
            Content = text,
            PrimaryButtonText = _strings["Data.Assess.Run"],
            CloseButtonText = _strings["Common.Close"],
            DefaultButton = ContentDialogButton.Primary
        };

        // Leaves on anything but the Run button, or when the box is empty, since a length can't be
        // negative.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || text.Text.Length <= 0)
        {
            return;
        }

        try
        {
            // A closing-tag marker is the markup hint passed to the engine: "<p>hi</p>" gives
            // true, while "a < b" gives false.
            var looksLikeMarkup = text.Text.Contains("</", StringComparison.Ordinal);
            var report = await _data.AssessAsync(text.Text, looksLikeMarkup);

            // A null report shows nothing and sets no status.
            if (report is null)
            {
                return;
            }

            var signals = report.Signals;

            // The title comes from `Passed`. The body is the verdict, a blank line, then the
            // signals; fractions become whole percentages, so a `RemovedFraction` of 0.256 prints
            // as 26%, and a mean word length of 4.56 prints as 4.6.
            var result = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = report.Passed ? _strings["Data.Assess.Kept"] : _strings["Data.Assess.Dropped"],
                Content = new TextBlock
                {
                    Text = report.Verdict + Environment.NewLine + Environment.NewLine + LabelledLines.Format(
                             (
                                 "words",
                                 $"{signals.OriginalWordCount:N0} pasted, {signals.WordCount:N0} after cleaning"),
                             ("removed", $"{signals.CharactersRemoved:N0} characters ({signals.RemovedFraction * 100:0}%)"),
                             ("word length", $"{signals.MeanWordLength:0.0} characters on average"),
                             ("symbols", $"{signals.SymbolToWordRatio:0.000} per word"),
                             ("stopwords", $"{signals.StopwordCount} of 8 common English words"),
                             (
                                 "repetition",
                                 $"{signals.DuplicateLineFraction * 100:0}% repeated lines, {signals.TopBigramFraction * 100:0}% one phrase")),
                    FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12
                },
                CloseButtonText = _strings["Common.Close"]
            };

            await result.ShowAsync();
        }
        catch (Exception exception) when (exception is EngineCallException or EngineGoneException or EngineStartException)
        {
            // Only the three engine exception types are caught here, and their message goes to the
            // crawl status line, not a dialog.
            CrawlStatus.Text = "Could not assess that: " + exception.Message;
        }
    }

    /// <summary>Shows the description and details for the pressed catalogue row.</summary>
    private async void OnCatalogDetails(object? sender, RoutedEventArgs e)
    {
        // `Entry` resolves the catalogue row from the pressed control; when none resolves, the
        // handler does nothing.
        var entry = Entry(sender);

        if (entry is null)
        {
            return;
        }

        // LabelledLines aligns the value on every line of the block, so the
        // values start in one column.
        var detail = new StackPanel { Spacing = 10 };
        detail.Children.Add(new TextBlock { Text = entry.Description, TextWrapping = TextWrapping.Wrap });
        // The checksum shows only its first 16 characters, so `Sha256` must hold at least 16, or
        // the range throws `ArgumentOutOfRangeException`.
        detail.Children.Add(new TextBlock
        {
            Text = LabelledLines.Format(
                 ("size", entry.SizeLabel),
                 ("licence", entry.Licence),
                 ("source", entry.Source),
                 ("suggested", $"{entry.RecommendedTokenizer} tokenizer"),
                 ("checksum", $"{entry.Sha256[..16]}..."),
                 ("url", entry.Url)),
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        });

        await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = entry.Name,
            Content = detail,
            CloseButtonText = _strings["Common.Close"]
        }.ShowAsync();
    }

    /// <summary>
    /// Starts downloading the pressed catalogue entry, asking first when it is
    /// a large download.
    /// </summary>
    private async void OnCatalogDownload(object sender, RoutedEventArgs e)
    {
        var entry = Entry(sender);

        if (entry is null)
        {
            return;
        }

        if (entry.IsLargeDownload)
        {
            // Only large downloads ask first. The default button is Close, so pressing Enter
            // declines.
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = _strings.Format("Data.Catalog.ConfirmTitle", entry.SizeLabel),
                Content = _strings.Format("Data.Catalog.ConfirmBody", entry.Name, entry.SizeLabel),
                PrimaryButtonText = _strings["Data.Catalog.ConfirmDownload"],
                CloseButtonText = _strings["Data.Catalog.ConfirmNotNow"],
                DefaultButton = ContentDialogButton.Close
            };

            // Both "not now" and dismissing the dialog cancel before any state changes.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }
        }

        // The progress bar, status text and `_downloading` are set before the engine call, and
        // rolled back in the catch block if the call throws.
        DownloadProgressBar.Value = 0;
        CatalogStatus.Text = _strings.Format("Data.Catalog.Starting", entry.Name);
        _downloading = entry;

        // The ticket is taken before the download starts and bound to the job id after.
        // `_downloadJobId` is set only when `Bind` accepts the pairing.
        var ticket = _downloadEvents.Begin();

        try
        {
            var jobId = await _data.StartDownloadAsync(entry);

            if (_downloadEvents.Bind(ticket, jobId))
            {
                _downloadJobId = jobId;
            }
        }
        catch (Exception exception)
        {
            // On any failure the ticket is released and `_downloading` cleared, so the entry is
            // not left marked as downloading.
            _downloadEvents.Abandon(ticket);
            _downloading = null;
            CatalogStatus.Text = "Could not start the download: " + exception.Message;
        }
        finally
        {
            // Runs on both success and failure, after the download state has changed.
            ApplyBusy();
        }
    }

    /// <summary>Shows the crawl report of the pressed corpus row, with a count per reason.</summary>
    private async void OnCorpusReport(object sender, RoutedEventArgs e)
    {
        var corpus = Corpus(sender);

        // Leaves when the row resolves to no corpus or the corpus has no report.
        if (corpus?.Report is not { } report)
        {
            return;
        }

        // Pad every count to the same width, so the counts line up in one
        // column and the reasons in another.
        var reasons = report.ReasonsByImpact.ToList();

        // The width is that of the longest formatted count. For example, with counts 1234 and 7,
        // "1,234" sets the width to 5 and "7" is padded to five characters. An empty list gives 0,
        // which avoids calling `Max` on an empty sequence, where it throws.
        var countWidth = reasons.Count == 0
                             ? 0
                             : reasons.Max(pair => pair.Value.ToString("N0").Length);

        // Each line is the padded count, two spaces, then the reason, in the order
        // `ReasonsByImpact` gives them.
        var breakdown = string.Join(Environment.NewLine, reasons.Select(pair =>
                                                                            MonoColumns.PadLeft(pair.Value.ToString("N0"),
                                                                                countWidth)
                                                                            + "  "
                                                                            + pair.Key));

        // The summary comes first, then a blank line, then the breakdown, in a fixed-width font so
        // the padding holds.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = _strings["Data.Crawl.Report"],
            Content = new TextBlock
            {
                Text = report.Summary + Environment.NewLine + Environment.NewLine + breakdown,
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            },
            CloseButtonText = _strings["Common.Close"]
        };

        await dialog.ShowAsync();
    }
}
