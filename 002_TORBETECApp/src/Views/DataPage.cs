using System.Linq;

namespace TORBETEC.App.Views
{
    public sealed partial class DataPage : global::Microsoft.UI.Xaml.Controls.Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        #region Events

        /// <summary>
        /// Does nothing while the engine is busy or when no dataset is selected. An
        /// ArgumentException from the navigation service means the dataset was rejected, and it is
        /// shown as status text instead of propagating.
        /// </summary>
        private void OnUseDatasetForTraining(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (this._engine.IsBusy || DatasetList.SelectedItem is not global::TORBETEC.Core.Data.DatasetInfo info)
            {
                return;
            }
            try
            {
                var navigation =
                    global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions
                        .GetRequiredService<global::TORBETEC.App.Services.NavigationService>(global::TORBETEC.App.App.Services);
                navigation.OpenTrainingDataset(info);
            }
            catch (global::System.ArgumentException)
            {
                JobStatus.Text = this._strings["Data.InvalidTrainingDataset"];
            }
        }

        /// <summary>
        /// The page receives every engine event here. The three filters are tried in a fixed order
        /// and each event goes to at most one handler, so download and crawl jobs never reach the
        /// dataset status line. The method is async void because it is an event handler.
        /// </summary>
        private async void OnEngineEvent(object? sender, global::TORBETEC.Engine.Client.Protocol.EngineEvent engineEvent)
        {
            if (this._downloadEvents.Accept(engineEvent))
            {
                await this.HandleDownloadEventAsync(engineEvent);
                return;
            }
            if (this._crawlEvents.Accept(engineEvent))
            {
                await this.HandleCrawlEventAsync(engineEvent);
                return;
            }
            if (!this._datasetEvents.Accept(engineEvent))
            {
                return;
            }
            // Method names such as job.completed are shared by download, crawl and dataset jobs.
            // Only the filters above decide which job an event belongs to.
            switch (engineEvent.Method)
            {
                case "job.progress":
                    JobStatus.Text = this.DescribeProgress(engineEvent);
                    break;
                case "log":
                    if (engineEvent.Params.TryGetProperty("message",
                            out global::System.Text.Json.JsonElement message))
                    {
                        JobStatus.Text = message.GetString() ?? string.Empty;
                    }

                    break;
                case "job.completed":
                    // The status text is set before the refresh. RefreshListsAsync reports its own
                    // failures in JobStatus, so a failed refresh replaces this summary instead of
                    // throwing.
                    this.SetJobRunning(false, this.DescribeCompletion(engineEvent));
                    await this.RefreshListsAsync();
                    await global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions
                        .GetRequiredService<global::TORBETEC.App.Services.OnboardingService>(global::TORBETEC.App.App.Services)
                        .RefreshAsync();
                    break;
                case "job.cancelled":
                    this.SetJobRunning(false, this._strings["Data.Cancelled"]);
                    await this.RefreshListsAsync();
                    break;
                // Unlike completion and cancellation, a failure does not reload the lists, because
                // no new dataset is expected. A message that is JSON null still produces "Failed:
                // " with nothing after it.
                case "job.failed":
                    var failed = false;
                    var text = engineEvent.Params.TryGetProperty("message", out var reason)
                        ? "Failed: " + reason.GetString()
                        : "Failed.";
                    this.SetJobRunning(failed, text);
                    break;
            }
        }

        private async global::System.Threading.Tasks.Task HandleDownloadEventAsync(
            global::TORBETEC.Engine.Client.Protocol.EngineEvent engineEvent)
        {
            switch (engineEvent.Method)
            {
                // A missing bytes_total, or a total of zero, means the size is unknown. The bar
                // then turns indeterminate and the text leaves out the total.
                case "download.progress":
                    {
                        var bytes = engineEvent.Params.TryGetProperty("bytes_downloaded", out global::System.Text.Json.JsonElement downloaded)
                            ? downloaded.GetInt64()
                            : 0;
                        var total = engineEvent.Params.TryGetProperty("bytes_total", out global::System.Text.Json.JsonElement totalElement)
                            ? totalElement.GetInt64()
                            : 0;
                        CatalogStatus.Text = total > 0
                            ? this._strings.Format("Data.Download.ProgressWithTotal", FormatBytes(bytes), FormatBytes(total))
                            : this._strings.Format("Data.Download.ProgressWithoutTotal", FormatBytes(bytes));
                        DownloadProgressBar.IsIndeterminate = total <= 0;
                        // Maximum is kept at 1 or more so the bar never has a zero range. For
                        // example, 536,870,912 of 2,147,483,648 bytes sets Value to 536,870,912
                        // against that Maximum, which fills a quarter of the bar.
                        DownloadProgressBar.Maximum = total > 0 ? total : 1;
                        DownloadProgressBar.Value = total > 0 ? bytes : 0;
                        break;
                    }
                // The terminal cases each clear _activeCatalogEntryId and hide the download
                // controls before anything is awaited. The page then treats no download as active
                // even if a later refresh fails.
                case "job.completed":
                    this._activeCatalogEntryId = null;
                    DownloadProgressBar.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                    CancelDownloadButton.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                    CatalogStatus.Text = this._strings["Data.Download.Completed"];
                    await this.RefreshCatalogAsync();
                    await this.RefreshListsAsync();
                    await global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions
                        .GetRequiredService<global::TORBETEC.App.Services.OnboardingService>(global::TORBETEC.App.App.Services)
                        .RefreshAsync();
                    break;
                case "job.cancelled":
                    this._activeCatalogEntryId = null;
                    DownloadProgressBar.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                    CancelDownloadButton.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                    CatalogStatus.Text = this._strings["Data.Download.Cancelled"];
                    await this.RefreshCatalogAsync();
                    await this.RefreshListsAsync();
                    break;
                case "job.failed":
                    this._activeCatalogEntryId = null;
                    DownloadProgressBar.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                    CancelDownloadButton.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                    // A message that is JSON null is passed on as null, and the format string
                    // decides how that reads.
                    var reason = engineEvent.Params.TryGetProperty("message", out global::System.Text.Json.JsonElement message)
                        ? message.GetString()
                        : "Download failed.";
                    CatalogStatus.Text = this._strings.Format("Data.Download.Failed", reason);
                    break;
            }
        }

        /// <summary>
        /// While tokens is zero or absent, the text shows characters and documents. Once the engine
        /// reports tokens, it shows tokens and characters. A missing stage, or a stage that is JSON
        /// null, reads as "working".
        /// </summary>
        private string DescribeProgress(global::TORBETEC.Engine.Client.Protocol.EngineEvent engineEvent)
        {
            var parameters = engineEvent.Params;
            var stage = parameters.TryGetProperty("stage", out global::System.Text.Json.JsonElement stageElement)
                ? stageElement.GetString() ?? "working"
                : "working";
            var characters = ReadLong(parameters, "characters");
            var tokens = ReadLong(parameters, "tokens");
            var documents = ReadLong(parameters, "documents");
            if (tokens <= 0)
            {
                return this._strings.Format(
                    "Data.Progress.WithoutTokens",
                    stage,
                    characters.ToString("N0"),
                    documents.ToString("N0"));
            }
            return this._strings.Format(
                "Data.Progress.WithTokens",
                stage,
                tokens.ToString("N0"),
                characters.ToString("N0"));
        }

        /// <summary>
        /// Returns the plain done message unless the result holds dataset.total_tokens. Any warning
        /// is appended after a leading space, and an empty string is used when there is none.
        /// </summary>
        private string DescribeCompletion(global::TORBETEC.Engine.Client.Protocol.EngineEvent engineEvent)
        {
            if (!engineEvent.Params.TryGetProperty("result", out global::System.Text.Json.JsonElement result))
            {
                return this._strings["Data.Done"];
            }
            if (result.TryGetProperty("dataset", out global::System.Text.Json.JsonElement dataset)
                && dataset.TryGetProperty("total_tokens", out global::System.Text.Json.JsonElement tokens))
            {
                var warning = result.TryGetProperty("warning", out global::System.Text.Json.JsonElement message)
                    ? " " + message.GetString()
                    : string.Empty;
                return this._strings.Format("Data.PreparedTokens", tokens.GetInt64().ToString("N0"), warning);
            }
            return this._strings["Data.Done"];
        }

        /// <summary>
        /// Returns 0 for a missing property or one that is not a JSON number. GetInt64 still throws
        /// FormatException for a number with a fraction or outside the long range.
        /// </summary>
        private static long ReadLong(global::System.Text.Json.JsonElement element, string name)
        {
            return element.TryGetProperty(name, out global::System.Text.Json.JsonElement value)
                   && value.ValueKind == global::System.Text.Json.JsonValueKind.Number
                ? value.GetInt64()
                : 0L;
        }

        private async global::System.Threading.Tasks.Task RefreshListsAsync()
        {
            try
            {
                // All three calls are started before any is awaited, so they run concurrently.
                // Their total wait is that of the slowest call, not the sum of the three.
                var datasetsTask = this._engine.CallAsync<global::TORBETEC.Core.Data.DataListResponse>(
                    "data.listDatasets",
                    new global::TORBETEC.Core.Data.DataDatasetsListRequest(),
                    global::TORBETEC.Engine.Client.EngineCallOptions.Default);
                var rawTask = this._engine.CallAsync<global::TORBETEC.Core.Data.DataListResponse>(
                    "data.listRaw",
                    new global::TORBETEC.Core.Data.DataRawListRequest(),
                    global::TORBETEC.Engine.Client.EngineCallOptions.Default);
                var tokenizersTask = this._engine.CallAsync<global::TORBETEC.Core.Data.TokenizerListResponse>(
                    "tokenizers.list",
                    new global::TORBETEC.Core.Data.TokenizersListRequest(),
                    global::TORBETEC.Engine.Client.EngineCallOptions.Default);
                // WhenAll rethrows if any call failed, which happens before any collection is
                // cleared. A single failed call therefore leaves all three lists showing their
                // previous contents rather than some new and some stale.
                await global::System.Threading.Tasks.Task.WhenAll(datasetsTask, rawTask, tokenizersTask);
                this._datasets.Clear();
                // The tasks have already completed here, so these awaits only unwrap the results.
                foreach (var item in (await datasetsTask).Items)
                {
                    this._datasets.Add(item);
                }
                this._raw.Clear();
                foreach (var item in (await rawTask).Items)
                {
                    this._raw.Add(item);
                }
                this._tokenizers.Clear();
                foreach (var item in (await tokenizersTask).Items)
                {
                    // The default tokenizer is bundled with the app, so it is
                    // always present and ready.
                    item.Ready = item.Ready || item.TokenizerId == "default";
                    this._tokenizers.Add(item);
                }

                // The saved tokenizer id is applied once, on the first refresh after restore, and
                // then dropped. If no tokenizer has that id, FirstOrDefault yields null and the
                // bundled default below takes over.
                if (this._restoredTokenizerId is not null)
                {
                    DatasetTokenizerBox.SelectedItem =
                        this._tokenizers.FirstOrDefault(t => t.TokenizerId == this._restoredTokenizerId);
                    this._restoredTokenizerId = null;
                }
                // This runs after the restore step so a restored choice wins. The default is
                // picked only when nothing is selected, which leaves a user's current choice alone
                // on later refreshes.
                if (DatasetTokenizerBox.SelectedItem is null
                    && this._tokenizers.FirstOrDefault(t => t.TokenizerId == "default") is { } bundled)
                {
                    DatasetTokenizerBox.SelectedItem = bundled;
                }
                this.UpdateTokenizeStatus();
                DatasetEmpty.Visibility = this._datasets.Count == 0
                    ? global::Microsoft.UI.Xaml.Visibility.Visible
                    : global::Microsoft.UI.Xaml.Visibility.Collapsed;
                // Picker state is restored only after the local text list is loaded, so the
                // restored selections have items to match. The _restored flag limits this to one
                // time per page instance.
                await this.RefreshLocalTextAsync();
                if (this._restoreOnRefresh && !this._restored)
                {
                    this.RestorePickerState();
                    this._restored = true;
                }
            }
            catch (global::System.Exception exception)
            {
                JobStatus.Text = DescribeFailure(exception);
            }
        }

        /// <summary>
        /// Engine call errors show the engine's own message. A missing engine gets a fixed hint
        /// pointing to Settings. Any other exception falls back to its Message.
        /// </summary>
        private static string DescribeFailure(global::System.Exception exception)
        {
            var message = exception is global::TORBETEC.Engine.Client.EngineCallException call
                ? call.Error.Message
                : exception is global::TORBETEC.Engine.Client.EngineGoneException
                    ? "The engine is not running. Open Settings to start it."
                    : exception is global::TORBETEC.Engine.Client.EngineStartException start
                        ? start.Message
                        : exception.Message;
            return message;
        }

        /// <summary>
        /// Uses 1024-based units and up to two decimals, formatted with the current culture. For
        /// example, 1,536 gives "1.5 KB", 1,572,864 gives "1.5 MB" and 5,368,709,120 gives "5 GB".
        /// Values under 1,024 print as whole bytes.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024)
            {
                return $"{bytes / (1024d * 1024 * 1024):0.##} GB";
            }
            if (bytes >= 1024L * 1024)
            {
                return $"{bytes / (1024d * 1024):0.##} MB";
            }
            if (bytes >= 1024L)
            {
                return $"{bytes / 1024d:0.##} KB";
            }
            return $"{bytes} B";
        }

        #endregion

        #region Wiring

        /// <summary>
        /// The _contentLoaded guard makes repeated calls do nothing, so the markup loads at most
        /// once.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;

            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///Views/DataPage.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        /// <summary>
        /// Maps each markup element id to its field and event handler. Ids not listed are ignored.
        /// Id 44 is a checkbox inside a template that gets a Click handler here and its bindings in
        /// GetBindingConnector.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
            case 2:
                this.PageScroll = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                break;
            case 3:
                this.Course = global::WinRT.CastExtensions.As<global::TORBETEC.App.Controls.CourseBar>(target);
                break;
            case 4:
                this.RawHeading = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 5:
                this.DatasetHeading = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 6:
                this.BusyNotice = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 7:
                this.RawStage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 8:
                this.DatasetStage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 9:
                this.JobProgress = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 10:
                this.JobStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 11:
                this.DatasetList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.DatasetList).SelectionChanged += this.OnDatasetSelected;
                break;
            case 12:
                this.DatasetEmpty = global::WinRT.CastExtensions.As<global::TORBETEC.App.Controls.EmptyState>(target);
                ((global::TORBETEC.App.Controls.EmptyState)this.DatasetEmpty).ActionRequested += this.OnTokenize;
                break;
            case 13:
                this.UseDatasetButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.UseDatasetButton).Click += this.OnUseDatasetForTraining;
                break;
            case 14:
                this.DatasetDetail = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 15:
                this.DatasetSample = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 20:
                this.TokenizeButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TokenizeButton).Click += this.OnTokenize;
                break;
            case 21:
                this.CancelJobButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CancelJobButton).Click += this.OnCancelJob;
                break;
            case 22:
                this.DatasetNameBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                break;
            case 23:
                this.ValFractionBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                break;
            case 24:
                this.DatasetTokenizerBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.DatasetTokenizerBox).SelectionChanged += this.OnDatasetTokenizerSelected;
                break;
            case 25:
                this.ManageTokenizersButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ManageTokenizersButton).Click += this.OnManageTokenizers;
                break;
            case 30:
                this.LocalTextPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 31:
                this.FileList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 32:
                this.FilesEmpty = global::WinRT.CastExtensions.As<global::TORBETEC.App.Controls.EmptyState>(target);
                ((global::TORBETEC.App.Controls.EmptyState)this.FilesEmpty).ActionRequested += this.OnAddFiles;
                break;
            case 33:
                this.FilesStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 34:
                this.ContinueToTokenizerButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ContinueToTokenizerButton).Click += this.OnManageTokenizers;
                break;
            case 40:
                this.LocalTextList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 41:
                this.LocalTextEmpty = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 42:
                this.GetMoreTextButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.GetMoreTextButton).Click += this.OnOpenSourceText;
                break;
            case 44:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target))).Click += this.OnLocalTextToggled;
                break;
            case 47:
                this.AddFilesButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AddFilesButton).Click += this.OnAddFiles;
                break;
            case 48:
                this.AddFolderButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AddFolderButton).Click += this.OnAddFolder;
                break;
            case 49:
                this.ClearFilesButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ClearFilesButton).Click += this.OnClearFiles;
                break;
            case 50:
                this.SeedBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                break;
            case 51:
                this.CrawlProgressBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 52:
                this.CrawlStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 53:
                this.CorpusList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 56:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.OnUseCorpus;
                break;
            case 57:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.OnCorpusReport;
                break;
            case 58:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.OnDeleteCorpus;
                break;
            case 61:
                this.CrawlButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CrawlButton).Click += this.OnStartCrawl;
                break;
            case 62:
                this.CancelCrawlButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CancelCrawlButton).Click += this.OnCancelCrawl;
                break;
            case 63:
                this.AssessButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AssessButton).Click += this.OnAssessText;
                break;
            case 64:
                this.CrawlDepthBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                break;
            case 65:
                this.CrawlPagesBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                break;
            case 66:
                this.CrawlDelayBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                break;
            case 67:
                this.SameHostBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                break;
            case 68:
                this.CatalogLanguageBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.CatalogLanguageBox).SelectionChanged += this.OnCatalogLanguageChanged;
                break;
            case 69:
                this.LicenceLegend = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 70:
                this.CatalogList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 71:
                this.DownloadProgressBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressBar>(target);
                break;
            case 72:
                this.CatalogStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 73:
                this.CancelDownloadButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CancelDownloadButton).Click += this.OnCancelDownload;
                break;
            case 77:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.OnCatalogDetails;
                break;
            case 78:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.OnCatalogDownload;
                break;
            case 79:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.OnCatalogUse;
                break;
            case 80:
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target))).Click += this.OnCatalogDelete;
                break;
            case 90:
                this.RefreshCatalogButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RefreshCatalogButton).Click += this.OnRefreshCatalog;
                break;
            default:
                break;
            }
            this._contentLoaded = true;
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
            switch(connectionId)
            {
            case 17:
                global::Microsoft.UI.Xaml.Controls.Grid element17 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                DataPage_obj17_Bindings bindings17 = new DataPage_obj17_Bindings();
                returnValue = bindings17;
                bindings17.SetDataRoot(element17.DataContext);
                element17.DataContextChanged += bindings17.DataContextChangedHandler;
                global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element17, bindings17);
                global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element17, bindings17);
                break;
            case 27:
                global::Microsoft.UI.Xaml.Controls.TextBlock element27 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                DataPage_obj27_Bindings bindings27 = new DataPage_obj27_Bindings();
                returnValue = bindings27;
                bindings27.SetDataRoot(element27.DataContext);
                element27.DataContextChanged += bindings27.DataContextChangedHandler;
                global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element27, bindings27);
                global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element27, bindings27);
                break;
            case 36:
                global::Microsoft.UI.Xaml.Controls.Grid element36 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                DataPage_obj36_Bindings bindings36 = new DataPage_obj36_Bindings();
                returnValue = bindings36;
                bindings36.SetDataRoot(element36.DataContext);
                element36.DataContextChanged += bindings36.DataContextChangedHandler;
                global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element36, bindings36);
                global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element36, bindings36);
                break;
            case 44:
                global::Microsoft.UI.Xaml.Controls.CheckBox element44 = (global::Microsoft.UI.Xaml.Controls.CheckBox)target;
                DataPage_obj44_Bindings bindings44 = new DataPage_obj44_Bindings();
                returnValue = bindings44;
                bindings44.SetDataRoot(element44.DataContext);
                element44.DataContextChanged += bindings44.DataContextChangedHandler;
                global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element44, bindings44);
                global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element44, bindings44);
                break;
            case 55:
                global::Microsoft.UI.Xaml.Controls.Grid element55 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                DataPage_obj55_Bindings bindings55 = new DataPage_obj55_Bindings();
                returnValue = bindings55;
                bindings55.SetDataRoot(element55.DataContext);
                element55.DataContextChanged += bindings55.DataContextChangedHandler;
                global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element55, bindings55);
                global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element55, bindings55);
                break;
            case 75:
                global::Microsoft.UI.Xaml.Controls.Border element75 = (global::Microsoft.UI.Xaml.Controls.Border)target;
                DataPage_obj75_Bindings bindings75 = new DataPage_obj75_Bindings();
                returnValue = bindings75;
                bindings75.SetDataRoot(element75.DataContext);
                // Only this template looks up converters, and it resolves them through the page's
                // resources.
                bindings75.SetConverterLookupRoot(this);
                element75.DataContextChanged += bindings75.DataContextChangedHandler;
                global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element75, bindings75);
                global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element75, bindings75);
                break;
            case 84:
                global::Microsoft.UI.Xaml.Controls.Border element84 = (global::Microsoft.UI.Xaml.Controls.Border)target;
                DataPage_obj84_Bindings bindings84 = new DataPage_obj84_Bindings();
                returnValue = bindings84;
                bindings84.SetDataRoot(element84.DataContext);
                element84.DataContextChanged += bindings84.DataContextChangedHandler;
                global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element84, bindings84);
                global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element84, bindings84);
                break;
            }
            return returnValue;
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private static partial class XamlBindingSetters
        {
            /// <summary>
            /// When the value is null, targetNullValue is used if one is set. Text is never set to
            /// null and gets an empty string instead.
            /// </summary>
            public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(global::Microsoft.UI.Xaml.Controls.TextBlock obj, global::System.String value, global::System.String targetNullValue)
            {
                if (value == null && targetNullValue != null) value = targetNullValue;
                obj.Text = value ?? global::System.String.Empty;
            }
            public static void Set_Microsoft_UI_Xaml_Documents_Run_Text(global::Microsoft.UI.Xaml.Documents.Run obj, global::System.String value, global::System.String targetNullValue)
            {
                if (value == null && targetNullValue != null) value = targetNullValue;
                obj.Text = value ?? global::System.String.Empty;
            }
            public static void Set_Microsoft_UI_Xaml_FrameworkElement_Tag(global::Microsoft.UI.Xaml.FrameworkElement obj, global::System.Object value, global::System.String targetNullValue)
            {
                // targetNullValue is a string, so it is converted to the property type before use.
                if (value == null && targetNullValue != null) value = global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Object), targetNullValue);
                obj.Tag = value;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_Primitives_ToggleButton_IsChecked(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton obj, global::System.Nullable<global::System.Boolean> value, global::System.String targetNullValue)
            {
                if (value == null && targetNullValue != null) value = new global::System.Nullable<global::System.Boolean>((global::System.Boolean)global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Boolean), targetNullValue));
                obj.IsChecked = value;
            }
        }
        #endregion

        /// <summary>
        /// Captures the page state as strings. Selected paths are stored as JSON with the
        /// TorbetecJson.File options. The tokenizer id falls back to a pending restored id when the list
        /// has not loaded yet, and to an empty string after that.
        /// </summary>
        private global::System.Collections.Generic.IReadOnlyDictionary<string, string> RestoreFileState()
        {
            return new global::System.Collections.Generic.Dictionary<string, string>
            {
                ["selected_paths"] = global::System.Text.Json.JsonSerializer.Serialize(this._selectedPaths, TORBETEC.Core.Json.TorbetecJson.File),
                ["dataset_tokenizer_id"] = (DatasetTokenizerBox.SelectedItem as global::TORBETEC.Core.Data.TokenizerInfo)?.TokenizerId
                    ?? this._restoredTokenizerId ?? string.Empty
            };
        }

    }
}
