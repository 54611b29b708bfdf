using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace TORBETEC.App.Views;

/// <summary>
/// Keeps a <see cref="ComboBox"/> at a width the app measured, instead of letting it grow to fit
/// whatever is selected — present or future. Attached-property form rather than a subclass,
/// because this nudges the parts of <b>Fluent</b>'s template rather than replacing it: the dropdown
/// still has to look like the rest of the ComboBoxes, and a replaced template would drift from
/// them on every WinUI release.
/// </summary>
public static class StableComboWidth
{
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(StableComboWidth), new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not ComboBox box) return;

        // Always unhooked first, so toggling Enabled on and off repeatedly never leaves duplicate
        // handlers attached.
        box.DropDownOpened -= OnDropDownOpened;
        box.SelectionChanged -= OnSelectionChanged;
        box.Loaded -= OnLoaded;
        if (args.NewValue is not true) return;

        box.DropDownOpened += OnDropDownOpened;
        box.SelectionChanged += OnSelectionChanged;
        box.Loaded += OnLoaded;
    }

    /// <summary>
    /// Following the content is a default, not a mode. An author who set an explicit width or
    /// stretched the box asked for that, and pinning it would quietly move a selector they
    /// sized — only the ones that never promised anything are pinned.
    /// </summary>
    public static bool FollowsContent(double width, HorizontalAlignment alignment)
        => double.IsNaN(width) && alignment != HorizontalAlignment.Stretch;

    /// <summary>
    /// Pins the box at its current measured width (never below its minimum) the first time the
    /// dropdown opens, so later selections can't resize it.
    /// </summary>
    private static void OnDropDownOpened(object? sender, object e)
    {
        if (sender is not ComboBox box) return;
        // Boxes with an explicit Width or Stretch alignment are left alone.
        if (!FollowsContent(box.Width, box.HorizontalAlignment)) return;
        // Before layout ActualWidth is 0, and pinning then would collapse the box.
        if (box.ActualWidth <= 0) return;

        // A MinWidth of 0 or infinity is ignored. Example: ActualWidth 150, MinWidth 200 pins
        // Width at 200. Once Width is set, FollowsContent is false and later openings skip this.
        box.Width = Math.Max(box.ActualWidth, box.MinWidth > 0 && double.IsFinite(box.MinWidth) ? box.MinWidth : 0);
    }

    private static void OnLoaded(object sender, RoutedEventArgs e) => Watch((ComboBox)sender);

    /// <summary>
    /// The selection's content is regenerated after the change is committed, so the watch is
    /// deferred to run against the new content rather than the one being replaced.
    /// </summary>
    private static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var box = (ComboBox)sender;
        // If the dispatcher refuses the work item, no watch runs for this selection.
        box.DispatcherQueue.TryEnqueue(() => Watch(box));
    }

    /// <summary>
    /// Keeps the selected text on one line, cut off with an ellipsis when it doesn't fit, and
    /// shows the full text as the box's tooltip whenever it is cut off.
    /// </summary>
    private static void Watch(ComboBox box)
    {
        var presenter = FindSelectionPresenter(box);
        // Returns early when the template has not been applied yet; OnLoaded runs Watch again once
        // it has.
        if (presenter is null) return;

        foreach (var text in Descendants(presenter).OfType<TextBlock>())
        {
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.TextWrapping = TextWrapping.NoWrap;

            // Removed before adding, because Watch runs again on every selection and load and
            // would otherwise stack handlers on a reused TextBlock.
            text.IsTextTrimmedChanged -= OnTrimmedChanged;
            text.IsTextTrimmedChanged += OnTrimmedChanged;
            Apply(box, text);
        }
    }

    /// <summary>
    /// The event reports trimmed↔not transitions; the owning box is found by walking up the
    /// visual tree and its tooltip refreshed.
    /// </summary>
    private static void OnTrimmedChanged(TextBlock text, IsTextTrimmedChangedEventArgs args)
    {
        // Stops at the nearest ComboBox ancestor; a TextBlock no longer in a box's tree finds none
        // and changes no tooltip.
        for (DependencyObject? parent = text; parent is not null; parent = VisualTreeHelper.GetParent(parent))
            if (parent is ComboBox box)
            {
                Apply(box, text);
                return;
            }
    }

    private static void Apply(ComboBox box, TextBlock text)
        => ToolTipService.SetToolTip(box, text.IsTextTrimmed && !string.IsNullOrEmpty(text.Text) ? text.Text : null);

    /// <summary>
    /// Matched by name rather than type alone — the template's selection presenter is named
    /// <c>ContentPresenter</c>, while other presenters in the template are not.
    /// </summary>
    private static ContentPresenter? FindSelectionPresenter(ComboBox box)
        => Descendants(box).OfType<ContentPresenter>().FirstOrDefault(p => p.Name == "ContentPresenter");

    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            // Depth-first and recursive, so the parent comes before its children and the first
            // matching presenter is the one nearest the top.
            foreach (var c in Descendants(child)) yield return c;
        }
    }
}
