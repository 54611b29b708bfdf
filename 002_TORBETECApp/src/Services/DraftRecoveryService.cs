/*
 * Persists page and editor drafts so unsaved work can be recovered. Page drafts go through
 * PageDraftBinding objects created by Bind and kept for FlushAll and ClearAll. Editor drafts are
 * JSON snapshots keyed by editor name in EditorDraftStore. ScheduleEditor debounces writes: each
 * call cancels the previous timer and bumps a version, and the background task writes after 400 ms
 * only if its version is still current. FlushEditor writes at once and invalidates any pending
 * timer, while DiscardEditor and ClearAll suppress an editor until its next ScheduleEditor.
 */
using System.Text.Json;
using TORBETEC.Core.Json;
using TORBETEC.Core.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;

namespace TORBETEC.App.Services;

/// <summary>Owns page and editor draft write-through files for the lifetime of the app.</summary>
public sealed class DraftRecoveryService
{
    private readonly PageDraftStore _store;
    private readonly EditorDraftStore _editorStore;
    private readonly WorkflowMatrixService _workflow;
    private readonly AppLog _log;
    /// <summary>
    /// Every binding created by Bind, visited by FlushAll and ClearAll.
    /// </summary>
    private readonly List<PageDraftBinding> _bindings = [];
    private readonly object _editorGate = new();
    /// <summary>
    /// Debounce state for each editor name, compared ordinally and guarded by _editorGate.
    /// </summary>
    private readonly Dictionary<string, EditorPending> _editorPending = new(StringComparer.Ordinal);
    /// <summary>
    /// Editors whose drafts were discarded or cleared. Timer and flush writes for these are skipped
    /// until ScheduleEditor removes the name.
    /// </summary>
    private readonly HashSet<string> _suppressedEditors = new(StringComparer.Ordinal);

    public DraftRecoveryService(PageDraftStore store, EditorDraftStore editorStore, WorkflowMatrixService workflow, AppLog log)
    {
        _store = store;
        _editorStore = editorStore;
        _workflow = workflow;
        _log = log;
    }

    public bool SeedPageDraft(string sourcePage, string targetPage, IReadOnlyCollection<string> fields)
    {
        try
        {
            // Copies the listed fields only when the target page has no draft. IO, access and data
            // errors are logged and return false; any other exception propagates.
            var changed = _store.CopyFieldsIfTargetMissing(sourcePage, targetPage, fields);
            if (changed) _log.Write(LogLevel.Information, $"Seeded page draft '{targetPage}' from moved fields on '{sourcePage}'.");
            return changed;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _log.Write(LogLevel.Warning, $"Page draft fields could not be moved from '{sourcePage}' to '{targetPage}': {exception.Message}");
            return false;
        }
    }

    public PageDraftBinding Bind(
        string page,
        IReadOnlyList<FrameworkElement> controls,
        Func<IReadOnlyDictionary<string, string>>? captureExtras = null,
        Action<IReadOnlyDictionary<string, string>>? restoreExtras = null)
    {
        // Each binding receives the workflow's ObserveDraft callback.
        var binding = new PageDraftBinding(_store, _log, page, controls, captureExtras, restoreExtras, _workflow.ObserveDraft);
        _bindings.Add(binding);
        return binding;
    }

    /// <summary>Counts recoverable page and editor draft entries.</summary>
    public int Count
    {
        get
        {
            try
            {
                // Sums both stores. A failure in either one makes the whole count zero.
                return _store.Count() + _editorStore.Count();
            }
            catch (Exception exception)
            {
                _log.Write(LogLevel.Warning, "Page drafts could not be counted: " + exception.Message);
                return 0;
            }
        }
    }

    /// <summary>Writes every currently open page's pending text to disk.</summary>
    public void FlushAll()
    {
        foreach (var binding in _bindings) binding.Flush();
    }

    public bool ClearAll()
    {
        // Pending page text is dropped first, so no binding can write after the stores are
        // cleared.
        foreach (var binding in _bindings) binding.ClearPending();
        lock (_editorGate)
        {
            foreach (var pending in _editorPending.Values)
            {
                pending.Cancellation?.Cancel();
                pending.Cancellation?.Dispose();
            }
            _editorPending.Clear();
            // Both editor names are suppressed after clearing, so a late timer or flush cannot
            // recreate a draft that was just cleared.
            _suppressedEditors.Clear();
            _suppressedEditors.Add("sft");
            _suppressedEditors.Add("dpo");
        }
        // The stores are cleared outside the lock. If one call throws, the later calls are skipped
        // and false is returned.
        try { _store.ClearAll(); _editorStore.ClearAll(); _workflow.ClearFields(); return true; }
        catch (Exception exception) { _log.Write(LogLevel.Warning, "Page drafts could not be cleared: " + exception.Message); return false; }
    }

    public T? RestoreEditor<T>(string editor)
    {
        try
        {
            var draft = _editorStore.Read(editor);
            // A missing draft gives default, which is null for reference types. Deserialisation
            // errors are logged and also give default.
            return draft is null ? default : JsonSerializer.Deserialize<T>(draft.Payload, TorbetecJson.File);
        }
        catch (Exception exception)
        {
            _log.Write(LogLevel.Warning, $"Editor draft '{editor}' could not be restored: {exception.Message}");
            return default;
        }
    }

    public void ScheduleEditor<T>(string editor, T snapshot)
    {
        JsonElement payload;
        try
        {
            // The snapshot is serialised on the caller's thread, so it reflects the state at call
            // time. A failure drops only this call and leaves the earlier pending write alone.
            payload = JsonSerializer.SerializeToElement(snapshot, TorbetecJson.File);
        }
        catch (Exception exception)
        {
            _log.Write(LogLevel.Warning, $"Editor draft '{editor}' could not be captured: {exception.Message}");
            return;
        }
        EditorPending pending;
        int version;
        CancellationToken token;
        lock (_editorGate)
        {
            // Scheduling lifts suppression, so an edit made after a discard creates a draft again.
            _suppressedEditors.Remove(editor);
            if (!_editorPending.TryGetValue(editor, out pending!))
                _editorPending[editor] = pending = new EditorPending();
            pending.Cancellation?.Cancel();
            pending.Cancellation?.Dispose();
            pending.Cancellation = new CancellationTokenSource();
            pending.Payload = payload;
            // Three quick calls give versions 1, 2 and 3. The first two timers are cancelled, and
            // only version 3's task writes.
            version = ++pending.Version;
            token = pending.Cancellation.Token;
        }
        // Fire-and-forget: the task catches and logs its own exceptions.
        _ = PersistEditorLaterAsync(editor, pending, version, token);
    }

    public void FlushEditor<T>(string editor, T snapshot)
    {
        // A cheap check before serialising. It is repeated inside the lock because DiscardEditor
        // may run in between.
        lock (_editorGate) if (_suppressedEditors.Contains(editor)) return;
        JsonElement payload;
        try { payload = JsonSerializer.SerializeToElement(snapshot, TorbetecJson.File); }
        catch (Exception exception)
        {
            _log.Write(LogLevel.Warning, $"Editor draft '{editor}' could not be captured: {exception.Message}");
            return;
        }
        lock (_editorGate)
        {
            if (_suppressedEditors.Contains(editor)) return;
            if (_editorPending.TryGetValue(editor, out var pending))
            {
                pending.Cancellation?.Cancel();
                pending.Cancellation?.Dispose();
                pending.Cancellation = null;
                // Bumping the version makes a timer task that has already passed its delay skip
                // its write.
                pending.Version++;
            }
            // Writing under the lock keeps this write from interleaving with timer writes for the
            // same editor.
            try { _editorStore.Write(editor, payload); }
            catch (Exception exception) { _log.Write(LogLevel.Warning, $"Editor draft '{editor}' could not be written: {exception.Message}"); }
        }
    }

    public void DiscardEditor(string editor)
    {
        lock (_editorGate)
        {
            _suppressedEditors.Add(editor);
            // A timer task already past its delay still holds this entry, but the suppressed name
            // stops its write.
            if (_editorPending.Remove(editor, out var pending))
            {
                pending.Cancellation?.Cancel();
                pending.Cancellation?.Dispose();
            }
        }
        try { _editorStore.Clear(editor); }
        catch (Exception exception) { _log.Write(LogLevel.Warning, $"Editor draft '{editor}' could not be cleared: {exception.Message}"); }
    }

    private async Task PersistEditorLaterAsync(string editor, EditorPending pending, int version, CancellationToken token)
    {
        try
        {
            // Cancellation throws OperationCanceledException, which is ignored below.
            await Task.Delay(400, token).ConfigureAwait(false);
            lock (_editorGate)
            {
                if (pending.Version != version || _suppressedEditors.Contains(editor)) return;
                // Clone gives an element that does not depend on the JsonDocument it came from.
                var payload = pending.Payload.Clone();
                _editorStore.Write(editor, payload);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { _log.Write(LogLevel.Warning, $"Editor draft '{editor}' could not be written: {exception.Message}"); }
    }

    /// <summary>
    /// Mutable debounce record for one editor. Every read and write of it happens under
    /// _editorGate.
    /// </summary>
    private sealed class EditorPending
    {
        public int Version { get; set; }
        public JsonElement Payload { get; set; }
        public CancellationTokenSource? Cancellation { get; set; }
    }
}
