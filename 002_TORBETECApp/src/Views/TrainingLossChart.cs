/*
 * Keeps training and validation loss points in four lists that the two scatter series are built
 * over in the constructor and afterwards only change in place. Live metrics arrive through Append,
 * which throttles redraws, while Restore rebuilds the whole history and redraws once. Each change
 * also toggles between the plot and a placeholder element. The colours are reapplied whenever the
 * owner's theme changes.
 */
using TORBETEC.Core.Metrics;
using TORBETEC.Core.Runs;
using Microsoft.UI.Xaml;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.WinUI;

namespace TORBETEC.App.Views;

/// <summary>
/// Owns a loss plot's series data, redraw throttle and theme styling.
/// </summary>
internal sealed class TrainingLossChart
{
    private readonly FrameworkElement _owner;
    private readonly WinUIPlot _view;
    private readonly FrameworkElement _empty;
    private readonly Scatter _trainSeries;
    private readonly Scatter _validationSeries;
    private readonly List<double> _steps = [];
    private readonly List<double> _trainLoss = [];
    private readonly List<double> _validationSteps = [];
    private readonly List<double> _validationLoss = [];
    /// <summary>
    /// Starting at MinValue makes the first Append after construction or Clear redraw at once.
    /// </summary>
    private DateTimeOffset _lastRedraw = DateTimeOffset.MinValue;

    public TrainingLossChart(FrameworkElement owner, WinUIPlot view, FrameworkElement empty)
    {
        _owner = owner;
        _view = view;
        _empty = empty;
        var plot = view.Plot;
        plot.Axes.Bottom.Label.Text = "Step";
        plot.Axes.Left.Label.Text = "Loss";
        _trainSeries = plot.Add.Scatter(_steps, _trainLoss);
        _trainSeries.MarkerSize = 0;
        _trainSeries.LineWidth = 2;
        _validationSeries = plot.Add.Scatter(_validationSteps, _validationLoss);
        _validationSeries.MarkerSize = 5;
        _validationSeries.LineWidth = 2;
        plot.HideLegend();
        owner.ActualThemeChanged += (_, _) => Style();
        Style();
        ShowEmptyState();
    }

    /// <summary>
    /// Points are always stored, even when the redraw is skipped, so nothing is lost. A skipped
    /// point appears on the next redraw that gets through.
    /// </summary>
    public void Append(RunMetricEvent metrics)
    {
        if (metrics.TrainLoss is { } train)
        {
            _steps.Add(metrics.Step);
            _trainLoss.Add(train);
        }
        if (metrics.ValLoss is { } validation)
        {
            _validationSteps.Add(metrics.Step);
            _validationLoss.Add(validation);
        }
        ShowEmptyState();
        var now = DateTimeOffset.UtcNow;
        // With calls at 0, 100 and 300 ms, only the calls at 0 and 300 redraw, and the 100 ms
        // point shows at 300.
        if (now - _lastRedraw < TimeSpan.FromMilliseconds(250)) return;
        _lastRedraw = now;
        Redraw();
    }

    public void Restore(IEnumerable<MetricPoint> points)
    {
        // Skipping the redraw here avoids rescaling empty axes just before the full redraw below.
        Clear(redraw: false);
        foreach (var point in points)
        {
            // A NaN training loss marks a step with no training value, so only that series skips
            // the step.
            if (!double.IsNaN(point.TrainLoss))
            {
                _steps.Add(point.Step);
                _trainLoss.Add(point.TrainLoss);
            }
            if (point.ValLoss is { } validation)
            {
                _validationSteps.Add(point.Step);
                _validationLoss.Add(validation);
            }
        }
        Redraw();
    }

    public void Clear(bool redraw = true)
    {
        _steps.Clear();
        _trainLoss.Clear();
        _validationSteps.Clear();
        _validationLoss.Clear();
        _lastRedraw = DateTimeOffset.MinValue;
        // After a redraw skip, the placeholder still has to be updated by hand.
        if (redraw) Redraw(); else ShowEmptyState();
    }

    public void Refresh()
    {
        // Refreshing is skipped until the owner is loaded, which covers Style running from the
        // constructor.
        if (_owner.IsLoaded) _view.Refresh();
    }

    private void Style()
    {
        var palette = PlotPalette.For(_owner.ActualTheme == ElementTheme.Dark);
        var plot = _view.Plot;
        plot.FigureBackground.Color = Color.FromHex(palette.Background);
        plot.DataBackground.Color = Color.FromHex(palette.Background);
        plot.Axes.Color(Color.FromHex(palette.Axis));
        plot.Grid.MajorLineColor = Color.FromHex(palette.Grid);
        _trainSeries.Color = Color.FromHex(palette.Train);
        _validationSeries.Color = Color.FromHex(palette.Validation);
        Refresh();
    }

    private void Redraw()
    {
        _view.Plot.Axes.AutoScale();
        ShowEmptyState();
        Refresh();
    }

    private void ShowEmptyState()
    {
        // Only training points count, so a run with validation points alone still shows the
        // placeholder.
        var hasData = _steps.Count > 0;
        _view.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;
        _empty.Visibility = hasData ? Visibility.Collapsed : Visibility.Visible;
    }
}
