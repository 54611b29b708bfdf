/*
 * Binds the settings controls to their services: the constructor copies each saved value into its
 * control while _filling is set, and each change handler writes back only once it is clear. Engine
 * status, busy and event notifications are subscribed only between Loaded and Unloaded, and all of
 * them end in ShowEngine, which sets the demo and cancel buttons. The demo job is tracked through
 * a JobEventScope, so only its own events move the progress bar and status line.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Settings;
using TORBETEC.Engine.Client;
using TORBETEC.Engine.Client.Protocol;

namespace TORBETEC.App.Views;

/// <summary>
/// The footer's settings: appearance, language, reading level, GPU chip, wiki mode, chart detail,
/// the engine (its status, the inference profile and a short demo job), page drafts and the log.
/// </summary>
public sealed partial class SettingsPage : Page
{
    private readonly ThemeService _theme = App.Services.GetRequiredService<ThemeService>();
    private readonly LanguageService _language = App.Services.GetRequiredService<LanguageService>();
    private readonly ReadingLevelService _reading = App.Services.GetRequiredService<ReadingLevelService>();
    private readonly GpuStatusService _gpu = App.Services.GetRequiredService<GpuStatusService>();
    private readonly WikiModeService _wiki = App.Services.GetRequiredService<WikiModeService>();
    private readonly EngineService _engine = App.Services.GetRequiredService<EngineService>();
    private readonly DraftRecoveryService _drafts = App.Services.GetRequiredService<DraftRecoveryService>();
    private readonly AppLog _log = App.Services.GetRequiredService<AppLog>();
    /// <summary>
    /// Holds the demo's generation and job id; Accept uses them to filter engine events down to
    /// this demo.
    /// </summary>
    private readonly JobEventScope _demoEvents = new(EngineMethods.JobDemo);
    /// <summary>True while the controls are being filled from the saved settings, so no handler writes them back.</summary>
    private bool _filling = true;

    private StringCatalogue Strings => _language.Strings;

    public SettingsPage()
    {
        InitializeComponent();
        // Indices are cast straight from the enum values, so the combo box item order must follow
        // the enum order.
        ThemeBox.SelectedIndex = (int)_theme.Current;
        LanguageBox.SelectedIndex = (int)_language.Preference;
        PlainReadingSwitch.IsOn = _reading.IsPlain;
        WikiModeSwitch.IsOn = _wiki.Enabled;
        GpuStatusBox.SelectedIndex = (int)_gpu.Mode;
        ChartPointsBox.Value = _theme.Settings.ChartPointBudget;
        CpuInferenceSwitch.IsOn = _engine.UsesCpuInferenceProfile;
        LogFolderText.Text = _log.Directory;
        // Version.ToString(3) gives major.minor.build; with no assembly version only the label and
        // a space remain.
        VersionText.Text = Strings["Settings.About.Version"] + " "
            + Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
        _filling = false;

        // Handlers are attached on each Loaded and removed on Unloaded, so the engine service
        // holds no handlers of a page that is not shown; status and draft count are refreshed on
        // every load.
        Loaded += (_, _) =>
        {
            _engine.StatusChanged += OnEngineStatus;
            _engine.BusyChanged += OnBusyChanged;
            _engine.EngineEventReceived += OnEngineEvent;
            ShowEngine();
            ShowDraftCount();
        };
        Unloaded += (_, _) =>
        {
            _engine.StatusChanged -= OnEngineStatus;
            _engine.BusyChanged -= OnBusyChanged;
            _engine.EngineEventReceived -= OnEngineEvent;
        };
    }

    private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, which is no valid preference, so that case
        // writes nothing.
        if (!_filling && ThemeBox.SelectedIndex >= 0) _theme.SetTheme((ThemePreference)ThemeBox.SelectedIndex);
    }

    // The shell rebuilds its pane and this page on a language change.
    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_filling && LanguageBox.SelectedIndex >= 0) _language.SetLanguage((AppLanguage)LanguageBox.SelectedIndex);
    }

    private void OnReadingToggled(object sender, RoutedEventArgs e)
    {
        if (!_filling) _reading.SetLevel(PlainReadingSwitch.IsOn ? ReadingLevel.Plain : ReadingLevel.Adult);
    }

    private void OnWikiModeToggled(object sender, RoutedEventArgs e)
    {
        if (!_filling) _wiki.SetEnabled(WikiModeSwitch.IsOn);
    }

    private void OnGpuStatusChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_filling && GpuStatusBox.SelectedIndex >= 0) _gpu.Mode = (GpuStatusMode)GpuStatusBox.SelectedIndex;
    }

    private void OnChartPointsChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // An emptied box keeps the saved budget.
        if (_filling || double.IsNaN(args.NewValue)) return;
        // Math.Round rounds halves to even, so 2.5 saves as 2 and 3.5 as 4.
        var budget = (int)Math.Round(args.NewValue);
        _theme.Update(settings => settings with { ChartPointBudget = budget });
    }

    private async void OnCpuInferenceToggled(object sender, RoutedEventArgs e)
    {
        // Nothing happens when the switch already matches the engine's profile; the switch is
        // disabled during the change so a second toggle cannot start another.
        if (_filling || CpuInferenceSwitch.IsOn == _engine.UsesCpuInferenceProfile) return;
        CpuInferenceSwitch.IsEnabled = false;
        try { await _engine.SelectInferenceProfileAsync(CpuInferenceSwitch.IsOn, CancellationToken.None); }
        catch (Exception exception) when (exception is EngineStartException or EngineGoneException or EngineCallException
            or InvalidOperationException or IOException or InvalidDataException)
        {
            DemoStatus.Text = exception.Message;
        }
        finally
        {
            // The switch shows the profile the engine really uses, whether or not the change took.
            _filling = true;
            // _filling is raised around this reset so the toggle handler returns at once instead
            // of starting another change.
            CpuInferenceSwitch.IsOn = _engine.UsesCpuInferenceProfile;
            _filling = false;
            CpuInferenceSwitch.IsEnabled = true;
        }
    }

    private void OnEngineStatus(object? sender, EngineStatus status) => ShowEngine();

    private void OnBusyChanged(object? sender, EngineJob? job) => ShowEngine();

    private void ShowEngine()
    {
        var status = _engine.Status;
        EngineStatusText.Text = status.PythonPath is null ? status.Headline : status.Headline + Environment.NewLine + status.PythonPath;
        // A demo can start only when the engine is idle and no demo is tracked; Cancel is enabled
        // only while one is tracked.
        DemoButton.IsEnabled = !_engine.IsBusy && !_demoEvents.IsActive;
        CancelDemoButton.IsEnabled = _demoEvents.IsActive;
    }

    private async void OnRunDemo(object sender, RoutedEventArgs e)
    {
        // Begin opens a new generation before the start call, and ShowEngine then disables the
        // demo button so a second click cannot start another job meanwhile.
        var generation = _demoEvents.Begin();
        DemoProgress.Value = 0;
        DemoStatus.Text = Strings.Format("Settings.Demo.Progress", 0, 5);
        ShowEngine();
        try
        {
            // Five steps, matching the 0 of 5 shown above; Bind ties the returned job id to this
            // generation so Accept can match its events.
            var jobId = await _engine.StartJobAsync(EngineMethods.JobDemo, new { steps = 5 }, ownerTag: JobLabels.SettingsTag);
            _demoEvents.Bind(generation, jobId);
        }
        catch (Exception exception) when (exception is EngineStartException or EngineGoneException or EngineCallException or EngineProtocolException)
        {
            // When no job was started, Abandon gives up the generation opened by Begin.
            _demoEvents.Abandon(generation);
            DemoStatus.Text = Strings.Format("Settings.Demo.Failed", exception.Message);
        }
        ShowEngine();
    }

    private async void OnCancelDemo(object sender, RoutedEventArgs e)
    {
        // Disabled at once against repeated clicks; the next ShowEngine, for instance on the
        // job.cancelled event, sets it again.
        CancelDemoButton.IsEnabled = false;
        try { await _engine.CancelJobAsync(_demoEvents.JobId); }
        catch (Exception exception) when (exception is EngineGoneException or EngineCallException)
        {
            DemoStatus.Text = exception.Message;
        }
    }

    private void OnEngineEvent(object? sender, EngineEvent engineEvent)
    {
        // Accept decides whether the event belongs to the tracked demo; anything else is dropped
        // before the UI is touched.
        if (!_demoEvents.Accept(engineEvent)) return;
        var data = engineEvent.Params;
        switch (engineEvent.Method)
        {
            case "job.progress":
                DemoProgress.Value = data.TryGetProperty("fraction", out var fraction) ? fraction.GetDouble() : 0;
                DemoStatus.Text = Strings.Format("Settings.Demo.Progress",
                    data.TryGetProperty("step", out var step) ? step.GetInt32() : 0,
                    data.TryGetProperty("steps", out var steps) ? steps.GetInt32() : 0);
                break;
            case "job.completed":
                DemoProgress.Value = 1;
                DemoStatus.Text = Strings["Settings.Demo.Done"];
                break;
            case "job.failed":
                DemoStatus.Text = Strings.Format("Settings.Demo.Failed",
                    data.TryGetProperty("message", out var message) ? message.GetString() ?? "" : "");
                break;
            case "job.cancelled":
                DemoStatus.Text = Strings["Settings.Demo.Cancelled"];
                break;
        }
        // Runs for every accepted event, including methods not handled above, so the buttons
        // follow the job to its end.
        ShowEngine();
    }

    private void ShowDraftCount()
    {
        var count = _drafts.Count;
        DraftCountText.Text = Strings.Format("Settings.Drafts.Count", count.ToString(CultureInfo.InvariantCulture));
        ClearDraftsButton.IsEnabled = count > 0;
    }

    private void OnClearDrafts(object sender, RoutedEventArgs e)
    {
        _drafts.ClearAll();
        ShowDraftCount();
    }

    private void OnOpenLogFolder(object sender, RoutedEventArgs e)
    {
        try { _log.OpenFolder(); }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // On failure the folder path stays shown with the error under it, so the log can still
            // be found by hand.
            LogFolderText.Text = _log.Directory + Environment.NewLine + exception.Message;
        }
    }
}
