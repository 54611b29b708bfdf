/*
 * Routes engine events for this page to the matching UI updates for dataset jobs, catalog
 * downloads and crawls, and turns their JSON parameters into status text. Each event is offered
 * first to the download filter, then the crawl filter, then the dataset filter. Terminal events
 * reset the running or download state and then reload the catalog and pick lists. Static helpers
 * read numbers safely from event parameters, map engine exceptions to messages and format byte
 * counts. The page state is also captured as a string dictionary.
 */
using System.Linq;

namespace TORBETEC.App.Views
{
    public sealed partial class DataPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        #region Events

        /// <summary>
        /// Hands the selected dataset to NavigationService to open it for training, and does
        /// nothing while the engine is busy.
        /// </summary>
        private void OnUseDatasetForTraining(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The type pattern fails for a null selection as well as for items that are not
            // DatasetInfo, so both cases return quietly.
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
        /// Being async void, any exception thrown after an await here is not returned to the event
        /// source. The first filter that accepts an event consumes it, so the order decides which
        /// handler sees shared method names such as job.completed.
        /// </summary>
        private async void OnEngineEvent(object? sender, global::TORBETEC.Engine.Client.Protocol.EngineEvent engineEvent)
        {
            if (this._downloadEvents.Accept(engineEvent))
            {
                await this.OnDownloadEventAsync(engineEvent);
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
            // Methods not listed below are ignored, even though the dataset filter accepted them.
            switch (engineEvent.Method)
            {
                case "job.progress":
                    JobStatus.Text = this.DescribeProgress(engineEvent);
                    break;
                case "log":
                    // A log event without a message leaves the current status unchanged, and a
                    // null message clears it.
                    if (engineEvent.Params.TryGetProperty("message",
                            out global::System.Text.Json.JsonElement message))
                    {
                        JobStatus.Text = message.GetString() ?? string.Empty;
                    }

                    break;
                case "job.completed":
                    // Completion is the only dataset outcome that also asks OnboardingService to
                    // refresh. Cancellation reloads the lists without it, and failure reloads
                    // nothing.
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
                case "job.failed":
                    // The failure text is built here in English rather than taken from the
                    // localized strings.
                    var text = engineEvent.Params.TryGetProperty("message", out var reason)
                        ? "Failed: " + reason.GetString()
                        : "Failed.";
                    this.SetJobRunning(false, text);
                    break;
            }
        }

        /// <summary>
        /// Updates CatalogStatus and the download progress bar for download-job events. The three
        /// terminal cases each clear _activeCatalogEntryId and hide the bar and cancel button.
        /// </summary>
        private async global::System.Threading.Tasks.Task HandleDownloadEventAsync(
            global::TORBETEC.Engine.Client.Protocol.EngineEvent engineEvent)
        {
            switch (engineEvent.Method)
            {
                case "download.progress":
                    {
                        // A missing byte field counts as 0.
                        var bytes = engineEvent.Params.TryGetProperty("bytes_downloaded", out global::System.Text.Json.JsonElement downloaded)
                            ? downloaded.GetInt64()
                            : 0;
                        var total = engineEvent.Params.TryGetProperty("bytes_total", out global::System.Text.Json.JsonElement totalElement)
                            ? totalElement.GetInt64()
                            : 0;
                        CatalogStatus.Text = total > 0
                            ? this._strings.Format("Data.Download.ProgressWithTotal", FormatBytes(bytes), FormatBytes(total))
                            : this._strings.Format("Data.Download.ProgressWithoutTotal", FormatBytes(bytes));
                        // When the total is unknown (missing or 0), the bar becomes indeterminate,
                        // with Maximum 1 and Value 0. For 5 MB of 20 MB, Maximum is 20971520 and
                        // Value is 5242880.
                        DownloadProgressBar.IsIndeterminate = total <= 0;
                        DownloadProgressBar.Maximum = total > 0 ? total : 1;
                        DownloadProgressBar.Value = total > 0 ? bytes : 0;
                        break;
                    }
                case "job.completed":
                    this._activeCatalogEntryId = null;
                    DownloadProgressBar.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                    CancelDownloadButton.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                    CatalogStatus.Text = this._strings["Data.Download.Completed"];
                    // The catalog is refreshed before the pick lists, so a finished download is
                    // reflected in both.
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
                    // A failure without a message falls back to "Download failed." inside the
                    // localized template.
                    var reason = engineEvent.Params.TryGetProperty("message", out global::System.Text.Json.JsonElement message)
                        ? message.GetString()
                        : "Download failed.";
                    CatalogStatus.Text = this._strings.Format("Data.Download.Failed", reason);
                    break;
            }
        }

        /// <summary>
        /// Builds the job progress line. The stage defaults to "working" when it is missing or
        /// null, and the counts read as 0 when they are absent or not numbers.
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
            // Before any tokens are counted, characters and documents are reported. After that,
            // the message switches to tokens and characters, for example 1234567 tokens shown as
            // "1,234,567" under an en-US culture.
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
        /// Returns the prepared-token message only when result.dataset.total_tokens exists, and
        /// Data.Done otherwise.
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
                // A warning is appended with a leading space so it reads as a separate sentence,
                // and is empty when absent.
                var warning = result.TryGetProperty("warning", out global::System.Text.Json.JsonElement message)
                    ? " " + message.GetString()
                    : string.Empty;
                return this._strings.Format("Data.PreparedTokens", tokens.GetInt64().ToString("N0"), warning);
            }
            return this._strings["Data.Done"];
        }

        /// <summary>
        /// Returns 0 when the property is missing or its value is not a JSON number. For example,
        /// "tokens": "12" as a string yields 0.
        /// </summary>
        private static long ReadLong(global::System.Text.Json.JsonElement element, string name)
        {
            return element.TryGetProperty(name, out global::System.Text.Json.JsonElement value)
                   && value.ValueKind == global::System.Text.Json.JsonValueKind.Number
                ? value.GetInt64()
                : 0L;
        }

        /// <summary>
        /// Reloads the tokenizer and dataset pick lists through the engine's tokenizer.list and
        /// dataset.list; LoadPickListsAsync reports its own failures in JobStatus.
        /// </summary>
        private async global::System.Threading.Tasks.Task RefreshListsAsync()
        {
            await this.LoadPickListsAsync();
        }

        /// <summary>
        /// Picks the most useful text per exception type. An engine call uses the engine's error
        /// message, a stopped engine gets a fixed hint, and a start failure or any other exception
        /// uses its own Message.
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
        /// Uses 1024-based units, picking the largest one the value reaches, and shows up to two
        /// decimals in the current culture. For example, 1023 gives "1023 B", 1536 gives "1.5 KB"
        /// and 5368709120 gives "5 GB".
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

        /// <summary>
        /// Captures the page state as strings. Selected paths are stored as JSON with the
        /// TorbetecJson.File options. The tokenizer id falls back to a pending restored id when the list
        /// has not loaded yet, and to an empty string after that.
        /// </summary>
        private global::System.Collections.Generic.IReadOnlyDictionary<string, string> CaptureFileState()
        {
            // The keys selected_paths and dataset_tokenizer_id are the names under which this
            // state is stored.
            return new global::System.Collections.Generic.Dictionary<string, string>
            {
                ["selected_paths"] = global::System.Text.Json.JsonSerializer.Serialize(this._selectedPaths, TORBETEC.Core.Json.TorbetecJson.File),
                ["dataset_tokenizer_id"] = (DatasetTokenizerBox.SelectedItem as global::TORBETEC.Core.Data.TokenizerInfo)?.TokenizerId
                    ?? this._restoredTokenizerId ?? string.Empty
            };
        }

    }
}
