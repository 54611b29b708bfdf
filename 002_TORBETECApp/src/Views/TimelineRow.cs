using CommunityToolkit.Mvvm.ComponentModel;
using TORBETEC.Core.Checkpoints;

namespace TORBETEC.App.Views;

// One row of the timeline the user is looking at.
//
// The checkpoint stays whole underneath; the row adds what the list shows
// and the state it toggles while the user looks at it.
public sealed class TimelineRow : ObservableObject
{
    /// <summary>
    /// Starts empty rather than null, so a bound list never shows a null before Text is set.
    /// </summary>
    private string _text = "";
    private bool _isRunning;

    /// <summary>
    /// The row never replaces the checkpoint; only Text and IsRunning change afterwards.
    /// </summary>
    public TimelineRow(CheckpointInfo checkpoint) => Checkpoint = checkpoint;

    public CheckpointInfo Checkpoint { get; }

    // Step and loss read through from the checkpoint.
    public string StepLabel => $"STEP {Checkpoint.Step:N0}";
    public string LossLabel => Checkpoint.DisplayLossLabel;

    /// <summary>
    /// SetProperty raises change notification only when the value actually differs.
    /// </summary>
    public string Text { get => _text; set => SetProperty(ref _text, value); }
    public bool IsRunning { get => _isRunning; set => SetProperty(ref _isRunning, value); }
}
