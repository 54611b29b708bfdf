using System.Collections.ObjectModel;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Sft;
using TORBETEC.Engine.Client;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Extensions.DependencyInjection;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace TORBETEC.App.Views;

/// <summary>
/// The prompt/answer dataset editor. A save/open panel over one prompt/answer file, a
/// row list, and the add, edit, duplicate and delete actions a dataset is edited by.
/// The page only talks to <see cref="SftEditorService"/>: the working copy and the
/// recovery file live there, so navigating away never loses a typed row.
/// </summary>
public sealed partial class SftEditorPage : Page
{
    // The shell's language, read live so the copy follows a language change.
    private StringCatalogue _strings => LanguageService.Current.Strings;

    private readonly SftEditorService _editor;
    private readonly NavigationService _navigation;
    private readonly EngineService _engine;
    private readonly RunService _runs;

    // The one rule for telling the user a control is not available, shared with the
    // other pages. See BusyGuard.
    private readonly BusyGuard _busy;

    // The list's rows - reset wholesale from the document on every redraw.
    private readonly ObservableCollection<SftExample> _rows = [];

    // Set while the page is writing the selection back to the document, so the
    // SelectionChanged that write triggers does not echo it around again.
    private bool _syncingSelection;

    // The row dialog open right now, while there is one, so an engine job starting
    // beneath it can be passed on through SetBusy.
    private SftExampleDialog? _openRowDialog;

    /// <summary>Creates the page and wires the document to its controls.</summary>
    public SftEditorPage()
    {
        InitializeComponent();
        // Keeps this instance across navigations (see PageSession).
        PageSession.Keep(this);

        // The editor service holds the working copy, so a half-typed row outlives
        // this page.
        _editor = App.Services.GetRequiredService<SftEditorService>();
        _navigation = App.Services.GetRequiredService<NavigationService>();
        _engine = App.Services.GetRequiredService<EngineService>();
        _runs = App.Services.GetRequiredService<RunService>();

        // The source is bound once. Redraw refills this same collection rather than replacing it.
        ExampleList.ItemsSource = _rows;

        _busy = new BusyGuard(
            _engine,
            "sft-editor",
            UpdateControls)
            .Watch(
                NewButton, OpenButton, SaveButton, SaveAsButton, AddButton, EditButton,
                DuplicateButton, DeleteButton, AddFirstButton, UseForFineTuneButton);

        _editor.Changed += OnDocumentChanged;
        _engine.BusyChanged += OnBusyChanged;

        // A kept page stays subscribed; only a released one lets go of the services.
        Unloaded += (_, _) =>
        {
            // A kept instance stays subscribed while it is off screen, so it is already up to date
            // when shown again.
            if (PageSession.IsKept(this)) return;

            _editor.Changed -= OnDocumentChanged;
            _engine.BusyChanged -= OnBusyChanged;
        };

        Loaded += OnLoaded;
    }

    // Drawn once the page is loaded, then on every document change.
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The handler unhooks itself so only the first load redraws. A kept page coming back into
        // view is already current through Changed.
        Loaded -= OnLoaded;
        Redraw();
    }

    private void OnBusyChanged(object? sender, EngineJob job) => ApplyBusy();

    // On every engine busy change: the notice for a job started elsewhere, the open
    // row dialog, and the controls.
    private void ApplyBusy()
    {
        // When no job is running elsewhere, the message is cleared to empty.
        BusyNotice.Message = _busy.ElsewhereNotice() ?? string.Empty;
        BusyNotice.IsOpen = _busy.IsElsewhere;
        _openRowDialog?.SetBusy(_engine.IsBusy);
        _busy.Refresh();
        ShowHandoffHint();
    }

    private void OnDocumentChanged(object? sender, EventArgs e) => Redraw();

    // ---- Drawing ---------------------------------------------------------

    // Draws everything from the document: the rows, the status line, and the selection -
    // the one place the whole surface is written, so a programmatic change following an
    // edit or a dialog is reflected here without any extra plumbing.
    private void Redraw()
    {
        SftDocument document = _editor.Document;

        // The flag must be up before Clear, because clearing the rows raises SelectionChanged with
        // no item selected. Without the flag, that event would write a null SelectedId back into
        // the document and lose the selection.
        _syncingSelection = true;
        _rows.Clear();
        foreach (SftExample row in document.Rows)
        {
            _rows.Add(row);
        }
        // A null Selected leaves the list with nothing selected. The list and the document agree
        // again before the flag drops.
        ExampleList.SelectedItem = document.Selected;
        _syncingSelection = false;

        // The empty dataset swaps in the add-a-first-row panel.
        bool hasRows = _rows.Count > 0;
        // An empty dataset hides the list and its headers and shows the add-first-row panel in the
        // same grid cell.
        ExampleList.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
        ColumnHeaders.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
        EmptyPanel.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;

        ShowStatus();
        _busy.Refresh();
    }

    // The open file's name, the row count, and the save state.
    private void ShowStatus()
    {
        SftDocument document = _editor.Document;

        string name = document.FilePath is { } path
            ? Path.GetFileName(path)
            : _strings["SftEditor.Untitled"];
        int count = document.Rows.Count;
        // Singular or plural text, with the count in the current culture's grouping. In en-US,
        // 1234 shows as "1,234".
        string rows = _strings.Format(
            count == 1 ? "SftEditor.Count.One" : "SftEditor.Count.Many",
            count.ToString("N0"));
        // Saved and any other state fall to the default arm.
        string state = _strings[document.SaveState switch
        {
            SftSaveState.NeverSaved => "SftEditor.StatusUnsaved",
            SftSaveState.Modified => "SftEditor.Modified",
            _ => "SftEditor.StatusSaved",
        }];

        StatusText.Text = $"{name}  ·  {rows}  ·  {state}";
    }

    // ---- State -----------------------------------------------------------

    // One evaluation of every control for the current document and engine state.
    private void UpdateControls()
    {
        SftDocument document = _editor.Document;
        // A recovery file being written blocks the actions just as an engine job does.
        SftEditorActions actions = SftEditorActions.For(
            document,
            _engine.IsBusy || _editor.IsFileBusy);

        NewButton.IsEnabled = actions.CanNew;
        OpenButton.IsEnabled = actions.CanOpen;
        AddButton.IsEnabled = actions.CanAdd;
        AddFirstButton.IsEnabled = actions.CanAdd;
        SaveButton.IsEnabled = actions.CanSave;
        SaveAsButton.IsEnabled = actions.CanSaveAs;
        EditButton.IsEnabled = actions.CanEdit;
        DuplicateButton.IsEnabled = actions.CanDuplicate;
        DeleteButton.IsEnabled = actions.CanDelete;
        UseForFineTuneButton.IsEnabled = actions.CanUseForFineTune;

        ShowHandoffHint();
    }

    /// <summary>
    /// The explanation next to the handoff button - shown while the dataset has valid
    /// rows but is not saved.
    /// </summary>
    private void ShowHandoffHint()
    {
        SftDocument document = _editor.Document;
        // The hint appears only when there are valid rows to hand over and the only thing missing
        // is a save.
        UseForFineTuneHint.Visibility =
            !_engine.IsBusy
            && !_editor.IsFileBusy
            && document.ValidCount > 0
            && document.SaveState != SftSaveState.Saved
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    // ---- Actions ---------------------------------------------------------

    // The list's one selection handler: the picked row is the one the actions apply to.
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This skips the events Redraw raises while it rebuilds the rows. Only a pick made by the
        // user reaches the document.
        if (_syncingSelection) return;

        _editor.Document.SelectedId = (ExampleList.SelectedItem as SftExample)?.Id;
        _busy.Refresh();
    }

    // Every action shares one guard: never while the engine is busy, a dialog is open,
    // or the recovery file is being written.
    private bool CanAct => !_engine.IsBusy && !_editor.IsDialogOpen && !_editor.IsFileBusy;

    private void OnRowActivated(object sender, RoutedEventArgs e) => EditSelectedAsync();

    // Enter opens the selected row's editor. e.Handled keeps the ListView's own Enter
    // handling from also being raised for the same keystroke.
    private void OnListKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // With no row selected, Enter is left to the list's own handling.
        if (e.Key != VirtualKey.Enter || _editor.Document.Selected is null)
        {
            return;
        }

        e.Handled = true;
        EditSelectedAsync();
    }

    private async void OnAdd(object sender, RoutedEventArgs e)
    {
        if (!CanAct) return;

        _editor.SetDialogOpen(true);
        SftExample? row;
        try
        {
            row = await SftExampleDialog.AddAsync(
                XamlRoot, _strings, dialog => _openRowDialog = dialog);
        }
        finally
        {
            // The dialog reference is cleared before the dialog flag drops. That way, a busy
            // change arriving after the dialog closes is never passed to a closed dialog.
            _openRowDialog = null;
            // This sits in finally so a dialog that throws cannot leave IsDialogOpen set. If it
            // did, CanAct would stay false and every action would be blocked.
            _editor.SetDialogOpen(false);
        }

        if (row is null) return;

        _editor.Document.Add(row);
        // Changing the document alone does not redraw the page. The page redraws only from the
        // editor's Changed event, so every edit is followed by NotifyChanged.
        _editor.NotifyChanged();
    }

    private void OnEdit(object sender, RoutedEventArgs e) => EditSelectedAsync();

    private async Task EditSelectedAsync()
    {
        if (!CanAct || _editor.Document.Selected is not { } selected) return;

        _editor.SetDialogOpen(true);
        SftExample? replacement;
        try
        {
            replacement = await SftExampleDialog.EditAsync(
                XamlRoot, _strings, selected, dialog => _openRowDialog = dialog);
        }
        finally
        {
            _openRowDialog = null;
            _editor.SetDialogOpen(false);
        }

        if (replacement is null) return;

        _editor.Document.Replace(replacement);
        _editor.NotifyChanged();
    }

    private void OnDuplicate(object sender, RoutedEventArgs e)
    {
        if (!CanAct || _editor.Document.Selected is not { } selected) return;

        _editor.Document.Duplicate(selected.Id);
        _editor.NotifyChanged();
    }

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        if (!CanAct || _editor.Document.Selected is not { } selected) return;

        // A modal gate, since the page offers no undo.
        ContentDialog confirm = new()
        {
            XamlRoot = XamlRoot,
            Title = _strings["SftEditor.DeleteConfirm.Title"],
            Content = _strings["SftEditor.DeleteConfirm.Body"],
            PrimaryButtonText = _strings["Common.Delete"],
            CloseButtonText = _strings["Common.Keep"],
            DefaultButton = ContentDialogButton.Close,
        };

        _editor.SetDialogOpen(true);
        ContentDialogResult answer;
        try
        {
            answer = await confirm.ShowAsync();
        }
        finally
        {
            _editor.SetDialogOpen(false);
        }

        if (answer != ContentDialogResult.Primary) return;

        _editor.Document.Remove(selected.Id);
        _editor.NotifyChanged();
    }

    private async void OnNew(object sender, RoutedEventArgs e)
    {
        // CanAct is checked first. The unsaved-changes dialog is never raised while another
        // dialog, a file write or an engine job is in progress.
        if (!CanAct || !await EnsureSavedOrDiscardedAsync()) return;

        _editor.NewDocument();
        // This closes any earlier result notice so it does not appear to describe the new
        // document.
        Notice.IsOpen = false;
    }

    private async void OnOpen(object sender, RoutedEventArgs e)
    {
        if (!CanAct || !await EnsureSavedOrDiscardedAsync()) return;

        FileOpenPicker picker = new()
        {
            FileTypeFilter = { ".jsonl", ".json", ".ndjson" },
        };
        // WinUI 3 desktop pickers have to be tied to a window handle before they are shown.
        nint window = WindowNative.GetWindowHandle(App.MainWindow);
        InitializeWithWindow.Initialize(picker, window);

        Windows.Storage.StorageFile? file = await picker.PickSingleFileAsync();

        // A null file means the user cancelled the picker. The document is left as it was.
        if (file is null) return;

        SftOpenResult result = await _editor.OpenAsync(file.Path);
        if (!result.Ok)
        {
            Notify(
                InfoBarSeverity.Error,
                _strings["SftEditor.OpenFailed"],
                result.Error.Message);
        }
        else
        {
            // A successful open clears any notice left over from the previous document.
            Notice.IsOpen = false;
        }
    }

    // Save writes back to the open file, saving as when there is none. A conflict (the
    // file changed on disk since it was loaded) is the one result that is not an error:
    // overwrite, save as, or cancel.
    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (!CanAct) return;

        await SaveAsync();
    }

    private async Task<bool> SaveAsync()
    {
        SftSaveResult result = await _editor.SaveAsync();
        switch (result.Status)
        {
            case SftSaveStatus.Saved:
                Notify(InfoBarSeverity.Success, _strings["SftEditor.Saved"]);
                return true;

            // An untitled document has no path to write to, so saving becomes save as.
            case SftSaveStatus.NeedsPath:
                return await SaveAsAsync();

            case SftSaveStatus.Conflict:
                return await ResolveConflictAsync();

            default:
                Notify(
                    InfoBarSeverity.Error,
                    _strings["SftEditor.SaveFailed"],
                    result.Message);
                return false;
        }
    }

    private async void OnSaveAs(object sender, RoutedEventArgs e)
    {
        if (!CanAct) return;

        await SaveAsAsync();
    }

    private async Task<bool> SaveAsAsync()
    {
        FileSavePicker picker = new()
        {
            FileTypeChoices =
            {
                { _strings["SftEditor.FileType"], new List<string> { ".jsonl" } },
            },
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = _strings["SftEditor.DefaultName"],
        };
        nint window = WindowNative.GetWindowHandle(App.MainWindow);
        InitializeWithWindow.Initialize(picker, window);

        Windows.Storage.StorageFile? file = await picker.PickSaveFileAsync();

        // A cancelled picker returns false, which also stops the unsaved-changes gate.
        if (file is null) return false;

        SftSaveResult result = await _editor.SaveAsAsync(file.Path);
        if (result.Ok)
        {
            Notify(InfoBarSeverity.Success, _strings["SftEditor.Saved"]);
            return true;
        }

        Notify(InfoBarSeverity.Error, _strings["SftEditor.SaveFailed"], result.Message);
        return false;
    }

    private async Task<bool> ResolveConflictAsync()
    {
        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = _strings["SftEditor.Conflict.Title"],
            Content = _strings["SftEditor.Conflict.Body"],
            PrimaryButtonText = _strings["SftEditor.Conflict.Overwrite"],
            SecondaryButtonText = _strings["SftEditor.SaveAs"],
            CloseButtonText = _strings["Common.Cancel"],
            DefaultButton = ContentDialogButton.Close,
        };

        ContentDialogResult answer;
        _editor.SetDialogOpen(true);
        try
        {
            answer = await dialog.ShowAsync();
        }
        finally
        {
            _editor.SetDialogOpen(false);
        }

        if (answer == ContentDialogResult.Primary)
        {
            // Overwrite: save to the open file's own path by name.
            if (_editor.Document.FilePath is not { } path) return false;

            // This saves to the same path through SaveAsAsync rather than SaveAsync, because
            // SaveAsync has just reported the conflict for this file.
            SftSaveResult result = await _editor.SaveAsAsync(path);
            if (result.Ok)
            {
                Notify(InfoBarSeverity.Success, _strings["SftEditor.Saved"]);
                return true;
            }

            Notify(InfoBarSeverity.Error, _strings["SftEditor.SaveFailed"], result.Message);
            return false;
        }

        if (answer == ContentDialogResult.Secondary)
        {
            return await SaveAsAsync();
        }

        // Cancel or a dismissed dialog counts as not saved. A New, Open or Back waiting on this
        // save then stops.
        return false;
    }

    private void OnUseForFineTune(object sender, RoutedEventArgs e)
    {
        // The fine-tuning page reads the file from disk. A dataset with no path, with unsaved
        // edits, or with no valid rows is therefore never handed over, even if the button was
        // somehow clicked.
        if (!CanAct
            || _editor.Document.FilePath is not { } path
            || _editor.Document.IsModified
            || _editor.Document.ValidCount == 0)
        {
            return;
        }

        // The handoff: the saved file becomes the fine-tuning source.
        _runs.SetSftSource([path]);
        _navigation.Navigate("fine-tuning");
    }

    private async void OnBack(object sender, RoutedEventArgs e)
    {
        if (!CanAct || !await EnsureSavedOrDiscardedAsync()) return;

        _navigation.Navigate("fine-tuning");
    }

    // The unsaved-changes gate ahead of New, Open and Back: save, discard (which drops
    // the recovery file), or cancel. True when the way is clear to carry on.
    public async Task<bool> EnsureSavedOrDiscardedAsync()
    {
        if (!_editor.HasUnsavedChanges) return true;

        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = _strings["SftEditor.Unsaved.Title"],
            Content = _strings["SftEditor.Unsaved.Body"],
            PrimaryButtonText = _strings["SftEditor.Save"],
            SecondaryButtonText = _strings["SftEditor.Unsaved.Discard"],
            CloseButtonText = _strings["Common.Cancel"],
            DefaultButton = ContentDialogButton.Primary,
        };

        _editor.SetDialogOpen(true);
        ContentDialogResult answer;
        try
        {
            answer = await dialog.ShowAsync();
        }
        finally
        {
            _editor.SetDialogOpen(false);
        }

        // Discard only drops the recovery file; it does not revert the rows. The caller's next
        // step (New, Open or navigating away) decides what happens to them.
        if (answer == ContentDialogResult.Secondary)
        {
            _editor.DiscardRecovery();
            return true;
        }

        // Cancel, Escape, or a dialog closed any other way returns false, so the caller does
        // nothing.
        if (answer != ContentDialogResult.Primary) return false;

        // The gate is only as open as the save. A failed save, a cancelled save-as or an
        // unresolved conflict returns false and keeps the user on the page.
        return await SaveAsync();
    }

    private void Notify(InfoBarSeverity severity, string title, string? message = null)
    {
        Notice.Severity = severity;
        Notice.Title = title;
        // A null message becomes empty so the previous notice's text does not linger.
        Notice.Message = message ?? string.Empty;
        Notice.IsOpen = true;
    }
}
