/*
 * Wraps one SFT editor session and keeps a recovery draft of it. The constructor restores any
 * saved draft into the session. Each successful change goes through NotifyChanged, which schedules
 * a fresh draft and raises Changed. The async file operations mark the file busy around their
 * work. Each busy toggle also goes through NotifyChanged, so listeners hear about both the start
 * and the end. FlushRecovery writes a draft only while recovery is active, and DiscardRecovery
 * turns that off.
 */
using TORBETEC.Core.Sft;
using Microsoft.Extensions.Logging;

namespace TORBETEC.App.Services;

/// <summary>
/// UI seam around the SFT editor session. Dialog-open state lives here so every surface that
/// asks gets one shared answer.
/// </summary>
public sealed class SftEditorService
{
    private readonly DraftRecoveryService _recovery;
    private readonly AppLog _log;
    /// <summary>
    /// Set when a draft is restored or any change is notified, and cleared only by DiscardRecovery;
    /// it gates FlushRecovery.
    /// </summary>
    private bool _recoveryActive;
    private readonly SftEditorSession _session = new(new SftJsonlStore());

    public event EventHandler? Changed;

    public SftEditorService(DraftRecoveryService recovery, AppLog log)
    {
        _recovery = recovery;
        _log = log;
        // The session already exists from its field initializer, so a draft that cannot be applied
        // is only logged and the editor starts with the session's own document.
        try
        {
            var restored = _recovery.RestoreEditor<SftDocumentRecovery>("sft");
            if (restored is not null)
            {
                _session.RestoreRecovery(restored);
                _recoveryActive = true;
            }
        }
        catch (Exception error)
        {
            _log.Write(LogLevel.Warning, $"SFT recovery draft could not be applied: {error.Message}");
        }
    }

    public SftDocument Document => _session.Document;
    public bool HasUnsavedChanges => _session.Document.IsModified;
    public bool IsFileBusy { get; private set; }

    private void SetFileBusy(bool busy)
    {
        IsFileBusy = busy;
        NotifyChanged();
    }

    public bool IsDialogOpen { get; private set; }

    /// <summary>
    /// This only records the flag: it raises no Changed event and schedules no draft.
    /// </summary>
    public void SetDialogOpen(bool open) => IsDialogOpen = open;

    public void NewDocument()
    {
        _session.NewDocument();
        NotifyChanged();
    }

    public SftOpenResult Open(string path)
    {
        var result = _session.Open(path);
        // A failed open raises nothing, so the previous document's recovery draft stays as it was.
        if (result.Ok) NotifyChanged();
        return result;
    }

    public async Task<SftOpenResult> OpenAsync(string path)
    {
        SetFileBusy(true);
        try
        {
            // Read the file as a candidate off the UI thread, then adopt it on the UI thread.
            var read = await Task.Run(() => _session.ReadCandidate(path)).ConfigureAwait(true);
            if (!read.Ok) return SftOpenResult.Failure(read.Error!);
            // There is no explicit notification here. The finally block's SetFileBusy(false) calls
            // NotifyChanged, which schedules a draft of the adopted document and raises Changed.
            // The same call also fires when the read fails.
            _session.Adopt(path, read.Examples!);
            return SftOpenResult.Success();
        }
        finally
        {
            SetFileBusy(false);
        }
    }

    public SftSaveResult Save()
    {
        var result = _session.Save();
        if (result.Ok) NotifyChanged();
        return result;
    }

    public SftSaveResult SaveAs(string path)
    {
        var result = _session.SaveAs(path);
        if (result.Ok) NotifyChanged();
        return result;
    }

    /// <summary>
    /// Asynchronous save; the file is marked busy while it runs.
    /// </summary>
    public async Task<SftSaveResult> SaveAsync()
    {
        SetFileBusy(true);
        // The save result is not checked here; Changed fires through SetFileBusy at start and end
        // whether or not the save succeeded.
        try { return await _session.SaveAsync().ConfigureAwait(true); }
        finally { SetFileBusy(false); }
    }

    public async Task<SftSaveResult> SaveAsAsync(string path)
    {
        SetFileBusy(true);
        try { return await _session.SaveAsAsync(path).ConfigureAwait(true); }
        finally { SetFileBusy(false); }
    }

    public bool HasExternalChange() => _session.HasExternalChange();

    public void NotifyChanged()
    {
        // Every notification, busy toggles included, re-arms recovery and schedules a draft built
        // from the current session state.
        _recoveryActive = true;
        _recovery.ScheduleEditor("sft", _session.CreateRecovery());
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Force the scheduled recovery checkpoint onto disk.</summary>
    public void FlushRecovery()
    {
        // Does nothing after DiscardRecovery, or when nothing has been restored or notified since
        // construction.
        if (_recoveryActive) _recovery.FlushEditor("sft", _session.CreateRecovery());
    }

    /// <summary>Remove the recovery draft.</summary>
    public void DiscardRecovery()
    {
        _recoveryActive = false;
        _recovery.DiscardEditor("sft");
    }
}
