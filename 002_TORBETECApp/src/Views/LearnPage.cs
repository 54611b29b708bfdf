/*
 * Shows a built-in course as a table of contents and a chapter reader. Opening a chapter renders
 * its blocks through a ChapterRenderer, then builds the outline, the previous and next buttons and
 * the knowledge check, and remembers the chapter as the last one read. In wiki mode, each
 * recognised term gets hover rectangles measured from the laid-out text. Pointer handlers test
 * those rectangles and open a wiki TeachingTip after a short delay. A second tip from the guide
 * service points at whichever real control fits the current view and progress. Only one of the two
 * tips is open at a time. The page is kept between visits, so its Loaded handlers catch up with
 * language or chapter changes made elsewhere.
 */
using TORBETEC.App.Localisation;
using System.Collections.ObjectModel;
using TORBETEC.App.Services;
using TORBETEC.Core.Learn;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Wiki;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace TORBETEC.App.Views;

/// <summary>The built-in, fullscreen course: contents, reader, illustrations and knowledge checks.</summary>
public sealed partial class LearnPage : Page
{
	private readonly LearnService _learn;
	/// <summary>
	/// Hover rectangles in WikiTextSurface coordinates, one per visual line of each wiki link after
	/// merging. They are rebuilt from scratch by RebuildWikiHits.
	/// </summary>
	private readonly List<WikiHit> _wikiHits = [];
	/// <summary>
	/// Source for the pending delayed show of a tip. CancelWikiHover cancels and disposes it, and
	/// it is replaced whenever the pointer reaches a different topic.
	/// </summary>
	private CancellationTokenSource? _wikiHoverDelay;
	/// <summary>
	/// Topic under the pointer. It lets moves within the same term keep the running delay, and the
	/// delayed show checks it again before opening.
	/// </summary>
	private string? _wikiHoverId;
	/// <summary>
	/// Topic of the open wiki tip, read by OnWikiTipOpen to know which topic page to open.
	/// </summary>
	private string? _activeWikiId;
	/// <summary>
	/// Ensures the layout probe opens a tip only once for this page instance.
	/// </summary>
	private bool _wikiVerifyShown;
	private readonly NavigationService _navigation;
	private readonly OnboardingService _onboarding;
	private readonly ToerkenGuideService _toerken;
	private readonly ChapterRenderer _renderer = new ();
	private readonly WikiService _wiki;
	private readonly WikiModeService _wikiMode;
	private readonly AppLog _log;
	private readonly TORBETEC.App.Views.Playgrounds.PlaygroundHost _playgrounds;
	/// <summary>
	/// The chapter shown in the reader, or null while the contents view is shown.
	/// </summary>
	private Chapter? _current;
	private TORBETEC.Core.OnboardingStep? _nextOnboardingStep;
	/// <summary>
	/// Shift in DIPs applied to the guide tip's tail polygon. AdjustTeachingTipTail chooses its
	/// sign from the placement.
	/// </summary>
	private const double ToerkenTipTailInset = 8d;

	private sealed record WikiHit(string Id, Rect Bounds);

	/// <summary>
	/// The renderer's output depends on WikiModeEnabled, so the open chapter is rendered again. Its
	/// scroll position is saved first and restored afterwards.
	/// </summary>
	private void OnWikiModeChanged(object? sender, bool enabled)
	{
		CloseWikiTip();
		_renderer.WikiModeEnabled = enabled;
		if (_current is not { } chapter) return;
		var oldScroll = ReaderScroller.VerticalOffset;
		_renderer.Render(ChapterBody, chapter.Blocks, chapter.Id == "visual-explorer");
		// Deferred to the dispatcher so the new blocks are laid out before the offset is restored
		// and the term geometry is measured.
		DispatcherQueue.TryEnqueue(() =>
		{
			ReaderScroller.ChangeView(null, oldScroll, null, true); RebuildWikiHits();
		});
	}
	/// <summary>
	/// A resize reflows the text and moves every term, so the rectangles are measured again once
	/// layout has run.
	/// </summary>
	private void OnWikiTextSurfaceSizeChanged(object? sender, SizeChangedEventArgs e) =>
		DispatcherQueue.TryEnqueue(RebuildWikiHits);
	/// <summary>
	/// Recomputes _wikiHits from the renderer's current wiki links. When the
	/// TORBETEC_VERIFY_WIKI_TIP_LAYOUT variable is "1", it also logs each step and opens one probe
	/// tip.
	/// </summary>
	private void RebuildWikiHits()
	{
		var verifyTip = Environment.GetEnvironmentVariable("TORBETEC_VERIFY_WIKI_TIP_LAYOUT") == "1";
		if (verifyTip) _log.Write(LogLevel.Information, $"Wiki geometry preflight: mode={_wikiMode.Enabled}, links={_renderer.WikiLinks.Count}, " +
			$"loaded={WikiTextSurface.IsLoaded}, chapter={_current?.Id ?? "none"}.");
		// Cleared before the early return, so that with the mode off or nothing loaded the list is
		// empty and OnWikiPointerMoved returns at once.
		_wikiHits.Clear();
		if (!_wikiMode.Enabled || _current is null || !WikiTextSurface.IsLoaded) return;
		foreach (var item in _renderer.WikiLinks)
		{
			// Only topics the wiki knows, and whose host text is loaded, contribute hover geometry.
			if (_wiki.Repository.Find(item.Id) is null || !item.Host.IsLoaded)
			{
				if (verifyTip) _log.Write(LogLevel.Warning, $"Wiki geometry skipped '{item.Id}': known={_wiki.Repository.Find(item.Id) is not null}, loaded={item.Host.IsLoaded}.");
				continue;
			}
			if (verifyTip)
				_log.Write(LogLevel.Information, $"Wiki geometry anchor '{item.Id}': offsets={item.Link.ContentStart.Offset}..{item.Link.ContentEnd.Offset}, " +
					$"text='{item.Text}'.");
			// A term that wraps yields one rectangle per line, all with the same topic id.
			foreach (var bounds in LinkLineRects(item)) _wikiHits.Add(new WikiHit(item.Id, bounds));
		}
		if (verifyTip) _log.Write(LogLevel.Information, $"Wiki mode rendered {_wikiHits.Count} term rectangles in chapter '{_current.Id}'" +
			$"{(_wikiHits.FirstOrDefault() is { } first ? $"; first={first.Id}@{first.Bounds.X:0.#},{first.Bounds.Y:0.#} {first.Bounds.Width:0.#}x{first.Bounds.Height:0.#}." : ".")}");
		// Opens the probe on the first rectangle only once, deferred so it runs after this rebuild
		// has finished.
		if (verifyTip && !_wikiVerifyShown && _wikiHits.FirstOrDefault() is { } firstHit)
		{
			_wikiVerifyShown = true;
			DispatcherQueue.TryEnqueue(() =>
			{
				ShowWikiTip(firstHit);
				_log.Write(LogLevel.Information, $"Wiki tip probe opened={WikiTip.IsOpen}, topic='{firstHit.Id}', " +
					$"anchor={firstHit.Bounds.Width:0.#}x{firstHit.Bounds.Height:0.#}.");
			});
		}
	}
	/// <summary>
	/// Measures a link's text line by line. The loop steps through character positions and pairs
	/// each with the one before it. When both sit on the same line (Y within 2), have finite X
	/// values and lie more than 0.25 apart, they form one character cell, which is mapped into
	/// WikiTextSurface coordinates. Cells are then sorted and joined into one padded rectangle per
	/// line.
	/// </summary>
	private IReadOnlyList<Rect> LinkLineRects(ChapterRenderer.WikiInlineAnchor anchor)
	{
		var start = anchor.Link.ContentStart;
		var end = anchor.Link.ContentEnd;
		var list = new List<Rect>();
		// Caps the walk at 128 offsets. A span that is empty or reversed gives 0 and returns no
		// rectangles.
		var count = Math.Min(128, Math.Max(0, end.Offset - start.Offset));
		if (count == 0) return Array.Empty<Rect>();
		Rect? previous = null;
		// Uses <= so the position after the last character supplies the right edge of the last
		// cell. For offsets 10..15, count is 5 and six positions give up to five cells.
		for (var offset = 0; offset <= count; offset++)
		{
			var pointer = start.GetPositionAtOffset(offset, LogicalDirection.Forward);
			if (pointer is null || pointer.Offset > end.Offset) break;
			var rect = pointer.GetCharacterRect(LogicalDirection.Forward);
			// A change of line shifts Y by 2 or more, so no cell spans a line break, and the first
			// position on each new line only starts the next pair.
			if (previous is { } old && Math.Abs(old.Y - rect.Y) < 2 && double.IsFinite(old.X) &&
				double.IsFinite(rect.X) && Math.Abs(rect.X - old.X) > 0.25)
			{
				var cell = new Rect(Math.Min(old.X, rect.X), Math.Min(old.Y, rect.Y), Math.Abs(rect.X - old.X), Math.Max(old.Height, rect.Height));
				var mapped = anchor.Host.TransformToVisual(WikiTextSurface).TransformBounds(cell);
				if (mapped.Width > 0 && mapped.Height > 0) list.Add(mapped);
			}
			previous = rect;
		}
		if (list.Count == 0) return Array.Empty<Rect>();
		// Orders cells by line, then left to right within a line, so that merging only has to
		// compare each cell with the previous one.
		list.Sort(static (left, right) =>
		{
			var line = left.Y.CompareTo(right.Y);
			return Math.Abs(left.Y - right.Y) < 2 ? left.X.CompareTo(right.X) : line;
		});
		var merged = new List<Rect>();
		var current = list[0];
		foreach (var rect in list.Skip(1))
		{
			// Joins cells on the same line whose gap is at most 4. For example, (10,20,6,14) and
			// (16,20,7,14) become (10,20,13,14), which Pad turns into (8,19,17,16).
			if (Math.Abs(rect.Y - current.Y) < 2 && rect.X <= current.Right + 4)
			{
				var right = Math.Max(current.Right, rect.Right);
				current = new Rect(current.X, Math.Min(current.Y, rect.Y), right - current.X,
					Math.Max(current.Bottom, rect.Bottom) - Math.Min(current.Y, rect.Y));
			}
			else { merged.Add(Pad(current)); current = rect; }
		}
		merged.Add(Pad(current));
		return merged;
	}
	/// <summary>
	/// Grows a rectangle by 2 on each side and 1 above and below. The origin is clamped at 0, but
	/// the size still grows by the full 4 and 2.
	/// </summary>
	private static Rect Pad(Rect rectangle) =>
		new(Math.Max(0, rectangle.X - 2), Math.Max(0, rectangle.Y - 1), rectangle.Width + 4, rectangle.Height + 2);
	/// <summary>
	/// The first rectangle containing the pointer wins. Moving off every rectangle cancels the
	/// pending show. Moving onto another topic restarts the delay, while moving within the same
	/// topic leaves it running.
	/// </summary>
	private void OnWikiPointerMoved(object sender, PointerRoutedEventArgs e)
	{
		if (!_wikiMode.Enabled || _wikiHits.Count == 0) return;
		var point = e.GetCurrentPoint(WikiTextSurface).Position;
		var hit = _wikiHits.FirstOrDefault(candidate => Contains(candidate.Bounds, point));
		if (hit is null) { CancelWikiHover(); return; }
		if (hit.Id == _wikiHoverId) return;
		CancelWikiHover(); _wikiHoverId = hit.Id;
		var source = new CancellationTokenSource(); _wikiHoverDelay = source;
		// Not awaited. Cancellation through _wikiHoverDelay is the only way to stop it.
		_ = ShowWikiAfterDelayAsync(hit, source.Token);
	}
	/// <summary>
	/// Includes the edges, so a point on a rectangle's border counts as inside.
	/// </summary>
	private static bool Contains(Rect rectangle, Point point) =>
		point.X >= rectangle.X && point.X <= rectangle.Right && point.Y >= rectangle.Y && point.Y <= rectangle.Bottom;
	/// <summary>
	/// Waits 320 ms, then opens the tip only if the pointer is still on the same topic and wiki
	/// mode is still on. A cancel during the wait ends quietly through the catch.
	/// </summary>
	private async Task ShowWikiAfterDelayAsync(WikiHit hit, CancellationToken token)
	{
		try
		{
			await Task.Delay(320, token);
			if (!token.IsCancellationRequested && _wikiHoverId == hit.Id && _wikiMode.Enabled) ShowWikiTip(hit);
		}
		catch (TaskCanceledException) { }
	}
	private void OnWikiPointerExited(object sender, PointerRoutedEventArgs e) => CancelWikiHover();
	/// <summary>
	/// Scrolling moves the text away from the tip's anchor, so an open tip is closed rather than
	/// left pointing at the wrong place.
	/// </summary>
	private void OnWikiReaderViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
	{ if (WikiTip.IsOpen) CloseWikiTip(); }
	/// <summary>
	/// Serves link activations from the renderer. Geometry is measured again first so the anchor
	/// matches the current layout, and the tip opens at the first line of the topic. Nothing
	/// happens when the term has no rectangle.
	/// </summary>
	private void OpenWikiTipForId(string id)
	{
		if (!_wikiMode.Enabled) return;
		RebuildWikiHits();
		if (_wikiHits.FirstOrDefault(candidate => candidate.Id == id) is { } hit) ShowWikiTip(hit);
	}
	/// <summary>
	/// Places the invisible WikiTipAnchor on the canvas over the term, at least 1x1 in size, and
	/// opens the tip against it. Unknown topics are ignored.
	/// </summary>
	private void ShowWikiTip(WikiHit hit)
	{
		var topic = _wiki.Repository.Find(hit.Id); if (topic is null) return;
		// Only one tip may be open at a time, so the guide's tip closes before a wiki tip opens.
		_toerken.Hide(); ToerkenTip.IsOpen = false; WikiTip.IsOpen = false; _activeWikiId = topic.Id;
		WikiTip.Title = topic.Title;
		WikiTip.Subtitle = topic.Summary;
		WikiTipAnchor.Width = Math.Max(1, hit.Bounds.Width);
		WikiTipAnchor.Height = Math.Max(1, hit.Bounds.Height);
		Canvas.SetLeft(WikiTipAnchor, hit.Bounds.X);
		Canvas.SetTop(WikiTipAnchor, hit.Bounds.Y);
		// Forces layout so the anchor's new size and position apply before the tip measures its
		// target.
		WikiTextSurface.UpdateLayout();
		WikiTip.IsOpen = true;
	}
	private void OnWikiTipOpen(TeachingTip sender, object args)
	{
		// The id is read before CloseWikiTip clears _activeWikiId.
		var id = _activeWikiId; CloseWikiTip(); if (id is not null) _navigation.OpenWikiTopic(id);
	}
	private void CancelWikiHover()
	{
		// Leaves no pending delay and no remembered hover topic, so the next pointer move over any
		// term starts afresh.
		_wikiHoverDelay?.Cancel(); _wikiHoverDelay?.Dispose(); _wikiHoverDelay = null; _wikiHoverId = null;
	}
	private void CloseWikiTip()
	{
		CancelWikiHover(); WikiTip.IsOpen = false; _activeWikiId = null;
	}
	private readonly System.Collections.ObjectModel.ObservableCollection<ChapterCard> _cards = [];
	/// <summary>
	/// One entry per question, pairing its answer control with its feedback text. BuildCheck
	/// rebuilds it for each chapter, and OnCheckAnswers grades from it.
	/// </summary>
	private readonly List<(RadioButtons picker, TextBlock feedback, CheckQuestion question)> _check = [];
	/// <summary>
	/// Read on every access, so it always follows the current language.
	/// </summary>
	private StringCatalogue _strings => LanguageService.Current.Strings;
	/// <summary>
	/// Stays empty until the first Loaded. While empty, the return handler skips the language
	/// comparison.
	/// </summary>
	private string _pageLanguage = "";

	public LearnPage()
	{
		InitializeComponent();
		PageSession.Keep(this);
		_learn = App.Services.GetRequiredService<LearnService>();
		_navigation = App.Services.GetRequiredService<NavigationService>();
		_onboarding = App.Services.GetRequiredService<OnboardingService>();
		_toerken = App.Services.GetRequiredService<ToerkenGuideService>();
		_wiki = App.Services.GetRequiredService<WikiService>();
		_wikiMode = App.Services.GetRequiredService<WikiModeService>();
		_renderer.WikiModeEnabled = _wikiMode.Enabled;
		// Matches terms against the wiki's topics in the wiki's language. RefreshLanguage rebuilds
		// it after a switch.
		_renderer.WikiMatcher = new WikiTermMatcher(_wiki.Repository.Topics, _wiki.Repository.Language);
		_wikiMode.Changed += OnWikiModeChanged;
		_log = App.Services.GetRequiredService<AppLog>();
		_toerken.Hidden += (_, _) => ToerkenTip.IsOpen = false;
		_learn.ContentUpdateChanged += (_, _) => RefreshContentUpdateNotice();
		// A new reading level changes the summaries, so the cards and the open chapter's meta line
		// are rebuilt.
		Reading.LevelChanged += (_, _) =>
		{
			RefreshContents();
			if (_current is { } chapter) ChapterMeta.Text = ChapterCard.ReadingTime(chapter, _strings) + "  ·  " + Reading.ChapterSummary(_strings, chapter);
		};
		ChapterList.ItemsSource = _cards;
		// Open ignores ids that are unknown or whose chapter is not ready.
		_renderer.ChapterRequested += (_, id) => Open(_learn.Find(id));
		_renderer.PageRequested += (_, tag) => _navigation.Navigate(tag);
		_renderer.ExplorerRequested += (_, concept) => App.Services.GetRequiredService<ExplorerWindowService>().Open(concept, false);
		_renderer.WikiRequested += (_, id) => OpenWikiTipForId(id);
		_playgrounds = App.Services.GetRequiredService<TORBETEC.App.Views.Playgrounds.PlaygroundHost>();
		_playgrounds.PageRequested += (_, tag) => _navigation.Navigate(tag);
		_renderer.PlaygroundRequested += _playgrounds.Handle;
		Loaded += OnLoaded;
		// Leaving the page closes both tips, so neither stays attached to a page that is not
		// shown.
		Unloaded += (_, _) => { ToerkenTip.IsOpen = false; CloseWikiTip(); _toerken.Hide(); };
		// The page is kept alive between visits, so each return catches up with a language
		// switch or with a chapter chosen elsewhere in the meantime.
		Loaded += (_, _) =>
		{
			// A language switch re-renders everything and reopens the last chapter. Otherwise, a
			// pending section jump or a differing remembered chapter reopens that chapter. Open
			// ignores a null result.
			if (_pageLanguage.Length > 0 && _pageLanguage != _strings.Language)
				RefreshLanguage();
			else if (_learn.PendingAnchor is not null || _learn.Progress.LastChapter != _current?.Id)
				Open(_learn.Find(_learn.Progress.LastChapter));
			_pageLanguage = _strings.Language;
		};
	}

	/// <summary>
	/// First-load setup that detaches itself. It opens the remembered chapter when it exists and is
	/// ready, falls back to the contents otherwise, and then shows onboarding.
	/// </summary>
	private async void OnLoaded(object sender, RoutedEventArgs e)
	{
		Loaded -= OnLoaded;
		var remembered = _learn.Find(_learn.Progress.LastChapter);
		RefreshContents();
		RefreshContentUpdateNotice();
		if (remembered is not null && remembered.IsReady) Open(remembered); else ShowContents();
		await ShowOnboardingAsync();
	}

	/// <summary>Repopulates the catalogue-backed UI and the wiki term matcher after a language switch.</summary>
	public void RefreshLanguage()
	{
		// A tip open in the old language would point at text that is about to be replaced.
		CloseWikiTip();
		_renderer.WikiMatcher = new WikiTermMatcher(_wiki.Repository.Topics, _wiki.Repository.Language);
		_pageLanguage = _strings.Language;
		var lastChapter = _learn.Progress.LastChapter;
		RefreshContents();
		RefreshContentUpdateNotice();
		// Reopening renders the chapter again with the new catalogue and matcher.
		if (lastChapter is not null) Open(_learn.Find(lastChapter));
	}

	/// <summary>Shows the first-run overview or the reduced next-steps card.</summary>
	private async Task ShowOnboardingAsync()
	{
		// The next step is kept so the guide can point at the onboarding button later.
		var plan = await _onboarding.RefreshAsync();
		var next = plan.Next;
		_nextOnboardingStep = next;
		// When the plan is not worth showing, the card is hidden, but the requested guide check
		// still runs.
		if (!plan.WorthShowing) { OnboardingCard.Visibility = Visibility.Collapsed; ShowVerificationGuideIfRequested(); return; }
		OnboardingSummary.Text = plan.Complete ? _strings["Onboarding.Complete"] : _strings.Format("Onboarding.Summary", plan.DoneCount, plan.Steps.Count);
		OnboardingProgress.Value = plan.Fraction;
		// Each row is told whether it is the next step, which decides the highlighted row.
		OnboardingSteps.ItemsSource = plan.Steps.Select(step => OnboardingRow.From(step, step == next, _strings)).ToList();
		OnboardingNextButton.Content = next is null ? _strings["Learn.Onboarding.Done"] : _strings[OnboardingKeys.For(next.Id, "Title")];
		// The tag carries the step's page. OnOnboardingNext reads it, and a null tag makes that
		// handler do nothing.
		OnboardingNextButton.Tag = next?.PageTag;
		OnboardingNextButton.IsEnabled = next is not null;
		OnboardingCard.Visibility = Visibility.Visible;
		ShowVerificationGuideIfRequested();
	}

	/// <summary>
	/// Runs the guide only when TORBETEC_VERIFY_TOERKEN_GUIDE is "1". When
	/// TORBETEC_VERIFY_TOERKEN_REUSE is also "1", it hides the guide and shows it again after 100
	/// ms.
	/// </summary>
	private async void ShowVerificationGuideIfRequested()
	{
		if (Environment.GetEnvironmentVariable("TORBETEC_VERIFY_TOERKEN_GUIDE") != "1") return;
		await ShowToerkenGuideAsync();
		// Showing the guide a second time checks that the same tip can be reused.
		if (Environment.GetEnvironmentVariable("TORBETEC_VERIFY_TOERKEN_REUSE") != "1") return;
		_toerken.Hide();
		await Task.Delay(100);
		await ShowToerkenGuideAsync();
	}

	/// <summary>
	/// Text for the guide in the variant of the current reading level.
	/// </summary>
	private string ToerkenText(string key) => Reading.Text(_strings, key);

	private static TORBETEC.App.Services.ReadingLevelService Reading => App.Services.GetRequiredService<TORBETEC.App.Services.ReadingLevelService>();

	/// <summary>Describes the current task, then points at the real control which performs it.</summary>
	public async Task ShowToerkenGuideAsync()
	{
		CloseWikiTip();
		_toerken.Hide();
		FrameworkElement target;
		string body;
		if (ReaderView.Visibility == Visibility.Visible && _current is { } chapter)
		{
			var finished = _learn.Progress.IsRead(chapter.Id);
			var completingCheck = finished && CheckCard.Visibility == Visibility.Visible && !_learn.Progress.HasPassedCheck(chapter.Id);
			// Scrolls the check into view so the tip has its button on screen.
			if (completingCheck) CheckCard.StartBringIntoView();
			target = completingCheck ? CheckButton : !finished ? ReadToggle : BackToContentsButton;
			body = ToerkenText(completingCheck ? "Toerken.Guide.CheckOpen" : finished ? "Toerken.Guide.ReaderRead" : "Toerken.Guide.ReaderUnread");
		}
		else if (_nextOnboardingStep is not null && OnboardingCard.Visibility == Visibility.Visible)
		{
			target = OnboardingNextButton;
			var title = _strings[OnboardingKeys.For(_nextOnboardingStep.Id, "Title")];
			var why = ToerkenText(OnboardingKeys.For(_nextOnboardingStep.Id, "Why"));
			body = _strings.Format("Toerken.Guide.Next", title, why);
		}
		else if (_learn.Resume() is { } resume)
		{
			target = ResumeButton;
			body = _strings.Format("Toerken.Guide.Resume", resume.Title, Reading.ChapterSummary(_strings, resume));
		}
		else
		{
			target = ChapterList;
			body = ToerkenText("Toerken.Guide.Revisit");
		}
		// Place the tip so that it opens towards the middle of the page, then point at the actual target.
		ToerkenTip.Target = target;
		ToerkenTip.PreferredPlacement = TipPlacementInside(target);
		ToerkenTip.Title = _strings["Toerken.Guide.Title"];
		ToerkenTip.Subtitle = body;
		ToerkenTip.IsOpen = true;
		// The tail is adjusted after the tip opens and before PointAtAsync points the guide at the
		// target.
		await AdjustTeachingTipTailAsync();
		await _toerken.PointAtAsync(target, ToerkenTip);
	}

	/// <summary>
	/// Tries up to ten times, 50 ms apart, giving about half a second in all. It stops early once
	/// the tip is closed, and logs a warning when no tail was found.
	/// </summary>
	private async Task AdjustTeachingTipTailAsync()
	{
		// The tail is a template part that may not exist yet, so poll briefly until it has materialised.
		for (var attempt = 0; attempt < 10; attempt++)
		{
			await Task.Delay(50);
			if (!ToerkenTip.IsOpen) return;
			if (AdjustTeachingTipTail()) return;
		}

		_log.Write(LogLevel.Warning, "The Toerken TeachingTip tail could not be adjusted.");
	}

	private bool AdjustTeachingTipTail()
	{
		// The tip's content can live in a popup rather than below the tip itself, so any open
		// popup is searched next.
		var tail = FindNamedDescendant<Polygon>(ToerkenTip, "TailPolygon");
		if (tail is null && XamlRoot is { } xamlRoot)
		{
			foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot))
			{
				tail = FindNamedDescendant<Polygon>(popup.Child, "TailPolygon");
				if (tail is not null) break;
			}
		}

		if (tail is null) return false;
		// Left placements move the tail 8 DIPs left and right placements move it 8 right. Other
		// placements reset it to 0.
		var inset = ToerkenTip.PreferredPlacement switch
		{
			TeachingTipPlacementMode.TopLeft or
			TeachingTipPlacementMode.BottomLeft => -ToerkenTipTailInset,
			TeachingTipPlacementMode.TopRight or
			TeachingTipPlacementMode.BottomRight => ToerkenTipTailInset,
			_ => 0d,
		};
		tail.RenderTransform = new TranslateTransform { X = inset };
		if (Environment.GetEnvironmentVariable("TORBETEC_VERIFY_TOERKEN_TIP_LAYOUT") == "1")
			_log.Write(LogLevel.Information, $"Toerken Learn tip tail inset by {ToerkenTipTailInset:0} DIP for {ToerkenTip.PreferredPlacement}.");
		return true;
	}

	/// <summary>
	/// Depth-first search that returns the first element in child order with the given type and
	/// name.
	/// </summary>
	private static T? FindNamedDescendant<T>(DependencyObject? root, string name) where T : FrameworkElement
	{
		if (root is null) return null;
		var childCount = VisualTreeHelper.GetChildrenCount(root);
		for (var index = 0; index < childCount; index++)
		{
			var child = VisualTreeHelper.GetChild(root, index);
			if (child is T element && element.Name == name) return element;
			if (FindNamedDescendant<T>(child, name) is { } descendant) return descendant;
		}

		return null;
	}

	/// <summary>Chooses a corner placement that opens the tip towards the middle of the page.</summary>
	private TeachingTipPlacementMode TipPlacementInside(FrameworkElement target)
	{
		// Takes the target's centre in LearnRoot coordinates. In a 1200x800 root, a centre of
		// (900,100) is right and upper, which gives BottomLeft, so the tip opens below and to the
		// left, towards the middle.
		var center = target.TransformToVisual(LearnRoot).TransformPoint(
			new Point(target.ActualWidth / 2, target.ActualHeight / 2));
		var rightSide = center.X >= LearnRoot.ActualWidth / 2;
		var lowerSide = center.Y >= LearnRoot.ActualHeight / 2;
		var placement = rightSide
			? lowerSide ? TeachingTipPlacementMode.TopLeft : TeachingTipPlacementMode.BottomLeft
			: lowerSide ? TeachingTipPlacementMode.TopRight : TeachingTipPlacementMode.BottomRight;
		if (Environment.GetEnvironmentVariable("TORBETEC_VERIFY_TOERKEN_TIP_LAYOUT") == "1")
			_log.Write(LogLevel.Information, $"Toerken Learn tip kept target {target.Name} with {placement} placement for a {(lowerSide ? "bottom" : "top")}-{(rightSide ? "right" : "left")} target.");
		return placement;
	}

	/// <summary>
	/// When the tip closes, the guide service is told to leave.
	/// </summary>
	private async void OnToerkenTipClosed(TeachingTip sender, TeachingTipClosedEventArgs args) => await _toerken.LeaveAsync();
	private void OnAcknowledgeContentUpdate(object sender, RoutedEventArgs e) { _learn.AcknowledgeContent(); RefreshContentUpdateNotice(); }
	private async void OnResetLearning(object sender, RoutedEventArgs e)
	{
		// Cancel is the default button, so pressing Enter does not wipe progress.
		var dialog = new ContentDialog
		{
			XamlRoot = XamlRoot,
			Title = _strings["Learn.Reset.Title"],
			Content = _strings["Learn.Reset.Body"],
			PrimaryButtonText = _strings["Learn.Reset.Confirm"],
			CloseButtonText = _strings["Common.Cancel"],
			DefaultButton = ContentDialogButton.Close
		};
		if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
		// After the reset, the contents are shown and onboarding is recalculated, since both
		// depend on progress.
		_learn.ResetProgress();
		ShowContents();
		await ShowOnboardingAsync();
	}

	/// <summary>The onboarding card's armed button jumps to its step — or resumes the next chapter for the final step.</summary>
	private void OnOnboardingNext(object sender, RoutedEventArgs e)
	{
		// The tag "learn" resumes the next chapter inside this page. Any other tag is a page to
		// navigate to.
		if (sender is not Button { Tag: string tag }) return;
		if (tag == "learn") Open(_learn.Resume()); else _navigation.Navigate(tag);
	}

	private void ShowContents()
	{
		CloseWikiTip();
		_current = null;
		// Clears the remembered chapter, so returning to the page stays on the contents.
		_learn.Remember(null);
		ContentsView.Visibility = Visibility.Visible;
		ReaderView.Visibility = Visibility.Collapsed;
		RefreshContents();
		RefreshContentUpdateNotice();
	}

	/// <summary>
	/// Rebuilds the cards and the progress line. Only ready chapters count towards done. For
	/// example, 12 chapters with 9 ready and 4 read report 4 of 9 plus 3 outstanding.
	/// </summary>
	private void RefreshContents()
	{
		var catalogue = _learn.Catalogue;
		var progress = _learn.Progress;
		_cards.Clear();
		foreach (var chapter in catalogue.Chapters) _cards.Add(ChapterCard.From(chapter, progress.IsRead(chapter.Id), _strings, Reading.ChapterSummary(_strings, chapter)));
		var ready = catalogue.Ready;
		var done = ready.Count(chapter => progress.IsRead(chapter.Id));
		var outstanding = catalogue.Chapters.Count - ready.Count;
		ProgressText.Text = _strings.Format("Reading.Summary", done, ready.Count) + (outstanding > 0 ? _strings.Format("Reading.Outstanding", outstanding) : string.Empty);
		ProgressBarControl.Value = progress.FractionOf(catalogue);
		// Reset stays available while anything is recorded, even with no chapter read.
		ResetLearningButton.IsEnabled = progress.Count > 0 || progress.LastChapter is not null;
		var resume = _learn.Resume();
		ResumeButton.IsEnabled = resume is not null;
		// The label says Start before any chapter is read, "all read" when nothing remains, and
		// otherwise names the chapter to continue.
		ResumeButton.Content = progress.Count == 0 ? _strings["Learn.Resume.Start"]
			: resume is null ? _strings["Learn.Resume.AllRead"]
			: _strings.Format("Learn.Resume.Continue", resume.Title);
		ReportProblems();
	}

	/// <summary>Both the floating card and the reader footer reflect a newly discovered bundle.</summary>
	private void RefreshContentUpdateNotice()
	{
		var show = _learn.HasContentUpdate;
		ContentUpdateBar.IsOpen = show;
		ReaderContentUpdateBar.IsOpen = show;
	}

	/// <summary>Surfaces broken cross-references rather than failing silently.</summary>
	private void ReportProblems()
	{
		var problems = _learn.Catalogue.Problems;
		if (problems.Count == 0) { ContentsNotice.IsOpen = false; return; }
		ContentsNotice.Severity = InfoBarSeverity.Error;
		ContentsNotice.Title = problems.Count == 1 ? _strings["Learn.Problems.One"] : _strings.Format("Learn.Problems.Many", problems.Count);
		// Lists at most the first ten problems, one per line.
		ContentsNotice.Message = string.Join(Environment.NewLine, problems.Take(10));
		ContentsNotice.IsOpen = true;
	}

	private void OnChapterClicked(object sender, ItemClickEventArgs e)
	{
		if (e.ClickedItem is not ChapterCard card) return;
		// A chapter that cannot be opened yet explains itself in the notice instead of opening.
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

	/// <summary>
	/// Does nothing for a null or unready chapter. Otherwise it switches to the reader, renders the
	/// chapter, rebuilds the outline, check and buttons, and scrolls to the top. The chapter id is
	/// remembered through _learn.Remember.
	/// </summary>
	private void Open(Chapter? chapter)
	{
		if (chapter is null || !chapter.IsReady) return;
		_current = chapter;
		CloseWikiTip();
		_learn.Remember(chapter.Id);

		ContentsView.Visibility = Visibility.Collapsed;
		ReaderView.Visibility = Visibility.Visible;
		ChapterNumber.Text = _strings.Format("Learn.Reader.ChapterNumber", chapter.Number);
		ChapterTitle.Text = chapter.Title;
		ChapterMeta.Text = ChapterCard.ReadingTime(chapter, _strings) + "  ·  " + Reading.ChapterSummary(_strings, chapter);

		_renderer.Render(ChapterBody, chapter.Blocks, chapter.Id == "visual-explorer");
		// Terms can only be measured after the new blocks have been laid out.
		DispatcherQueue.TryEnqueue(RebuildWikiHits);

		BuildOutline(chapter);

		// A section jump recorded elsewhere asks the reader to open at that section rather than at the top.
		var anchor = _learn.PendingAnchor;
		if (anchor is not null)
		{
			// Cleared at once, so the jump applies to this opening only.
			_learn.PendingAnchor = null;
			if (ChapterBody.Children.OfType<FrameworkElement>().FirstOrDefault(e => (e.Tag as string) == anchor) is { } heading)
				heading.Loaded += (_, _) => heading.StartBringIntoView();
		}

		UpdateReadToggle();
		UpdateStepButtons(chapter);
		BuildCheck(chapter);
		ReaderScroller.ChangeView(null, 0, null, disableAnimation: true);
	}

	/// <summary>Builds the knowledge check below the chapter, or hides it when there is none.</summary>
	private void BuildCheck(Chapter chapter)
	{
		_check.Clear();
		CheckQuestions.Children.Clear();
		CheckResult.IsOpen = false;

		var questions = _learn.CheckFor(chapter.Id);
		CheckCard.Visibility = questions is { Count: > 0 } ? Visibility.Visible : Visibility.Collapsed;
		if (questions is null) return;

		for (var index = 0; index < questions.Count; index++)
		{
			var question = questions[index];
			var heading = $"{index + 1}. {question.Question}";
			var picker = new RadioButtons
			{
				Header = heading,
				ItemsSource = question.Options.ToList()
			};
			AutomationProperties.SetName(picker, heading);
			var feedback = new TextBlock
			{
				TextWrapping = TextWrapping.Wrap,
				Visibility = Visibility.Collapsed,
				Margin = new Thickness(0, 4, 0, 0)
			};
			// Changing an answer hides that question's old feedback and the overall result, so
			// grading never shows stale text.
			picker.SelectionChanged += (_, _) =>
			{
				feedback.Visibility = Visibility.Collapsed;
				CheckResult.IsOpen = false;
			};

			CheckQuestions.Children.Add(new StackPanel { Spacing = 4, Children = { picker, feedback } });
			_check.Add((picker, feedback, question));
		}

		// A check passed before stays passed; say so, while the questions can still be answered again.
		if (_learn.Progress.HasPassedCheck(chapter.Id))
			ShowCheckResult(InfoBarSeverity.Success, _strings["Learn.Check.PassedBefore"]);
	}

	/// <summary>
	/// Every question must be answered before grading. A check passes only when all answers are
	/// right. For example, 2 of 3 right shows the partial result with 2 and 3 and records nothing.
	/// </summary>
	private void OnCheckAnswers(object sender, RoutedEventArgs e)
	{
		if (_current is null || _check.Count == 0) return;
		if (_check.Any(item => item.picker.SelectedIndex < 0))
		{
			ShowCheckResult(InfoBarSeverity.Warning, _strings["Learn.Check.AnswerAll"]);
			return;
		}

		var correct = 0;
		foreach (var (picker, feedback, question) in _check)
		{
			var right = question.IsRight(picker.SelectedIndex);
			correct += right ? 1 : 0;
			feedback.Text = _strings.Format(right ? "Learn.Check.Right" : "Learn.Check.Wrong", question.Why);
			feedback.Visibility = Visibility.Visible;
		}

		if (correct == _check.Count)
		{
			_learn.MarkCheckPassed(_current.Id);
			ShowCheckResult(InfoBarSeverity.Success, _strings["Learn.Check.Passed"]);
		}
		else ShowCheckResult(InfoBarSeverity.Informational, _strings.Format("Learn.Check.Partial", correct, _check.Count));
	}

	private void ShowCheckResult(InfoBarSeverity severity, string message)
	{
		CheckResult.Severity = severity;
		CheckResult.Message = message;
		CheckResult.IsOpen = true;
	}
	
	/// <summary>
	/// The handler is detached while the items and selection are replaced, so that reset does not
	/// trigger a scroll.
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
	/// Finds the section's anchor by its title, falling back to ChapterParser.Anchor when no
	/// section matches. It then scrolls so the heading sits 12 DIPs below the top, clamped at 0.
	/// With duplicate titles, the first section wins.
	/// </summary>
	private void OnOutlineSelected(object sender, SelectionChangedEventArgs e)
	{
		if (_current is null || OutlineBox.SelectedItem is not string title) return;
		var anchor = _current.Sections.FirstOrDefault(s => s.Text == title)?.Anchor
			?? ChapterParser.Anchor(title);
		var heading = ChapterBody.Children.OfType<FrameworkElement>().FirstOrDefault(element => (element.Tag as string) == anchor);
		if (heading is null) return;
		var target = heading.TransformToVisual(ChapterBody).TransformPoint(new Point(0, 0));
		ReaderScroller.ChangeView(null, Math.Max(0, target.Y + ChapterBody.ActualOffset.Y - 12), null);
	}

	private void UpdateReadToggle()
	{
		if (_current is null) return;
		var read = _learn.Progress.IsRead(_current.Id);
		ReadToggle.IsChecked = read;
		ReadToggle.Content = read ? _strings["Learn.Reader.Read"] : _strings["Learn.Reader.MarkRead"];
	}

	private void UpdateStepButtons(Chapter chapter)
	{
		// Previous and next come from the catalogue order. Their absence disables the button and
		// selects the plain label.
		var previous = _learn.Catalogue.Before(chapter.Id);
		var next = _learn.Catalogue.After(chapter.Id);
		PreviousButton.IsEnabled = previous is not null;
		PreviousButton.Content = previous is null ? _strings["Learn.Reader.Previous"] : _strings.Format("Learn.Reader.PreviousNamed", previous.Title);
		NextButton.IsEnabled = next is not null;
		NextButton.Content = next is null ? _strings["Learn.Reader.NextEnd"] : _strings.Format("Learn.Reader.NextNamed", next.Title);
	}

	private void OnToggleRead(object sender, RoutedEventArgs e)
	{
		if (_current is null) return;
		// Stores the toggle's new state and then reads it back from progress.
		_learn.MarkRead(_current.Id, ReadToggle.IsChecked == true);
		UpdateReadToggle();
	}

	private void OnPrevious(object sender, RoutedEventArgs e)
	{
		if (_current is not null) Open(_learn.Catalogue.Before(_current.Id));
	}

	/// <summary>
	/// Moving forward marks the current chapter read before opening the next one, while OnPrevious
	/// marks nothing. On the last chapter, nothing happens.
	/// </summary>
	private void OnNext(object sender, RoutedEventArgs e)
	{
		if (_current is not { } chapter) return;
		var next = _learn.Catalogue.After(chapter.Id);
		if (next is null) return;
		_learn.MarkRead(chapter.Id, true);
		Open(next);
	}

	private void OnBackToContents(object sender, RoutedEventArgs e) => ShowContents();
}
