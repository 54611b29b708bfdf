using TORBETEC.Core.Trace;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace TORBETEC.App.Views;

/// <summary>View state for one token cell in the position fingerprint.</summary>
public sealed record FingerprintCellView(
    TraceFingerprintCell Cell,
    FingerprintPalette Palette,
    bool Selectable,
    bool Selected)
{
    public Brush Fill => Palette.For(Cell);
    public string Tooltip => Cell.Tooltip;

    /// <summary>Outline reserved for the selected column and for a masked (null) cell.</summary>
    public Brush? Outline => Selected
        ? Palette.SelectedOutline
        : Cell.HasValue ? null : Palette.MissingOutline;

    /// <summary>
    /// A selected cell gets a 2-pixel outline whether or not it has a value; an unselected masked
    /// cell gets 1, and a cell with a value gets 0.
    /// </summary>
    public Thickness OutlineThickness => Selected ? new Thickness(2) : new Thickness(Cell.HasValue ? 0 : 1);
}
