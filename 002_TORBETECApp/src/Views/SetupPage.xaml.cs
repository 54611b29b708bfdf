/*
 * Runs the first-run install screen. On first load it evaluates the hardware, checks for an
 * existing environment and builds an install plan from the setup service. Start is enabled only
 * when the user has ticked download consent, the plan fits on disk and no engine job is running.
 * Starting re-reads the plan and falls back to the review if anything changed; otherwise it
 * provisions under a cancellation source whose presence marks an install in progress. Progress
 * updates move the step rows, the overall bar and a capped log, and a successful install or a skip
 * clears the first-run flag in settings.
 */
using System.Collections.ObjectModel;
using System.Text;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core.About;
using TORBETEC.Core.Ui;
using TORBETEC.Bootstrap.Provisioning;
using TORBETEC.Core.Hardware;
using TORBETEC.Core.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace TORBETEC.App.Views;

/// <summary>
/// A planned install can be inspected, approved, cancelled, repaired, or
/// reinstalled.
/// </summary>
public sealed partial class SetupPage : Page
{
    /// <summary>
    /// One row per StepTitles entry, in the same order, so index 0 is always the hardware probe row
    /// that ShowHardware writes to.
    /// </summary>
    private readonly ObservableCollection<SetupStepRow> _steps = [];
    /// <summary>
    /// Whole log text, trimmed by AppendLog to its last 40,000 characters.
    /// </summary>
    private readonly StringBuilder _log = new();
    private readonly SetupService _setup;
    private readonly ThemeService _theme;
    /// <summary>
    /// Non-null exactly while OnStart's install runs, so every guard and ShowStatus treat it as the
    /// "installing" flag; Unloaded cancels it too.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private bool _environmentReady;
    private bool _hardwareCanTrain;
    /// <summary>
    /// Plan the user consented to; OnStart compares its RequirementsHash with a fresh preview, and
    /// null (preview failed) keeps Start disabled.
    /// </summary>
    private SetupPreview? _preview;
    /// <summary>
    /// True while the licence dialog is open; it blocks Start and a second dialog.
    /// </summary>
    private bool _showingLicenses;

    /// <summary>
    /// ProbeHardware must stay first, because ShowHardware uses _steps[0] and OnStart resets every
    /// row except the first.
    /// </summary>
    private static readonly (ProvisioningStep Step, string TitleKey)[] StepTitles =
    [
        (ProvisioningStep.ProbeHardware, "Setup.Steps.Hardware"),
        (ProvisioningStep.AcquireInstaller, "Setup.Steps.Installer"),
        (ProvisioningStep.CreateEnvironment, "Setup.Steps.Python"),
        (ProvisioningStep.InstallPackages, "Setup.Steps.PyTorch"),
        (ProvisioningStep.SmokeTest, "Setup.Steps.SmokeTest")
    ];

    public SetupPage()
    {
        InitializeComponent();
        Course.Attach("setup");
        _setup = App.Services.GetRequiredService<SetupService>();
        _theme = App.Services.GetRequiredService<ThemeService>();

        foreach (var (step, titleKey) in StepTitles)
            _steps.Add(new SetupStepRow(step, LanguageService.Get(titleKey)));
        StepList.ItemsSource = _steps;
        Loaded += OnLoaded;
        // Leaving the page cancels a running install.
        Unloaded += (_, _) => _cancellation?.Cancel();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing makes the probe, inspection and preview run only on the first Loaded, even
        // if the page re-enters the visual tree.
        Loaded -= OnLoaded;
        // The hardware row gets its state first, so ShowExistingEnvironment, which only touches
        // Pending rows, leaves it alone.
        ShowHardware();
        ShowExistingEnvironment();
        LoadPreview();
    }

    /// The plan review is built from <see cref="SetupService.Preview"/>, so
    /// the folder the environment goes to can never disagree with the folder
    /// the installer actually writes to.
    private void LoadPreview()
    {
        // Every rebuild of the plan clears consent, so the user must approve whatever is now
        // displayed.
        DownloadConsent.IsChecked = false;
        try
        {
            var preview = _setup.Preview();
            _preview = preview;
            PlanSummary.Text = LanguageService.Get("Setup.Review.Plan",
                preview.EnvironmentPath,
                (preview.AvailableBytes / 1_073_741_824.0).ToString("0.0"));
            // The hash shown here is the same value OnStart checks before installing.
            PlanPackages.Text = $"uv {UvTool.PinnedVersion}\nPython {PackageIndexes.PythonVersion} (uv managed)\n" +
                string.Join('\n', preview.Packages.Select(package => $"{package.Name} {package.Version}")) +
                "\n\n" + string.Join('\n', preview.Sources) + '\n' + UvTool.DownloadUrl +
                "\n\nSHA-256: " + preview.RequirementsHash;
            if (!preview.HasSpace) PlanSummary.Text += "\n" + LanguageService.Get("Setup.Review.NoSpace");
            if (_setup.IsEngineBusy) PlanSummary.Text += "\n" + LanguageService.Get("Setup.Review.JobBusy");
        }
        catch (Exception exception)
        {
            // With no plan, UpdateConsent keeps Start disabled and OnStart returns at its first
            // guard.
            _preview = null;
            PlanSummary.Text = exception.Message;
        }
        UpdateConsent();
    }

    /// <summary>
    /// The "== true" checks treat a null plan or an unset checkbox as not met.
    /// </summary>
    private void UpdateConsent() =>
        StartButton.IsEnabled = _cancellation is null && !_showingLicenses &&
            _preview?.HasSpace == true && DownloadConsent.IsChecked == true && !_setup.IsEngineBusy;

    private void OnConsentChanged(object sender, RoutedEventArgs e) => UpdateConsent();

    private void OnReview(object sender, RoutedEventArgs e)
    {
        // No review during an install, so the progress panel stays in view.
        if (_cancellation is not null) return;
        ReviewPanel.Visibility = Visibility.Visible;
        ProgressPanel.Visibility = LogExpander.Visibility = BackButton.Visibility = Visibility.Collapsed;
        SetupPanel.Visibility = Visibility.Collapsed;
        LoadPreview();
    }

    private async void OnLicenses(object sender, RoutedEventArgs e)
    {
        if (_showingLicenses) return;
        // Set before the await so a second click returns early and Start stays disabled; the
        // finally restores both even if ShowAsync throws.
        _showingLicenses = true;
        UpdateConsent();
        try
        {
            // One block per catalogue component, separated by a blank line.
            var text = string.Join("\n\n", ComponentCatalogue.Load().Select(c =>
                $"{c.Id} {c.Version}\n{c.License}\n{c.ProjectUrl}\n\n{ComponentCatalogue.Notices(c)}"));
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = LanguageService.Get("Setup.Review.Licenses"),
                CloseButtonText = LanguageService.Get("Common.Close"),
                Content = new ScrollViewer
                {
                    MaxHeight = 420,
                    Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true }
                }
            };
            await dialog.ShowAsync();
        }
        finally { _showingLicenses = false; UpdateConsent(); }
    }

    private void ShowHardware()
    {
        var probe = _setup.ProbeHardware();
        var verdict = CudaRequirements.Evaluate(probe);
        // Passed inverted as allowWithoutGpu when provisioning starts.
        _hardwareCanTrain = verdict.CanTrain;

        HardwareSummary.Text = verdict.Summary;
        HardwareAdvice.Text = verdict.Advice ?? string.Empty;
        HardwareAdvice.Visibility = verdict.Advice is null ? Visibility.Collapsed : Visibility.Visible;

        HardwareIcon.Glyph = verdict.Severity switch
        {
            RequirementSeverity.Ok => "\uE73E", // checkmark
            RequirementSeverity.Warning => "\uE7BA", // warning
            _ => "\uEA39"
        };
        // Detail text appears only when the probe reports a primary device.
        HardwareDetail.Text = probe.PrimaryDevice is { } gpu
            ? $"driver {probe.DriverVersion}   {gpu.ComputeTag}   {gpu.TotalMemoryGigabytes:0.#} GB   " +
              $"recommended micro batch {CudaRequirements.RecommendedMicroBatch(gpu)}, " +
              $"{CudaRequirements.RecommendedPrecision(gpu).ToString().ToLowerInvariant()}"
            : string.Empty;

        var hardwareRow = _steps[0];
        // Ok maps to Done, Warning to Warning, and any other severity to Failed.
        hardwareRow.State = verdict.Severity switch
        {
            RequirementSeverity.Ok => StepState.Done,
            RequirementSeverity.Warning => StepState.Warning,
            _ => StepState.Failed
        };
        hardwareRow.Message = verdict.Summary;
        // Without training-capable hardware the button reads as an install-anyway choice.
        StartButton.Content = LanguageService.Get(verdict.CanTrain ? "Setup.Install" : "Setup.InstallAnyway");
    }

    /// <summary>
    /// Installing wins over Ready, so the pill stays live during a reinstall.
    /// </summary>
    private void ShowStatus() => SetupStatus.Show(_cancellation is not null
        ? new StatusPillState(LabelKey: "Status.Installing", Appearance: "Live")
        : _environmentReady
            ? new StatusPillState(LabelKey: "Status.Ready", Appearance: "Done")
            : new StatusPillState(LabelKey: "Status.NotInstalled", Appearance: "Off"));

    private void ShowExistingEnvironment()
    {
        var inspection = _setup.Inspect();
        OverallStatus.Text = inspection.Summary;
        _environmentReady = inspection.State == EnvironmentState.Ready;
        ShowStatus();

        // When the environment is not ready, the remaining rows stay Pending.
        if (inspection.State != EnvironmentState.Ready) return;
        foreach (var row in _steps.Where(row => row.State == StepState.Pending))
        {
            row.State = StepState.Done;
            row.Message = LanguageService.Get("Setup.AlreadyDone");
        }
        OverallProgress.Value = 1;
        StartButton.Content = LanguageService.Get("Setup.Reinstall");
        ContinueButton.Content = LanguageService.Get("Setup.Continue");
    }

    private async void OnStart(object sender, RoutedEventArgs e)
    {
        // Repeats the consent guards, because the handler can fire while conditions have changed
        // since UpdateConsent last ran.
        if (_cancellation is not null || _showingLicenses || DownloadConsent.IsChecked != true || _preview is null) return;
        SetupPreview preview;
        try { preview = _setup.Preview(); }
        catch (Exception exception)
        {
            PlanSummary.Text = exception.Message;
            DownloadConsent.IsChecked = false;
            return;
        }
        // A changed hash, lost disk space or a busy engine sends the user back to the review,
        // whose LoadPreview clears consent; e.g. an updated package list changes the hash and
        // forces re-approval.
        if (_setup.IsEngineBusy || !preview.HasSpace || preview.RequirementsHash != _preview.RequirementsHash)
        {
            OnReview(sender, e);
            return;
        }
        ReviewPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = SetupPanel.Visibility = LogExpander.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Collapsed;
        StartButton.IsEnabled = false;
        ContinueButton.IsEnabled = false;
        CancelButton.IsEnabled = true;
        LogExpander.IsExpanded = true;
        // Every row except hardware starts over, so a reinstall does not show stale results.
        foreach (var row in _steps.Skip(1)) { row.State = StepState.Pending; row.Message = string.Empty; }
        // Created before ShowStatus so the pill switches to Installing.
        _cancellation = new CancellationTokenSource();
        _environmentReady = false;
        ShowStatus();

        // Created on the UI thread, so Apply runs there and may touch controls directly.
        var progress = new Progress<ProvisioningUpdate>(Apply);
        try
        {
            // Any state other than Missing, including Ready, is provisioned as a repair.
            var repair = _setup.Inspect().State is not EnvironmentState.Missing;
            // When the verdict said the hardware cannot train, the user chose install-anyway, so a
            // missing GPU is allowed.
            var result = await _setup.ProvisionAsync(repair, allowWithoutGpu: !_hardwareCanTrain, progress, _cancellation.Token);
            if (result.Success)
            {
                OverallProgress.Value = 1;
                OverallStatus.Text = LanguageService.Get("Setup.Finished");
                _environmentReady = true;
                _theme.Update(settings => settings with { NeedsFirstRunSetup = false });
                ContinueButton.Content = LanguageService.Get("Setup.Continue");
                ContinueButton.IsEnabled = true;
                StartButton.Content = LanguageService.Get("Setup.Reinstall");
            }
            else
            {
                // A failed result without an error falls back to a generic message.
                OverallStatus.Text = result.Error ?? LanguageService.Get("Setup.DidNotFinish");
                ContinueButton.IsEnabled = true;
            }
        }
        catch (OperationCanceledException)
        {
            OverallStatus.Text = LanguageService.Get("Setup.Cancelled");
            ContinueButton.IsEnabled = true;
        }
        catch (Exception exception)
        {
            OverallStatus.Text = LanguageService.Get("Setup.Failed", exception.Message);
            AppendLog(exception.ToString());
            ContinueButton.IsEnabled = true;
        }
        finally
        {
            // Runs after success, failure or cancellation; clearing _cancellation ends the
            // installing state for every guard.
            _cancellation?.Dispose();
            _cancellation = null;
            CancelButton.IsEnabled = false;
            DownloadConsent.IsChecked = false;
            BackButton.Visibility = Visibility.Visible;
            // Start stays off until consent is ticked again, which calls UpdateConsent through
            // OnConsentChanged.
            StartButton.IsEnabled = false;
            ShowStatus();
        }
    }

    private void Apply(ProvisioningUpdate update)
    {
        // Log-only updates leave the rows, bar and status untouched.
        if (update.IsLogOnly)
        {
            AppendLog(update.Detail);
            return;
        }

        // An update for a step with no row still logs its detail and recomputes progress.
        var row = _steps.FirstOrDefault(s => s.Step == update.Step);
        if (row is not null)
        {
            row.State = update.State;
            row.Message = update.Message;
        }
        if (update.Detail is not null) AppendLog(update.Detail);

        // Only Done and Warning count, e.g. 3 finished of 5 rows gives 0.6; Failed rows do not
        // advance the bar.
        var finished = _steps.Count(s => s.State is StepState.Done or StepState.Warning);
        OverallProgress.Value = (double)finished / _steps.Count;
        // An empty message keeps the previous status text.
        if (update.Message.Length > 0) OverallStatus.Text = update.Message;
    }

    private void AppendLog(string line)
    {
        _log.AppendLine(line);
        // Drops the oldest characters, e.g. at length 40,100 the first 100 go, which can cut a
        // line in half.
        if (_log.Length > 40_000) _log.Remove(0, _log.Length - 40_000);
        LogText.Text = _log.ToString();
        // Scrolls to the bottom so the newest line is visible.
        LogScroller.ChangeView(null, LogScroller.ScrollableHeight, null);
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Disabled at once so repeated clicks do nothing; OnStart's catch and finally update the
        // page once the install stops.
        CancelButton.IsEnabled = false;
        OverallStatus.Text = LanguageService.Get("Setup.Cancelling");
        _cancellation?.Cancel();
    }

    private void OnSkip(object sender, RoutedEventArgs e)
    {
        // Skipping clears the first-run flag just like a successful install, then leaves setup for
        // the first navigation destination.
        _theme.Update(settings => settings with { NeedsFirstRunSetup = false });
        var navigation = App.Services.GetRequiredService<NavigationService>();
        App.MainWindow.LeaveSetup();
        navigation.Navigate(NavigationService.Destinations[0].Tag);
    }
}
