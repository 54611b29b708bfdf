using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace TORBETEC.App.Views;

/// <summary>
/// Reusable sharp-edged panel. Optional Label is an uppercase section heading,
/// Trailing an optional right meta value; Content (children) carries its own
/// package tree / KV / composer markup as before.
/// </summary>
[ContentProperty(Name = nameof(PanelContent))]
public sealed partial class HeroPanel : UserControl
{
    /// <summary>
    /// Label and Trailing share one callback, so a change to either re-runs Apply for both texts
    /// and the header visibility.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(HeroPanel),
            new PropertyMetadata(string.Empty, OnLabelChanged));

    public static readonly DependencyProperty TrailingProperty =
        DependencyProperty.Register(nameof(Trailing), typeof(string), typeof(HeroPanel),
            new PropertyMetadata(string.Empty, OnLabelChanged));

    // Content is carried by an EXPLICIT property (bound as PanelContent via
    // x:Bindings in the view) rather than the UserControl's own Content
    // property — a custom UserControl.Content→Presenter path mirrored only
    // controls the user set in XAML but not controls assigned late in code
    // (driver Waiting rows appeared empty until the next state change).
    // Explicit property update→Presenter.Content propagates 100% of the time.
    public static readonly DependencyProperty PanelContentProperty =
        DependencyProperty.Register(nameof(PanelContent), typeof(object), typeof(HeroPanel),
            new PropertyMetadata(null));

    public HeroPanel()
    {
        InitializeComponent();
        // The named elements exist only after InitializeComponent. Default values raise no change
        // callback, so this call sets the initial state, with the header collapsed.
        Apply();
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Trailing
    {
        get => (string)GetValue(TrailingProperty);
        set => SetValue(TrailingProperty, value);
    }

    public object? PanelContent
    {
        get => GetValue(PanelContentProperty);
        set => SetValue(PanelContentProperty, value);
    }

    /// <summary>
    /// Registered only on HeroPanel, so the cast holds.
    /// </summary>
    private static void OnLabelChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((HeroPanel)sender).Apply();
    }

    private void Apply()
    {
        // Invariant upper-casing keeps headings independent of the current culture.
        // Whitespace-only text becomes empty.
        LabelText.Text = Upper(Label);
        TrailingText.Text = Upper(Trailing);
        // The header collapses only when both texts are empty after Upper, so whitespace alone
        // never reserves header space.
        Header.Visibility = string.IsNullOrEmpty(LabelText.Text) && string.IsNullOrEmpty(TrailingText.Text)
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private static string Upper(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : value.ToUpperInvariant();
}
