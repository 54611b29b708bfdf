/*
 * Binds a page's named controls to a stored draft. The constructor hooks each control's change
 * event to Schedule, which restarts a 400 ms timer; when the timer expires, WriteLaterAsync
 * captures every control and extra, writes the document through the store, then passes it to the
 * observe callback. Restore puts a stored draft back with _restoring set, so the change events it
 * causes schedule nothing. Flush writes a pending change immediately and ClearPending drops it;
 * both cancel the timer. Each value is stored as a string tagged text, number, boolean, index or
 * extra, with numbers in the invariant culture.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using TORBETEC.Core.Settings;

namespace TORBETEC.App.Services;

/// <summary>
/// Keeps one page's unsaved input in its page draft: the named controls (by their x:Name in
/// snake_case) and the page's own extras (as <c>extra:&lt;name&gt;</c>). Changes are written after
/// a short quiet period (all on the UI thread); every write is also shown to the workflow matrix.
/// </summary>
public sealed class PageDraftBinding
{
    /// <summary>
    /// Marks the keys that belong to the page's extras rather than to a control.
    /// </summary>
    private const string ExtraPrefix = "extra:";
    /// <summary>
    /// Each change restarts this wait, so a burst of typing produces one write.
    /// </summary>
    private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(400);

    private readonly PageDraftStore _store;
    private readonly AppLog _log;
    private readonly string _page;
    private readonly IReadOnlyList<FrameworkElement> _controls;
    private readonly Func<IReadOnlyDictionary<string, string>>? _captureExtras;
    private readonly Action<IReadOnlyDictionary<string, string>>? _restoreExtras;
    private readonly Action<PageDraftDocument> _observe;
    /// <summary>
    /// One token source per scheduled write, replaced on every change so only the latest wait can
    /// write.
    /// </summary>
    private CancellationTokenSource? _delay;
    /// <summary>
    /// True while a change is not yet written; Flush and WriteLaterAsync both check it.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// Set while Restore applies values, so the change events this triggers are ignored.
    /// </summary>
    private bool _restoring;

    public PageDraftBinding(PageDraftStore store, AppLog log, string page, IReadOnlyList<FrameworkElement> controls,
        Func<IReadOnlyDictionary<string, string>>? captureExtras, Action<IReadOnlyDictionary<string, string>>? restoreExtras,
        Action<PageDraftDocument> observe)
    {
        _store = store;
        _log = log;
        _page = page;
        _controls = controls;
        _captureExtras = captureExtras;
        _restoreExtras = restoreExtras;
        _observe = observe;
        // Controls of types Watch does not handle are never watched, read or applied.
        foreach (var control in controls) Watch(control);
    }

    /// <summary>Puts the saved values back into the controls and hands the extras to the page.</summary>
    public void Restore()
    {
        PageDraftDocument? draft;
        // A failed read is logged and leaves the page as it is.
        try { draft = _store.Read(_page); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            _log.Write(LogLevel.Warning, $"Page draft '{_page}' could not be restored: {exception.Message}");
            return;
        }
        // With no saved draft, nothing is applied and the observer is not called.
        if (draft is null) return;
        _restoring = true;
        try
        {
            // Controls absent from the draft keep their current values.
            foreach (var control in _controls)
                if (draft.Values.TryGetValue(FieldName(control), out var value)) Apply(control, value);
            // Extras are passed back with the prefix stripped, e.g. "extra:model" becomes "model".
            var extras = draft.Values
                .Where(entry => entry.Key.StartsWith(ExtraPrefix, StringComparison.Ordinal))
                .ToDictionary(entry => entry.Key[ExtraPrefix.Length..], entry => entry.Value.Value, StringComparer.Ordinal);
            _restoreExtras?.Invoke(extras);
        }
        finally { _restoring = false; }
        _observe(draft);
    }

    /// <summary>Writes the page once its input has been quiet for a moment.</summary>
    public void Schedule()
    {
        // Ignores the change events Restore itself causes.
        if (_restoring) return;
        _delay?.Cancel();
        _delay?.Dispose();
        _delay = new CancellationTokenSource();
        _pending = true;
        // Fire-and-forget: an older wait sees its cancelled token and returns without writing.
        _ = WriteLaterAsync(_delay.Token);
    }

    /// <summary>Writes a pending change now.</summary>
    public void Flush()
    {
        if (!_pending) return;
        // Cancels the timer first, so the waiting task cannot write the same change again.
        ClearPending();
        Write(Capture());
    }

    /// <summary>Drops a pending change without writing it.</summary>
    public void ClearPending()
    {
        _delay?.Cancel();
        _delay?.Dispose();
        _delay = null;
        _pending = false;
    }

    // Runs on the UI thread throughout: the controls are read when the write happens, so the
    // draft holds the page as it is then, extras included.
    private async Task WriteLaterAsync(CancellationToken token)
    {
        try { await Task.Delay(Quiet, token); }
        catch (OperationCanceledException) { return; }
        // Returns if the wait was superseded, or if Flush or ClearPending has already handled the
        // change.
        if (token.IsCancellationRequested || !_pending) return;
        _pending = false;
        Write(Capture());
    }

    private void Write(PageDraftDocument draft)
    {
        // A failed write is logged and the observer is not told, so it keeps showing the last
        // stored draft.
        try { _store.Write(draft); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            _log.Write(LogLevel.Warning, $"Page draft '{_page}' could not be written: {exception.Message}");
            return;
        }
        _observe(draft);
    }

    private PageDraftDocument Capture()
    {
        var values = new Dictionary<string, PageDraftValue>(StringComparer.Ordinal);
        // Controls whose Read gives null are left out of the draft.
        foreach (var control in _controls)
            if (Read(control) is { } value) values[FieldName(control)] = value;
        if (_captureExtras?.Invoke() is { } extras)
            foreach (var (name, value) in extras) values[ExtraPrefix + name] = new PageDraftValue("extra", value);
        // The timestamp is taken at capture time, in UTC.
        return new PageDraftDocument { Page = _page, UpdatedUtc = DateTimeOffset.UtcNow, Values = values };
    }

    /// <summary>
    /// Controls are matched by type in this order and read as strings. A NumberBox holding NaN is
    /// stored as "", and numbers use the round-trip "R" format.
    /// </summary>
    private static PageDraftValue? Read(FrameworkElement control) => control switch
    {
        TextBox text => new("text", text.Text),
        AutoSuggestBox suggest => new("text", suggest.Text),
        NumberBox number => new("number", double.IsNaN(number.Value) ? "" : number.Value.ToString("R", CultureInfo.InvariantCulture)),
        RangeBase range => new("number", range.Value.ToString("R", CultureInfo.InvariantCulture)),
        ToggleSwitch toggle => new("boolean", toggle.IsOn ? "true" : "false"),
        ToggleButton toggle => new("boolean", toggle.IsChecked == true ? "true" : "false"),
        Selector selector => new("index", selector.SelectedIndex.ToString(CultureInfo.InvariantCulture)),
        RadioButtons radios => new("index", radios.SelectedIndex.ToString(CultureInfo.InvariantCulture)),
        _ => null,
    };

    private static void Apply(FrameworkElement control, PageDraftValue value)
    {
        var number = double.TryParse(value.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : double.NaN;
        // A value that is not an integer becomes -1, which a Selector or RadioButtons takes as no
        // selection because -1 is below any item count.
        var index = int.TryParse(value.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole) ? whole : -1;
        switch (control)
        {
            case TextBox text: text.Text = value.Value; break;
            case AutoSuggestBox suggest: suggest.Text = value.Value; break;
            // A NumberBox takes NaN as well, so a stored "" empties it again.
            case NumberBox box: box.Value = number; break;
            // Other range controls keep their value when the stored text is not a number.
            case RangeBase range when !double.IsNaN(number): range.Value = number; break;
            case ToggleSwitch toggle: toggle.IsOn = value.Value == "true"; break;
            case ToggleButton toggle: toggle.IsChecked = value.Value == "true"; break;
            // An index past the items the control holds now is left alone.
            case Selector selector when index < selector.Items.Count: selector.SelectedIndex = index; break;
            case RadioButtons radios when index < radios.Items.Count: radios.SelectedIndex = index; break;
        }
    }

    private void Watch(FrameworkElement control)
    {
        switch (control)
        {
            // Every watched kind of change goes through Schedule, so all edits share one quiet
            // period.
            case TextBox text: text.TextChanged += (_, _) => Schedule(); break;
            case AutoSuggestBox suggest: suggest.TextChanged += (_, _) => Schedule(); break;
            case NumberBox number: number.ValueChanged += (_, _) => Schedule(); break;
            case RangeBase range: range.ValueChanged += (_, _) => Schedule(); break;
            case ToggleSwitch toggle: toggle.Toggled += (_, _) => Schedule(); break;
            // Both Checked and Unchecked are watched so either direction schedules a write.
            case ToggleButton toggle:
                toggle.Checked += (_, _) => Schedule();
                toggle.Unchecked += (_, _) => Schedule();
                break;
            case Selector selector: selector.SelectionChanged += (_, _) => Schedule(); break;
            case RadioButtons radios: radios.SelectionChanged += (_, _) => Schedule(); break;
        }
    }

    /// <summary>The control's x:Name in snake_case: TokenizerNameBox gives tokenizer_name_box, TopKBox top_k_box.</summary>
    internal static string FieldName(FrameworkElement control) => JsonNamingPolicy.SnakeCaseLower.ConvertName(control.Name);
}
