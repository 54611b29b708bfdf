/*
 * Marks wiki terms inside ordinary app labels on the page shown in a Frame, and shows a
 * TeachingTip for a term on hover or tap. Navigation, frame load, throttled layout updates, and
 * mode or wiki changes queue one UI-thread scan. The scan walks the visual tree, gives each
 * qualifying TextBlock a State with text-change and pointer hooks, and paints its matches with a
 * TextHighlighter. Pointer positions are tested against per-line rectangles built from character
 * carets in the anchor canvas's coordinates. A hit moves an invisible anchor Border over the term
 * and opens the tip there. Navigation removes every hook and State before rescanning.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using TORBETEC.App.Localisation;
using TORBETEC.App.Views;
using TORBETEC.Core.Wiki;
using Windows.Foundation;
namespace TORBETEC.App.Services;
public sealed class WikiTextCoordinator
{
    private readonly Frame _frame;
    private readonly Grid _root;
    private readonly Canvas _anchorLayer;
    private readonly Border _anchor;
    private readonly TeachingTip _tip;
    /// <summary>
    /// Keyed by reference, so each TextBlock instance gets exactly one State whatever its equality
    /// semantics.
    /// </summary>
    private readonly Dictionary<TextBlock, State> _states = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<ScrollViewer> _scrolls = new(ReferenceEqualityComparer.Instance);
    private readonly NavigationService _navigation;
    private readonly WikiService _wiki;
    private readonly WikiModeService _mode;
    private readonly AppLog _log;
    private WikiTermMatcher _matcher;
    private CancellationTokenSource? _hoverDelay;
    /// <summary>
    /// _hoverId is the topic whose delayed tip is pending; _activeId is the topic of the open tip,
    /// which the tip's action button opens.
    /// </summary>
    private string? _hoverId, _activeId;
    private bool _scanQueued;
    /// <summary>
    /// Earliest TickCount64 at which LayoutUpdated may queue another scan; zero lets the next
    /// layout pass scan at once.
    /// </summary>
    private long _nextScanTick;
    private bool _verifyLogged;
    public WikiTextCoordinator(Frame frame, Grid root, Canvas anchorLayer, Border anchor, TeachingTip tip, NavigationService navigation, WikiService wiki, WikiModeService mode, AppLog log)
    {
        _frame = frame; _root = root; _anchorLayer = anchorLayer; _anchor = anchor; _tip = tip; _navigation = navigation; _wiki = wiki; _mode = mode; _log = log; _matcher = NewMatcher();
        navigation.Navigated += (_, _) => { ClearPage(); QueueScan(); };
        frame.Loaded += (_, _) => QueueScan();
        // LayoutUpdated fires on every layout pass, so it queues at most one scan per 500 ms: a
        // burst starting at tick 1000 queues once and blocks further scans until 1500.
        frame.LayoutUpdated += (_, _) => { if (!_mode.Enabled || Environment.TickCount64 < _nextScanTick) return; _nextScanTick = Environment.TickCount64 + 500; QueueScan(); };
        mode.Changed += (_, enabled) =>
        {
            HideTip();
            // Enabling re-matches the known labels and scans for new ones; disabling only strips
            // highlights, so the hooks stay in place for a later re-enable.
            if (enabled) { foreach (var state in _states.Values) Update(state); QueueScan(); }
            else foreach (var state in _states.Values) ClearHighlight(state);
        };
        wiki.Reloaded += (_, _) =>
        {
            // Topics or their language may have changed, so the matcher is rebuilt and every known
            // label is matched again.
            _matcher = NewMatcher(); HideTip();
            foreach (var state in _states.Values) Update(state); QueueScan();
        };
        // The highlight brush is resolved once when it is created, so a theme switch must resolve
        // it again for each existing highlighter.
        root.ActualThemeChanged += (_, _) => { foreach (var state in _states.Values) if (state.Highlighter is not null) state.Highlighter.Foreground = ThemeSwatch.For("AccentTextFillColorPrimaryBrush"); };
        root.SizeChanged += (_, _) => HideTip();
        // The id is read before HideTip clears _activeId.
        tip.ActionButtonClick += (_, _) => { var id = _activeId; HideTip(); if (id is not null) _navigation.OpenWikiTopic(id); };
    }
    private WikiTermMatcher NewMatcher() => new(_wiki.Repository.Topics, _wiki.Repository.Language);
    private void QueueScan()
    {
        // _scanQueued merges repeated requests into one enqueued scan. The flag is reset inside
        // the callback, and the mode is checked again there because it may have been switched off
        // meanwhile.
        if (_scanQueued || !_mode.Enabled) return;
        _scanQueued = true;
        UiThread.Enqueue(() => { _scanQueued = false; if (_mode.Enabled) Scan(); });
    }
    private void Scan()
    {
        if (_frame.Content is not DependencyObject page) return;
        foreach (var text in TextBlocks(page))
        {
            // Labels that already have a State are skipped, so repeated scans only hook newly
            // appeared text.
            if (!IsAppText(text) || _states.ContainsKey(text)) continue;
            var state = new State(text);
            _states.Add(text, state);
            // The returned token is kept so ClearPage can unregister the callback.
            state.TextCallback = text.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => Update(state));
            text.PointerMoved += OnPointerMoved;
            text.PointerExited += OnPointerExited;
            text.Tapped += OnTapped;
            Update(state);
        }
        foreach (var scroll in ScrollViews(page))
            if (_scrolls.Add(scroll)) scroll.ViewChanged += OnScrollChanged;
        // Diagnostic output is written once per page, only when the variable equals "1" and some
        // label has a match with at least one visible rectangle.
        if (!_verifyLogged && Environment.GetEnvironmentVariable("TORBETEC_VERIFY_WIKI_TEXT_LAYOUT") == "1" &&
            _states.Values.FirstOrDefault(state => state.Matches.Count > 0 && LineRects(state.Text, state.Matches[0]).Count > 0) is { } first)
        { var m = first.Matches[0]; var r = LineRects(first.Text, m)[0]; _log.Write(Microsoft.Extensions.Logging.LogLevel.Information, $"Wiki app text: labels={_states.Count}, marked={_states.Values.Sum(s => s.Matches.Count)}, first='{m.Text}' ({m.TopicId})@{r.X:0.#},{r.Y:0.#} {r.Width:0.#}x{r.Height:0.#}."); _verifyLogged = true; }
    }
    /// <summary>
    /// Depth-first, parent before children, produced lazily through nested iterators.
    /// </summary>
    private static IEnumerable<TextBlock> TextBlocks(DependencyObject root)
    {
        if (root is TextBlock text) yield return text;
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in TextBlocks(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i))) yield return child;
    }
    private static IEnumerable<ScrollViewer> ScrollViews(DependencyObject root)
    {
        if (root is ScrollViewer viewer) yield return viewer;
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in ScrollViews(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i))) yield return child;
    }
    /// <summary>
    /// A label qualifies only if it has at least 4 characters, does not use the page title or
    /// subtitle style, has no button, list item or navigation item ancestor, and its text equals
    /// the current localised string for its first "Text=" key in LiveStrings. Labels with no such
    /// key are rejected, so text that was edited away from its localised value loses its marks on
    /// the next Update.
    /// </summary>
    private static bool IsAppText(TextBlock text)
    {
        if (text.Text.Length < 4) return false;
        var resources = Microsoft.UI.Xaml.Application.Current.Resources;
        if (ReferenceEquals(text.Style, resources["PageTitleStyle"]) || ReferenceEquals(text.Style, resources["PageSubtitleStyle"])) return false;
        for (var parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(text); parent is not null; parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(parent))
            if (parent is ButtonBase or ListViewItem or NavigationViewItem) return false;
        foreach (var key in LiveStrings.GetKeys(text).Split(';', StringSplitOptions.RemoveEmptyEntries))
            if (key.StartsWith("Text=", StringComparison.Ordinal)) return string.Equals(text.Text, LanguageService.Get(key[5..]), StringComparison.Ordinal);
        return false;
    }
    /// <summary>
    /// Clearing first keeps repeated calls from stacking highlighters. When the mode is off or the
    /// label no longer qualifies, the label is left unmarked with no matches.
    /// </summary>
    private void Update(State state)
    {
        ClearHighlight(state);
        if (!_mode.Enabled || !IsAppText(state.Text)) return;
        // Only the first match per topic is kept: matches for topics A, B, A become A, B, so a
        // repeated term is marked once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        state.Matches = _matcher.FindMatches(state.Text.Text).Where(match => seen.Add(match.TopicId)).ToArray();
        if (state.Matches.Count == 0) return;
        // The transparent background leaves only the accent text colour as the mark.
        var highlighter = new TextHighlighter { Background = new SolidColorBrush(Colors.Transparent), Foreground = ThemeSwatch.For("AccentTextFillColorPrimaryBrush") };
        foreach (var match in state.Matches) highlighter.Ranges.Add(new TextRange { StartIndex = match.StartIndex, Length = match.Length });
        state.Text.TextHighlighters.Add(highlighter); state.Highlighter = highlighter;
    }
    private static void ClearHighlight(State state)
    {
        if (state.Highlighter is not null) state.Text.TextHighlighters.Remove(state.Highlighter);
        state.Highlighter = null; state.Matches = Array.Empty<WikiTermMatcher.TermMatch>();
    }
    /// <summary>
    /// Undoes everything Scan attached (highlights, text callback, pointer and tap handlers, scroll
    /// handlers) so no State outlives its page.
    /// </summary>
    private void ClearPage()
    {
        HideTip();
        foreach (var state in _states.Values)
        {
            ClearHighlight(state);
            state.Text.UnregisterPropertyChangedCallback(TextBlock.TextProperty, state.TextCallback);
            state.Text.PointerMoved -= OnPointerMoved;
            state.Text.PointerExited -= OnPointerExited;
            state.Text.Tapped -= OnTapped;
        }
        _states.Clear();
        foreach (var scroll in _scrolls) scroll.ViewChanged -= OnScrollChanged;
        // Resetting lets the next LayoutUpdated scan immediately and lets the diagnostic log again
        // for the new page.
        _scrolls.Clear(); _nextScanTick = 0; _verifyLogged = false;
    }
    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // Events from blocks without a State are ignored, for example when they arrive after
        // ClearPage.
        if (!_mode.Enabled || sender is not TextBlock text || !_states.TryGetValue(text, out var state)) return;
        var point = e.GetCurrentPoint(_anchorLayer).Position;
        (WikiTermMatcher.TermMatch Match, Rect Bounds)? hit = FindHit(state, point);
        if (hit is null) { CancelHover(); return; }
        // While the pointer stays on the same term, the pending timer keeps running. Moving to
        // another term restarts the 320 ms delay.
        if (_hoverId == hit.Value.Match.TopicId) return;
        CancelHover();
        _hoverId = hit.Value.Match.TopicId;
        var source = new CancellationTokenSource(); _hoverDelay = source;
        // Not awaited; a later CancelHover stops it through the token.
        _ = ShowAfterDelayAsync(hit.Value.Match.TopicId, hit.Value.Bounds, source.Token);
    }
    private void OnPointerExited(object sender, PointerRoutedEventArgs e) => CancelHover();
    private void OnScrollChanged(object? sender, ScrollViewerViewChangedEventArgs e) => HideTip();
    private void OnTapped(object sender, TappedRoutedEventArgs e)
    {
        if (!_mode.Enabled || sender is not TextBlock text || !_states.TryGetValue(text, out var state)) return;
        // A tap skips the delay, opens the tip at once and marks the event handled.
        if (FindHit(state, e.GetPosition(_anchorLayer)) is not { } hit) return;
        CancelHover(); ShowTip(hit.Match.TopicId, hit.Bounds); e.Handled = true;
    }
    /// <summary>
    /// Returns the first match, in match order, whose padded line rectangle contains the point,
    /// with edges counting as inside.
    /// </summary>
    private (WikiTermMatcher.TermMatch Match, Rect Bounds)? FindHit(State state, Point point)
    {
        foreach (var match in state.Matches)
            foreach (var rect in LineRects(state.Text, match))
                if (point.X >= rect.X && point.X <= rect.Right && point.Y >= rect.Y && point.Y <= rect.Bottom) return (match, rect);
        return null;
    }
    /// <summary>
    /// Reads the caret rectangle at each offset from the match start, up to min(128, length). Each
    /// pair of consecutive carets on the same line (Y within 2 px) more than 0.25 px apart yields a
    /// span, transformed into anchor-layer coordinates. A wrap makes Y jump, so no span crosses
    /// lines. The spans are then sorted by line and X, merged and padded.
    /// </summary>
    private IReadOnlyList<Rect> LineRects(TextBlock text, WikiTermMatcher.TermMatch match)
    {
        // An unloaded label yields no rectangles, so it cannot be hit or logged.
        if (!text.IsLoaded) return Array.Empty<Rect>();
        var start = text.ContentStart.GetPositionAtOffset(match.StartIndex, LogicalDirection.Forward);
        if (start is null) return Array.Empty<Rect>();
        var paintedLength = Math.Min(128, match.Length);
        var raw = new List<Rect>(paintedLength);
        Rect? previous = null;
        // The bound is inclusive so the caret after the last character supplies that character's
        // right edge: a length of 3 reads carets 0 to 3 and yields three spans.
        for (var offset = 0; offset <= paintedLength; offset++)
        {
            var position = start.GetPositionAtOffset(offset, LogicalDirection.Forward);
            if (position is null) break;
            var caret = position.GetCharacterRect(LogicalDirection.Forward);
            // Pairs with non-finite X, or with too little horizontal gap, are skipped, as are
            // spans whose transformed bounds have no area.
            if (previous is { } old && Math.Abs(old.Y - caret.Y) < 2 && double.IsFinite(old.X) && double.IsFinite(caret.X) && Math.Abs(caret.X - old.X) > .25 &&
                new Rect(Math.Min(old.X, caret.X), Math.Min(old.Y, caret.Y), Math.Abs(caret.X - old.X), Math.Max(old.Height, caret.Height))
                    is var span && text.TransformToVisual(_anchorLayer).TransformBounds(span) is var visible && visible.Width > 0 && visible.Height > 0)
                raw.Add(visible);
            previous = caret;
        }
        if (raw.Count == 0) return Array.Empty<Rect>();
        // Y values within 2 px count as one line and are ordered by X; otherwise the rectangles
        // are ordered by Y.
        raw.Sort((left, right) => Math.Abs(left.Y - right.Y) < 2 ? left.X.CompareTo(right.X) : left.Y.CompareTo(right.Y));
        var merged = new List<Rect>();
        var current = raw[0];
        foreach (var rect in raw.Skip(1))
        {
            // A span on the same line that starts at most 4 px past the current right edge is
            // merged. For example, a current rectangle with X 10 and Right 30 absorbs a span at X
            // 32, because 32 <= 34.
            if (Math.Abs(rect.Y - current.Y) < 2 && rect.X <= current.Right + 4)
                current = new Rect(current.X, Math.Min(current.Y, rect.Y), Math.Max(current.Right, rect.Right) - current.X, Math.Max(current.Bottom, rect.Bottom) - Math.Min(current.Y, rect.Y));
            else { merged.Add(Pad(current)); current = rect; }
        }
        merged.Add(Pad(current));
        return merged;
    }
    /// <summary>
    /// Grows the rectangle 2 px left and right and 1 px up and down, clamped at 0. For example,
    /// (10, 5, 20×14) becomes (8, 4, 24×16).
    /// </summary>
    private static Rect Pad(Rect rect) => new(Math.Max(0, rect.X - 2), Math.Max(0, rect.Y - 1), rect.Width + 4, rect.Height + 2);
    private async Task ShowAfterDelayAsync(string id, Rect bounds, CancellationToken token)
    {
        // After 320 ms the tip opens only if this hover is still current and the mode is still on.
        // A cancelled delay throws, and the catch absorbs it.
        try { await Task.Delay(320, token); if (!token.IsCancellationRequested && _hoverId == id && _mode.Enabled) ShowTip(id, bounds); }
        catch (TaskCanceledException) { }
    }
    private void ShowTip(string id, Rect bounds)
    {
        var topic = _wiki.Repository.Find(id); if (topic is null) return;
        // The tip is closed first, and layout is updated before reopening, so it opens against the
        // anchor's new position and size.
        _tip.IsOpen = false;
        _activeId = id; _tip.Title = topic.Title; _tip.Subtitle = topic.Summary;
        // The anchor is at least 1 px in each direction even for empty bounds.
        _anchor.Width = Math.Max(1, bounds.Width); _anchor.Height = Math.Max(1, bounds.Height);
        Canvas.SetLeft(_anchor, bounds.X); Canvas.SetTop(_anchor, bounds.Y); _root.UpdateLayout(); _tip.IsOpen = true;
    }
    private void CancelHover()
    { _hoverDelay?.Cancel(); _hoverDelay?.Dispose(); _hoverDelay = null; _hoverId = null; }
    /// <summary>
    /// Clearing _activeId makes a later action-button click do nothing.
    /// </summary>
    private void HideTip() { CancelHover(); _tip.IsOpen = false; _activeId = null; }
    private sealed class State
    {
        public State(TextBlock text) { Text = text; Matches = Array.Empty<WikiTermMatcher.TermMatch>(); }
        public TextBlock Text { get; }
        /// <summary>
        /// The token from RegisterPropertyChangedCallback, needed to unregister the callback.
        /// </summary>
        public long TextCallback { get; set; }
        public TextHighlighter? Highlighter { get; set; }
        public IReadOnlyList<WikiTermMatcher.TermMatch> Matches { get; set; }
    }
}
