using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace TORBETEC.App.Views;

/// <summary>Brushes in the user's accent colour, with alpha stepped from a fraction.</summary>
public sealed class AccentRamp
{
    readonly SolidColorBrush[] _brushes;
    readonly Color _accent;
    readonly int _steps;
    readonly int _minimumAlpha;
    readonly int _maximumAlpha;

    public AccentRamp(int steps, byte minimumAlpha, byte maximumAlpha)
    {
        // At least one step, so dividing by _steps never hits zero.
        _steps = Math.Max(1, steps);
        _minimumAlpha = minimumAlpha;
        _maximumAlpha = maximumAlpha;
        // One slot per index 0 to _steps inclusive.
        _brushes = new SolidColorBrush[_steps + 1];
        _accent = Application.Current.Resources.TryGetValue("SystemAccentColor", out var found) && found is Color accent ? accent : Fallback;
    }

    public static SolidColorBrush Nothing { get; } = new(Microsoft.UI.Colors.Transparent);

    /// <summary>The accent at a strength fraction, brushes shared and built once - one of (Steps + 1).</summary>
    public Brush At(double fraction)
    {
        var index = (int)Math.Round(Math.Clamp(fraction, 0, 1) * _steps);
        // Alpha is linear with integer division, e.g. minimum 40, maximum 200, 4 steps, index 2
        // gives 120.
        return _brushes[index] ??= new SolidColorBrush(Color.FromArgb((byte)(_minimumAlpha + ((_maximumAlpha - _minimumAlpha) * index / _steps)), _accent.R, _accent.G, _accent.B));
    }

    static readonly Color Fallback = Color.FromArgb(255, 0, 120, 212);
}
