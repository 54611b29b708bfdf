namespace TORBETEC.Core.Sft;

/// <summary>
/// The JSONL editor's own model of its current file: what it has in memory and how it relates
/// to disk.
///
/// A foreground context: it holds the open <b>document</b>, across edits. It is
/// not thread-safe and is confined to the application's UI thread, like the rest of the Avalonia
/// View Models.
///
/// The session inherits the store safety rules spelled out in <see cref="ISftJsonlStore"/>: it
/// reads and replaces complete files, and it never writes a partial file. When nothing is open
/// yet the working column is hidden, so every action that could write disk leaves it disabled;
/// what remains offered is <see cref="NewDocument"/>, <see cref="Open"/> and
/// <see cref="Adopt"/>.
///
/// Actions operate on the current selection. A new file is created on Save.
/// </summary>
public sealed class SftEditorSession
{
    private readonly ISftJsonlStore _store;
    /// <summary>
    /// Signature taken at the last read, adopt or save. Null means nothing has been seen, so
    /// HasExternalChange can never report a conflict until a file is adopted or written.
    /// </summary>
    private SftFileSignature? _lastSeen;

    /// <param name="store">The file reader/writer; <see cref="SftJsonlStore"/> in production, a
    ///     fake behind the seam in tests.</param>
    public SftEditorSession(ISftJsonlStore store)
    {
        _store = store;
        // Start with an empty document so Document is never null, even before anything is opened
        // or restored.
        Document = SftDocument.Empty();
    }

    /// <summary>Everything the editor has open now.</summary>
    public SftDocument Document { get; private set; }

    /// <summary>
    /// A committed copy of what is open, for the application's recovery file - which is separate
    /// from the host's per-Panel persistence. Lets the next launch restore an unsaved session
    /// rather than starting empty: closing without saving does not lose an in-progress dataset.
    /// </summary>
    public SftDocumentRecovery CreateRecovery() => new()
    {
        FilePath = Document.FilePath,
        Rows = [.. Document.Rows],
        // The baseline, not a second copy of the rows, so edits made before a crash come back
        // as unsaved changes against the document as it was last saved.
        SavedBaseline = Document.SavedBaselineSnapshot(),
        SelectedId = Document.SelectedId,
        LastSeen = _lastSeen,
    };

    /// <summary>
    /// Replaces the open document with the recovered one. Called during session startup, before
    /// anything is open or managed; the host control replays its top-level Panel into the
    /// recovered document immediately afterward, which is why the top-level one does not need
    /// persistence of its own.
    /// </summary>
    public void RestoreRecovery(SftDocumentRecovery recovery)
    {
        Document = SftDocument.FromRecovery(recovery);
        // The signature is restored along with the rows, so if the file was changed elsewhere
        // while the application was closed, the next Save still reports a conflict.
        _lastSeen = recovery.LastSeen;
    }

    /// <summary>
    /// Starts a fresh, unnamed document. Useful after a successful Fine-Tune, to set a new
    /// dataset without losing the one that just went up.
    /// </summary>
    public void NewDocument()
    {
        Document = SftDocument.Empty();
        // Drop the previous file's signature so the new unnamed document inherits no conflict
        // baseline.
        _lastSeen = null;
    }

    /// <summary>
    /// Opens a file on disk. The file is never created: you cannot open what is not there.
    /// Returns the store's typed outcome; unlike a save, an open has no safe fallback, so a
    /// failure is the whole answer and the previous document stays untouched.
    /// </summary>
    public SftOpenResult Open(string path)
    {
        var candidate = ReadCandidate(path);
        if (!candidate.Ok)
        {
            // Return before Adopt, so Document and _lastSeen keep their previous values when the
            // read fails.
            return SftOpenResult.Failure(candidate.Error!);
        }

        Adopt(path, candidate.Examples);
        return SftOpenResult.Success();
    }

    /// <summary>
    /// The store's outcome for <paramref name="path"/>, without applying it: the editor uses
    /// this to show a *candidate* document in a companion window, while the document the
    /// Fine-Tune scenario works from stays untouched until <see cref="Adopt"/> is called
    /// with the accepted rows.
    /// </summary>
    public SftReadResult ReadCandidate(string path) => _store.Read(path);

    /// <summary>
    /// Installs <paramref name="examples"/> as the open document, named <paramref name="path"/>.
    /// It neither reads nor writes: the caller already holds the rows - typically the accepted
    /// result of <see cref="ReadCandidate"/>.
    /// </summary>
    public void Adopt(string path, IReadOnlyList<SftExample> examples)
    {
        Document = SftDocument.FromFile(path, examples);
        // The signature is sampled now, not when the rows were read. A change made on disk between
        // ReadCandidate and Adopt is therefore treated as already seen.
        _lastSeen = SftFileSignature.Of(path);
    }

    /// <summary>
    /// Saves the open document to its own file. When there is no path yet it reports
    /// <see cref="SftSaveStatus.NeedsPath"/> and the host asks for one; when the
    /// file changed since this document last saw it, it reports
    /// <see cref="SftSaveStatus.Conflict"/> and the host asks. Neither refusal is an error: it
    /// is a question that belongs up there, and only the user can answer it.
    /// </summary>
    public SftSaveResult Save()
    {
        var path = Document.FilePath;
        if (path is null)
        {
            return new SftSaveResult(SftSaveStatus.NeedsPath);
        }

        // The path check must come first, because the conflict check needs a path.
        if (HasExternalChange(path))
        {
            return new SftSaveResult(SftSaveStatus.Conflict);
        }

        return WriteTo(path);
    }

    /// <summary>Saves the open document into a file of its own.</summary>
    public SftSaveResult SaveAs(string path) => WriteTo(path);

    /// <summary>
    /// <see cref="Save"/> writes its file synchronously; every caller but the web host
    /// calls it. Blocking a browser's lone thread in a synchronous write is what froze the
    /// tab on large datasets, so the web host uses the off-thread twin of each Save
    /// operation. The refusals are reported the same way as by the synchronous
    /// Save, and the MarkSaved/_lastSeen ordering is the same.
    /// </summary>
    public Task<SftSaveResult> SaveAsync()
    {
        var path = Document.FilePath;
        if (path is null)
        {
            return Task.FromResult(new SftSaveResult(SftSaveStatus.NeedsPath));
        }

        if (HasExternalChange(path))
        {
            return Task.FromResult(new SftSaveResult(SftSaveStatus.Conflict));
        }

        return WriteToAsync(path);
    }

    /// <summary>
    /// <see cref="SaveAs"/>'s off-thread twin.
    /// </summary>
    /// <inheritdoc cref="SaveAsync()" />
    public Task<SftSaveResult> SaveAsAsync(string path) => WriteToAsync(path);

    /// <summary>
    /// Snapshots and writes on the THREAD POOL, returning the same result -
    /// <c>MarkSaved</c> and <c>_lastSeen</c> included - the synchronous path ends with,
    /// whether it wrote or failed softly.
    /// </summary>
    private async Task<SftSaveResult> WriteToAsync(string path)
    {
        // The rows are snapshotted on the caller's thread BEFORE the hop - the file is
        // written from the copy, like the synchronous path, and the session's own bookkeeping
        // stays on the caller's thread around the hop.
        var snapshot = Document.Rows.ToList();
        // ConfigureAwait(true) resumes on the captured context, so MarkSaved and _lastSeen run
        // back on the caller's thread. The class is not thread-safe.
        var result = await Task.Run(() => WriteSnapshot(path, snapshot)).ConfigureAwait(true);
        if (result.Ok)
        {
            // Mark the snapshot as saved, not the current rows. Edits made during the await are
            // not on disk and must stay unsaved.
            Document.MarkSaved(path, snapshot);
            // Sample after the write, so this session's own write is not later taken for an
            // external change.
            _lastSeen = SftFileSignature.Of(path);
        }
        return result;
    }

    /// <summary>
    /// The pool-thread half of <see cref="WriteToAsync(string)"/>: exactly what
    /// <c>WriteTo</c> records around its write attempt.
    /// </summary>
    private SftSaveResult WriteSnapshot(string path, IReadOnlyList<SftExample> snapshot)
    {
        // Touches only _store and its arguments, never Document, because it runs on a pool thread.
        try
        {
            _store.Write(path, snapshot);
        }
        catch (UnauthorizedAccessException)
        {
            return new SftSaveResult(
                SftSaveStatus.Failed,
                "there is no permission to write there.");
        }
        catch (DirectoryNotFoundException)
        {
            return new SftSaveResult(
                SftSaveStatus.Failed,
                "the folder does not exist.");
        }
        catch (IOException exception)
        {
            return new SftSaveResult(
                SftSaveStatus.Failed,
                $"it could not be written ({exception.Message}).");
        }

        return new SftSaveResult(SftSaveStatus.Saved);
    }

    /// <summary>
    /// Whether the open document's file has changed on disk since this document last saw it.
    /// A file that does not exist (never saved) has no signature and is never a conflict.
    /// </summary>
    public bool HasExternalChange()
    {
        var path = Document.FilePath;
        return path is not null && HasExternalChange(path);
    }

    private bool HasExternalChange(string path)
    {
        var current = SftFileSignature.Of(path);
        // Both values must exist. A never-seen file or a file deleted since opening is not a
        // conflict, so Save simply recreates it.
        return current is not null && _lastSeen is not null && current != _lastSeen;
    }

    /// <summary>
    /// Shared by Save and SaveAs. SaveAs reaches it without any external-change check, so it
    /// replaces whatever file is at the path.
    /// </summary>
    private SftSaveResult WriteTo(string path)
    {
        try
        {
            _store.Write(path, Document.Rows);
        }
        catch (UnauthorizedAccessException)
        {
            return new SftSaveResult(
                SftSaveStatus.Failed,
                "there is no permission to write there.");
        }
        catch (DirectoryNotFoundException)
        {
            return new SftSaveResult(
                SftSaveStatus.Failed,
                "the folder does not exist.");
        }
        catch (IOException exception)
        {
            return new SftSaveResult(
                SftSaveStatus.Failed,
                $"it could not be written ({exception.Message}).");
        }

        // The write is synchronous on the caller's thread, so no edit can slip in between writing
        // Document.Rows and marking them saved. The signature is taken after the write for the
        // same reason as in the async path.
        Document.MarkSaved(path);
        _lastSeen = SftFileSignature.Of(path);
        return new SftSaveResult(SftSaveStatus.Saved);
    }
}
