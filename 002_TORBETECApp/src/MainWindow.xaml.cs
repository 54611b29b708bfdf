/*
 * Code-behind for the main window. The constructor stores the injected services, wires window,
 * language and navigation events, and builds the navigation pane; OnRootLoaded then runs once to
 * set caption colours, minimum width and the start page. A background loop samples GPU telemetry
 * every two seconds and renders it into a chip and an expanded strip. Caption actions are placed
 * beside the system caption buttons and registered as a passthrough region so they take clicks. A
 * teaching tip shows a guided next step, kept in _guidedStep until its action button or close
 * handler clears it. Closing is held back while editors have unsaved work.
 */
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.App.Views;
using TORBETEC.Bootstrap.Gpu;
using TORBETEC.Core;
using TORBETEC.Core.Hardware;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Settings;
using TORBETEC.Core.Sft;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using WinRT.Interop;
using WinRT;

namespace TORBETEC.App;

/// <summary>The single shell window: caption app-bar, navigation pane, theme and scale.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>How often the GPU status is refreshed off the UI thread.</summary>
    private static readonly TimeSpan GpuStatusInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Set once by StartGpuStatus. While it is null, RenderGpuStatus treats the mode as Off.
    /// </summary>
    private GpuStatusService? _gpuStatus;
    /// <summary>
    /// Cancelled when the window closes, which ends the poll loop.
    /// </summary>
    private CancellationTokenSource? _gpuStatusStop;
    /// <summary>
    /// The last sample stays here while the chip is off or the window is minimised, so turning the
    /// chip back on first shows the previous reading.
    /// </summary>
    private GpuStatusView? _gpuView;
    /// <summary>
    /// DIP gap kept between the caption actions and the system caption inset.
    /// </summary>
    private const double CaptionActionGap = 4.0;

    private readonly NavigationService _navigation;
    private readonly ThemeService _theme;
    private readonly EngineService _engine;
    private readonly SftEditorService _sftEditor;
    private readonly DpoEditorService _dpoEditor;
    private readonly DraftRecoveryService _drafts;
    private readonly LearnService _learn;
    private readonly OnboardingService _onboarding;
    private readonly ToerkenGuideService _toerken;
    private readonly WikiModeService _wikiMode;
    private readonly WikiService _wiki;
    private readonly WikiTextCoordinator _wikiText;
    private readonly WorkflowMatrixService _workflow;
    private readonly AppLog _log;
    /// <summary>
    /// The step the open tip navigates to when its action button is pressed; null when the tip
    /// offers no navigation.
    /// </summary>
    private GuidedNextStep? _guidedStep;
    /// <summary>
    /// Created on the first placement and reused for later updates.
    /// </summary>
    private InputNonClientPointerSource? _nonClientPointerSource;
    private bool _captionGeometryLogged;
    /// <summary>
    /// Re-entrancy guard, because UpdateLayout inside the placement can raise SizeChanged, which
    /// calls the placement again.
    /// </summary>
    private bool _updatingCaptionLayout;
    /// <summary>
    /// Ensures at most one correction pass is waiting on the dispatcher.
    /// </summary>
    private bool _captionCorrectionQueued;
    /// <summary>
    /// The side the correction was measured for; null before the first layout, so the first pass
    /// starts with no correction.
    /// </summary>
    private bool? _captionCorrectionForRight;
    /// <summary>
    /// Accumulated DIP error subtracted from the caption margin.
    /// </summary>
    private double _captionInsetCorrection;
    /// <summary>
    /// Set after the user has confirmed, so the second Close call passes through
    /// OnAppWindowClosing.
    /// </summary>
    private bool _closeConfirmed;
    /// <summary>
    /// True while code sets the pane selection, so OnNavigationSelectionChanged does not navigate
    /// again.
    /// </summary>
    private bool _syncingSelection;
    /// <summary>
    /// True while close confirmation dialogs are awaited; further close requests are cancelled.
    /// </summary>
    private bool _closing;
    private const string ExplorerItemTag = "explorer-window";
    private readonly ExplorerWindowService _explorer;

    /// <summary>
    /// Read on every access, so it returns the new catalogue after a language change.
    /// </summary>
    private StringCatalogue _strings => LanguageService.Current.Strings;

    /// <summary>Start refreshing the GPU status chip, off the UI thread.</summary>
    private void StartGpuStatus(GpuStatusService status)
    {
        _gpuStatus = status;
        // A mode change re-renders at once from the last sample rather than waiting for the next
        // poll.
        status.ModeChanged += (_, _) => RenderGpuStatus();
        _gpuStatusStop = new CancellationTokenSource();
        // Cancelling makes Task.Delay or Task.Run throw OperationCanceledException, which ends the
        // loop quietly.
        Closed += (_, _) => _gpuStatusStop?.Cancel();
        // Fire and forget: the loop handles its own cancellation.
        _ = PollGpuStatusAsync(_gpuStatusStop.Token);
    }

    private async Task PollGpuStatusAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The NVML probe runs off the UI thread; no sample is taken while the chip is off
                // or the window is minimised.
                var minimized = AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized };
                if (_gpuStatus?.Mode != GpuStatusMode.Off && !minimized)
                {
                    // Only the probe runs on the thread pool. The await returns to the calling
                    // context, so the view and controls are updated from the thread that started
                    // the loop.
                    var telemetry = await Task.Run(() => NvmlProbe.ReadTelemetry(), token);
                    _gpuView = GpuStatusView.From(telemetry, _strings.Language);
                    RenderGpuStatus();
                }
                // The delay also runs when sampling is skipped, so the Off and minimised checks
                // repeat every interval.
                await Task.Delay(GpuStatusInterval, token);
            }
        }
        catch (OperationCanceledException) { }
    }

    private void RenderGpuStatus()
    {
        var mode = _gpuStatus?.Mode ?? GpuStatusMode.Off;
        var view = _gpuView;
        // The chip stays hidden until the first sample exists, even when the mode is on.
        var visible = mode != GpuStatusMode.Off && view is not null;
        GpuChip.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The strip shows only in Expanded mode; Closed mode shows the chip alone.
        GpuStrip.Visibility = visible && mode == GpuStatusMode.Expanded ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;
        // A high reading switches the text to the caution brush and sets ShowError on both bars.
        var ink = view!.High ? ThemeSwatch.For("SystemFillColorCautionBrush")
            : ThemeSwatch.For("TextFillColorPrimaryBrush");
        GpuChipText.Text = view.Compact;
        GpuChipText.Foreground = ink;
        // A null memory fraction gives the bar a value of 0 and hides it.
        GpuChipBar.Value = view.MemoryFraction ?? 0;
        GpuChipBar.Visibility = view.MemoryFraction is null ? Visibility.Collapsed : Visibility.Visible;
        GpuChipBar.ShowError = view.High;
        // The tooltip joins only the non-null parts. With no load and no temperature, for example,
        // it is just the name and the VRAM text.
        var text = string.Join(" · ", new[] { view.Name, $"VRAM {view.Memory}",
            view.Load is null ? null : _strings.Format("Gpu.Status.Load", view.Load), view.Temperature }
            .Where(part => part is not null));
        ToolTipService.SetToolTip(GpuChip, text);
        // The automation name uses a different key for Expanded and Closed and embeds the tooltip
        // text.
        AutomationProperties.SetName(GpuChip, _strings.Format(
            mode == GpuStatusMode.Expanded ? "Gpu.Status.ChipOpen" : "Gpu.Status.ChipClosed", text));
        GpuStripName.Text = view.Name;
        GpuStripBar.Value = view.MemoryFraction ?? 0;
        GpuStripBar.ShowError = view.High;
        GpuStripMemory.Text = $"VRAM {view.Memory}";
        GpuStripMemory.Foreground = ink;
        // A missing load or temperature is shown as a dash, so the strip layout keeps its fields.
        GpuStripLoad.Text = view.Load is null ? _strings.Format("Gpu.Status.Load", "–")
            : _strings.Format("Gpu.Status.Load", view.Load);
        GpuStripTemperature.Text = view.Temperature ?? "–";
    }

    private void OnGpuChipClicked(object sender, RoutedEventArgs e)
    {
        if (_gpuStatus is null) return;
        // Toggles between Expanded and Closed. From any other mode a click opens Expanded.
        _gpuStatus.Mode = _gpuStatus.Mode == GpuStatusMode.Expanded
            ? GpuStatusMode.Closed : GpuStatusMode.Expanded;
    }

    private void OnGpuDetails(object sender, RoutedEventArgs e) => _navigation.Navigate("runs");

    /// <summary>Create the shell window, wire singleton services and navigation startup state.</summary>
    /// <param name="navigation">The navigation service for frame and hierarchy state.</param>
    /// <param name="theme">The theme service binding the window root.</param>
    /// <param name="engine">The engine service that owns model lifetime.</param>
    /// <param name="sftEditor">The SFT editor singleton preserved across navigation.</param>
    /// <param name="drafts">The draft recovery service flushed when the window closes.</param>
    /// <param name="explorer">The single optional Explorer information window service.</param>
    /// <param name="workflow">The curriculum-focused advisory workflow matrix.</param>
    /// <param name="log">The application log.</param>
    public MainWindow(NavigationService navigation, ThemeService theme, EngineService engine,
        SftEditorService sftEditor, DpoEditorService dpoEditor, DraftRecoveryService drafts,
        ExplorerWindowService explorer, ToerkenGuideService toerken, WikiModeService wikiMode,
        WikiService wiki, LearnService learn, OnboardingService onboarding,
        WorkflowMatrixService workflow, AppLog log, LanguageService language)
    {
        _navigation = navigation;
        _theme = theme;
        _engine = engine;
        _sftEditor = sftEditor;
        _dpoEditor = dpoEditor;
        _drafts = drafts;
        _explorer = explorer;
        _learn = learn;
        _onboarding = onboarding;
        _toerken = toerken;
        _wikiMode = wikiMode;
        _wiki = wiki;
        _workflow = workflow;
        _log = log;
        // Must run before any named control, such as WikiModeButton, is touched.
        InitializeComponent();
        WikiModeButton.IsChecked = _wikiMode.Enabled;
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "App.ico"));
        // Clearing the pane drops its selection, so after rebuilding with the new titles the
        // current page is selected again and reloaded so it picks up the new strings.
        language.LanguageChanged += (_, _) =>
        {
            BuildPane();
            var tag = _navigation.CurrentTag;
            if (tag is not null) SelectPaneItem(tag);
            _navigation.Reload();
        };
        // Attaches the dispatcher before services that marshal to the UI thread are used.
        UiThread.Attach(DispatcherQueue);
        engine.AttachDispatcher(DispatcherQueue);
        learn.ContentUpdateChanged += (_, _) => UpdateLearnIndicator();
        toerken.Hidden += (_, _) => GlobalToerkenTip.IsOpen = false;
        ExtendsContentIntoTitleBar = true;
        // TitleBarArea becomes the drag region once the content extends into the title bar.
        SetTitleBar(TitleBarArea);
        // Caption glyph colours are recomputed whenever the root's effective theme changes.
        RootGrid.ActualThemeChanged += (_, _) => ApplyCaptionButtonColours();
        // The minimum width is applied once the first XamlRoot scale is known, in OnRootLoaded.
        AppWindow.Resize(new SizeInt32(1440, 960));

        // This handler may cancel the close request; see OnAppWindowClosing.
        AppWindow.Closing += OnAppWindowClosing;
        Closed += (_, _) =>
        {
            explorer.Shutdown();
            _toerken.Dispose();
        };
        _navigation.Navigated += (_, tag) => SynchronizeNavigation(tag);
        // Deactivation hides the guide, and every activation change re-syncs the pane selection
        // and back button with the current page.
        Activated += (_, args) =>
        {
            if (args.WindowActivationState == WindowActivationState.Deactivated)
            {
                toerken.Hide();
            }
            var page = _navigation.CurrentTag;
            if (page is not null) SynchronizeNavigation(page);
        };

        _theme.AttachRoot(RootGrid);
        // Must be set before StartGpuStatus, because rendering resolves brushes through
        // ThemeSwatch.For.
        ThemeSwatch.Current = Swatches;
        StartGpuStatus(App.Services.GetRequiredService<GpuStatusService>());
        _wikiText = new WikiTextCoordinator(ContentFrame, RootGrid, WikiTermAnchorLayer, WikiTermAnchor,
            GlobalWikiTip, _navigation, _wiki, _wikiMode, _log);
        // The frame is handed to navigation before any page is navigated; the start page waits for
        // OnRootLoaded.
        _navigation.Initialize(ContentFrame);
        BuildPane();
        RootGrid.Loaded += OnRootLoaded;
    }

    private void BuildPane()
    {
        // Both collections are cleared first so the pane can be rebuilt after a language change.
        Nav.MenuItems.Clear();
        foreach (var destination in NavigationService.Destinations)
            Nav.MenuItems.Add(ApplyLearnIndicator(new NavigationViewItem
                { Tag = destination.Tag, Content = destination.Title,
                  Icon = new FontIcon { Glyph = destination.Glyph } }));
        Nav.FooterMenuItems.Clear();
        // SelectsOnInvoked is false, so invoking this item opens the Explorer window through
        // OnNavigationItemInvoked without changing the selected page.
        Nav.FooterMenuItems.Add(new NavigationViewItem
            { Tag = ExplorerItemTag, Content = LanguageService.Get("Nav.Explorer"),
              Icon = new FontIcon { Glyph = "\uE8A1" }, SelectsOnInvoked = false });
        Nav.FooterMenuItems.Add(FooterItem("settings", "Nav.Settings", "\uE713"));
        Nav.FooterMenuItems.Add(FooterItem("about", "Nav.About", "\uE946"));
    }

    private static NavigationViewItem FooterItem(string tag, string titleKey, string glyph) => new()
    {
        Tag = tag, Content = LanguageService.Get(titleKey), Icon = new FontIcon { Glyph = glyph },
    };

    private void UpdateLearnIndicator()
    {
        // Does nothing when the pane has no learn item.
        if (Nav.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(candidate =>
            candidate.Tag as string == "learn") is { } item) ApplyLearnIndicator(item);
    }

    private NavigationViewItem ApplyLearnIndicator(NavigationViewItem item)
    {
        // Only the learn item can carry the badge; other items pass through unchanged.
        if (item.Tag as string != "learn")
            return item;
        // Without an update, both the badge and the tooltip are removed so an earlier indicator
        // disappears.
        if (!_learn.HasContentUpdate)
        {
            item.InfoBadge = null;
            ToolTipService.SetToolTip(item, null);
            return item;
        }
        item.InfoBadge = new InfoBadge();
        AutomationProperties.SetName(item.InfoBadge, _strings["Learn.ContentUpdate.NavHint"]);
        ToolTipService.SetToolTip(item, _strings["Learn.ContentUpdate.NavHint"]);
        return item;
    }

    private async void OnShowNextStep(object sender, RoutedEventArgs e)
    {
        // Disabled while the plan is refreshed, so repeated clicks cannot start overlapping
        // requests.
        ToerkenNextStepButton.IsEnabled = false;
        _toerken.Hide();
        try
        {
            var plan = await _onboarding.RefreshAsync();
            var step = GuidedNextStepPolicy.Select(plan, _learn.Progress, _learn.Catalogue);
            _guidedStep = step;
            // When the learn page is already shown, that page runs its own guide and the global
            // tip is closed with no pending step.
            if (step.PageTag == "learn" && ContentFrame.Content is LearnPage learn)
            {
                GlobalToerkenTip.IsOpen = false;
                _guidedStep = null;
                await learn.ShowToerkenGuideAsync();
                return;
            }
            // A workflow suggestion for the current page takes priority over the generic step
            // description.
            if (await TryShowWorkflowSuggestionAsync(plan)) return;
            var detail = DescribeGuidedStep(step, plan);
            var alreadyThere = _navigation.CurrentTag == step.PageTag;
            if (alreadyThere) detail += Environment.NewLine + Environment.NewLine
                + _strings["Toerken.Global.AlreadyHere"];
            GlobalToerkenTip.Title = _strings["Toerken.Global.Title"];
            GlobalToerkenTip.Subtitle = detail;
            GlobalToerkenTip.ActionButtonContent = alreadyThere ? null : _strings["Toerken.Global.Open"];
            GlobalToerkenTip.IsOpen = true;
            // Points at the pane item for the target page, or at the next-step button when that
            // page has no pane item.
            await _toerken.PointAtAsync(FindPaneItem(step.PageTag) ?? (FrameworkElement)ToerkenNextStepButton,
                GlobalToerkenTip);
        }
        catch (Exception ex)
        {
            // Any failure falls back to a continue-reading step on the learn page with an
            // unavailable message.
            _log.Write(Microsoft.Extensions.Logging.LogLevel.Warning,
                $"The next guided step could not be resolved: {ex.Message}");
            _guidedStep = new GuidedNextStep(GuidedNextStepKind.ContinueReading, "learn", null, null);
            GlobalToerkenTip.Title = _strings["Toerken.Global.Title"];
            GlobalToerkenTip.Subtitle = _strings["Toerken.Global.Unavailable"];
            GlobalToerkenTip.ActionButtonContent = _strings["Toerken.Global.Open"];
            GlobalToerkenTip.IsOpen = true;
            await _toerken.PointAtAsync(FindPaneItem("learn") ?? (FrameworkElement)ToerkenNextStepButton,
                GlobalToerkenTip);
        }
        finally
        {
            // Re-enabled on every path, including after a failure.
            ToerkenNextStepButton.IsEnabled = true;
        }
    }

    private async Task<bool> TryShowWorkflowSuggestionAsync(OnboardingPlan plan)
    {
        var verifyWorkflowMatrix = Environment.GetEnvironmentVariable("TORBETEC_VERIFY_WORKFLOW_MATRIX") == "1";
        // Returns false when there is no current page, when the plan's next step is on another
        // page (unless the variable is "1"), or when the matrix has no suggestion for this page.
        if (_navigation.CurrentTag is not { } page
            || (!verifyWorkflowMatrix && plan.Next is { } next && next.PageTag != page)
            || _workflow.Next(page) is not { } suggestion)
            return false;
        // The suggestion offers no navigation, so no step is pending and no action button is
        // shown.
        _guidedStep = null;
        GlobalToerkenTip.Title = _strings["Toerken.Global.Title"];
        GlobalToerkenTip.Subtitle = _strings[suggestion.MessageKey];
        GlobalToerkenTip.ActionButtonContent = null;
        GlobalToerkenTip.IsOpen = true;
        await _toerken.PointAtAsync(FindPaneItem(page) ?? (FrameworkElement)ToerkenNextStepButton,
            GlobalToerkenTip);
        // With the variable set, each suggestion is logged with its message key and, if present,
        // its field.
        if (verifyWorkflowMatrix)
            _log.Write(Microsoft.Extensions.Logging.LogLevel.Information,
                $"Workflow matrix suggested '{suggestion.MessageKey}' for '{page}'"
                + (suggestion.Field is null ? "." : $" at '{suggestion.Field}'."));
        return true;
    }

    /// <summary>
    /// An onboarding step with no id, or a reading step whose chapter is not found, falls through
    /// to the unavailable text.
    /// </summary>
    private string DescribeGuidedStep(GuidedNextStep step, OnboardingPlan plan) => step.Kind switch
    {
        GuidedNextStepKind.Onboarding when step.StepId is { } id => DescribeOnboardingStep(plan, id),
        GuidedNextStepKind.ContinueReading when _learn.Find(step.ChapterId) is { } chapter =>
            _strings.Format("Toerken.Global.Reading", chapter.Title, chapter.Summary),
        GuidedNextStepKind.Chat => _strings["Toerken.Global.Chat"],
        _ => _strings["Toerken.Global.Unavailable"],
    };

    private string DescribeOnboardingStep(OnboardingPlan plan, string id)
    {
        // An id absent from the refreshed plan also yields the unavailable text.
        var step = plan.Steps.FirstOrDefault(candidate => candidate.Id == id);
        return step is null ? _strings["Toerken.Global.Unavailable"]
            : _strings.Format("Toerken.Guide.Next", _strings[OnboardingKeys.For(step.Id, "Title")],
                _strings[OnboardingKeys.For(step.Id, "Why")]);
    }

    private void OnOpenGuidedStep(TeachingTip sender, object args)
    {
        // Ignores the action when no navigable step is pending.
        if (_guidedStep is not { } step) return;
        // Cleared before navigating, so a second press cannot repeat the navigation.
        _guidedStep = null;
        sender.IsOpen = false;
        if (step.ChapterId is { } chapterId) _learn.Remember(chapterId);
        // Leaving setup for another page restores the hidden pane first.
        if (_navigation.CurrentTag == "setup" && step.PageTag != "setup") LeaveSetup();
        if (step.PageTag == "setup") EnterSetup();
        else _navigation.Navigate(step.PageTag);
    }

    /// <summary>
    /// Any way of closing the tip discards the pending step.
    /// </summary>
    private async void OnGlobalToerkenTipClosed(TeachingTip sender, TeachingTipClosedEventArgs args)
    {
        _guidedStep = null;
        await _toerken.LeaveAsync();
    }

    /// <summary>
    /// Searches the main items first and then the footer items.
    /// </summary>
    private NavigationViewItem? FindPaneItem(string tag)
        => Nav.MenuItems.Concat(Nav.FooterMenuItems).OfType<NavigationViewItem>()
            .FirstOrDefault(item => item.Tag as string == tag);

    private async void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // Drafts are flushed on every close request, even one that is cancelled below.
        _drafts.FlushAll();
        // The confirmed second pass, started by Close() at the end of this method, closes without
        // asking again.
        if (_closeConfirmed) return;
        // Closing is refused while an editor dialog is open, a file operation is running, or a
        // confirmation is already in progress.
        if (_closing || _sftEditor.IsDialogOpen || _dpoEditor.IsDialogOpen
            || _sftEditor.IsFileBusy || _dpoEditor.IsFileBusy)
        {
            args.Cancel = true;
            return;
        }
        // When neither editor has changes, recovery data is flushed and the close proceeds.
        if (!_sftEditor.HasUnsavedChanges && !_dpoEditor.Document.IsModified)
        {
            FlushEditorRecovery();
            return;
        }

        // Cancel must be set before the first await, because an async void handler returns to the
        // caller at that point and the close would otherwise continue.
        args.Cancel = true;
        _closing = true;
        bool allowClose;
        try
        {
            // The SFT editor is asked first. If the user cancels there, the short-circuit skips
            // the DPO prompt and allowClose stays false.
            allowClose = !_sftEditor.HasUnsavedChanges || await ConfirmDiscardOnCloseAsync();
            allowClose = allowClose && (!_dpoEditor.Document.IsModified
                || await _dpoEditor.ConfirmDiscardAsync(RootGrid.XamlRoot));
        }
        finally { _closing = false; }
        if (!allowClose) return;
        FlushEditorRecovery();
        _closeConfirmed = true;
        // Close raises Closing again, and _closeConfirmed lets that pass through.
        Close();
    }

    private async Task<bool> ConfirmDiscardOnCloseAsync()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot, Title = _strings["SftEditor.Unsaved.Title"],
            Content = _strings["SftEditor.Unsaved.Body"], PrimaryButtonText = _strings["SftEditor.Save"],
            SecondaryButtonText = _strings["SftEditor.Unsaved.Discard"],
            CloseButtonText = _strings["Common.Cancel"], DefaultButton = ContentDialogButton.Primary,
        };
        // Discard drops recovery data and allows the close. Save allows it only if saving
        // succeeds. Cancel blocks it.
        var choice = await dialog.ShowAsync();
        if (choice == ContentDialogResult.Secondary)
        {
            _sftEditor.DiscardRecovery();
            return true;
        }
        return choice == ContentDialogResult.Primary && await SaveEditorAsync();
    }

    private void FlushEditorRecovery()
    {
        _sftEditor.FlushRecovery();
        _dpoEditor.FlushRecovery();
    }

    private async Task<bool> SaveEditorAsync()
    {
        // While the engine is busy nothing is saved, so the close is blocked.
        if (_engine.IsBusy) return false;
        var result = _sftEditor.Save();
        // An editor with no file path asks for one through a save picker.
        if (result.Status == SftSaveStatus.NeedsPath)
        {
            var picker = new FileSavePicker { FileTypeChoices = { { _strings["SftEditor.FileType"], new List<string> { ".jsonl" } } },
                SuggestedFileName = _strings["SftEditor.DefaultName"] };
            // In a desktop app the picker must be tied to the window handle before it is shown.
            var handle = WindowNative.GetWindowHandle(this);
            InitializeWithWindow.Initialize(picker, handle);
            // Cancelling the picker counts as a failed save and keeps the window open.
            if (await picker.PickSaveFileAsync() is not { } file) return false;
            result = _sftEditor.SaveAs(file.Path);
        }
        return result.Ok;
    }

    private void OnRootLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes first, so the startup work runs only once even if the grid loads again.
        RootGrid.Loaded -= OnRootLoaded;
        ApplyCaptionButtonColours();
        TrackMinimumWidth();
        // First-run setup replaces the start page entirely.
        if (_theme.Settings.NeedsFirstRunSetup)
        {
            EnterSetup();
            return;
        }
        var startTag = NavigationService.ResolveStartTag(_theme.Settings.LastPage);
        // The pane is selected before navigating, so the highlight matches the page shown.
        SelectPaneItem(startTag);
        _navigation.Navigate(startTag);
        // A capture run names the page it wants shown even when the user last sat elsewhere.
        if (Environment.GetEnvironmentVariable("TORBETEC_VERIFY_START_TAG") is { Length: > 0 } startOverride)
            _navigation.Navigate(startOverride);
        // A capture run asks for the next guided step to be shown and pointed at.
        if (Environment.GetEnvironmentVariable("TORBETEC_VERIFY_TOERKEN_NEXT_STEP") == "1")
            OnShowNextStep(ToerkenNextStepButton, new RoutedEventArgs());
    }

    /// <summary>Apply the minimum width and refresh it and the caption actions when the XamlRoot changes.</summary>
    private void TrackMinimumWidth()
    {
        ApplyMinimumWidth();
        // XamlRoot.Changed also fires on scale changes, which alter both the pixel minimum width
        // and the caption placement.
        if (RootGrid.XamlRoot is { } xamlRoot) xamlRoot.Changed += (_, _) =>
        {
            ApplyMinimumWidth();
            UpdateCaptionActionLayout();
        };
    }

    private void OnCaptionHostLoaded(object sender, RoutedEventArgs e) => UpdateCaptionActionLayout();

    private void OnCaptionHostSizeChanged(object sender, SizeChangedEventArgs e) => UpdateCaptionActionLayout();

    private void OnWikiModeClicked(object sender, RoutedEventArgs e)
        => _wikiMode.SetEnabled(WikiModeButton.IsChecked == true);

    /// <summary>Place the caption actions beside the system caption buttons and let them take input.</summary>
    private void UpdateCaptionActionLayout()
    {
        // Also skipped before the host has a XamlRoot, because the scale is needed to convert
        // insets.
        if (_updatingCaptionLayout || !ExtendsContentIntoTitleBar || CaptionHost.XamlRoot is not { } xamlRoot) return;
        _updatingCaptionLayout = true;
        try
        {
            var scale = xamlRoot.RasterizationScale;
            // Insets are in physical pixels and are divided by the scale to get DIPs; for example,
            // 138 px at scale 1.5 gives 92 DIP.
            var rightInset = AppWindow.TitleBar.RightInset / scale;
            var leftInset = AppWindow.TitleBar.LeftInset / scale;
            // When both insets are zero, the actions go on the right.
            var alignRight = rightInset > 0 || leftInset <= 0;
            // A correction measured for one side does not apply to the other, so reset it when the side changes.
            if (_captionCorrectionForRight != alignRight)
            {
                _captionCorrectionForRight = alignRight;
                _captionInsetCorrection = 0;
            }
            CaptionActions.HorizontalAlignment = alignRight ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            // Margin is inset plus gap minus correction, floored at 0; for example, 92 + 4 − 0 =
            // 96 DIP.
            CaptionActions.Margin = alignRight
                ? new Thickness(0, 0, Math.Max(0, rightInset + CaptionActionGap - _captionInsetCorrection), 0)
                : new Thickness(Math.Max(0, leftInset + CaptionActionGap - _captionInsetCorrection), 0, 0, 0);
            // Forces layout now, so the bounds measured below reflect the new margin.
            CaptionHost.UpdateLayout();
            // Before the actions have a size, nothing is measured and no passthrough region is
            // set.
            if (CaptionActions.ActualWidth <= 0 || CaptionActions.ActualHeight <= 0) return;
            var client = CaptionHost.TransformToVisual(null)
                .TransformBounds(new Rect(0, 0, CaptionHost.ActualWidth, CaptionHost.ActualHeight));
            Rect ButtonBounds() => CaptionActions.TransformToVisual(null)
                .TransformBounds(new Rect(0, 0, CaptionActions.ActualWidth, CaptionActions.ActualHeight));
            var measured = ButtonBounds();
            var target = alignRight ? client.Right - rightInset - CaptionActionGap
                : client.Left + leftInset + CaptionActionGap;
            // A positive error means the actions stop short of the target. For example, target
            // 1000 and right edge 997 give an error of 3, so the next pass uses a margin of 93.
            var error = alignRight ? target - measured.Right : measured.Left - target;
            // Only errors between 0.25 and 32 DIP are corrected; other placements are accepted as
            // they are.
            if (Math.Abs(error) > 0.25 && Math.Abs(error) < 32)
            {
                _captionInsetCorrection += error;
                // One re-run is queued to apply the correction, and the passthrough region waits
                // until placement settles.
                if (!_captionCorrectionQueued)
                {
                    _captionCorrectionQueued = true;
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        _captionCorrectionQueued = false;
                        UpdateCaptionActionLayout();
                    });
                }
                return;
            }
            // Converts the DIP bounds back to physical pixels, with width and height at least 1.
            var caption = new RectInt32(
                (int)Math.Round(measured.X * scale), (int)Math.Round(measured.Y * scale),
                Math.Max(1, (int)Math.Round(measured.Width * scale)),
                Math.Max(1, (int)Math.Round(measured.Height * scale)));
            _nonClientPointerSource ??=
                InputNonClientPointerSource.GetForWindowId(AppWindow.Id);
            // Marks the actions as passthrough so clicks reach them instead of being treated as
            // title-bar dragging.
            _nonClientPointerSource.SetRegionRects(NonClientRegionKind.Passthrough, [caption]);
            // With the variable set, the final geometry is logged once per window.
            if (!_captionGeometryLogged
                && Environment.GetEnvironmentVariable("TORBETEC_VERIFY_TOERKEN_CAPTION_LAYOUT") == "1")
            {
                _captionGeometryLogged = true;
                var edge = alignRight ? measured.Right : measured.Left;
                var systemEdge = alignRight ? client.Right - rightInset : client.Left + leftInset;
                var padding = alignRight ? systemEdge - edge : edge - systemEdge;
                _log.Write(Microsoft.Extensions.Logging.LogLevel.Information,
                    $"Caption actions positioned with {padding:0.###} DIP padding to the system caption inset "
                    + $"and {Math.Abs(target - edge):0.###} DIP target error "
                    + $"(host={client.Left:0.###}..{client.Right:0.###}, button={measured.Left:0.###}..{measured.Right:0.###}, "
                    + $"insets={leftInset:0.###}/{rightInset:0.###}, client={AppWindow.ClientSize.Width / scale:0.###}).");
            }
        }
        finally
        {
            _updatingCaptionLayout = false;
        }
    }

    private void ApplyMinimumWidth()
    {
        if (AppWindow.Presenter is not OverlappedPresenter presenter
            || RootGrid.XamlRoot is not { } xamlRoot) return;
        var logicalWidth = (double)Application.Current.Resources["ShellMinimumWidth"];
        // The DIP minimum from resources is scaled and rounded up; for example, 1000 × 1.25 gives
        // 1250 px.
        presenter.PreferredMinimumWidth = (int)Math.Ceiling(logicalWidth * xamlRoot.RasterizationScale);
    }

    /// <summary>
    /// The caption band is transparent, so the caption glyphs follow the root's actual theme.
    /// </summary>
    private void ApplyCaptionButtonColours()
    {
        var titleBar = AppWindow.TitleBar;
        var isLightTheme = RootGrid.ActualTheme == ElementTheme.Light;
        var glyph = isLightTheme ? Color.FromArgb(255, 26, 26, 26) : Color.FromArgb(255, 234, 234, 234);
        var inactive = isLightTheme ? Color.FromArgb(255, 153, 153, 153) : Color.FromArgb(255, 119, 119, 119);
        var hover = isLightTheme ? Color.FromArgb(20, 0, 0, 0) : Color.FromArgb(20, 255, 255, 255);
        var pressed = isLightTheme ? Color.FromArgb(10, 0, 0, 0) : Color.FromArgb(10, 255, 255, 255);
        var clear = Color.FromArgb(0, 0, 0, 0);
        // Transparent button backgrounds let the band show through. Hover and pressed use
        // low-alpha tints of black on light and white on dark.
        titleBar.ButtonBackgroundColor = clear;
        titleBar.ButtonInactiveBackgroundColor = clear;
        titleBar.ButtonHoverBackgroundColor = hover;
        titleBar.ButtonPressedBackgroundColor = pressed;
        titleBar.ButtonForegroundColor = glyph;
        titleBar.ButtonHoverForegroundColor = glyph;
        titleBar.ButtonPressedForegroundColor = glyph;
        titleBar.ButtonInactiveForegroundColor = inactive;
    }

    /// <summary>Hide the navigation pane and show the first-run setup wizard.</summary>
    public void EnterSetup()
    {
        // Hiding the pane keeps the wizard from being left through navigation.
        Nav.IsPaneVisible = false;
        _navigation.Navigate("setup");
    }

    /// <summary>Restore the full shell once the first-run wizard has finished.</summary>
    public void LeaveSetup()
    {
        // Only restores the pane; the caller navigates onward.
        Nav.IsPaneVisible = true;
    }

    private void OnNavigationItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        // Only the Explorer footer item is handled here; page items navigate through selection
        // changes.
        if ((args.InvokedItemContainer as NavigationViewItem)?.Tag as string == ExplorerItemTag)
            _explorer.Open();
    }

    private void OnNavigationSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Selection changes set by code during synchronisation are ignored.
        if (_syncingSelection) return;
        var tag = (args.SelectedItem as NavigationViewItem)?.Tag as string;
        if (tag is not null) _navigation.Navigate(tag);
    }

    private void OnNavigationBackRequested(NavigationView sender, NavigationViewBackRequestedEventArgs args)
    {
        // After a successful back step, the pane is re-selected to match the page now shown.
        if (_navigation.GoBack()) { var tag = _navigation.CurrentTag; if (tag is not null) SelectPaneItem(tag); }
    }

    private void SelectPaneItem(string tag)
    {
        // The curation-phase editors live under the fine-tuning destination.
        if (tag == "sft-editor") tag = "fine-tuning";
        if (tag == "dpo-editor") tag = "fine-tuning";
        // The answer comparison view is shown under the Models destination.
        if (tag == "answer-comparison") tag = "models";
        // Tags with no pane item leave the selection unchanged.
        if (FindPaneItem(tag) is { } item) Nav.SelectedItem = item;
    }

    private void SynchronizeNavigation(string tag)
    {
        // Suppresses OnNavigationSelectionChanged while the selection is set, so the page does not
        // navigate again.
        _syncingSelection = true;
        try
        {
            SelectPaneItem(tag);
            Nav.IsBackEnabled = _navigation.CanGoBack;
        }
        finally
        {
            _syncingSelection = false;
        }
        // The last page is persisted only when it changes, avoiding a settings write on every
        // re-sync.
        if (_theme.Settings.LastPage != tag)
            _theme.Update(settings => settings with { LastPage = tag });
    }
}
