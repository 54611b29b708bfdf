using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace TORBETEC.App.Views;

// Resolves a brush by its key from the swatches in the markup. A missing one
// reads magenta, which makes an unmapped key obvious rather than silent.
public sealed partial class ThemeSwatch : UserControl
{
    /// <summary>
    /// Ordinal comparison means keys must match the Tag text exactly, including case.
    /// </summary>
    private readonly Dictionary<string, Border> _byKey = new(StringComparer.Ordinal);

    public ThemeSwatch()
    {
        InitializeComponent();
        // Only Border children with a string Tag are registered; a later duplicate tag replaces
        // the earlier one.
        foreach (var swatch in Swatches.Children.OfType<Border>())
        {
            if (swatch.Tag is string key) _byKey[key] = swatch;
        }
    }

    /// <summary>
    /// One shared brush serves every miss, so a missing key never allocates.
    /// </summary>
    private static readonly SolidColorBrush Unknown = new(global::Microsoft.UI.Colors.Magenta);

    // The swatch strip that lookups resolve against.
    public static ThemeSwatch? Current { get; set; }

    // Reads from the current swatch, falling back to the visible default when
    // there is none or it lacks the brush.
    public static Brush For(string key)
        => Current?.Read(key) ?? Unknown;

    /// <summary>
    /// A key that is present but has no Background also reads magenta.
    /// </summary>
    public Brush Read(string key)
        => _byKey.TryGetValue(key, out var swatch) && swatch.Background is { } brush
            ? brush
            : Unknown;
}
