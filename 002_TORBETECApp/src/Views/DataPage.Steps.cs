/*
 * Drives the data page's source and tokenizing steps: it filters the catalogue by language, lists
 * local text from downloads and crawled corpora, and keeps their check state in step with
 * _selectedPaths, the list of chosen file paths that the handlers here share. Adding or removing a
 * path may pick a recommended tokenizer and then calls RefreshFilesAsync. Cancel handlers look for
 * a job id in order: the stored id, then the event stream's id, then the busy tracker's job. Crawl
 * events set the status text and reload corpora when a crawl completes or is cancelled. Dataset
 * selection shows statistics and a sample, and drops any reply that arrives after the selection
 * has changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using TORBETEC.App.Services;
using TORBETEC.Core.Data;
using TORBETEC.Core.Json;
using TORBETEC.Core.Models;
using TORBETEC.Core.Trace;
using TORBETEC.Engine.Client;
using TORBETEC.Engine.Client.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using ScottPlot;
using ScottPlot.Plottables;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using CatalogEntry = TORBETEC.Core.Data.CatalogEntry;
namespace TORBETEC.App.Views;
public sealed partial class DataPage : Page
{
    /// <summary>
    /// Rebuilds the visible catalogue from the listing in suggested order. It keeps only text
    /// entries and, when a language is set, only entries in that language; an empty
    /// _catalogLanguage means all languages, and a null listing gives an empty list.
    /// </summary>
    private void ShowCatalog()
    {
        _catalog.Clear();
        IEnumerable<CatalogEntry> entries = _catalogListing?.InSuggestedOrder.Where(entry => entry.Kind == "text") ?? [];
        foreach (CatalogEntry entry in entries)
        {
            if (_catalogLanguage.Length != 0 && entry.Language != _catalogLanguage) continue;
            _catalog.Add(entry);
        }
        // The summary is written only when the status is empty or still shows the last summary, so
        // a delete or add message is not overwritten. Sorting by SizeBytes puts the smallest entry
        // first and the largest last: sizes of 500 KB, 2 MB and 10 MB give the labels of 500 KB
        // and 10 MB.
        if (_catalog.Count > 0 && (string.IsNullOrEmpty(CatalogStatus.Text) || CatalogStatus.Text == _catalogSummary))
        {
            var sizes = _catalog.OrderBy(entry => entry.SizeBytes).ToList();
            _catalogSummary = _strings.Format("Data.Catalog.Summary", _catalog.Count, sizes[0].SizeLabel, sizes[^1].SizeLabel);
            CatalogStatus.Text = _catalogSummary;
        }
        SetItemButtons(!_busy.IsBusy);
    }
    /// <summary>
    /// Reads languages from Datasets rather than the suggested order. Distinct codes are sorted
    /// with "en" first and the rest by ordinal order, so fr, en, de becomes en, de, fr.
    /// </summary>
    private void FillCatalogLanguages()
    {
        var languages = (_catalogListing?.Datasets ?? [])
            .Where(entry => entry.Kind == "text")
            .Select(entry => entry.Language)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(code => code == "en" ? 0 : 1)
            .ThenBy(code => code, StringComparer.Ordinal)
            .ToList();

        // While the flag is set, OnCatalogLanguageChanged ignores the selection events raised by
        // clearing and refilling the box. The finally block resets the flag even if filling
        // throws.
        _fillingLanguages = true;
        try
        {
            CatalogLanguageBox.Items.Clear();
            CatalogLanguageBox.Items.Add(new ComboBoxItem { Content = _strings["Data.Catalog.LanguageAll"], Tag = string.Empty });
            foreach (var code in languages)
                CatalogLanguageBox.Items.Add(new ComboBoxItem { Content = LanguageName(code), Tag = code });
            // A language that is no longer in the listing falls back to all languages.
            if (!languages.Contains(_catalogLanguage))
                _catalogLanguage = string.Empty;
            // The "all" item sits at index 0, so each language's index is shifted by one; with
            // [en, de], "de" selects index 2.
            CatalogLanguageBox.SelectedIndex = _catalogLanguage.Length == 0 ? 0 : languages.IndexOf(_catalogLanguage) + 1;
            // The box is hidden unless there are at least two languages to choose from.
            CatalogLanguageBox.Visibility = languages.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { _fillingLanguages = false; }
    }
    /// <summary>
    /// Builds the resource key by capitalising the code's first letter, so "de" looks up
    /// "Data.Language.De". If no string exists, the code is shown upper-cased as "DE"; an empty
    /// code returns an empty string.
    /// </summary>
    private string LanguageName(string code) =>
        code.Length > 0 && _strings.TryGet($"Data.Language.{char.ToUpperInvariant(code[0])}{code[1..]}", out var name)
            ? name
            : code.ToUpperInvariant();
    private void OnCatalogLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events raised during refilling and items without a string tag.
        if (_fillingLanguages || CatalogLanguageBox.SelectedItem is not ComboBoxItem { Tag: string code }) return;
        _catalogLanguage = code;
        ShowCatalog();
    }

    /// <summary>
    /// Each detail line joins the origin label, the language name and the size label with " · " and
    /// leaves out empty parts, so a source with no language shows only origin and size. Check
    /// states are then re-read from _selectedPaths.
    /// </summary>
    private void RebuildLocalText()
    {
        _localText.Clear();
        foreach (var source in LocalTextSources.From(_catalogListing, _corpusListing))
        {
            var origin = _strings[source.Origin == LocalTextOrigin.Catalogue ? "Data.Local.Downloaded" : "Data.Local.Crawled"];
            var language = source.Language.Length > 0 ? LanguageName(source.Language) : string.Empty;
            var detail = string.Join(" · ", new[] { origin, language, source.SizeLabel }.Where(part => part.Length > 0));
            _localText.Add(new LocalTextChoice(source, detail));
        }
        SyncLocalText();
        LocalTextEmpty.Visibility = _localText.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SetItemButtons(!_busy.IsBusy);
    }
    /// <summary>
    /// Matching goes through LocalTextSources.IsSelected rather than string equality, so check
    /// marks follow that helper's path comparison.
    /// </summary>
    private void SyncLocalText()
    {
        foreach (var local in _localText)
            local.IsSelected = LocalTextSources.IsSelected(_selectedPaths, local.Path);
    }
    private async void OnLocalTextToggled(object sender, RoutedEventArgs e)
    {
        // The checkbox Tag carries the source path; clicks on paths not in _localText are ignored.
        if (sender is not CheckBox view || view.Tag is not string path) return;
        var local = _localText.FirstOrDefault(choice => choice.Path == path);
        if (local is null) return;
        if (view.IsChecked == true)
        {
            if (!LocalTextSources.IsSelected(_selectedPaths, path)) _selectedPaths.Add(path);
            // The recommended tokenizer is applied only when none is chosen yet, unlike
            // OnCatalogUse, which replaces the current choice. Enum parsing ignores case, and an
            // unknown name leaves the box unchanged.
            if (DatasetTokenizerBox.SelectedItem is null && Enum.TryParse<TokenizerKind>(local.Source.RecommendedTokenizer, true, out var recommended))
            {
                var match = _tokenizers.FirstOrDefault(tokenizer => tokenizer.Kind == recommended);
                if (match is not null) DatasetTokenizerBox.SelectedItem = match;
            }
        }
        else
        {
            // Removes every entry that SamePath matches, so the same path saved in more than one
            // spelling is dropped in full.
            _selectedPaths.RemoveAll(selected => LocalTextSources.SamePath(selected, path));
        }
        await RefreshFilesAsync();
    }
    private void OnOpenSourceText(object sender, RoutedEventArgs e) => App.Services.GetRequiredService<NavigationService>().Navigate("raw-data");
    private async void OnCancelDownload(object sender, RoutedEventArgs e)
    {
        CancelDownloadButton.IsEnabled = false;
        // Falls back to the event stream's job id and then the busy tracker's job when the stored
        // id is null. Whether or not the call fails, ApplyBusy runs afterwards to restore button
        // state.
        try { await _engine.CancelJobAsync(_downloadJobId ?? _downloadEvents.JobId ?? _busy.Job?.JobId); }
        catch (Exception exception) when (exception is EngineCallException or EngineGoneException) { CatalogStatus.Text = "Could not stop it: " + exception.Message; }
        finally { ApplyBusy(); }
    }
    private async void OnCatalogDelete(object sender, RoutedEventArgs e)
    {
        if (Entry(sender) is not CatalogEntry entry) return;
        try
        {
            var removed = await _data.DeleteDownloadAsync(entry);
            // Lists the removed items only when the reply says Deleted is true; a null reply or
            // false shows the nothing-to-remove message.
            CatalogStatus.Text = removed?.Deleted == true ? _strings.Format("Data.Catalog.Removed", string.Join(", ", removed.Removed)) : _strings["Data.Catalog.NothingToRemove"];
            await RefreshCatalogAsync();
        }
        catch (Exception exception) when (exception is EngineCallException or EngineGoneException) { CatalogStatus.Text = "Could not delete it: " + exception.Message; }
    }
    private async void OnCatalogUse(object sender, RoutedEventArgs e)
    {
        // Only entries that are downloaded and have a path can be added; a path is added once.
        if (Entry(sender) is not CatalogEntry entry || !entry.Downloaded || string.IsNullOrEmpty(entry.Path)) return;
        if (!LocalTextSources.IsSelected(_selectedPaths, entry.Path)) _selectedPaths.Add(entry.Path);
        // Sets the recommended tokenizer whenever it parses and matches a known tokenizer,
        // replacing any earlier choice.
        if (Enum.TryParse<TokenizerKind>(entry.RecommendedTokenizer, true, out var recommended))
        {
            var match = _tokenizers.FirstOrDefault(tokenizer => tokenizer.Kind == recommended);
            if (match is not null) DatasetTokenizerBox.SelectedItem = match;
        }
        CatalogStatus.Text = _strings.Format("Data.Catalog.Added", entry.Name);
        await RefreshFilesAsync();
    }
    private void FinishDownload()
    {
        _downloadJobId = null;
        _downloading = null;
        ApplyBusy();
    }

    private CorpusEntry? Corpus(object sender) => (sender as FrameworkElement)?.Tag is string id ? _corpora.FirstOrDefault(entry => entry.CorpusId == id) : null;
    /// <summary>
    /// Replaces both the stored listing and the corpus collection, then rebuilds the local text
    /// list, since that list merges catalogue and corpora. On failure the old data stays and the
    /// error appears in CrawlStatus; this method also catches EngineStartException.
    /// </summary>
    private async Task RefreshCorporaAsync()
    {
        try
        {
            var listing = await _data.ListCorporaAsync();
            _corpusListing = listing;
            _corpora.Clear();
            foreach (var entry in listing.Corpora) _corpora.Add(entry);
            RebuildLocalText();
        }
        catch (Exception exception) when (exception is EngineCallException or EngineGoneException or EngineStartException) { CrawlStatus.Text = "Could not read the crawled corpora: " + exception.Message; }
    }
    /// <summary>
    /// Seeds are read one per line, trimmed, with empty lines dropped. An empty delay box reads as
    /// NaN and becomes 1 second; any other value goes through EditableDecimal with 2.
    /// </summary>
    private CrawlSettings CrawlSettingsFromControls() => new()
    {
        Seeds = SeedBox.Text.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
        MaxDepth = (int)CrawlDepthBox.Value,
        MaxPages = (int)CrawlPagesBox.Value,
        DelaySeconds = double.IsNaN(CrawlDelayBox.Value) ? 1 : ExternalInputNumbers.EditableDecimal(CrawlDelayBox.Value, 2),
        SameHostOnly = SameHostBox.IsChecked == true,
    };
    private async void OnCancelCrawl(object sender, RoutedEventArgs e)
    {
        CancelCrawlButton.IsEnabled = false;
        try { await _engine.CancelJobAsync(_crawlJobId ?? _crawlEvents.JobId ?? _busy.Job?.JobId); }
        catch (Exception exception) when (exception is EngineCallException or EngineGoneException) { CrawlStatus.Text = "Could not stop it: " + exception.Message; }
        finally { ApplyBusy(); }
    }
    private void FinishCrawl()
    {
        _crawlJobId = null;
        ApplyBusy();
    }
    /// <summary>
    /// Events with other method names are ignored.
    /// </summary>
    private async Task HandleCrawlEventAsync(EngineEvent engineEvent)
    {
        switch (engineEvent.Method)
        {
            case "job.progress":
                // Progress labels are shown only while the state reports IsCrawling.
                if (engineEvent.ParamsAs<CrawlProgress>() is { IsCrawling: true } state) CrawlStatus.Text = state.Label;
                break;
            case "log":
                if (engineEvent.Params.TryGetProperty("message", out var message)) CrawlStatus.Text = message.GetString() ?? string.Empty;
                break;
            case "job.completed":
                // FinishCrawl runs first so the busy state is cleared before the result is read. A
                // completion without a result keeps the last status text.
                FinishCrawl();
                if (engineEvent.Params.TryGetProperty("result", out var result)
                    && JsonSerializer.Deserialize<CrawlResult>(result, TorbetecJson.Wire) is { } crawl)
                    CrawlStatus.Text = crawl.Summary;
                await RefreshCorporaAsync();
                break;
            case "job.cancelled":
                CrawlStatus.Text = _strings["Data.Crawl.Stopped"];
                FinishCrawl();
                await RefreshCorporaAsync();
                break;
            case "job.failed":
                // Falls back to a fixed message when the payload has no message or a null one.
                // Unlike completion and cancellation, a failure does not reload corpora.
                CrawlStatus.Text = engineEvent.Params.TryGetProperty("message", out var text) ? text.GetString() ?? "The crawl failed." : "The crawl failed.";
                FinishCrawl();
                break;
        }
    }

    private async void OnUseCorpus(object sender, RoutedEventArgs e)
    {
        if (Corpus(sender) is not CorpusEntry entry || string.IsNullOrEmpty(entry.CorpusPath)) return;
        if (!LocalTextSources.IsSelected(_selectedPaths, entry.CorpusPath)) _selectedPaths.Add(entry.CorpusPath);
        CrawlStatus.Text = _strings.Format("Data.Crawl.Added", entry.CorpusId);
        await RefreshFilesAsync();
    }
    private async void OnDeleteCorpus(object sender, RoutedEventArgs e)
    {
        if (Corpus(sender) is not CorpusEntry entry) return;
        try { await _data.DeleteCorpusAsync(entry); await RefreshCorporaAsync(); }
        catch (Exception exception) when (exception is EngineCallException or EngineGoneException) { CrawlStatus.Text = "Could not delete it: " + exception.Message; }
    }
    private static void InitializeWithWindow(object picker) => WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
    private async void OnClearFiles(object sender, RoutedEventArgs e)
    {
        // Clears every selection and file, unchecks all local text, schedules a draft save and
        // then refreshes the onboarding state.
        _selectedPaths.Clear();
        _files.Clear();
        FilesStatus.Text = string.Empty;
        SyncLocalText();
        _draft.Schedule();
        ApplyBusy();
        await RefreshSourceStepAsync();
    }
    private async Task RefreshSourceStepAsync()
    {
        // The pending draft is flushed before the onboarding service refreshes.
        _draft.Flush();
        await App.Services.GetRequiredService<OnboardingService>().RefreshAsync();
    }
    private async void OnCancelJob(object sender, RoutedEventArgs e)
    {
        CancelJobButton.IsEnabled = false;
        JobStatus.Text = _strings["Data.Cancelling"];
        try { await _engine.CancelJobAsync(_runningJobId ?? _datasetEvents.JobId ?? _busy.Job?.JobId); }
        catch (Exception exception) when (exception is EngineCallException or EngineGoneException) { JobStatus.Text = "Could not cancel: " + exception.Message; }
        finally { ApplyBusy(); }
    }
    private void SetJobRunning(bool running, string status)
    {
        // Keeps the job id while running and clears it when stopped; the progress bar resets only
        // on stop.
        _runningJobId = running ? _runningJobId : null;
        JobStatus.Text = status;
        if (!running) JobProgress.Value = 0;
        ApplyBusy();
    }
    private void OnDatasetTokenizerSelected(object sender, SelectionChangedEventArgs e)
    {
        _restoredTokenizerId = (DatasetTokenizerBox.SelectedItem as TokenizerInfo)?.TokenizerId;
        _draft.Schedule();
        UpdateEmptyStates();
    }
    private void OnManageTokenizers(object sender, RoutedEventArgs e) => App.Services.GetRequiredService<NavigationService>().OpenTokenizerSources(_selectedPaths);
    private async void OnTokenize(object sender, RoutedEventArgs e)
    {
        // Needs a tokenizer and at least one selected path before it starts.
        if (DatasetTokenizerBox.SelectedItem is not TokenizerInfo tokenizer) { JobStatus.Text = _strings["Data.Tokenizer.SelectFirst"]; return; }
        if (_selectedPaths.Count == 0) { JobStatus.Text = _strings["Data.Files.AddFirst"]; return; }
        SetJobRunning(true, _strings["Data.Dataset.Tokenising"]);
        // Begin returns a generation number. Bind accepts the returned id only if that generation
        // is still current, so a reply that arrives after a completion event or a newer run does
        // not set _runningJobId.
        long generation = _datasetEvents.Begin();
        try
        {
            // The validation box holds a percentage, so 5 becomes a fraction of 0.05. Item1 of the
            // reply is the job id.
            var jobId = (await _data.StartTokenizeAsync(DatasetNameBox.Text, tokenizer.Directory, _selectedPaths, ExternalInputNumbers.EditableDecimal(ValFractionBox.Value, 2) / 100)).Item1;
            if (_datasetEvents.Bind(generation, jobId)) _runningJobId = jobId;
            // A DatasetCompleted/Failed event can also be ahead of this
            // result. Its generation clears the UI and ignores this id.
        }
        catch (Exception exception)
        {
            // Any exception abandons this generation so later events for it are ignored, then
            // shows the failure and stops the job.
            _datasetEvents.Abandon(generation);
            SetJobRunning(false, DescribeFailure(exception));
        }
    }
    private async void OnDatasetSelected(object sender, SelectionChangedEventArgs e)
    {
        // The use button needs an idle engine and a dataset selection.
        UseDatasetButton.IsEnabled = !_engine.IsBusy && DatasetList.SelectedItem is DatasetInfo;
        if (DatasetList.SelectedItem is not DatasetInfo dataset) { DatasetDetail.Text = string.Empty; DatasetSample.Text = string.Empty; return; }
        DatasetDetail.Text = LabelledLines.Format(
            ("tokens", $"{dataset.TotalTokens:N0} ({FormatBytes(dataset.DiskBytes)} on disk as {dataset.Dtype})"),
            ("train", $"{dataset.Train?.TokenCount ?? 0:N0} in {dataset.Train?.Shards.Count ?? 0} shard(s)"),
            ("validation", $"{dataset.Validation?.TokenCount ?? 0:N0}"),
            ("source", $"{dataset.Source.FileCount} file(s), {dataset.Source.Characters:N0} characters, {dataset.Source.Documents:N0} document(s)"),
            ("density", $"{dataset.CharactersPerToken:0.00} characters per token"),
            ("tokenizer", dataset.TokenizerId));
        // A sample needs the dataset's tokenizer; if it is no longer listed, a message is shown
        // instead.
        var tokenizer = _tokenizers.FirstOrDefault(t => t.TokenizerId == dataset.TokenizerId);
        if (tokenizer is null) { DatasetSample.Text = _strings["Data.Dataset.TokenizerGone"]; return; }
        try
        {
            var inspection = await _data.InspectDatasetAsync(dataset.Directory);
            // Each await is followed by a check that the same dataset is still selected, so a slow
            // reply cannot overwrite details for a newer selection.
            if (!ReferenceEquals(DatasetList.SelectedItem, dataset)) return;
            // A null inspection does not block sampling; only a result that is not usable does.
            if (inspection is not null && !inspection.IsUsable) { DatasetSample.Text = "This dataset is not usable: " + inspection.FirstProblem; return; }
            var result = await _data.SampleDatasetAsync(dataset.Directory, tokenizer.Directory, 300, 0L);
            if (!ReferenceEquals(DatasetList.SelectedItem, dataset)) return;
            // An empty or null sample text clears the sample area.
            DatasetSample.Text = result?.Text is { Length: > 0 } text ? _strings.Format("Data.Dataset.Sample", text) : string.Empty;
        }
        catch (Exception exception) when (exception is EngineCallException or EngineGoneException)
        {
            if (!ReferenceEquals(DatasetList.SelectedItem, dataset)) return;
            DatasetSample.Text = DescribeFailure(exception);
        }
    }
}
