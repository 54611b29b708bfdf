/*
 * Plots validation loss against step in a ScottPlot control, with one coloured line per arm, and
 * swaps in a placeholder element while no arm has any points. Add creates an arm's line on its
 * first sample and appends every later sample, but redraws at most once per 250 ms, so a caller
 * that needs the final points shown calls Redraw. Theme changes on the owner restyle the plot, and
 * Clear removes every line and shows the placeholder again.
 */
using TORBETEC.Core.Metrics;
using TORBETEC.Core.Models;
using Microsoft.UI.Xaml;
using ScottPlot.Plottables;
using ScottPlot.WinUI;

namespace TORBETEC.App.Views;

/// <summary>One ScottPlot control of validation loss plotted against every so many steps - one line per arm, so a wide adapter and a narrow
/// one read as two curves.</summary>
internal sealed class CaptionLossChart
{
    /// <summary>
    /// Keyed by arm id; the two lists are the ones handed to the scatter when it was created, and
    /// samples are appended to them afterwards.
    /// </summary>
    private readonly Dictionary<string, (List<double> Steps, List<double> Loss, Scatter Line)> _arms = [];
    private readonly FrameworkElement _empty;
    private readonly FrameworkElement _owner;
    private readonly WinUIPlot _view;
    /// <summary>
    /// Starting at MinValue makes the first sample always pass the throttle and redraw.
    /// </summary>
    private DateTimeOffset _lastRedraw = DateTimeOffset.MinValue;

    public CaptionLossChart(FrameworkElement owner, WinUIPlot view, FrameworkElement empty)
    {
        _owner = owner;
        _view = view;
        _empty = empty;
        view.Plot.Axes.Bottom.Label.Text = "Step";
        view.Plot.Axes.Left.Label.Text = "Validation loss";
        owner.ActualThemeChanged += (_, _) => Style();
        Style();
        ShowEmptyState();
    }

    public void Add(string arm, string label, int step, double validationLoss)
    {
        // NaN and infinite losses are dropped without creating a line or touching the chart.
        if (!double.IsFinite(validationLoss))
            return;
        // The label is read only when an arm first appears; later labels for the same arm are
        // ignored.
        if (!_arms.TryGetValue(arm, out (List<double> Steps, List<double> Loss, Scatter Line) line))
        {
            List<double> xs = [];
            List<double> ys = [];
            Scatter scatter = _view.Plot.Add.Scatter(xs, ys);
            scatter.LegendText = label;
            scatter.LineWidth = 2;
            scatter.MarkerSize = 4;
            scatter.Color = ScottPlot.Color.FromHex(CaptionArms.Tone(arm));
            line = (xs, ys, scatter);
            _arms[arm] = line;
            _view.Plot.ShowLegend();
        }

        line.Steps.Add(step);
        line.Loss.Add(validationLoss);
        ShowEmptyState();
        // A burst of samples must not redraw the chart once each.
        if (DateTimeOffset.UtcNow - _lastRedraw < TimeSpan.FromMilliseconds(250))
            return;
        _lastRedraw = DateTimeOffset.UtcNow;
        Redraw();
    }

    public void Clear()
    {
        foreach ((List<double> _, List<double> _, Scatter line) in _arms.Values)
            _view.Plot.Remove(line);
        _arms.Clear();
        _view.Plot.HideLegend();
        // With no arms left, the redraw collapses the plot and shows the placeholder.
        Redraw();
    }

    public void Redraw()
    {
        _view.Plot.Axes.AutoScale();
        ShowEmptyState();
        // Refresh is skipped before the owner is loaded; the data and axes are still updated.
        if (_owner.IsLoaded)
            _view.Refresh();
    }

    private void Style()
    {
        // Only the dark theme picks the dark palette; light and default both get the other one.
        PlotPalette palette = PlotPalette.For(_owner.ActualTheme == ElementTheme.Dark);
        ScottPlot.Plot plot = _view.Plot;
        plot.FigureBackground.Color = ScottPlot.Color.FromHex(palette.Background);
        plot.DataBackground.Color = ScottPlot.Color.FromHex(palette.Background);
        plot.Axes.Color(ScottPlot.Color.FromHex(palette.Axis));
        plot.Grid.MajorLineColor = ScottPlot.Color.FromHex(palette.Grid);
        plot.Legend.BackgroundColor = ScottPlot.Color.FromHex(palette.Background);
        plot.Legend.FontColor = ScottPlot.Color.FromHex(palette.Axis);
        plot.Legend.OutlineColor = ScottPlot.Color.FromHex(palette.Grid);
        if (_owner.IsLoaded)
            _view.Refresh();
    }

    private void ShowEmptyState()
    {
        // An arm counts only if it holds at least one point.
        bool any = _arms.Values.Any(line => line.Steps.Count > 0);
        _view.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        _empty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
    }
}
