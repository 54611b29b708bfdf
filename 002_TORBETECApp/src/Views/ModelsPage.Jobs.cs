/*
 * Routes engine frames for this page's export and import jobs into the progress bar, the notice
 * bar and the model tree. A frame is handled only if one of the two event filters accepts it.
 * Progress frames move the bar. Completion, cancellation and failure clear _jobId, call
 * SetBusy(false) and post a notice. On completion, FinishAsync reads the result as an export or an
 * import result depending on _exporting. For an import, it refreshes the tree before selecting the
 * new checkpoint and logging the activity.
 */
using System.Text.Json;

using TORBETEC.Core.Json;
using TORBETEC.Core.Models;
using TORBETEC.Engine.Client;
using TORBETEC.Engine.Client.Protocol;

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace TORBETEC.App.Views;

/// <summary>
/// Every checkpoint the install knows, shown as a tree, and the shelf where
/// an outside model lives.
/// </summary>
public sealed partial class ModelsPage : Page
{
    /// <summary>
    /// Each frame from an export or import job reaches the open page here.
    /// Frames from any other job never move this page's bar.
    /// </summary>
    void OnEngineEvent(object sender, EngineEvent engineEvent)
    {
        // The import filter is consulted only when the export filter rejects the frame.
        if (!_exportEvents.Accept(engineEvent) && !_importEvents.Accept(engineEvent))
        {
            return;
        }
        switch (engineEvent.Method)
        {
            // A progress frame without a numeric fraction matches no case and is ignored, and the
            // bar keeps its state; a fraction of 0.4 is written to Value unchanged.
            case "job.progress"
                when engineEvent.Params.TryGetProperty("fraction", out var fraction)
                    && fraction.TryGetDouble(out var done):
                JobProgress.IsIndeterminate = false;
                JobProgress.Value = done;
                break;

            case "job.completed":
                // The task is discarded, so the handler returns at once and FinishAsync continues
                // on its own while later frames arrive.
                _ = FinishAsync(engineEvent);
                break;

            case "job.cancelled":
                _jobId = null;
                SetBusy(false);
                Notify(InfoBarSeverity.Informational, _strings["Status.Stopped"],
                    _exporting ? _strings["Models.Stopped.Export"] : _strings["Models.Stopped.Import"]);
                break;

            case "job.failed":
                _jobId = null;
                SetBusy(false);
                Notify(InfoBarSeverity.Error, _exporting ? "Export failed" : "Import failed",
                    engineEvent.Params.TryGetProperty("message", out var reason) ? reason.GetString() ?? "" : "");
                break;
        }
    }

    async Task FinishAsync(EngineEvent engineEvent)
    {
        _jobId = null;
        SetBusy(false);
        // Without a result the job is still ended and the bar released, but no notice is shown.
        if (!engineEvent.Params.TryGetProperty("result", out var result))
        {
            return;
        }
        if (_exporting)
        {
            var exported = JsonSerializer.Deserialize<ModelExportResult>(result, TorbetecJson.Wire);
            Notify(InfoBarSeverity.Success, "Exported", exported?.Summary ?? "Done.");
        }
        else
        {
            var import = JsonSerializer.Deserialize<ModelImportResult>(result, TorbetecJson.Wire);
            // The tree is rebuilt first so that _treeItems holds a node for the imported directory
            // before the lookup below.
            await RefreshAsync();
            if (import is not null)
            {
                // When no entry's key matches, FirstOrDefault yields a default pair and its key is
                // assigned as the selection.
                ModelTree.SelectedNode = _treeItems
                    .FirstOrDefault(p => p.Value.Key == CheckpointBrowser.CheckpointKey(import.Directory)).Key;
                _library.Activity.Append(new CheckpointActivity
                {
                    Checkpoint = CheckpointBrowser.CheckpointKey(import.Directory),
                    Action = "import", Status = "completed",
                });
                Notify(InfoBarSeverity.Success, "Imported", import.Summary);
            }
        }
    }

    /// <summary>Run what is only ever one thing at a time, wearing it the way every page does.</summary>
    void SetBusy(bool busy, string? what = null)
    {
        // The bar is reset both when starting and when ending, so a new job never shows the
        // previous job's value.
        JobProgress.Value = 0;
        if (busy && what is not null)
        {
            Notify(InfoBarSeverity.Informational, what, _strings["Models.BusyDetail"]);
        }
        ApplyBusy();
    }

    void Notify(InfoBarSeverity severity, string title, string message)
    {
        Notice.Severity = severity;
        Notice.Title = title;
        Notice.Message = message;
        Notice.IsOpen = true;
    }

    /// <summary>
    /// Engine call and start errors keep their own message, while a vanished engine gets the
    /// localized engine-stopped text.
    /// </summary>
    string Describe(Exception ex) => ex switch
    {
        EngineCallException called => called.Message,
        EngineGoneException => _strings["Models.Error.EngineStopped"],
        EngineStartException failed => failed.Message,
        _ => ex.Message,
    };

    /// <summary>Show the outside model's facts from any thread.</summary>
    void ShowExternalFacts(string text) =>
        DispatcherQueue.TryEnqueue(() => ExternalFacts.Text = text);
}
