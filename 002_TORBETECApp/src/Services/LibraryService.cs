namespace TORBETEC.App.Services;

using System.IO;
using System.Linq;
using TORBETEC.Core;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Models;
using TORBETEC.Core.Trace;

/// <summary>
/// Folder imports, package management and library composition.
/// </summary>
public sealed class LibraryService(AppPaths paths, EngineService engine,
    SampleService sampling, TraceService trace, RunService runs)
{
    public const string PackageExtension = ".torbetec";

    /// <summary>
    /// One deletion at a time; a second call waits here until the first pass has finished, so two
    /// passes never remove from the same list at once.
    /// </summary>
    private readonly SemaphoreSlim _management = new(1, 1);
    public CheckpointActivityStore Activity { get; } = new(paths);

    /// <summary>
    /// The reason a checkpoint may not be removed yet, or nothing. Removal is
    /// refused while the engine is busy, or while a loaded sampling model or a
    /// current or baseline trace resolves to one of the directories.
    /// </summary>
    public string? DeletionBlocker(IReadOnlyList<LibraryEntry> entries)
    {
        if (engine.IsBusy) return "Models.Browser.Busy";
        // Paths are normalised on both sides so that differently written forms of one directory
        // still match.
        var held = new[] { sampling.Loaded?.CheckpointDir,
                trace.Current?.Model?.CheckpointDir, trace.Baseline?.Model?.CheckpointDir }
            .Concat((trace.Current?.Held ?? []).Select(h => h.CheckpointDir))
            .Concat((trace.Baseline?.Held ?? []).Select(h => h.CheckpointDir))
            .Where(p => !string.IsNullOrEmpty(p))
            .Select(p => CheckpointBrowser.Normalize(p!)).ToHashSet();
        return entries.Any(e => held.Contains(CheckpointBrowser.Normalize(e.Directory)))
            ? "Models.Browser.Loaded"
            : null;
    }

    /// <summary>
    /// Removes checkpoint directories one at a time. Each removal is entered in
    /// the activity ledger as requested, and as completed once the directory
    /// is gone.
    /// </summary>
    public async Task DeleteAsync(IReadOnlyList<LibraryEntry> entries,
        CancellationToken cancellationToken = default)
    {
        await _management.WaitAsync(cancellationToken);
        var removed = 0;
        try
        {
            if (DeletionBlocker(entries) is { } reason)
                throw new InvalidOperationException(reason);
            // Known paths only, and verified against the root they were found
            // under before anything is removed.
            foreach (var entry in entries)
            {
                // Entries must come from the last built library; an entry from an older listing is
                // refused before any directory is touched.
                if (!Library.Entries.Any(e => e.Id == entry.Id))
                    throw new InvalidOperationException("Refresh the library before deleting.");
                // Imported models are checked against the models folder and trained ones against
                // the projects folder, matching where each kind is found during a refresh.
                CheckpointFiles.ValidateOwned(entry.Directory,
                    entry.IsImported ? paths.Models : paths.Projects,
                    entry.IsImported);
            }
            foreach (var entry in entries)
            {
                // Checked before each destructive step, not only at the
                // boundaries between them.
                cancellationToken.ThrowIfCancellationRequested();
                // The blocker is asked again for every entry, because a model can be loaded for
                // sampling or tracing while earlier entries are being removed.
                if (DeletionBlocker(entries) is { } stillBusy)
                    throw new InvalidOperationException(stillBusy);
                var record = new CheckpointActivity
                {
                    Checkpoint = CheckpointBrowser.CheckpointKey(entry.Directory),
                    Action = "delete", Status = "requested", Detail = entry.Name,
                };
                // The "requested" record is written before the delete, so a directory that
                // vanished without a "completed" record shows an interrupted removal.
                Activity.Append(record);
                // Recursive; the whole checkpoint folder goes, not only its files.
                Directory.Delete(entry.Directory, recursive: true);
                // Held checkpoints of a finished run stay listed (the run is
                // still on screen), so the row the user deleted is removed
                // from that record directly rather than waiting for a rescan.
                var current = runs.Current;
                if (current is not null)
                    current.Replace(current.Checkpoints
                        .Where(c => !string.Equals(c.Directory, entry.Directory, StringComparison.OrdinalIgnoreCase))
                        .ToArray());
                // Counted only after the directory is gone, so the message below never claims a
                // removal that threw.
                removed++;
                Activity.Append(record with { At = DateTimeOffset.UtcNow, Status = "completed" });
            }
        }
        // A failed or cancelled pass reports how far it got: checkpoints are
        // removed one at a time, so "cancel" after the second one must not be
        // read as nothing having happened.
        catch (Exception exception)
        {
            // Every failure, including cancellation and a refused blocker, surfaces as an
            // IOException; callers catching OperationCanceledException will not see it here. For
            // example "2/5 checkpoint(s) removed." after cancelling on the third entry.
            throw new IOException($"{removed}/{entries.Count} checkpoint(s) removed. {exception.Message}",
                exception);
        }
        finally { _management.Release(); }
    }

    /// <summary>The library as last built.</summary>
    public ModelLibrary Library { get; private set; } = ModelLibrary.Empty;

    /// <summary>Folder imports that were present but could not be listed.</summary>
    public IReadOnlyList<BrokenImport> Broken { get; private set; } = [];

    /// <summary>Raised on the UI thread after each refresh.</summary>
    public event EventHandler<ModelLibrary>? LibraryChanged;

    public async Task<ModelLibrary> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var trained = new List<(CheckpointInfo Checkpoint, string? ProjectName)>();
        if (Directory.Exists(paths.Projects))
            foreach (var project in Directory.EnumerateDirectories(paths.Projects))
            {
                var run = Path.Combine(project, "run");
                // Projects without a run/checkpoints folder are skipped without asking the engine.
                if (!Directory.Exists(Path.Combine(run, "checkpoints"))) continue;
                var listing = await engine.CallAsync<CheckpointListing>("checkpoint.list",
                    new { run_dir = run }, cancellationToken: cancellationToken).ConfigureAwait(false);
                if (listing is not null)
                    trained.AddRange(listing.Checkpoints.Select(checkpoint
                        => (checkpoint, (string?)new DirectoryInfo(project).Name)));
            }
        var imported = await engine.CallAsync<ImportedModelListing>("model.imported",
            new { models_dir = paths.Models }, cancellationToken: cancellationToken).ConfigureAwait(false);
        // A missing listing leaves both the broken list and the imported models empty, rather than
        // keeping the previous ones.
        Broken = imported?.Broken ?? [];
        Library = ModelLibrary.Build(trained, imported?.Models);
        // Every imported model found is handed to the activity ledger as
        // discovered.
        foreach (var entry in Library.Imported)
            Activity.Observe([new CheckpointInfo { Directory = entry.Directory,
                CheckpointId = entry.Id, RunName = entry.Name, Kind = entry.Kind,
                Step = entry.Step, TrainLoss = entry.TrainLoss, ValLoss = entry.ValLoss,
                IsBest = entry.IsBest, CreatedUtc = entry.CreatedUtc,
                SizeBytes = entry.SizeBytes, TokenizerDir = entry.TokenizerDir }], "discovered");
        // Names from the activity ledger replace the listed names; an entry without a stored name
        // keeps its own.
        var aliases = Activity.Names();
        Library = Library with { Entries = [.. Library.Entries.Select(e => e with
            { Name = aliases.GetValueOrDefault(CheckpointBrowser.CheckpointKey(e.Directory)) ?? e.Name })] };
        // Captured in a local so the posted handler sees this refresh's library even if another
        // refresh replaces Library first.
        var built = Library;
        UiThread.Post(() => LibraryChanged?.Invoke(this, built));
        return Library;
    }

    /// <summary>Packages a checkpoint. It must still carry the tokenizer it was trained with; otherwise a package could not turn the model's output back into text.</summary>
    public Task<string> StartExportAsync(LibraryEntry entry, string destination, string? name = null,
        string? notes = null, CancellationToken cancellationToken = default)
    {
        // CanSample stands in for the tokenizer check; the export job is never started without it.
        if (!entry.CanSample)
            throw new InvalidOperationException(entry.Name
                + " does not record which tokenizer it was trained with, so a package made from it could not turn the model's output back into text.");
        return engine.StartJobAsync("model.export",
            new { model_dir = entry.Directory, tokenizer_dir = entry.TokenizerDir,
                destination, name = name ?? entry.Name, notes = notes ?? string.Empty },
            cancellationToken);
    }

    /// <summary>Validates a package without importing it.</summary>
    public Task<ModelPackageInfo?> InspectAsync(string path, CancellationToken cancellationToken = default)
        => engine.CallAsync<ModelPackageInfo>("model.inspect", new { package = path },
            cancellationToken: cancellationToken);

    /// <summary>
    /// Imports a package into the library's models folder. Inside a job rather
    /// than a call, since packages can be large.
    /// </summary>
    public Task<string> StartImportAsync(string path, CancellationToken cancellationToken = default)
    {
        // Created before the job starts so the import has a destination even on a fresh library.
        Directory.CreateDirectory(paths.Models);
        return engine.StartJobAsync("model.import",
            new { package = path, models_dir = paths.Models }, cancellationToken);
    }

    public Task CancelAsync(string jobId, CancellationToken cancellationToken = default)
        => engine.CancelJobAsync(jobId, cancellationToken);

    /// <summary>A base name for a new package: the model's name as a file name, nothing a path or an extension can be smuggled through.</summary>
    public static string SuggestedFileName(LibraryEntry entry)
    {
        var builder = new char[entry.Name.Length];
        for (var i = 0; i < entry.Name.Length; i++)
        {
            var character = entry.Name[i];
            // Anything other than a letter, digit, '-' or '_' becomes '-', so path separators and
            // dots cannot survive; "My model v1.2" becomes "my-model-v1-2".
            builder[i] = char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '-';
        }
        var name = new string(builder).Trim('-');
        // Collapsed repeatedly, because one pass turns "----" into "--", not "-".
        while (name.Contains("--", StringComparison.Ordinal))
            name = name.Replace("--", "-", StringComparison.Ordinal);
        // A name made only of replaced characters trims to nothing and falls back to "model".
        return name.Length > 0 ? name.ToLowerInvariant() : "model";
    }
}
