/*
 * A WinUI page that shows a contents list of learning chapters, a reader for one chapter at a
 * time, and wiki tips over terms matched in the chapter text. Control reaches Open from the
 * contents list, the resume button, the onboarding card, links inside chapters and the previous
 * and next buttons; Open records the chapter with the learn service, renders it through the shared
 * ChapterRenderer, builds the outline and queues RebuildWikiHits for after layout. Wiki hovering
 * works on rectangles: each rendered link is measured into per-line boxes in WikiTextSurface
 * coordinates, pointer moves hit-test those boxes, and ShowWikiTip runs after a 320 ms delay. The
 * wiki tip and the Toerken guide tip are never open together, because each opening path closes the
 * other first. OnboardingRow turns an onboarding step into the display fields of one row on the
 * onboarding card.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core;
using TORBETEC.Core.Learn;
using TORBETEC.Core.Localisation;
using System.Collections.ObjectModel;

namespace TORBETEC.App.Views;

public sealed partial class LearnPage : Page
{
    private readonly LearnService _learn;
    private readonly NavigationService _navigation;
    private readonly OnboardingService _onboarding;
    private readonly ToerkenGuideService _toerken;
    private readonly Services.WikiService _wiki;
    private readonly Services.WikiModeService _wikiMode;
    private readonly AppLog _log;
    private readonly ChapterRenderer _renderer = new();
    private readonly Views.Playgrounds.PlaygroundHost _playgrounds;
    /// <summary>
    /// Bound as ChapterList's ItemsSource in the constructor and then only cleared and refilled by
    /// RefreshContents, so the binding never has to be replaced.
    /// </summary>
    private readonly ObservableCollection<ChapterCard> _cards = new();
    /// <summary>
    /// Null while the contents view shows; Open sets it and ShowContents clears it, and most reader
    /// handlers return early when it is null.
    /// </summary>
    private Chapter? _current;
    private OnboardingStep? _nextOnboardingStep;
    /// <summary>
    /// Hit boxes in WikiTextSurface coordinates, one per line fragment, so a term that wraps onto
    /// two lines gives two entries with the same Id.
    /// </summary>
    private readonly List<WikiHit> _wikiHits = new();
    /// <summary>
    /// Pending hover delay; CancelWikiHover cancels, disposes and clears it before any new delay
    /// starts.
    /// </summary>
    private CancellationTokenSource? _wikiHoverDelay;
    /// <summary>
    /// Id of the term under the pointer, pending or shown, so that repeated moves inside the same
    /// term do not restart the delay.
    /// </summary>
    private string? _wikiHoverId;
    /// <summary>
    /// Topic of the open wiki tip; OnWikiTipOpen reads it to navigate.
    /// </summary>
    private string? _activeWikiId;
    /// <summary>
    /// Keeps the diagnostic probe to one opening per page instance.
    /// </summary>
    private bool _wikiVerifyShown;
    /// <summary>
    /// Horizontal shift, in DIPs, applied to the guide tip's tail polygon.
    /// </summary>
    private const double ToerkenTipTailInset = 8;
    /// <summary>
    /// Language the page last rendered in; empty until the first Loaded, so the first load does not
    /// count as a language change.
    /// </summary>
    private string _pageLanguage = "";

    /// <summary>
    /// Re-renders the open chapter with or without wiki links while keeping the reading position.
    /// </summary>
    private void OnWikiModeChanged(object? sender, bool enabled)
    {
        CloseWikiTip();
        _renderer.WikiModeEnabled = enabled;
        if (_current is not { } chapter) return;
        // Captured before Render, because rendering replaces the content and the scroll offset
        // would otherwise be lost.
        var oldScroll = ReaderScroller.VerticalOffset;
        _renderer.Render(ChapterBody, chapter.Blocks, chapter.Id == "visual-explorer");
        // Queued so it runs after the new content has been laid out; the old hit boxes belonged to
        // the elements that were just discarded.
        DispatcherQueue.TryEnqueue(() =>
        {
            ReaderScroller.ChangeView(null, oldScroll, null, disableAnimation: true);
            RebuildWikiHits();
        });
    }

    /// <summary>
    /// A resize reflows the lines, so every stored box is stale; the rebuild is queued to run once
    /// the new layout exists.
    /// </summary>
    private void OnWikiTextSurfaceSizeChanged(object sender, SizeChangedEventArgs e) =>
        DispatcherQueue.TryEnqueue(RebuildWikiHits);

    /// <summary>
    /// Recomputes _wikiHits from the renderer's wiki links. The list is always cleared first, so
    /// with wiki mode off, no chapter or an unloaded surface it stays empty and pointer moves do
    /// nothing.
    /// </summary>
    private void RebuildWikiHits()
    {
        // Setting this environment variable to "1" turns on diagnostic logging and a one-time tip
        // probe; without it the method only builds the hit list.
        var verifyWikiTip =
            Environment.GetEnvironmentVariable("TORBETEC_VERIFY_WIKI_TIP_LAYOUT") == "1";
        if (verifyWikiTip)
        {
            _log.Write(
                Microsoft.Extensions.Logging.LogLevel.Information,
                $"Wiki geometry preflight: mode={_wikiMode.Enabled}, links={_renderer.WikiLinks.Count}, " +
                $"loaded={WikiTextSurface.IsLoaded}, chapter={_current?.Id ?? "none"}.");
        }

        _wikiHits.Clear();
        if (!_wikiMode.Enabled || _current is null || !WikiTextSurface.IsLoaded) return;
        foreach (var anchor in _renderer.WikiLinks)
        {
            // Links whose id the repository does not know, or whose host element is not loaded
            // yet, get no boxes and so cannot be hovered.
            if (_wiki.Repository.Find(anchor.Id) is null || !anchor.Host.IsLoaded)
            {
                if (verifyWikiTip)
                {
                    _log.Write(Microsoft.Extensions.Logging.LogLevel.Warning,
                        $"Wiki geometry skipped '{anchor.Id}': known={_wiki.Repository.Find(anchor.Id) is not null}, loaded={anchor.Host.IsLoaded}.");
                }
                continue;
            }
            if (verifyWikiTip)
            {
                _log.Write(Microsoft.Extensions.Logging.LogLevel.Information,
                    $"Wiki geometry anchor '{anchor.Id}': offsets={anchor.Link.ContentStart.Offset}..{anchor.Link.ContentEnd.Offset}, text='{anchor.Text}'.");
            }

            foreach (var bounds in LinkLineRects(anchor))
                _wikiHits.Add(new(anchor.Id, bounds));
        }

        if (verifyWikiTip)
        {
            _log.Write(
                Microsoft.Extensions.Logging.LogLevel.Information,
                $"Wiki mode rendered {_wikiHits.Count} term rectangles in chapter '{_current.Id}'" +
                (_wikiHits.FirstOrDefault() is { } firstForLog
                    ? $"; first={firstForLog.Id}@{firstForLog.Bounds.X:0.#},{firstForLog.Bounds.Y:0.#} {firstForLog.Bounds.Width:0.#}x{firstForLog.Bounds.Height:0.#}."
                    : "."));
        }

        // The probe opens the tip for the first hit once, queued so it runs after the current
        // layout work.
        if (verifyWikiTip && !_wikiVerifyShown &&
            _wikiHits.FirstOrDefault() is { } firstHit)
        {
            _wikiVerifyShown = true;
            DispatcherQueue.TryEnqueue(() =>
            {
                ShowWikiTip(firstHit);
                _log.Write(
                    Microsoft.Extensions.Logging.LogLevel.Information,
                    $"Wiki tip probe opened={WikiTip.IsOpen}, topic='{firstHit.Id}', " +
                    $"anchor={firstHit.Bounds.Width:0.#}x{firstHit.Bounds.Height:0.#}.");
            });
        }
    }

    /// <summary>
    /// Measures a hyperlink's text as one rectangle per visual line. It walks the text positions
    /// from the link start and reads each character rectangle; two neighbouring positions on the
    /// same row (Y within 2) whose X differs by more than 0.25 give a span between them, which is
    /// mapped into WikiTextSurface coordinates. The spans are then sorted and merged row by row and
    /// padded.
    /// </summary>
    private IReadOnlyList<Windows.Foundation.Rect> LinkLineRects(ChapterRenderer.WikiInlineAnchor anchor)
    {
        var start = anchor.Link.ContentStart;
        var end = anchor.Link.ContentEnd;
        // At most 128 characters are measured, and a zero or negative length returns no boxes.
        // Example: offsets 10 to 15 give count 5, so the loop reads positions 0 to 5, six
        // positions and at most five spans.
        var count = Math.Min(128, Math.Max(0, end.Offset - start.Offset));
        if (count == 0) return Array.Empty<Windows.Foundation.Rect>();

        var characters = new List<Windows.Foundation.Rect>(count);
        Windows.Foundation.Rect? previous = null;
        for (var offset = 0; offset <= count; offset++)
        {
            var position = start.GetPositionAtOffset(offset, LogicalDirection.Forward);
            if (position is null || position.Offset > end.Offset) break;
            var rect = position.GetCharacterRect(LogicalDirection.Forward);
            // A step to a new line changes Y by 2 or more and yields no span, so the jump from the
            // end of one line to the start of the next is never counted as width.
            if (previous is { } p && Math.Abs(p.Y - rect.Y) < 2 &&
                double.IsFinite(p.X) && double.IsFinite(rect.X) && Math.Abs(rect.X - p.X) > 0.25)
            {
                var line = new Windows.Foundation.Rect(
                    Math.Min(p.X, rect.X),
                    Math.Min(p.Y, rect.Y),
                    Math.Abs(rect.X - p.X),
                    Math.Max(p.Height, rect.Height));
                // Mapping each span here lets the boxes be compared directly with pointer
                // positions taken relative to WikiTextSurface.
                var mapped = anchor.Host.TransformToVisual(WikiTextSurface).TransformBounds(line);
                if (mapped.Width > 0 && mapped.Height > 0) characters.Add(mapped);
            }
            previous = rect;
        }
        if (characters.Count == 0) return Array.Empty<Windows.Foundation.Rect>();

        // Rows whose Y values differ by less than 2 count as the same row and are ordered by X;
        // other rows are ordered top to bottom.
        characters.Sort((left, right) =>
        {
            var vertical = left.Y.CompareTo(right.Y);
            return Math.Abs(left.Y - right.Y) < 2 ? left.X.CompareTo(right.X) : vertical;
        });

        var lines = new List<Windows.Foundation.Rect>();
        var current = characters[0];
        foreach (var next in characters.Skip(1))
        {
            // Spans merge when they share a row and the next one starts no more than 4 past the
            // current right edge. Example: current X=10, width 20 (right 30) and next X=33, width
            // 8 merge into X=10, width 31; a next span at X=40 starts a new line instead.
            if (Math.Abs(next.Y - current.Y) < 2 && next.X <= current.Right + 4)
            {
                var right = Math.Max(current.Right, next.Right);
                current = new(
                    current.X,
                    Math.Min(current.Y, next.Y),
                    right - current.X,
                    Math.Max(current.Bottom, next.Bottom) - Math.Min(current.Y, next.Y));
            }
            else
            {
                lines.Add(Pad(current));
                current = next;
            }
        }
        lines.Add(Pad(current));
        return lines;
    }

    /// <summary>
    /// Grows a box by 2 on each side and 1 above and below, clamping X and Y at 0; the width still
    /// grows by 4 when X is clamped, so X=1 becomes 0 and the right edge moves out by 3.
    /// </summary>
    private static Windows.Foundation.Rect Pad(Windows.Foundation.Rect rectangle) =>
        new(Math.Max(0, rectangle.X - 2), Math.Max(0, rectangle.Y - 1), rectangle.Width + 4, rectangle.Height + 2);

    /// <summary>
    /// The first box containing the pointer wins. Leaving every box cancels the pending hover,
    /// staying on the same term leaves its delay running, and a new term cancels the old delay
    /// before starting its own.
    /// </summary>
    private void OnWikiPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_wikiMode.Enabled || _wikiHits.Count == 0) return;
        var point = e.GetCurrentPoint(WikiTextSurface).Position;
        var hit = _wikiHits.FirstOrDefault(candidate => Contains(candidate.Bounds, point));
        if (hit is null) { CancelWikiHover(); return; }
        if (hit.Id == _wikiHoverId) return;

        CancelWikiHover();
        _wikiHoverId = hit.Id;
        _wikiHoverDelay = new CancellationTokenSource();
        _ = ShowWikiAfterDelayAsync(hit, _wikiHoverDelay.Token);
    }

    /// <summary>
    /// Edges count as inside.
    /// </summary>
    private static bool Contains(Windows.Foundation.Rect rectangle, Windows.Foundation.Point point) =>
        point.X >= rectangle.X && point.X <= rectangle.Right && point.Y >= rectangle.Y && point.Y <= rectangle.Bottom;

    /// <summary>
    /// Cancelling the token makes Task.Delay throw TaskCanceledException, which is swallowed. The
    /// checks after the delay stop a tip from opening if the hovered term changed or wiki mode was
    /// turned off in the meantime.
    /// </summary>
    private async Task ShowWikiAfterDelayAsync(WikiHit hit, CancellationToken token)
    {
        try
        {
            await Task.Delay(320, token);
            if (!token.IsCancellationRequested && _wikiHoverId == hit.Id && _wikiMode.Enabled)
                ShowWikiTip(hit);
        }
        catch (TaskCanceledException) { }
    }

    private void OnWikiPointerExited(object sender, PointerRoutedEventArgs e) => CancelWikiHover();

    /// <summary>
    /// The tip's anchor is placed from the box measured when the tip opened, so any scroll or zoom
    /// change closes the tip.
    /// </summary>
    private void OnWikiReaderViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
    {
        if (WikiTip.IsOpen) CloseWikiTip();
    }

    /// <summary>
    /// Used by in-chapter wiki requests. Hits are rebuilt synchronously first so the lookup uses
    /// the current layout; if no hit has that id, nothing opens.
    /// </summary>
    private void OpenWikiTipForId(string id)
    {
        if (!_wikiMode.Enabled) return;
        RebuildWikiHits();
        var hit = _wikiHits.FirstOrDefault(candidate => candidate.Id == id);
        if (hit is not null) ShowWikiTip(hit);
    }

    /// <summary>
    /// Unknown topic ids return before anything is closed. Otherwise the guide tip and any open
    /// wiki tip are closed, and an invisible anchor of at least 1x1 is sized and placed on the
    /// Canvas over the term; UpdateLayout runs before IsOpen so the tip positions itself against
    /// the moved anchor.
    /// </summary>
    private void ShowWikiTip(WikiHit hit)
    {
        if (_wiki.Repository.Find(hit.Id) is not { } topic) return;
        _toerken.Hide();
        ToerkenTip.IsOpen = false;
        WikiTip.IsOpen = false;
        _activeWikiId = topic.Id;
        WikiTip.Title = topic.Title;
        WikiTip.Subtitle = topic.Summary;
        WikiTipAnchor.Width = Math.Max(1, hit.Bounds.Width);
        WikiTipAnchor.Height = Math.Max(1, hit.Bounds.Height);
        Canvas.SetLeft(WikiTipAnchor, hit.Bounds.X);
        Canvas.SetTop(WikiTipAnchor, hit.Bounds.Y);
        WikiTextSurface.UpdateLayout();
        WikiTip.IsOpen = true;
    }

    /// <summary>
    /// The id is read before CloseWikiTip clears _activeWikiId.
    /// </summary>
    private void OnWikiTipOpen(TeachingTip sender, object args)
    {
        var id = _activeWikiId;
        CloseWikiTip();
        if (id is not null) _navigation.OpenWikiTopic(id);
    }

    /// <summary>
    /// Both ids are cleared, so the next move onto the same term starts a fresh delay.
    /// </summary>
    private void CancelWikiHover()
    {
        _wikiHoverDelay?.Cancel();
        _wikiHoverDelay?.Dispose();
        _wikiHoverDelay = null; _wikiHoverId = null;
    }

    private void CloseWikiTip()
    {
        CancelWikiHover(); WikiTip.IsOpen = false; _activeWikiId = null;
    }

    /// <summary>
    /// Resolves the services from App.Services and connects the renderer's events. Chapter links go
    /// to Open, page tags to navigation, concepts to the explorer window, wiki ids to
    /// OpenWikiTipForId and playground requests to the playground host. The wiki matcher is built
    /// from the repository's current topics and language; RefreshLanguage builds it again.
    /// </summary>
    public LearnPage()
    {
        InitializeComponent();
        PageSession.Keep(this);
        _learn = App.Services.GetRequiredService<LearnService>();
        _navigation = App.Services.GetRequiredService<NavigationService>();
        _onboarding = App.Services.GetRequiredService<OnboardingService>();
        _toerken = App.Services.GetRequiredService<ToerkenGuideService>();
        _wiki = App.Services.GetRequiredService<Services.WikiService>();
        _wikiMode = App.Services.GetRequiredService<Services.WikiModeService>();
        _renderer.WikiModeEnabled = _wikiMode.Enabled;
        _renderer.WikiMatcher = new TORBETEC.Core.Wiki.WikiTermMatcher(_wiki.Repository.Topics, _wiki.Repository.Language);
        _wikiMode.Changed += OnWikiModeChanged;
        _log = App.Services.GetRequiredService<AppLog>();
        _toerken.Hidden += (_, _) => ToerkenTip.IsOpen = false;
        _learn.ContentUpdateChanged += (_, _) => RefreshContentUpdateNotice();

        ChapterList.ItemsSource = _cards;
        _renderer.ChapterRequested += (_, id) => Open(_learn.Find(id));
        _renderer.PageRequested += (_, tag) => _navigation.Navigate(tag);
        _renderer.ExplorerRequested += (_, concept) => App.Services.GetRequiredService<ExplorerWindowService>().Open(concept);
        _renderer.WikiRequested += (_, id) => OpenWikiTipForId(id);
        _playgrounds = App.Services.GetRequiredService<Views.Playgrounds.PlaygroundHost>();
        _playgrounds.PageRequested += (_, tag) => _navigation.Navigate(tag);
        _renderer.PlaygroundRequested += _playgrounds.Handle;

        // OnLoaded detaches itself after its first run, while the handler below runs on every
        // load.
        Loaded += OnLoaded;
        Unloaded += (_, _) => { ToerkenTip.IsOpen = false; CloseWikiTip(); _toerken.Hide(); };
        // On later loads, a changed language leads to a full RefreshLanguage; otherwise the
        // remembered chapter is reopened when a heading anchor is pending or it differs from the
        // chapter on screen.
        Loaded += (_, _) =>
        {
            // After a language change the chapter prose must be re-rendered.
            if (_pageLanguage.Length > 0 && _pageLanguage != _strings.Language) RefreshLanguage();
            else if (_learn.PendingAnchor is not null ||
                     _learn.Progress.LastChapter != _current?.Id)
                Open(_learn.Find(_learn.Progress.LastChapter));
            // Recorded after the check so the next load compares against the language just shown.
            _pageLanguage = _strings.Language;
        };
    }

    /// <summary>
    /// Read on each use, so it always reflects the current language.
    /// </summary>
    private StringCatalogue _strings => LanguageService.Current.Strings;

    /// <summary>
    /// Runs once per construction: render the contents and reopen the last
    /// chapter, then show the onboarding card.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoaded;

        // The remembered chapter opens only if it exists and is ready; otherwise the contents view
        // shows.
        var requested = _learn.Find(_learn.Progress.LastChapter);
        RefreshContents();
        RefreshContentUpdateNotice();

        if (requested is { IsReady: true }) Open(requested);
        else ShowContents();
        await ShowOnboardingAsync();
    }

    // ---- language ----

    /// <summary>
    /// Re-render everything. Called when the catalogue language changes.
    /// </summary>
    public void RefreshLanguage()
    {
        CloseWikiTip();
        _renderer.WikiMatcher = new TORBETEC.Core.Wiki.WikiTermMatcher(_wiki.Repository.Topics, _wiki.Repository.Language);
        _pageLanguage = _strings.Language;
        // Taken before the refresh, so the same chapter can be looked up again in the catalogue.
        var open = _learn.Progress.LastChapter;
        RefreshContents();
        RefreshContentUpdateNotice();
        // Re-open rather than re-render, so the chapter comes from the
        // current catalogue.
        if (open is not null) Open(_learn.Find(open));
    }

    // ---- onboarding ----

    /// <summary>
    /// Show the onboarding card, or hide it once there is nothing useful to
    /// say.
    /// </summary>
    private async Task ShowOnboardingAsync()
    {
        // The next step is kept so the guide can point at the onboarding card later.
        var plan = await _onboarding.RefreshAsync();
        var next = plan.Next;
        _nextOnboardingStep = next;

        // When the plan is not worth showing, the card collapses, but the diagnostic guide can
        // still run.
        if (!plan.WorthShowing)
        {
            OnboardingCard.Visibility = Visibility.Collapsed;
            ShowVerificationGuideIfRequested();
            return;
        }

        OnboardingSummary.Text = plan.Complete
            ? _strings["Onboarding.Complete"]
            : _strings.Format("Onboarding.Summary", plan.DoneCount, plan.Steps.Count);
        OnboardingProgress.Value = plan.Fraction;
        OnboardingSteps.ItemsSource = plan.Steps
            .Select(step => OnboardingRow.From(step, step == next, _strings))
            .ToList();

        // With no next step, the button shows the done text and is disabled; otherwise its Tag
        // carries the step's page tag for OnOnboardingNext.
        OnboardingNextButton.Content = next is null
            ? _strings["Learn.Onboarding.Done"]
            : _strings[OnboardingKeys.For(next.Id, "Title")];
        OnboardingNextButton.Tag = next?.PageTag;
        OnboardingNextButton.IsEnabled = next is not null;

        OnboardingCard.Visibility = Visibility.Visible;
        ShowVerificationGuideIfRequested();
    }

    /// <summary>
    /// Diagnostic path gated by environment variables: it opens the guide, and in the reuse variant
    /// hides it and opens it again after 100 ms.
    /// </summary>
    private async void ShowVerificationGuideIfRequested()
    {
        if (Environment.GetEnvironmentVariable("TORBETEC_VERIFY_TOERKEN_GUIDE") == "1")
        {
            await ShowToerkenGuideAsync();
            if (Environment.GetEnvironmentVariable("TORBETEC_VERIFY_TOERKEN_REUSE") == "1")
            {
                _toerken.Hide();
                await Task.Delay(100);
                await ShowToerkenGuideAsync();
            }
        }
    }

    /// <summary>
    /// Picks one target in priority order: in the reader, the read toggle if the chapter is unread
    /// or the back button if it is read; otherwise a visible onboarding card with a next step;
    /// otherwise the resume button when there is a chapter to resume; otherwise the chapter list.
    /// The tip is then placed, its tail shifted, and the guide service pointed at the same target.
    /// </summary>
    public async Task ShowToerkenGuideAsync()
    {
        CloseWikiTip();
        _toerken.Hide();
        // Guide might only see available elements: reader state or an
        // actionable onboarding card, then the catalogue.
        FrameworkElement target;
        string message;
        if (ReaderView.Visibility == Visibility.Visible &&
            _current is { } current)
        {
            var read = _learn.Progress.IsRead(current.Id);
            target = read ? BackToContentsButton : ReadToggle;
            message = _strings[read
                ? "Toerken.Guide.ReaderRead"
                : "Toerken.Guide.ReaderUnread"];
        }
        else if (_nextOnboardingStep is { } next &&
                 OnboardingCard.Visibility == Visibility.Visible)
        {
            target = OnboardingNextButton;
            var title = _strings[OnboardingKeys.For(next.Id, "Title")];
            var why = _strings[OnboardingKeys.For(next.Id, "Why")];
            message = _strings.Format("Toerken.Guide.Next", title, why);
        }
        else if (_learn.Resume() is { } resume)
        {
            target = ResumeButton;
            message = _strings.Format("Toerken.Guide.Resume", resume.Title, resume.Summary);
        }
        else
        {
            target = ChapterList;
            message = _strings["Toerken.Guide.Revisit"];
        }

        ToerkenTip.Target = target;
        ToerkenTip.PreferredPlacement = TipPlacementInside(target);
        ToerkenTip.Title = _strings["Toerken.Guide.Title"];
        ToerkenTip.Subtitle = message;
        ToerkenTip.IsOpen = true;
        await AdjustTeachingTipTailAsync();
        await _toerken.PointAtAsync(target, ToerkenTip);
    }

    /// <summary>
    /// Tries up to 10 times, 50 ms apart, about half a second in all; it stops early if the tip is
    /// closed and logs a warning if the tail never appears.
    /// </summary>
    private async Task AdjustTeachingTipTailAsync()
    {
        // The returned presenter is not ready yet on the first layout pass.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            await Task.Delay(50);
            if (!ToerkenTip.IsOpen) return;
            if (AdjustTeachingTipTail()) return;
        }
        _log.Write(Microsoft.Extensions.Logging.LogLevel.Warning,
            "The Toerken TeachingTip tail could not be adjusted.");
    }

    /// <summary>
    /// Looks for a Polygon named "TailPolygon" first in the tip's own visual tree and then in the
    /// open popups of this XamlRoot. Left placements shift it left by 8, right placements shift it
    /// right by 8, and the rest leave it in place. It returns true only once the transform is set.
    /// </summary>
    private bool AdjustTeachingTipTail()
    {
        var tail = FindNamedDescendant<Polygon>(ToerkenTip, "TailPolygon");
        if (tail is null)
        {
            if (XamlRoot is { } xamlRoot)
            {
                foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot))
                {
                    tail = FindNamedDescendant<Polygon>(popup.Child, "TailPolygon");
                    if (tail is not null) break;
                }
            }
        }
        if (tail is null) return false;

        var delta = ToerkenTip.PreferredPlacement switch
        {
            TeachingTipPlacementMode.TopLeft or TeachingTipPlacementMode.BottomLeft =>
                -ToerkenTipTailInset,
            TeachingTipPlacementMode.TopRight or TeachingTipPlacementMode.BottomRight =>
                ToerkenTipTailInset,
            _ => 0.0,
        };
        tail.RenderTransform = new TranslateTransform { X = delta };
        if (Environment.GetEnvironmentVariable("TORBETEC_VERIFY_TOERKEN_TIP_LAYOUT") == "1")
        {
            _log.Write(Microsoft.Extensions.Logging.LogLevel.Information,
                $"Toerken Learn tip tail inset by {ToerkenTipTailInset:0} DIP for {ToerkenTip.PreferredPlacement}.");
        }
        return true;
    }

    /// <summary>
    /// Depth-first search that checks each child before its descendants and returns the first match
    /// of type T with that Name.
    /// </summary>
    private static T? FindNamedDescendant<T>(DependencyObject? root, string name)
        where T : FrameworkElement
    {
        if (root is null) return null;
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T element && element.Name == name) return element;
            if (FindNamedDescendant<T>(child, name) is { } descendant) return descendant;
        }
        return null;
    }

    /// <summary>
    /// Places the tip so it opens toward the middle of the page, based on the target's centre in
    /// LearnRoot coordinates. Example: a 1000x800 root and a centre at (900, 700) count as right
    /// and bottom, giving TopLeft. A centre exactly on a midline counts as right or bottom.
    /// </summary>
    private TeachingTipPlacementMode TipPlacementInside(FrameworkElement target)
    {
        var point = target.TransformToVisual(LearnRoot).TransformPoint(
            new Windows.Foundation.Point(target.ActualWidth / 2, target.ActualHeight / 2));
        var right = point.X >= LearnRoot.ActualWidth / 2;
        var bottom = point.Y >= LearnRoot.ActualHeight / 2;
        var placement = right
            ? bottom ? TeachingTipPlacementMode.TopLeft : TeachingTipPlacementMode.BottomLeft
            : bottom ? TeachingTipPlacementMode.TopRight : TeachingTipPlacementMode.BottomRight;
        if (Environment.GetEnvironmentVariable("TORBETEC_VERIFY_TOERKEN_TIP_LAYOUT") == "1")
        {
            _log.Write(
                Microsoft.Extensions.Logging.LogLevel.Information,
                $"Toerken Learn tip kept target {target.Name} with {placement} placement for a {(bottom ? "bottom" : "top")}-{(right ? "right" : "left")} target.");
        }
        return placement;
    }

    private async void OnToerkenTipClosed(TeachingTip sender, TeachingTipClosedEventArgs args)
    {
        // Closing the tip, by any route, tells the guide service to leave.
        await _toerken.LeaveAsync();
    }

    private void OnAcknowledgeContentUpdate(object sender, RoutedEventArgs e)
    {
        _learn.AcknowledgeContent();
        RefreshContentUpdateNotice();
    }

    /// <summary>
    /// Progress is reset only when the primary button confirms; Close is the default button and any
    /// other result returns without changes.
    /// </summary>
    private async void OnResetLearning(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = _strings["Learn.Reset.Title"],
            Content = _strings["Learn.Reset.Body"],
            PrimaryButtonText = _strings["Learn.Reset.Confirm"],
            CloseButtonText = _strings["Common.Cancel"],
            DefaultButton = ContentDialogButton.Close,
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        _learn.ResetProgress();
        ShowContents();
        await ShowOnboardingAsync();
    }

    private void OnOnboardingNext(object sender, RoutedEventArgs e)
    {
        // The step's tag names its page; the learn step opens the next
        // chapter right here.
        if (sender is Button { Tag: string tag })
        {
            // Open ignores null, so when nothing is left to resume this does nothing.
            if (tag == "learn") Open(_learn.Resume());
            else _navigation.Navigate(tag);
        }
    }

    // ---- contents ----

    private void ShowContents()
    {
        CloseWikiTip();
        _current = null;
        _learn.Remember(null);
        ContentsView.Visibility = Visibility.Visible;
        ReaderView.Visibility = Visibility.Collapsed;
        RefreshContents();
        RefreshContentUpdateNotice();
    }

    /// <summary>
    /// Rebuilds the cards and summary from the catalogue and progress. Only ready chapters count
    /// toward the read total, and chapters that are not ready are reported separately. Example: 12
    /// chapters, 10 ready, 4 of them read formats Reading.Summary with 4 and 10, then
    /// Reading.Outstanding with 2.
    /// </summary>
    private void RefreshContents()
    {
        var catalogue = _learn.Catalogue;
        var progress = _learn.Progress;

        _cards.Clear();
        foreach (var chapter in catalogue.Chapters)
            _cards.Add(ChapterCard.From(chapter, progress.IsRead(chapter.Id), _strings));

        var ready = catalogue.Ready;
        var read = ready.Count(chapter => progress.IsRead(chapter.Id));
        var outstanding = catalogue.Chapters.Count - ready.Count;
        ProgressText.Text = _strings.Format("Reading.Summary", read, ready.Count)
            + (outstanding > 0 ? _strings.Format("Reading.Outstanding", outstanding) : string.Empty);
        ProgressBarControl.Value = progress.FractionOf(catalogue);

        // Reset has something to clear when any chapter is marked read or a chapter is remembered.
        ResetLearningButton.IsEnabled = progress.Count > 0 || progress.LastChapter is not null;

        var resume = _learn.Resume();
        ResumeButton.IsEnabled = resume is not null;
        // No progress shows the start text; progress with nothing left to resume shows the
        // all-read text; otherwise it shows the continue text with the next title. With no
        // progress and nothing to resume, the start text appears on a disabled button.
        ResumeButton.Content = progress.Count == 0
            ? _strings["Learn.Resume.Start"]
            : resume is null
                ? _strings["Learn.Resume.AllRead"]
                : _strings.Format("Learn.Resume.Continue", resume.Title);

        ReportProblems();
    }

    private void RefreshContentUpdateNotice()
    {
        var available = _learn.HasContentUpdate;
        ContentUpdateBar.IsOpen = available;
        ReaderContentUpdateBar.IsOpen = available;
    }

    /// <summary>
    /// Shows catalogue problems as an error bar, with one title for a single problem and a counted
    /// title for several, and lists at most the first 10 messages.
    /// </summary>
    private void ReportProblems()
    {
        var problems = _learn.Catalogue.Problems;
        if (problems.Count == 0)
        {
            ContentsNotice.IsOpen = false;
            return;
        }

        ContentsNotice.Severity = InfoBarSeverity.Error;
        ContentsNotice.Title = problems.Count == 1
            ? _strings["Learn.Problems.One"]
            : _strings.Format("Learn.Problems.Many", problems.Count);
        ContentsNotice.Message = string.Join(Environment.NewLine, problems.Take(10));
        ContentsNotice.IsOpen = true;
    }

    private void OnChapterClicked(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not ChapterCard card) return;

        // A chapter that is not ready reuses ContentsNotice as an informational message, replacing
        // any problem report until RefreshContents runs ReportProblems again.
        if (!card.CanOpen)
        {
            ContentsNotice.Severity = InfoBarSeverity.Informational;
            ContentsNotice.Title = _strings.Format("Learn.NotReadyTitle", card.Number);
            ContentsNotice.Message = card.Summary;
            ContentsNotice.IsOpen = true;
            return;
        }

        ContentsNotice.IsOpen = false;
        Open(_learn.Find(card.Id));
    }

    private void OnResume(object sender, RoutedEventArgs e) => Open(_learn.Resume());

    // ---- reader ----

    private void Open(Chapter? chapter)
    {
        // Null or unready chapters are ignored, so callers can pass lookups straight through.
        if (chapter is not { IsReady: true }) return;

        _current = chapter;
        CloseWikiTip();
        _learn.Remember(chapter.Id);

        ContentsView.Visibility = Visibility.Collapsed;
        ReaderView.Visibility = Visibility.Visible;

        ChapterNumber.Text = _strings.Format("Learn.Reader.ChapterNumber", chapter.Number);
        ChapterTitle.Text = chapter.Title;
        ChapterMeta.Text = ChapterCard.ReadingTime(chapter, _strings) + "  ·  " + chapter.Summary;

        // The hand-crafted chapter hangs the visual explorer here.
        _renderer.Render(ChapterBody, chapter.Blocks, chapter.Id == "visual-explorer");
        // Queued because the new link hosts have no layout yet and cannot be measured.
        DispatcherQueue.TryEnqueue(RebuildWikiHits);
        BuildOutline(chapter);

        // A heading opened from another chapter is scrolled to once laid out.
        var anchor = _learn.PendingAnchor;
        if (anchor is not null)
        {
            _learn.PendingAnchor = null;
            var target = ChapterBody.Children
                .OfType<FrameworkElement>()
                .FirstOrDefault(e => e.Tag as string == anchor);
            // Not before layout: the heading has no position yet.
            if (target is not null)
                target.Loaded += (_, _) => target.StartBringIntoView();
        }

        UpdateReadToggle();
        UpdateStepButtons(chapter);
        // Always starts at the top; a pending heading is brought into view later, when that
        // element loads.
        ReaderScroller.ChangeView(null, 0, null, disableAnimation: true);
    }

    /// <summary>
    /// The selection handler is detached while the items and selection are replaced, so resetting
    /// the list does not scroll the reader.
    /// </summary>
    private void BuildOutline(Chapter chapter)
    {
        OutlineBox.SelectionChanged -= OnOutlineSelected;
        OutlineBox.ItemsSource = chapter.Sections.Select(section => section.Text).ToList();
        OutlineBox.SelectedIndex = -1;
        OutlineBox.IsEnabled = chapter.Sections.Count > 0;
        OutlineBox.SelectionChanged += OnOutlineSelected;
    }

    /// <summary>
    /// Scrolls to the heading whose text was picked; with duplicate texts the first section wins,
    /// and if no section matches, the anchor is derived from the text by ChapterParser.Anchor.
    /// </summary>
    private void OnOutlineSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_current is null || OutlineBox.SelectedItem is not string text) return;

        var anchor = _current.Sections.FirstOrDefault(s => s.Text == text)?.Anchor
                     ?? ChapterParser.Anchor(text);

        var target = ChapterBody.Children
            .OfType<FrameworkElement>()
            .FirstOrDefault(element => element.Tag as string == anchor);
        if (target is null) return;

        // Position relative to the scrolled content, with a small margin so
        // the heading is not flush against the top edge.
        var position = target.TransformToVisual(ChapterBody)
            .TransformPoint(new Windows.Foundation.Point(0, 0));
        // Example: a heading at Y=340 within the body and a body offset of 60 scroll to 388; the
        // result never goes below 0.
        ReaderScroller.ChangeView(null, Math.Max(0, position.Y + ChapterBody.ActualOffset.Y - 12), null);
    }

    private void UpdateReadToggle()
    {
        if (_current is null) return;
        var read = _learn.Progress.IsRead(_current.Id);
        ReadToggle.IsChecked = read;
        ReadToggle.Content = read ? _strings["Learn.Reader.Read"] : _strings["Learn.Reader.MarkRead"];
    }

    /// <summary>
    /// At either end of the catalogue, the matching button is disabled and shows its plain label.
    /// </summary>
    private void UpdateStepButtons(Chapter chapter)
    {
        var before = _learn.Catalogue.Before(chapter.Id);
        var after = _learn.Catalogue.After(chapter.Id);

        PreviousButton.IsEnabled = before is not null;
        PreviousButton.Content = before is null
            ? _strings["Learn.Reader.Previous"]
            : _strings.Format("Learn.Reader.PreviousNamed", before.Title);

        NextButton.IsEnabled = after is not null;
        NextButton.Content = after is null
            ? _strings["Learn.Reader.NextEnd"]
            : _strings.Format("Learn.Reader.NextNamed", after.Title);
    }

    private void OnToggleRead(object sender, RoutedEventArgs e)
    {
        if (_current is null) return;
        _learn.MarkRead(_current.Id, ReadToggle.IsChecked == true);
        // Refresh the toggle only: re-rendering would restart the animated
        // figure and move the page.
        UpdateReadToggle();
    }

    private void OnPrevious(object sender, RoutedEventArgs e)
    {
        if (_current is not null) Open(_learn.Catalogue.Before(_current.Id));
    }

    private void OnNext(object sender, RoutedEventArgs e)
    {
        if (_current is not { } chapter) return;
        var next = _learn.Catalogue.After(chapter.Id);
        if (next is null) return;

        // Moving forward marks the chapter read; OnPrevious does not change progress.
        _learn.MarkRead(chapter.Id, true);
        Open(next);
    }

    private void OnBackToContents(object sender, RoutedEventArgs e) => ShowContents();

    /// <summary>
    /// A single line box for a wiki term, in WikiTextSurface coordinates.
    /// </summary>
    private sealed record WikiHit(string Id, Windows.Foundation.Rect Bounds);
}

/// <summary>
/// Row fields for one onboarding step. Optional steps not yet done are drawn at 0.72 opacity and
/// the rest at 1.0; the accent is sea green when done, the app accent for the next step and silver
/// otherwise; done and next rows are semibold; the glyph is picked from three by the same done,
/// next or other case.
/// </summary>
internal sealed record OnboardingRow(double Dim, string Glyph, Brush Accent, string Title, Windows.UI.Text.FontWeight Weight, string Why)
{
    public static OnboardingRow From(OnboardingStep step, bool isNext, StringCatalogue strings)
    {
        var done = step.Done;
        Brush accent;
        if (done) accent = new SolidColorBrush(Colors.SeaGreen);
        else if (isNext) accent = (Brush)Resources()["TORBETEC.Accent"];
        else accent = new SolidColorBrush(Colors.Silver);
        return new(
            step.Completion == StepCompletion.Optional && !done ? 0.72 : 1.0,
            done ? "\uE73E" : isNext ? "\uE10C" : "\uEA3A",
            accent,
            strings[OnboardingKeys.For(step.Id, "Title")],
            done || isNext ? FontWeights.SemiBold : FontWeights.Normal,
            strings[OnboardingKeys.For(step.Id, "Why")]);
    }

    /// <summary>
    /// The accent brush comes from the application's resource dictionary under "TORBETEC.Accent".
    /// </summary>
    private static ResourceDictionary Resources() =>
        Microsoft.UI.Xaml.Application.Current.Resources;
}
