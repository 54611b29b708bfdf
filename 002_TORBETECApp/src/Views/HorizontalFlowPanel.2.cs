/*
 * Lays out visible children left to right with an 8-unit gap, wrapping to a new row when the next
 * child would pass the width. Measure and arrange share one routine: measure reports the widest
 * row and total height, and arrange places each child.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace TORBETEC.App.Views;

public sealed class HorizontalFlowPanel : Panel
{
    private const double Gap = 8;
    protected override Size MeasureOverride(Size availableSize) { foreach (UIElement child in Children) child.Measure(new Size(availableSize.Width, double.PositiveInfinity)); return Layout(availableSize.Width, false); }
    protected override Size ArrangeOverride(Size finalSize) { Layout(finalSize.Width, true); return finalSize; }
    private Size Layout(double width, bool arrange)
    {
        var x = 0.0; var y = 0.0; var row = 0.0; var max = 0.0;
        foreach (var child in Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            // The width is capped at the panel width, so an oversized child is arranged no wider
            // than the row.
            var size = child.DesiredSize; var itemWidth = Math.Min(size.Width, width);
            // A row wraps only once it already holds an item, so an oversized child sits alone.
            // With width 100 and items 60 and 40 at height 20, 60+8+40 is 108, so the second item
            // starts at y = 28.
            if (x > 0 && x + Gap + itemWidth > width) { y += row + Gap; x = 0; row = 0; }
            if (x > 0) x += Gap;
            if (arrange) child.Arrange(new Rect(x, y, itemWidth, size.Height));
            x += itemWidth; max = Math.Max(max, x); row = Math.Max(row, size.Height);
        }
        return new Size(max, y + row);
    }
}
