/*
 * Edits a list of preference pairs held in the shared editor service's Document, shows them in a
 * ListView and can hand the saved file path to the fine-tuning page. Toolbar commands run through
 * Act, which runs one action at a time and refuses to start while the engine is busy, a file
 * operation is running or a dialog is open. Each change to the Document is followed by
 * NotifyChanged, and the editor's Changed event redraws the page through Draw, which ends in
 * RefreshButtons. Engine busy changes re-gate the buttons and any open row dialog.
 */
using TORBETEC.App;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core.Dpo;
using TORBETEC.Core.Localisation;
using TORBETEC.Engine.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using System.Text.Json;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace TORBETEC.App.Views;

public sealed partial class DpoEditorPage : Page
{
    private readonly DpoEditorService _editor = App.Services.GetRequiredService<DpoEditorService>();
    private readonly EngineService _engine = App.Services.GetRequiredService<EngineService>();
    private readonly NavigationService _navigation = App.Services.GetRequiredService<NavigationService>();
    private readonly ListView _list;
    private readonly TextBlock _status;
    private readonly InfoBar _notice;
    private readonly Button _use;
    /// <summary>
    /// Filled in Add's call order: 0 new, 1 open, 2 save, 3 save as, 4 add, 5 edit, 6 duplicate, 7
    /// swap, 8 delete; RefreshButtons depends on these indices.
    /// </summary>
    private readonly List<Button> _commands = [];
    /// <summary>
    /// True while Draw rebinds the list, so the SelectionChanged it causes is not written back into
    /// the Document.
    /// </summary>
    private bool _drawing;
    private bool _acting;
    /// <summary>
    /// Set only while Edit's dialog is showing, so BusyChanged can lock that dialog's Apply button
    /// and fields.
    /// </summary>
    private ContentDialog? _rowDialog;
    private StackPanel? _rowInputs;
    private StringCatalogue S => _editor.Strings;

    public DpoEditorPage()
    {
        InitializeComponent();
        // Unloaded reads this mark and leaves the event subscriptions attached while the page is
        // kept.
        PageSession.Keep(this);
        _list = ExampleList;
        _status = StatusText;
        _notice = Notice;
        _use = UseButton;
        BackButton.Click += (_, _) => _navigation.Navigate("fine-tuning");
        Add("SftEditor.NewFile", "\uE7C3", async () =>
        {
            // Busy is checked again after the await because the engine may have started while the
            // discard prompt was open.
            if (await _editor.ConfirmDiscardAsync(XamlRoot) && !_engine.IsBusy) { _editor.Document.New(); _editor.NotifyChanged(); }
        });
        Add("SftEditor.Open", "\uE8E5", Open);
        Add("SftEditor.Save", "\uE74E", () => _editor.SaveWithPickerAsync(XamlRoot, false));
        Add("SftEditor.SaveAs", "\uE792", () => _editor.SaveWithPickerAsync(XamlRoot, true));
        Toolbar.Children.Add(new AppBarSeparator());
        Add("SftEditor.Add", "\uE710", () => Edit(-1));
        Add("SftEditor.Edit", "\uE70F", () => Edit(_editor.Document.SelectedIndex));
        Add("SftEditor.Duplicate", "\uE8C8", () => { _editor.Document.Duplicate(_editor.Document.SelectedIndex); _editor.NotifyChanged(); return Task.CompletedTask; });
        Add("Runs.P2.Swap", "\uE8AB", () => { _editor.Document.Swap(_editor.Document.SelectedIndex); _editor.NotifyChanged(); return Task.CompletedTask; });
        Add("SftEditor.Delete", "\uE74D", Delete);
        // This button sits outside the toolbar, so it calls Act itself to get the same gating.
        AddFirstButton.Click += async (_, _) => await Act(() => Edit(-1));
        // Outside a redraw, the user's selection becomes the Document's selection, which enables
        // or disables the row commands.
        _list.SelectionChanged += (_, _) => { if (!_drawing) { _editor.Document.SelectedIndex = _list.SelectedIndex; RefreshButtons(); } };
        _list.DoubleTapped += async (_, _) => { if (_editor.Document.SelectedIndex >= 0) await Act(() => Edit(_editor.Document.SelectedIndex)); };
        // Enter is marked handled so the ListView does not also process it.
        _list.KeyDown += async (_, e) => { if (e.Key == VirtualKey.Enter && _editor.Document.SelectedIndex >= 0) { e.Handled = true; await Act(() => Edit(_editor.Document.SelectedIndex)); } };
        _use.Click += async (_, _) => await Act(async () =>
        {
            // Use needs a Document that reports CanUse and whose file has not changed on disk; the
            // pending path is set before navigating so the fine-tuning page can pick it up.
            if (!_editor.Document.CanUse) { _notice.Message = S["DpoEditor.SaveFirst"]; _notice.IsOpen = true; return; }
            if (_editor.Document.HasExternalChange()) { _notice.Message = S["DpoEditor.SaveFailureHint"]; _notice.IsOpen = true; return; }
            _editor.PendingTrainingFile = _editor.Document.FilePath; _navigation.Navigate("fine-tuning"); await Task.CompletedTask;
        });
        // FirstLoaded unhooks itself, so only the first load triggers a Draw; later redraws come
        // from Changed.
        Loaded += FirstLoaded;
        _editor.Changed += Changed;
        _engine.BusyChanged += BusyChanged;
        Unloaded += (_, _) =>
        {
            if (PageSession.IsKept(this))
                return;
            _editor.Changed -= Changed;
            _engine.BusyChanged -= BusyChanged;
        };
    }

    private void Changed(object? sender, EventArgs e) => Draw();
    private void FirstLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) { Loaded -= FirstLoaded; Draw(); }
    private void BusyChanged(object? sender, EngineJob job)
    {
        // While the engine is busy, Apply and every input in the open row dialog are disabled;
        // they are enabled again once it goes idle.
        if (_rowDialog is not null)
            _rowDialog.IsPrimaryButtonEnabled = !_engine.IsBusy;
        if (_rowInputs is not null)
            foreach (var control in _rowInputs.Children.OfType<Control>())
                control.IsEnabled = !_engine.IsBusy;
        RefreshButtons();
    }
    private void RefreshButtons()
    {
        var enabled = !_acting && !_engine.IsBusy && !_editor.IsFileBusy;
        for (var i = 0; i < _commands.Count; i++)
            _commands[i].IsEnabled = enabled && (i < 5 || _editor.Document.SelectedIndex >= 0);
        _use.IsEnabled = enabled && _editor.Document.CanUse;
        AddFirstButton.IsEnabled = enabled;
        // Save overrides the general rule: it needs unsaved changes, or an untitled Document that
        // has rows. Save As needs at least one row.
        _commands[2].IsEnabled = enabled && (_editor.Document.IsModified || (_editor.Document.FilePath == null && _editor.Document.Rows.Count > 0));
        _commands[3].IsEnabled = enabled && _editor.Document.Rows.Count > 0;
        BusyNotice.IsOpen = _engine.IsBusy || _editor.IsFileBusy;
        BusyNotice.Message = S["Common.Busy"];
        // The hint shows when rows exist but the Document cannot be used yet.
        UseHint.Visibility = _editor.Document.Rows.Count > 0 && !_editor.Document.CanUse ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    }
    private void Draw()
    {
        _drawing = true;
        _list.ItemsSource = _editor.Document.Rows;
        // The Document's stored selection is pushed back into the rebuilt list.
        _list.SelectedIndex = _editor.Document.SelectedIndex;
        _drawing = false;
        var any = _editor.Document.Rows.Count > 0;
        _list.Visibility = ColumnHeaders.Visibility = any ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        EmptyPanel.Visibility = any ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        _use.Visibility = any ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        // The status line is hidden only for an empty, unmodified, untitled Document.
        _status.Visibility = any || _editor.Document.IsModified || _editor.Document.FilePath != null ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        // For example, a modified file with 3 rows gives the path, " · ", "3", the pairs label,
        // then " · " and the modified label; without a path the untitled label replaces it.
        _status.Text = (_editor.Document.FilePath ?? S["SftEditor.Untitled"]) + " · " + _editor.Document.Rows.Count + " " + S["DpoEditor.Pairs"] + (_editor.Document.IsModified ? " · " + S["SftEditor.Modified"] : "");
        RefreshButtons();
    }
    private async Task Act(Func<Task> action)
    {
        // A blocked call returns at once without queuing, so a click during another action has no
        // effect.
        if (_acting || _engine.IsBusy || _editor.IsFileBusy || _editor.IsDialogOpen) return;
        _acting = true; RefreshButtons();
        try { await action(); }
        catch (Exception exception) { _notice.Severity = InfoBarSeverity.Error; _notice.Title = S["DpoEditor.Failed"]; _notice.Message = exception.Message; _notice.IsOpen = true; }
        finally { _acting = false; RefreshButtons(); }
    }
    private async Task Open()
    {
        if (!await _editor.ConfirmDiscardAsync(XamlRoot) || _engine.IsBusy) return;
        // The flag is raised for the picker's lifetime and cleared in finally even if the picker
        // throws.
        _editor.IsDialogOpen = true;
        string? path;
        try
        {
            var picker = new FileOpenPicker { FileTypeFilter = { ".jsonl" } };
            // A desktop WinUI picker must be tied to the main window handle before it can be
            // shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
            path = (await picker.PickSingleFileAsync())?.Path;
        }
        finally { _editor.IsDialogOpen = false; }
        // A cancelled picker yields a null path and nothing is opened.
        if (path != null) await _editor.OpenAsync(path);
    }
    private async Task Delete()
    {
        _editor.IsDialogOpen = true;
        try
        {
            var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = S["DpoEditor.Delete"], Content = S["DpoEditor.DeleteBody"], PrimaryButtonText = S["SftEditor.Delete"], CloseButtonText = S["Common.Cancel"] };
            // Only a Primary result removes the selected row, and only if the engine did not
            // become busy while the prompt was open.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && !_engine.IsBusy) { _editor.Document.Delete(_editor.Document.SelectedIndex); _editor.NotifyChanged(); }
        }
        finally { _editor.IsDialogOpen = false; }
    }
    private async Task Edit(int index)
    {
        // One flow, two modes: add targets a new row while a live selection edits in place.
        DpoExample? original = index >= 0 ? _editor.Document.Rows[index] : null;
        var inputs = new StackPanel { Spacing = 10, MaxWidth = 680 };
        inputs.Children.Add(new TextBlock { Text = S["DpoEditor.PairHint"], TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
        // The system field exists only when adding; edits keep the original's context fields
        // instead.
        var system = original == null ? Row(S["Runs.P2.System"], "") : null;
        // A new pair starts with one empty user message; an existing pair gets one field per
        // context message, labelled with its 1-based position and role.
        var context = (original?.Context ?? [new DpoMessage("user", "")])
            .Select((message, i) => Row($"{S["DpoEditor.SharedContext"]} {i + 1} · {message.Role}", message.Content)).ToArray();
        var chosen = Row(S["Runs.P2.Chosen"], original?.Chosen ?? "");
        var rejected = Row(S["Runs.P2.Rejected"], original?.Rejected ?? "");
        if (original != null)
        {
            inputs.Children.Add(new TextBlock { Text = S["DpoEditor.MetadataHint"], TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
            // The row's raw JSON is shown read-only for reference and is never read back.
            inputs.Children.Add(new Expander { Header = S["DpoEditor.Source"], Content = new TextBox { Text = original.Json, IsReadOnly = true, AcceptsReturn = true, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, MaxHeight = 160 } });
        }
        var error = new TextBlock { TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap };
        inputs.Children.Add(error);
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = S["DpoEditor.EditPair"], Content = new ScrollViewer { Content = inputs, MaxHeight = 580 }, PrimaryButtonText = S["SftEditor.Dialog.Apply"], CloseButtonText = S["Common.Cancel"] };
        DpoExample? edited = null;
        dialog.PrimaryButtonClick += (_, e) =>
        {
            // Setting Cancel keeps the dialog open, so nothing is applied while the engine is
            // busy.
            if (_engine.IsBusy) { e.Cancel = true; return; }
            try
            {
                // Validation happens in Create or Edit; a new pair passes only the first context
                // field, which is the only one created for it.
                edited = original == null ? DpoExample.Create(context[0].Text, chosen.Text, rejected.Text, system?.Text) : original.Edit([.. context.Select(f => f.Text)], chosen.Text, rejected.Text);
            }
            catch (Exception exception) { e.Cancel = true; error.Text = S["DpoEditor.Invalid"] + "\n" + exception.Message; }
        };
        _editor.IsDialogOpen = true;
        _rowDialog = dialog;
        _rowInputs = inputs;
        try
        {
            // edited is non-null only when the click handler built a pair without throwing.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && edited != null)
            {
                // A negative index means add, so the pair is appended; otherwise it replaces the
                // row being edited.
                if (index < 0)
                    _editor.Document.Add(edited);
                else
                    _editor.Document.Replace(index, edited);
                _editor.NotifyChanged();
            }
        }
        finally
        {
            // Cleared in finally so BusyChanged stops touching a dialog that has closed.
            _rowDialog = null;
            _rowInputs = null;
            _editor.IsDialogOpen = false;
        }
        return;

        // Each field is appended to inputs when created, so the call order above sets the
        // on-screen order.
        TextBox Row(string label, string value)
        {
            var field = new TextBox { Header = label, Text = value, AcceptsReturn = true, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, MinHeight = 80, MaxHeight = 160 };
            inputs.Children.Add(field);
            return field;
        }
    }
    private void Add(string key, string glyph, Func<Task> action)
    {
        var button = new Button { Content = new FontIcon { Glyph = glyph, FontSize = 14 } };
        // Tooltip and automation name come from the same catalogue key and are registered with
        // LiveStrings under that key.
        ToolTipService.SetToolTip(button, S[key]);
        LiveStrings.Track(button, ToolTipService.ToolTipProperty, key);
        AutomationProperties.SetName(button, S[key]);
        LiveStrings.Track(button, AutomationProperties.NameProperty, key);
        // Only the add command gets the accent style.
        if (key == "SftEditor.Add")
            button.Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        // Toolbar clicks go through Act, so they share its busy and re-entry checks.
        button.Click += async (_, _) => await Act(action);
        _commands.Add(button);
        Toolbar.Children.Add(button);
    }
}
