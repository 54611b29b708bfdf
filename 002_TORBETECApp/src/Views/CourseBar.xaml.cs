using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TORBETEC.App.Views;

/// <summary>The course thread at the top of a page — where this step stands, and where it leads.</summary>
/// <remarks>
/// It listens to the plan rather than to navigation: when a step completes, the bar redraws from the
/// plan's new position.
/// </remarks>
public sealed partial class CourseBar : UserControl
{
	public event EventHandler<string> NavigateRequested;

	private string _pageTag = string.Empty;
	private OnboardingService _onboarding;
	private string? _target;

	public CourseBar() => InitializeComponent();

	/// <summary>Binds to the service and draws the plan this page belongs to.</summary>
	public void Attach(string pageTag)
	{
		_pageTag = pageTag;
		// Attach must run before Show can redraw from the plan; until then Loaded, Unloaded and
		// Retarget do nothing with the service.
		_onboarding = App.Services.GetRequiredService<OnboardingService>();
		var navigation = App.Services.GetRequiredService<NavigationService>();

		// Each call to Attach adds another navigation handler and another PlanChanged
		// subscription, so it is meant to run once per bar.
		NavigateRequested += (_, tag) => navigation.Navigate(tag);
		_onboarding.PlanChanged += OnPlanChanged;

		// Re-subscribe on every load: Unloaded drops the subscription, and a bar that comes back must
		// listen again and redraw its position.
		Loaded += (_, _) =>
		{
			if (_onboarding == null) return;
			// Removing first keeps a repeated Loaded from subscribing twice.
			_onboarding.PlanChanged -= OnPlanChanged;
			_onboarding.PlanChanged += OnPlanChanged;
			// Plan changes missed while unloaded are caught up here.
			Show(_onboarding.Plan.Frame(_pageTag));
		};
		Unloaded += (_, _) =>
		{
			if (_onboarding != null) _onboarding.PlanChanged -= OnPlanChanged;
		};

		Show(_onboarding.Plan.Frame(pageTag));

		// The plan may not have been resolved yet; refresh it so the bar catches up.
		if (!_onboarding.Plan.Complete)
			_onboarding.RefreshAsync();
	}

	/// <summary>
	/// Points an existing bar at another page.
	/// </summary>
	public void Retarget(string pageTag)
	{
		_pageTag = pageTag;
		if (_onboarding != null)
			Show(_onboarding.Plan.Frame(pageTag));
	}

	public void Show(CourseFrame? frame)
	{
		// A page outside the plan hides the bar and clears the target, so the button cannot
		// navigate.
		if (frame == null)
		{
			Visibility = Visibility.Collapsed;
			_target = null;
			return;
		}

		Visibility = Visibility.Visible;

		// A finished step and the current step use different position wording.
		PositionText.Text = LanguageService.Get(frame.Step.Done ? "Course.Position" : "Course.PositionNow",
				frame.Number, frame.Total)
				.ToUpperInvariant();
		TitleText.Text = LanguageService.Get(StepTitleKey(frame.Step.Id));
		ProgressLine.Value = frame.Fraction;

		if (frame.Next is { } next)
		{
			_target = next.PageTag;
			NextButton.Content = LanguageService.Get("Course.Next", LanguageService.Get(StepTitleKey(next.Id)));
			NextButton.Visibility = Visibility.Visible;
		}
		else
		{
			// The last step: there is nowhere left to go.
			_target = null;
			NextButton.Visibility = Visibility.Collapsed;
		}
	}

	private static string StepTitleKey(string id) => OnboardingKeys.For(id, "Title");

	private void OnPlanChanged(object? sender, OnboardingPlan plan) =>
		Show(plan.Frame(_pageTag));

	private void OnGoNext(object sender, RoutedEventArgs e)
	{
		// An empty or missing target never raises NavigateRequested.
		if (_target is { Length: > 0 })
			NavigateRequested?.Invoke(this, _target);
	}
}
