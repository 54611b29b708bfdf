/*
 * Runs three Data page actions through the engine client: starting a crawl after validation and a
 * confirmation dialog, reloading the tokenizer and dataset pick lists while keeping the current
 * selections, and refreshing the preview of the selected source files. Each writes its outcome to
 * a status text block. Engine call, gone and start failures in the list and preview paths are
 * caught and shown rather than thrown. File refresh ends with RefreshSourceStepAsync both when no
 * paths are selected and after a preview attempt.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TORBETEC.Core.Data;
using TORBETEC.Engine.Client;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TORBETEC.App.Views;

public sealed partial class DataPage : Page
{
    /// <summary>
    /// Validation problems are joined into the status line and stop the crawl before any dialog is
    /// shown.
    /// </summary>
    private async void OnStartCrawl(object sender, RoutedEventArgs e)
    {
        var settings = CrawlSettingsFromControls();
        var problems = settings.Validate();
        if (problems.Count > 0)
        {
            CrawlStatus.Text = string.Join(" ", problems);
            return;
        }

        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = _strings["Data.Crawl.ConfirmTitle"],
            Content = settings.Summary + _strings["Data.Crawl.ConfirmSuffix"],
            PrimaryButtonText = _strings["Data.Crawl.ConfirmCrawl"],
            CloseButtonText = _strings["Common.Cancel"],
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

        CrawlStatus.Text = _strings["Data.Crawl.Starting"];
        // The ticket from Begin is later bound to the returned job id; _crawlJobId is set only
        // when Bind returns true, and the ticket is abandoned if starting throws.
        long ticket = _crawlEvents.Begin();
        try
        {
            // The crawl host comes from the first seed; a seed that is not an absolute URI makes
            // the Uri constructor throw, which lands in the catch below.
            string host = new Uri(settings.Seeds[0]).Host;
            var (jobId, _) = await _data.StartCrawlAsync(host, settings);
            if (_crawlEvents.Bind(ticket, jobId))
                _crawlJobId = jobId;
        }
        catch (Exception ex)
        {
            _crawlEvents.Abandon(ticket);
            CrawlStatus.Text = "Could not start: " + ex.Message;
        }
        finally
        {
            // ApplyBusy runs here whether the start succeeded or failed.
            ApplyBusy();
        }
    }

    private async Task LoadPickListsAsync()
    {
        try
        {
            var toks = await _data.ListTokenizersAsync();
            // Capture the selection before Clear() — Clear drops it to null and
            // can cascade into SelectionChanged, erasing the restored choice.
            string? keep = (DatasetTokenizerBox.SelectedItem as TokenizerInfo)?.TokenizerId ?? _restoredTokenizerId;
            _tokenizers.Clear();
            foreach (var t in toks.Tokenizers) _tokenizers.Add(t);
            // If the kept id has no match in the new list, FirstOrDefault yields null and the box
            // ends with no selection; index 0 is picked only when nothing was kept.
            if (keep is not null)
                DatasetTokenizerBox.SelectedItem = _tokenizers.FirstOrDefault(t => t.TokenizerId == keep);
            else if (_tokenizers.Count > 0)
                DatasetTokenizerBox.SelectedIndex = 0;

            var ds = await _data.ListDatasetsAsync();
            // The prior dataset is re-found by Directory rather than by reference, and is cleared
            // to null if no dataset matches.
            var prior = DatasetList.SelectedItem as DatasetInfo;
            _datasets.Clear();
            foreach (var d in ds.Datasets) _datasets.Add(d);
            if (prior is not null)
                DatasetList.SelectedItem = _datasets.FirstOrDefault(d => d.Directory == prior.Directory);
        }
        catch (Exception ex) when (ex is EngineCallException or EngineGoneException or EngineStartException)
        {
            JobStatus.Text = DescribeFailure(ex);
        }
    }

    private async Task RefreshFilesAsync()
    {
        // These run before the empty check, so they happen even when no paths are selected.
        _draft.Schedule();
        SyncLocalText();
        if (_selectedPaths.Count == 0)
        {
            _files.Clear();
            FilesStatus.Text = string.Empty;
            ApplyBusy();
            await RefreshSourceStepAsync();
            return;
        }

        try
        {
            var preview = await _data.PreviewAsync(_selectedPaths, 200);
            _files.Clear();
            // A null preview is treated as an empty file list.
            foreach (var file in preview?.Files ?? Array.Empty<SourceFilePreview>()) _files.Add(file);
            // For example, files of 100, 200 and 700 bytes sum to 1000, which FormatBytes turns
            // into the summary text.
            long bytes = _files.Sum(file => file.Bytes);
            FilesStatus.Text = _strings.Format("Data.Files.Summary", _files.Count, FormatBytes(bytes));
            ApplyBusy();
        }
        catch (Exception ex) when (ex is EngineCallException or EngineGoneException or EngineStartException)
        {
            // On failure the earlier list stays in _files, and UpdateEmptyStates is called instead
            // of ApplyBusy.
            FilesStatus.Text = "Could not read those files: " + ex.Message;
            UpdateEmptyStates();
        }

        await RefreshSourceStepAsync();
    }
}
