using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core.Data;
using TORBETEC.Core.Json;
using TORBETEC.Core.Localisation;
using TORBETEC.Engine.Client;
using TORBETEC.Engine.Client.Protocol;
using static TORBETEC.Core.Json.TorbetecJson;

namespace TORBETEC.App.Views;

/// <summary>The data page. Two stages, in order.</summary>
/// <remarks>
/// <para>
/// <b>Raw Data</b> is where our knowledge of the task comes from: the source documents and the
/// crawl that fetches them. <b>Dataset</b> is what follows from that knowledge: the token arrays
/// a model is actually trained on.
/// </para>
/// </remarks>
public sealed partial class DataPage : Page
{
    private readonly DataService _data;
    private readonly EngineService _engine;
    private StringCatalogue _strings => LanguageService.Current.Strings;
    private readonly ObservableCollection<CatalogEntry> _catalog = [];
    private readonly ObservableCollection<CorpusEntry> _corpora = [];
    private readonly ObservableCollection<SourceFilePreview> _files = [];
    private readonly ObservableCollection<TokenizerInfo> _tokenizers = [];
    private readonly ObservableCollection<DatasetInfo> _datasets = [];
    private readonly ObservableCollection<LocalTextChoice> _localText = [];
    private string _catalogLanguage = string.Empty;

    /// <summary>The last catalogue listing read from the engine.</summary>
    private CatalogListing? _catalogListing;

    /// <summary>The last corpora listing read from the engine.</summary>
    private CorpusListing? _corpusListing;

    private string? _catalogSummary;
    private bool _fillingLanguages;

    /// <summary>The live engine job behind the task action, for cancellation.</summary>
    private string? _runningJobId;

    /// <summary>The live catalogue download, if there is one.</summary>
    private string? _downloadJobId;

    /// <summary>The entry being downloaded.</summary>
    private CatalogEntry? _downloading;

    /// <summary>The catalogue entry whose download the page follows, if there is one.</summary>
    private string? _activeCatalogEntryId;

    /// <summary>The live crawl, for progress.</summary>
    private string? _crawlJobId;

    /// <summary>
    /// The tokeniser a restored tokenise draft wants selected.
    /// </summary>
    private string? _restoredTokenizerId;

    /// <summary>
    /// The checked files, in the order the user picked them.
    /// </summary>
    /// <remarks>
    /// This is page state, not a view of <see cref="_files"/>. The draft keeps it as
    /// <c>selected_paths</c>.
    /// </remarks>
    private readonly List<string> _selectedPaths = [];

    private bool _loadedOnce;
    private readonly BusyGuard _busy;
    private readonly PageDraftBinding _draft;

    private readonly JobEventScope _downloadEvents = new("catalog.download");
    private readonly JobEventScope _crawlEvents = new("corpus.crawl");
    private readonly JobEventScope _datasetEvents = new("dataset.tokenize");

    /// <summary>The section this page currently shows: "data" or "raw-data".</summary>
    public string CurrentSectionTag { get; private set; } = "data";

    public DataPage()
    {
        InitializeComponent();
        PageSession.Keep(this);
        NumberBoxFormatting.UseCompactDecimal(CrawlDelayBox, 2);
        NumberBoxFormatting.UseCompactDecimal(ValFractionBox, 2);
        Course.Attach("data");

        _data = App.Services.GetRequiredService<DataService>();
        _engine = App.Services.GetRequiredService<EngineService>();
        CatalogList.ItemsSource = _catalog;
        CorpusList.ItemsSource = _corpora;
        FileList.ItemsSource = _files;
        DatasetTokenizerBox.ItemsSource = _tokenizers;
        DatasetList.ItemsSource = _datasets;
        LocalTextList.ItemsSource = _localText;
        // The empty states are computed. Re-run them whenever the thing one of them describes
        // changes, which is these three lists.
        _files.CollectionChanged += (_, _) => UpdateEmptyStates();
        _tokenizers.CollectionChanged += (_, _) => UpdateEmptyStates();
        _datasets.CollectionChanged += (_, _) => UpdateEmptyStates();

        // The guard disables these controls while a job runs, and shows the stop button that
        // belongs to the running job.
        _busy = new BusyGuard(_engine, "data", UpdateControls)
            .Watch(RefreshCatalogButton, SeedBox, CrawlDepthBox, CrawlPagesBox, CrawlDelayBox, SameHostBox,
                CrawlButton, AssessButton, AddFilesButton, AddFolderButton, ClearFilesButton,
                DatasetTokenizerBox, ManageTokenizersButton, DatasetNameBox, ValFractionBox, TokenizeButton,
                FilesEmpty.Action, DatasetEmpty.Action, UseDatasetButton, CatalogLanguageBox, GetMoreTextButton)
            .StopWith(job => job.Method switch
            {
                "catalog.download" => CancelDownloadButton,
                "corpus.crawl" => CancelCrawlButton,
                _ => CancelJobButton,
            }, CancelDownloadButton, CancelCrawlButton, CancelJobButton);

        _engine.EngineEventReceived += OnEngineEvent;
        _engine.BusyChanged += OnBusyChanged;
        Unloaded += (_, _) =>
        {
            // The page is kept across navigation, so it must stay subscribed while it is out of
            // view. Only a page that is no longer kept drops its engine handlers; without this
            // check a kept page would stop seeing job events and busy changes.
            if (PageSession.IsKept(this))
            {
                return;
            }
            _engine.EngineEventReceived -= OnEngineEvent;
            _engine.BusyChanged -= OnBusyChanged;
        };

        // The draft binding saves these controls together with the file selection and the
        // chosen tokeniser, and puts them back on restore.
        UpdateEmptyStates();
        _draft = App.Services.GetRequiredService<DraftRecoveryService>().Bind("data",
            controls: [SeedBox, CrawlDepthBox, CrawlPagesBox, CrawlDelayBox, SameHostBox,
                DatasetNameBox, ValFractionBox],
            captureExtras: () => new Dictionary<string, string>
            {
                ["selected_paths"] = JsonSerializer.Serialize(_selectedPaths, TorbetecJson.File),
                ["dataset_tokenizer_id"] =
                    (DatasetTokenizerBox.SelectedItem as TokenizerInfo)?.TokenizerId ?? string.Empty,
            }, extras =>
            {
                // The order the user had, minus blank entries and minus a second entry for
                // the same file.
                if (extras.TryGetValue("selected_paths", out var paths)
                    && JsonSerializer.Deserialize<string[]>(paths, TorbetecJson.File) is { } saved)
                {
                    // Blank paths are dropped and a path repeated in any letter case is kept only
                    // once, at its first position, so the restored order is the order the user
                    // picked. An empty or absent array leaves the selection empty.
                    foreach (var path in saved.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        _selectedPaths.Add(path);
                    }
                }
                if (extras.TryGetValue("dataset_tokenizer_id", out var tokenizer))
                {
                    // An empty string is kept as is; it means no tokeniser was chosen when the
                    // draft was saved.
                    _restoredTokenizerId = tokenizer;
                }
            });
        // Restore runs before the Loaded handlers are attached, so the first load already sees the
        // restored paths and can rebuild the preview from them.
        _draft.Restore();

        Loaded += OnStageLoaded;
        Loaded += OnLoaded;
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any parameter other than "raw-data", including none, shows the dataset section.
        CurrentSectionTag = e.Parameter as string == "raw-data" ? "raw-data" : "data";
        var rawData = CurrentSectionTag == "raw-data";
        Course.Retarget(CurrentSectionTag);
        RawHeading.Visibility = rawData ? Visibility.Visible : Visibility.Collapsed;
        DatasetHeading.Visibility = rawData ? Visibility.Collapsed : Visibility.Visible;
        RawStage.Visibility = rawData ? Visibility.Visible : Visibility.Collapsed;
        DatasetStage.Visibility = rawData ? Visibility.Collapsed : Visibility.Visible;
        ContinueToTokenizerButton.Visibility = rawData ? Visibility.Visible : Visibility.Collapsed;
        LocalTextPanel.Visibility = rawData ? Visibility.Collapsed : Visibility.Visible;
        // The busy guard treats a job as this page's own only when it belongs to the section now
        // in view, so the owner must change before ApplyBusy runs.
        _busy.SetOwnerTag(CurrentSectionTag);
        ApplyBusy();

        // Every section shares this one page instance, so each visit starts at the top. Defer
        // far enough that the PageScroll has measured its new content before it is asked to move.
        _resetScrollOnLoaded = true;
        DispatcherQueue.TryEnqueue(() =>
        {
            // A later load or another navigation may already have done the reset, or the page may
            // not be in the tree yet; in that case OnStageLoaded does it once the page loads.
            if (!_resetScrollOnLoaded || !IsLoaded)
            {
                return;
            }
            _resetScrollOnLoaded = false;
            PageScroll.ChangeView(null, 0, null, disableAnimation: true);
        });
    }

    private bool _resetScrollOnLoaded;

    /// <summary>
    /// When the page was not yet loaded at navigation, the scroll reset waits for it to load.
    /// </summary>
    private void OnStageLoaded(object sender, RoutedEventArgs e)
    {
        if (!_resetScrollOnLoaded)
        {
            return;
        }
        _resetScrollOnLoaded = false;
        // Deferring once more lets the scroll viewer measure the newly shown stage before it is
        // moved to the top.
        DispatcherQueue.TryEnqueue(() => PageScroll.ChangeView(null, 0, null, disableAnimation: true));
    }

    private void UpdateEmptyStates()
    {
        var progress = new DataProgress(
            HasFiles: _selectedPaths.Count > 0,
            HasTokenizer: DatasetTokenizerBox.SelectedItem is TokenizerInfo,
            HasDataset: _datasets.Count > 0);
        FilesEmpty.Show(DataStepAdvice.For(DataStep.Files, progress));
        DatasetEmpty.Show(DataStepAdvice.For(DataStep.Dataset, progress));
    }

    private void OnBusyChanged(object? sender, EngineJob job) => ApplyBusy();

    private void ApplyBusy()
    {
        // Only a job this page's section owns drives the progress bars; a job owned elsewhere
        // leaves all three flags false and is reported through the notice instead.
        var method = _busy.IsMine ? _busy.Job?.Method : null;
        var downloading = method == "catalog.download";
        var crawling = method == "corpus.crawl";
        var datasetting = method == "dataset.tokenize";
        DownloadProgressBar.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        CancelDownloadButton.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        // A crawl shows an indeterminate stripe; tokenising shows the job bar as indeterminate.
        CrawlProgressBar.Visibility = crawling ? Visibility.Visible : Visibility.Collapsed;
        CrawlProgressBar.IsIndeterminate = crawling;
        JobProgress.IsIndeterminate = datasetting;
        BusyNotice.Message = _busy.ElsewhereNotice() ?? string.Empty;
        BusyNotice.IsOpen = _busy.IsElsewhere;
        // The guard's refresh calls UpdateControls first and then disables what the running job
        // needs, so the order of these two calls decides which state wins.
        _busy.Refresh();
        // Row buttons live inside item templates the guard cannot watch, so they are switched here
        // by hand whenever the busy state changes.
        SetItemButtons(!_busy.IsBusy);
    }

    /// <summary>
    /// Sets the controls' own enabled state; the busy guard calls this and then disables what a
    /// running job needs. Row action buttons are page-local and stay under
    /// <see cref="SetItemButtons"/>.
    /// </summary>
    private void UpdateControls()
    {
        RefreshCatalogButton.IsEnabled = true;
        SeedBox.IsEnabled = true;
        CrawlDepthBox.IsEnabled = true;
        CrawlPagesBox.IsEnabled = true;
        CrawlDelayBox.IsEnabled = true;
        SameHostBox.IsEnabled = true;
        CrawlButton.IsEnabled = true;
        AssessButton.IsEnabled = true;
        AddFilesButton.IsEnabled = true;
        AddFolderButton.IsEnabled = true;
        DatasetTokenizerBox.IsEnabled = true;
        ManageTokenizersButton.IsEnabled = true;
        DatasetNameBox.IsEnabled = true;
        ValFractionBox.IsEnabled = true;
        TokenizeButton.IsEnabled = true;
        // Select means just the dataset the user chose. There is no "use the latest" shortcut:
        // the page does not pick one for the user.
        UseDatasetButton.IsEnabled = DatasetList.SelectedItem is DatasetInfo;
        CatalogLanguageBox.IsEnabled = true;
        GetMoreTextButton.IsEnabled = true;

        // Clear stays off with nothing selected, since there would be nothing to clear.
        ClearFilesButton.IsEnabled = _selectedPaths.Count > 0;
        // Both routes stay available: going somewhere else is how you look at text and
        // tokenisation while a job runs, and the destination's own lock is what refuses there.
        FilesEmpty.Action.IsEnabled = true;
        DatasetEmpty.Action.IsEnabled = true;
    }
    private void SetItemButtons(bool enabled)
    {
        // Only containers already in the visual tree are reached, so rows realised later keep
        // whatever state their template gives them until the next busy change.
        foreach (var button in FindButtons(CatalogList).Concat(FindButtons(CorpusList)).Concat(FindButtons(LocalTextList)))
        {
            button.IsEnabled = enabled;
        }
    }

    /// <summary>
    /// The action controls of one item host: buttons, and the checkboxes a corpus card owns.
    /// Labels inside an item stay readable while it is busy.
    /// </summary>
    private static IEnumerable<ButtonBase> FindButtons(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            // Only buttons and checkboxes count; other ButtonBase controls inside a card are left
            // as they are, and the walk still goes into every child.
            if (child is ButtonBase item && (item is Button or CheckBox))
            {
                yield return item;
            }
            foreach (var nested in FindButtons(child))
            {
                yield return nested;
            }
        }
    }

    // Loaded fires every time the page comes into view, so the preview must only be rebuilt on
    // the first one: rescanning on every visit would reset the user's scroll position and wipe
    // anything they had selected. After that the page holds its own state until something that
    // changes the selection or the catalogue happens.
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyBusy();
        // The first load fills both listings and then rebuilds the preview; later loads skip the
        // preview so scroll position and selection stay as the user left them.
        if (!_loadedOnce)
        {
            _loadedOnce = true;
            await RefreshCatalogAsync();
            await RefreshCorporaAsync();
            // A restored draft has files on it. Rebuild the preview from those paths.
            if (_selectedPaths.Count > 0)
            {
                await RefreshFilesAsync();
            }
        }
        else if (CurrentSectionTag == "data" && !_busy.IsBusy)
        {
            // Returning from another page: a download may have landed on the data library,
            // a crawl may have written a new corpus, and an assessment may have refreshed a
            // corpus's state. Refresh those two listings here.
            await RefreshCatalogAsync();
            await RefreshCorporaAsync();
        }
        // This runs on every load, whichever branch was taken above.
        await RefreshListsAsync();
        // A second pass is needed because the refreshes above may have realised new row buttons
        // that must take the current busy state.
        ApplyBusy();
    }

    /// <summary>
    /// The sender's Tag holds the dataset id; a missing Tag or an id not in the current catalogue
    /// yields null.
    /// </summary>
    private CatalogEntry? Entry(object sender) =>
        (sender as FrameworkElement)?.Tag is string id ? _catalog.FirstOrDefault(entry => entry.DatasetId == id) : null;

    // ----- Catalogue ---------------------------------------------------


    private async void OnRefreshCatalog(object sender, RoutedEventArgs e) => await RefreshCatalogAsync();

    private async Task RefreshCatalogAsync()
    {
        try
        {
            // The listing replaces the old one only when the call succeeds; on an engine failure
            // the last listing stays and only the status text changes.
            _catalogListing = await _data.ListCatalogAsync();
            // Languages are filled before the catalogue is shown, because the shown entries depend
            // on the chosen language.
            FillCatalogLanguages();
            ShowCatalog();
            RebuildLocalText();
        }
        catch (Exception exception) when (
            exception is EngineCallException or EngineGoneException or EngineStartException)
        {
            CatalogStatus.Text = "Could not read the catalogue: " + exception.Message;
        }
    }
}
