/*
 * Lays children left to right in rows, wrapping when the next child would pass the width. Measure
 * and arrange run the same Layout walk, so measured rows match placed rows; only arrange positions
 * children, aligned within each row by RowAlignment.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace TORBETEC.App.Views;

/// <summary>Wraps controls horizontally within the parent's measured width,
/// then continues below (same column) when the parent is narrow.</summary>
public sealed class HorizontalFlowPanel : Panel
{
    /// <summary>
    /// A change only re-arranges, since alignment moves children inside rows without changing the
    /// panel's size.
    /// </summary>
    public static readonly DependencyProperty RowAlignmentProperty =
        DependencyProperty.Register(nameof(RowAlignment), typeof(VerticalAlignment),
            typeof(HorizontalFlowPanel), new PropertyMetadata(VerticalAlignment.Top,
                (sender, _) => ((HorizontalFlowPanel)sender).InvalidateArrange()));

    /// <summary>
    /// Spaces children within a row and rows from each other.
    /// </summary>
    private const double Gap = 8;

    public VerticalAlignment RowAlignment
    {
        get => (VerticalAlignment)GetValue(RowAlignmentProperty);
        set => SetValue(RowAlignmentProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Height is unbounded so children report their natural height; Layout still clamps any
        // wider child to the panel width.
        foreach (var child in Children) child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        return Layout(availableSize.Width, arrange: false);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Layout(finalSize.Width, arrange: true);
        return finalSize;
    }

    private Size Layout(double width, bool arrange)
    {
        double x = 0, y = 0, rowHeight = 0, widest = 0;
        var row = new List<(UIElement Element, double X, double Width, double Height)>();
        void ArrangeRow()
        {
            if (!arrange) return;
            foreach (var item in row)
            {
                // With a 30-high row and a 20-high child, Bottom offsets by 10 and Center by 5;
                // Stretch instead sizes the child to the row height.
                var offset = RowAlignment == VerticalAlignment.Bottom ? rowHeight - item.Height
                    : RowAlignment == VerticalAlignment.Center ? (rowHeight - item.Height) / 2 : 0;
                item.Element.Arrange(new Rect(item.X, y + offset, item.Width,
                    RowAlignment == VerticalAlignment.Stretch ? rowHeight : item.Height));
            }
        }
        foreach (var child in Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            var size = child.DesiredSize;
            var itemWidth = Math.Min(size.Width, width);
            // The x > 0 test keeps the first child of a row from wrapping; with width 100,
            // children 60 and 40 need 60+8+40=108, so the 40 starts a new row.
            if (x > 0 && x + Gap + itemWidth > width)
            {
                ArrangeRow();
                row.Clear();
                y += rowHeight + Gap;
                x = 0;
                rowHeight = 0;
            }
            if (x > 0) x += Gap;
            row.Add((child, x, itemWidth, size.Height));
            x += itemWidth;
            widest = Math.Max(widest, x);
            rowHeight = Math.Max(rowHeight, size.Height);
        }
        ArrangeRow();
        return new Size(widest, y + rowHeight);
    }
}
