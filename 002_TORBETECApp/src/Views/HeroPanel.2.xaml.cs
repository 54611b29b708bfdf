/*
 * Shows an optional header of two uppercased captions above whatever content is placed inside the
 * control in XAML. Changing either caption property re-runs one routine, which rewrites both text
 * blocks and hides the header when both end up empty.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace TORBETEC.App.Views;

[ContentProperty(Name = nameof(PanelContent))]
public sealed partial class HeroPanel : UserControl
{
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(nameof(Label), typeof(string), typeof(HeroPanel), new PropertyMetadata(string.Empty, OnLabelChanged));
    public static readonly DependencyProperty TrailingProperty = DependencyProperty.Register(nameof(Trailing), typeof(string), typeof(HeroPanel), new PropertyMetadata(string.Empty, OnLabelChanged));
    public static readonly DependencyProperty PanelContentProperty = DependencyProperty.Register(nameof(PanelContent), typeof(object), typeof(HeroPanel), new PropertyMetadata(null));

    public HeroPanel()
    {
        InitializeComponent();
        // Apply runs after InitializeComponent because the named text blocks exist only from then
        // on. The change callback does not fire for the empty defaults, so without this call the
        // header would start visible.
        Apply();
    }

    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string Trailing { get => (string)GetValue(TrailingProperty); set => SetValue(TrailingProperty, value); }
    public object PanelContent { get => GetValue(PanelContentProperty); set => SetValue(PanelContentProperty, value); }
    private static void OnLabelChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) => ((HeroPanel)sender).Apply();

    private void Apply()
    {
        LabelText.Text = Upper(Label);
        TrailingText.Text = Upper(Trailing);
        // The check uses the already-processed text, so a Label of "  " with an empty Trailing
        // still collapses the header.
        Header.Visibility = string.IsNullOrEmpty(LabelText.Text) && string.IsNullOrEmpty(TrailingText.Text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Blank or whitespace-only input becomes empty; anything else is uppercased without culture
    /// rules, e.g. "status" becomes "STATUS".
    /// </summary>
    private static string Upper(string value) => string.IsNullOrWhiteSpace(value) ? string.Empty : value.ToUpperInvariant();
}
