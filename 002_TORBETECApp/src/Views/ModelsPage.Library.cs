using TORBETEC.App.Services;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Models;
using TORBETEC.Engine.Client;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace TORBETEC.App.Views;

/// <summary>Manages local checkpoints, ONNX exports, previews, cancellation, and deletion.</summary>
public sealed partial class ModelsPage : Page
{
    /// <summary>Refresh and busy state follow page navigation and library changes.</summary>
    private void ApplyBusy()
    {
        BusyNotice.Message = _busy.ElsewhereNotice() ?? string.Empty;
        BusyNotice.IsOpen = _busy.IsElsewhere;
        JobProgress.Visibility = _busy.IsMine ? Visibility.Visible : Visibility.Collapsed;
        JobProgress.IsIndeterminate = _busy.IsMine;
        _busy.Refresh();
    }

    /// <summary>Local library actions remain available while another job owns the GPU.</summary>
    private void UpdateButtons()
    {
        RefreshButton.IsEnabled = true;
        ImportButton.IsEnabled = true;
        // Linking and downloading stay disabled while an external operation holds a cancellation
        // source.
        LinkModelButton.IsEnabled = _externalCancellation is null;
        DownloadModelButton.IsEnabled = _externalCancellation is null;
        CompareAnswersButton.IsEnabled = true;
        ExternalTrialButton.IsEnabled = ExternalSelected is { SupportedArchitecture: true };
        ExportButton.IsEnabled = Selected is { CanSample: true };
        SampleButton.IsEnabled = Selected is { CanSample: true };
        ChatButton.IsEnabled = Selected is { CanSample: true };
        RenameButton.IsEnabled = SelectedNode is not null;
        // Deletion is enabled only when the library reports no blocker for every entry of the
        // node. The blocker is a string key that is looked up for the protection text.
        var deleteBlocker = SelectedNode is null ? null : _library.DeletionBlocker(SelectedNode.Entries);
        DeleteButton.IsEnabled = SelectedNode is not null && deleteBlocker is null;
        DeleteProtection.Text = deleteBlocker is null ? "" : _strings[deleteBlocker];
    }

    /// <summary>Reads local packages without freezing the window.</summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) => await RefreshAsync();
    /// <summary>Refresh has its own control so testing does not require re-adding a package.</summary>
    private async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshAsync();

    /// <summary>Rebuilds the model tree and the checkpoint archive from the local library.</summary>
    private async Task RefreshAsync()
    {
        try
        {
            var library = await _library.RefreshAsync();
            // Capture the selection key and the expanded keys before the tree is cleared. Once the
            // tree is rebuilt, BuildTreeNode and the later selection lookup restore them by key
            // rather than by node instance.
            var selected = SelectedNode?.Key ?? _draftNodeKey;
            var expanded = _treeItems.Where(p => p.Key.IsExpanded).Select(p => p.Value.Key).ToHashSet();
            ModelTree.RootNodes.Clear();
            _treeItems.Clear();
            // Checkpoints typically live below intentionally non-expanding grouping nodes.
            // Those private directories stay outside the model tree, so retain an
            // independent app-activity catalog of every checkpoint this app has seen.
            var records = _library.Activity.Catalog().Values
                .Select(v => LibraryEntry.FromCheckpoint(
                    v.Metadata,
                    new DirectoryInfo(v.Metadata.Directory).Parent?.Parent?.Parent?.Name ?? ""));
            var nodes = CheckpointBrowser.Build(
                library, _library.Activity.Names(), records);
            foreach (var node in nodes)
                ModelTree.RootNodes.Add(BuildTreeNode(node, expanded, selected));
            SummaryText.Text = _strings.Format("Models.Browser.Summary", nodes.Count,
                nodes.Sum(g => g.Children.Count), library.Count);
            EmptyText.Visibility = library.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // The live index is incomplete if any checkpoint directory was deleted
            // outside TORBETEC. Keep this independent history so future repair can still
            // remember what happened even though the file itself has gone.
            var catalog = _library.Activity.Catalog();
            var names = _library.Activity.Names();
            var archive = new List<string>();
            var activity = _library.Activity.Read();
            // The newest checkpoints are listed first. Deleted, present and missing entries all
            // stay in the archive, with the label chosen in that priority: a Deleted flag wins
            // even if the directory still exists.
            foreach (var pair in catalog.OrderByDescending(p => p.Value.Metadata.CreatedUtc))
            {
                var cp = pair.Value.Metadata;
                var named = cp with { DisplayName = names.GetValueOrDefault(pair.Key) ?? "" };
                var exists = Directory.Exists(cp.Directory);
                archive.Add($"{named.SelectionLabel} · {_strings[pair.Value.Deleted ? "Models.Browser.Deleted" : exists ? "Models.Browser.Present" : "Models.Browser.Missing"]}");
                archive.Add($"{cp.CreatedUtc.ToLocalTime():g} · {cp.Directory}");
                // Only records without Metadata count as operations. A record matches a checkpoint
                // either by exact key or because the checkpoint directory lies under its Output
                // folder. Appending the separator keeps an output such as "run1" from matching a
                // sibling "run10".
                foreach (var operation in activity.Where(a =>
                    a.Metadata is null
                    && (a.Checkpoint == pair.Key
                    || a.Output.Length > 0
                    && cp.Directory.StartsWith(a.Output + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)))
                    .GroupBy(a => a.OperationId))
                {
                    // Entries within one OperationId group keep the order the activity log
                    // returned them in, so Last() is the most recently appended phase of that
                    // operation.
                    var last = operation.Last();
                    // When the operation belongs to a job, the latest "job" record for that JobId
                    // overrides the phase status. Operations without a JobId, or jobs with no
                    // "job" record yet, fall back to the last phase.
                    var state = last.JobId.Length > 0
                        ? activity.LastOrDefault(e => e.JobId == last.JobId && e.Action == "job")?.Status ?? last.Status
                        : last.Status;
                    archive.Add($"  {last.At.ToLocalTime():g} · {last.Action} · {state} · {last.Dataset} · {last.Detail}");
                }
                // A blank line separates each checkpoint block in the joined archive text.
                archive.Add("");
            }
            ArchiveText.Text = string.Join("\n", archive);

            // If the previously selected key no longer exists, FirstOrDefault yields a null node,
            // which clears the selection and collapses the detail card.
            ModelTree.SelectedNode = _treeItems.FirstOrDefault(p => p.Value.Key == selected).Key;
            ShowDetail(Selected);
            if (_library.Broken.Count > 0)
            {
                BrokenNotice.Title = _library.Broken.Count == 1
                    ? _strings["Models.Broken.One"]
                    : _strings.Format("Models.Broken.Many", _library.Broken.Count);
                BrokenNotice.Message = string.Join(Environment.NewLine, _library.Broken
                    .Select(broken => $"{broken.Directory}: {broken.Reason}"));
                BrokenNotice.IsOpen = true;
            }
            else BrokenNotice.IsOpen = false;
        }
        catch (Exception ex) when (ex is EngineCallException or EngineGoneException
            or EngineStartException or IOException or System.Text.Json.JsonException
            or UnauthorizedAccessException)
        {
            Notify(InfoBarSeverity.Warning, _strings["Models.Error.Read"], Describe(ex));
        }
    }

    private CheckpointBrowserNode? SelectedNode =>
        ModelTree.SelectedNode is { } node ? _treeItems.GetValueOrDefault(node) : null;

    /// <summary>
    /// Only checkpoint-level nodes yield an entry. Its first entry is taken, renamed to the node's
    /// display name, so Selected is null for grouping nodes.
    /// </summary>
    private LibraryEntry? Selected =>
        SelectedNode is { Level: "checkpoint" } node
            ? node.Entries[0] with { Name = node.Name } : null;

    /// <summary>Abandon only actually replaced work, then show the selected saved record.</summary>
    private void OnTreeSelectionChanged(TreeView sender, TreeViewSelectionChangedEventArgs e)
    {
        // Any pending draft work is rescheduled before the new selection's details are shown.
        _draft.Schedule();
        ShowDetail(Selected);
    }

    private void ShowDetail(LibraryEntry? entry)
    {
        var node = SelectedNode;
        if (node is null)
        {
            DetailCard.Visibility = Visibility.Collapsed;
            ApplyBusy();
            return;
        }
        DetailCard.Visibility = Visibility.Visible;
        DetailTitle.Text = node.Name;
        if (node.Level == "checkpoint" && node.Entries[0].IsBest)
            DetailTitle.Text += " · " + _strings["Models.Browser.BestHistorical"];
        HistoryText.Text = HistoryFor(node);
        if (entry is null)
        {
            // Grouping nodes stay high-level by default. Their children already name
            // the runs and remain directly selectable without expanding the group.
            DetailFacts.Text = _strings.Format("Models.Browser.GroupFacts", node.Entries.Count,
                node.Entries.Sum(e => e.SizeBytes) / 1_048_576.0);
            LineagePanel.Visibility = Visibility.Collapsed;
            DeleteButton.Content = _strings["Common.Delete"];
            ApplyBusy();
            return;
        }
        DetailFacts.Text = string.Join("   ", new[]
        {
            $"step {entry.Step:N0}", entry.DisplayLossLabel, entry.SizeLabel,
            entry.DatasetName.Length == 0 ? string.Empty : "dataset " + entry.DatasetName,
            entry.Project.Length == 0 ? string.Empty : "project " + entry.Project
        }.Where(part => part.Length > 0));
        var lineage = _library.Library.Lineage(entry.Id);
        // The lineage panel only appears when there is more than one item, so a checkpoint with no
        // ancestors hides it.
        LineagePanel.Visibility = lineage.Count > 1
            ? Visibility.Visible : Visibility.Collapsed;
        LineageList.ItemsSource = lineage;
        DeleteButton.Content = _strings["Common.Delete"];
        ApplyBusy();
    }

    /// <summary>Keeps the existing opt-in sampler entrypoint without reintroducing automatic navigation.</summary>
    private void OnSample(object sender, RoutedEventArgs e) => OpenSelectedCheckpoint("sample");

    /// <summary>Restores one completed checkpoint into the interactive prompt page.</summary>
    private void OnChat(object sender, RoutedEventArgs e) => OpenSelectedCheckpoint("chat");

    /// <summary>Opens an independent prompt set and leaves the checkpoint selection untouched.</summary>
    private void OnAnswerCompare(object sender, RoutedEventArgs e)
        => _navigation.Navigate("answer-comparison");

    /// <summary>Keeps destination selection on the tree while opening a session-local snapshot.</summary>
    private void OpenSelectedCheckpoint(string destination)
    {
        // Opening is ignored while the engine is busy or when the selection is not a sampleable
        // checkpoint.
        if (_engine.IsBusy || Selected is not { CanSample: true } entry) return;
        // The page snapshots immediately; later tree or tab changes cannot alter it.
        _navigation.OpenCheckpoint(destination, entry.ToCheckpoint());
    }

    /// <summary>Uses the append-only archive to label descendants whose private metadata is gone.</summary>
    private string HistoryFor(CheckpointBrowserNode node)
    {
        var lines = new List<string> { _strings["Models.Browser.History"], _strings["Models.Browser.HistoryScope"] };
        // Include same-run siblings that may have been tested after manual pruning;
        // scope lines below keep evaluations from unrelated runs of the same model apart.
        var selectedPaths = node.Entries.Select(entry => entry.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var group in node.Entries.Concat(_library.Library.Entries
            .Where(entry => selectedPaths.Contains(entry.Directory)))
            .DistinctBy(entry => entry.Id).GroupBy(CheckpointBrowser.RunKey))
        {
            // Each run is described by its oldest record. A CreatedUtc of MinValue marks an
            // unknown creation time rather than a real date.
            var record = group.OrderBy(entry => entry.CreatedUtc).First();
            var created = record.CreatedUtc == DateTimeOffset.MinValue ? _strings["Models.Browser.Unknown"]
                : record.CreatedUtc.ToLocalTime().ToString("g");
            lines.Add($"{created} · {record.KindLabel} · {record.DatasetName}\n{_strings["Models.Browser.RecordedCheckpoint"]}: {record.Name}");
            if (record.InitFrom.Length > 0) lines.Add(_strings["Models.Browser.Base"] + ": " + record.InitFrom);
        }
        try
        {
            var activity = _library.Activity.Read();
            // The node's own key is added alongside its entry Ids, so activity recorded against
            // the group key also appears.
            var keys = node.Entries.Select(entry => entry.Id)
                .Append(node.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var operation in activity.Where(a =>
                a.Metadata is null
                && (keys.Contains(a.Checkpoint)
                || a.Output.Length > 0
                && keys.Any(key => key.StartsWith(a.Output + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))))
                .ToArray()
                .GroupBy(a => a.OperationId)
                .OrderByDescending(g => g.First().At).Take(100))
            {
                var first = operation.First();
                var last = operation.Last();
                // Prefer the terminal job state over the latest phase: training can
                // finish with the last useful phase still showing "exporting".
                var status = last.JobId.Length == 0
                    ? null
                    : activity.LastOrDefault(a => a.JobId == last.JobId && a.Action == "job")?.Status;
                status ??= last.Status;
                // Both plain and "job."-prefixed status names map to the same label. Any
                // unrecognised status is shown as requested.
                var state = status switch
                {
                    "completed" or "job.completed" => _strings["Models.Browser.Completed"],
                    "start_failed" or "job.failed" => _strings["Models.Browser.Failed"],
                    "job.cancelled" => _strings["Models.Browser.Cancelled"],
                    "started" => _strings["Models.Browser.Started"],
                    _ => _strings["Models.Browser.Requested"]
                };
                lines.Add($"{first.At.ToLocalTime():g} · {first.Action} · {state}\n{first.Dataset} {first.Detail}");
                if (first.DatasetManifestHash.Length > 0) lines.Add("SHA-256: " + first.DatasetManifestHash);
                if (first.Output.Length > 0) lines.Add(first.Output);
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException
            or UnauthorizedAccessException) { lines.Add(_strings["Models.Browser.HistoryError"] + " " + ex.Message); }
        return string.Join("\n\n", lines);
    }

    /// <summary>Requests cancellation; published packages and checkpoint indexes remain intact.</summary>
    private async void OnStop(object sender, RoutedEventArgs e)
    {
        // The button is disabled before awaiting, so a second click cannot send a duplicate
        // cancel. ApplyBusy runs in finally to restore the state whether cancellation succeeds or
        // fails.
        StopButton.IsEnabled = false;
        try
        { await _library.CancelAsync(_jobId ?? _exportEvents.JobId ?? _importEvents.JobId ?? _busy.Job?.JobId); }
        catch (Exception ex) when (ex is EngineCallException or EngineGoneException)
        { Notify(InfoBarSeverity.Warning, _strings["Models.Error.Stop"], Describe(ex)); }
        finally { ApplyBusy(); }
    }
}
