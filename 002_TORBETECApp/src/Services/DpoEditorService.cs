/*
 * Holds the DPO document being edited and ties loading, saving and unsaved-change prompts to draft
 * recovery under the "dpo" key. The constructor tries to restore a recovery draft. Each
 * NotifyChanged schedules a debounced snapshot through DraftRecoveryService and raises Changed.
 * Open and save run file work on a thread-pool task while IsFileBusy is set, and do not start
 * while the engine or another file operation is busy. IsDialogOpen is set while a picker or dialog
 * is shown, so ConfirmDiscardAsync will not stack a second dialog.
 */
using System.Text.Json;
using TORBETEC.App.Localisation;
using TORBETEC.Core.Dpo;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace TORBETEC.App.Services;

public sealed class DpoEditorService
{
    private readonly EngineService _engine;
    private readonly LanguageService _language;
    private readonly DraftRecoveryService _recovery;
    private readonly AppLog _log;
    /// <summary>
    /// Set once a draft is restored or any change is scheduled. FlushRecovery writes only while
    /// this is true, and DiscardRecovery clears it.
    /// </summary>
    private bool _recoveryActive;
    public DpoDocument Document { get; private set; } = new();
    public DpoEditorService(EngineService engine, LanguageService language, DraftRecoveryService recovery, AppLog log)
    {
        _engine = engine; _language = language; _recovery = recovery; _log = log;
        try
        {
            // RestoreEditor logs its own failures and returns null. This catch handles
            // FromRecovery rejecting the snapshot, which leaves the empty new document in place.
            if (_recovery.RestoreEditor<DpoDocumentRecovery>("dpo") is { } restored)
            {
                Document = DpoDocument.FromRecovery(restored);
                _recoveryActive = true;
            }
        }
        catch (Exception exception)
        {
            _log.Write(LogLevel.Warning, "DPO recovery draft could not be applied: " + exception.Message);
        }
    }
    public bool IsFileBusy { get; private set; }
    public bool IsDialogOpen { get; set; }
    public string? PendingTrainingFile { get; set; }
    public event EventHandler? Changed;
    public void NotifyChanged()
    {
        // Busy-flag toggles also come through here, so a snapshot is rescheduled before and after
        // every open and save.
        _recoveryActive = true;
        _recovery.ScheduleEditor("dpo", Document.CreateRecovery());
        Changed?.Invoke(this, EventArgs.Empty);
    }
    public StringCatalogue Strings => _language.Strings;
    /// <summary>
    /// Document is replaced only after Open succeeds on a fresh instance. If Open throws, the old
    /// Document stays, the finally clears the busy flag, and the exception reaches the caller.
    /// </summary>
    public async Task OpenAsync(string path) { if (IsFileBusy || _engine.IsBusy) return; IsFileBusy = true; NotifyChanged(); try { Document = await Task.Run(() => { var d = new DpoDocument(); d.Open(path); return d; }); } finally { IsFileBusy = false; NotifyChanged(); } }
    public async Task<bool> SaveWithPickerAsync(XamlRoot root, bool saveAs = false)
    {
        if (IsFileBusy || _engine.IsBusy) return false;
        string? path = null;
        // The picker is shown only for Save As or when the document has no file path yet.
        if (saveAs || Document.FilePath is null)
        {
            IsDialogOpen = true;
            try
            {
                var picker = new Windows.Storage.Pickers.FileSavePicker { FileTypeChoices = { { "JSONL", new List<string> { ".jsonl" } } }, SuggestedFileName = Document.FilePath == null ? "dpo-examples" : Path.GetFileNameWithoutExtension(Document.FilePath) };
                InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
                var file = await picker.PickSaveFileAsync();
                // Cancelling the picker returns false before the busy flag is touched.
                if (file is null) return false;
                path = file.Path;
            }
            finally
            {
                IsDialogOpen = false;
            }
        }
        // The engine check is repeated because the engine may have started while the picker was
        // awaited.
        if (_engine.IsBusy) return false;
        IsFileBusy = true;
        NotifyChanged();
        try { await Task.Run(() => Document.Save(path!)); return true; }
        catch (Exception exception)
        {
            // Save errors are reported in a dialog instead of being thrown. The outer finally
            // clears IsFileBusy and notifies only after that dialog closes.
            IsDialogOpen = true;
            try
            {
        var dialog = new ContentDialog { XamlRoot = root, Title = Strings["DpoEditor.SaveFailed"], Content = Strings["DpoEditor.SaveFailureHint"] + "\n\n" + exception.Message, CloseButtonText = Strings["Common.Close"] }; await dialog.ShowAsync(); return false;
            }
            finally
            {
                IsDialogOpen = false;
            }
        }
        finally { IsFileBusy = false; NotifyChanged(); }
    }
    public async Task<bool> ConfirmDiscardAsync(XamlRoot root)
    {
        // An unmodified document can be discarded without asking.
        if (!Document.IsModified) return true;
        // Returning false here stops the caller from going ahead while another dialog or file
        // operation is still in progress.
        if (IsDialogOpen || IsFileBusy) return false;
        IsDialogOpen = true;
        ContentDialogResult result;
        try
        {
            result = await new ContentDialog {
                XamlRoot = root,
                Title = Strings["DpoEditor.Unsaved"],
                Content = Strings["DpoEditor.UnsavedBody"],
                PrimaryButtonText = Strings["SftEditor.Save"],
                IsPrimaryButtonEnabled = !_engine.IsBusy,
                SecondaryButtonText = Strings["SftEditor.Unsaved.Discard"],
                CloseButtonText = Strings["Common.Cancel"],
                DefaultButton = ContentDialogButton.Primary
            }.ShowAsync();
        }
        finally { IsDialogOpen = false; }
        // Discarding also deletes the recovery draft, so it is not restored on the next start.
        if (result == ContentDialogResult.Secondary) { DiscardRecovery(); return true; }
        // Choosing Save allows the discard only if the save succeeds. Cancel, or closing the
        // dialog, returns false.
        return result == ContentDialogResult.Primary && await SaveWithPickerAsync(root);
    }
    public void FlushRecovery()
    {
        // Writes the current snapshot at once instead of waiting for the debounce delay.
        if (_recoveryActive) _recovery.FlushEditor("dpo", Document.CreateRecovery());
    }
    public void DiscardRecovery()
    {
        _recoveryActive = false;
        _recovery.DiscardEditor("dpo");
    }
}
