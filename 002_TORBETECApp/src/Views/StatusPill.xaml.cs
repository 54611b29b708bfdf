using TORBETEC.App.Localisation;
using TORBETEC.Core.Ui;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using Windows.UI.ViewManagement;

namespace TORBETEC.App.Views;

/// <summary>
/// The top-bar status indicator — what <see cref="StatusPillState"/>'s appearances look like.
/// Colour plus a word is the status; the pulse never carries it.
/// </summary>
public sealed partial class StatusPill : UserControl
{
    private readonly Storyboard _pulse = new();
    private readonly UISettings _uiSettings = new();
    private string _appearance = "Ready";
    private string _labelKey = "Status.Ready";
    private bool _pulsing;

    public StatusPill()
    {
        InitializeComponent();

        var pulse = new DoubleAnimation { From = 1.0, To = 0.4, Duration = new Duration(TimeSpan.FromSeconds(0.9)), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        Storyboard.SetTarget(pulse, Dot);
        Storyboard.SetTargetProperty(pulse, nameof(Dot.Opacity));
        _pulse.Children.Add(pulse);

        Loaded += (_, _) =>
        {
            // Looked up again on load, so a language switched while the pill was not shown
            // is picked up.
            LabelText.Text = LanguageService.Get(_labelKey).ToUpperInvariant();
            // Subscribed on load and removed on unload, so a pill removed from the tree is not
            // kept alive by the long-lived settings object.
            _uiSettings.AnimationsEnabledChanged += OnAnimationsChanged;
            VisualStateManager.GoToState(this, _appearance, false);
            UpdatePulse();
        };
        Unloaded += (_, _) =>
        {
            _uiSettings.AnimationsEnabledChanged -= OnAnimationsChanged;
            _pulse.Stop();
            // Reset so the next load's UpdatePulse sees a change and restarts the pulse.
            _pulsing = false;
        };
        // Starts in Ready, so the fields match the initial label and state before any caller sets
        // one.
        Show(new StatusPillState("Status.Ready", "Ready"));
    }

    /// <summary>Shows the shell's decided state — it passes <see cref="StatusPillState"/> through verbatim.</summary>
    public void Show(StatusPillState state)
    {
        _labelKey = state.LabelKey;
        _appearance = state.Appearance;
        LabelText.Text = LanguageService.Get(state.LabelKey).ToUpperInvariant();
        VisualStateManager.GoToState(this, state.Appearance, false);
        UpdatePulse();
    }

    /// <summary>
    /// The settings event can arrive off the UI thread, so the update is sent back to the control's
    /// dispatcher.
    /// </summary>
    private void OnAnimationsChanged(UISettings sender, object args) => DispatcherQueue.TryEnqueue(UpdatePulse);

    /// <summary>
    /// Pulses only for the live and waiting states, and only while system animations are on;
    /// otherwise the dot settles at full opacity.
    /// </summary>
    private void UpdatePulse()
    {
        // Checking IsLoaded keeps the storyboard from starting on a detached control when Show is
        // called before load.
        var wants = IsLoaded && _uiSettings.AnimationsEnabled && _appearance is "Live" or "Waiting";
        // Starting or stopping only on a change keeps a repeated Show from restarting the pulse
        // mid-cycle.
        if (wants == _pulsing) return;
        _pulsing = wants;
        // Stopping can leave the dot part-faded, so opacity is reset to full.
        if (wants) _pulse.Begin(); else { _pulse.Stop(); Dot.Opacity = 1; }
    }
}
