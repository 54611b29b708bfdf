using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace TORBETEC.App.Views;

/// <summary>
/// Scoped implementation for the Metric XAML page.
/// </summary>
public sealed partial class Metric : UserControl
  {
  /// <summary>
  /// What a statistic reads as while there is no value for it. Absence is stated rather than implied
  /// by an empty cell.
  /// </summary>
  const string MetricAbsent = "-";

  /// <summary>
  /// Dependency property backing <see cref="Label"/>.
  /// </summary>
  public static readonly DependencyProperty LabelProperty =
    DependencyProperty.Register(nameof(Label),
    typeof(string),
    typeof(Metric),
    new PropertyMetadata(string.Empty, OnLabelChanged));

  /// <summary>
  /// Dependency property backing <see cref="Value"/>.
  /// </summary>
  public static readonly DependencyProperty ValueProperty =
    DependencyProperty.Register(nameof(Value),
    typeof(string),
    typeof(Metric),
    new PropertyMetadata(MetricAbsent, OnValueChanged));

  /// <summary>
  /// Dependency property backing <see cref="Accent"/>.
  /// </summary>
  public static readonly DependencyProperty AccentProperty =
    DependencyProperty.Register(nameof(Accent),
    typeof(Brush),
    typeof(Metric),
    new PropertyMetadata(null, OnAccentChanged));

  /// <summary>
  /// Dependency property backing <see cref="Divider"/>.
  /// </summary>
  public static readonly DependencyProperty DividerProperty =
    DependencyProperty.Register(nameof(Divider),
    typeof(bool),
    typeof(Metric),
    new PropertyMetadata(false, OnDividerChanged));

  /// <summary>
  /// Dependency property backing <see cref="Compact"/>.
  /// </summary>
  public static readonly DependencyProperty CompactProperty =
    DependencyProperty.Register(nameof(Compact),
    typeof(bool),
    typeof(Metric),
    new PropertyMetadata(false, OnCompactChanged));

  /// <summary>
  /// Loads the layout and applies the initial label, value and divider.
  /// </summary>
  public Metric()
    {
    // The named parts only exist after InitializeComponent, so every Apply call must come after
    // it.
    InitializeComponent();
    ApplyLabel();
    // The default value never fires OnValueChanged, so an empty cell would stay blank without this
    // call.
    ApplyValue();
    // ApplySize is not called here; until Compact changes, the size comes from the XAML resource.
    ApplyDivider();
    }

  /// <summary>
  /// The small caption over the value. Capitalised by the control rather than by each caller.
  /// </summary>
  public string Label
    {
    get => (string)GetValue(LabelProperty);
    set => SetValue(LabelProperty, value);
    }

  /// <summary>
  /// The figure, shown verbatim. <see cref="MetricAbsent"/> while it is empty.
  /// </summary>
  public string Value
    {
    get => (string)GetValue(ValueProperty);
    set => SetValue(ValueProperty, value);
    }

  /// <summary>
  /// The figure's colour where one is given; the default text colour otherwise.
  /// </summary>
  public Brush? Accent
    {
    get => (Brush?)GetValue(AccentProperty);
    set => SetValue(AccentProperty, value);
    }

  /// <summary>
  /// The cell draws its leading rule and indents its content after it.
  /// </summary>
  public bool Divider
    {
    get => (bool)GetValue(DividerProperty);
    set => SetValue(DividerProperty, value);
    }

  /// <summary>
  /// The figure draws at `MetricValueCompactFontSize` rather than `MetricValueFontSize`.
  /// </summary>
  public bool Compact
    {
    get => (bool)GetValue(CompactProperty);
    set => SetValue(CompactProperty, value);
    }

  private static void OnLabelChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
    ((Metric)sender).ApplyLabel();

  private static void OnValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
    ((Metric)sender).ApplyValue();

  private static void OnAccentChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
    Metric cell = (Metric)sender;

    // Null or a non-brush clears the local value, so the theme's text colour shows through again.
    if (args.NewValue is Brush accent)
      cell.ValueText.Foreground = accent;
    else
      cell.ValueText.ClearValue(TextBlock.ForegroundProperty);
    }

  private static void OnDividerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
    ((Metric)sender).ApplyDivider();

  private static void OnCompactChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
    ((Metric)sender).ApplySize();

  /// <summary>
  /// A blank or whitespace label shows nothing rather than an upper-cased run of spaces.
  /// </summary>
  private void ApplyLabel() =>
    LabelText.Text = string.IsNullOrWhiteSpace(Label) ? string.Empty : Label.ToUpperInvariant();

  /// <summary>
  /// Null, empty and whitespace values all read as "-", so a figure of "  " never shows as an empty
  /// cell.
  /// </summary>
  private void ApplyValue() => ValueText.Text = string.IsNullOrWhiteSpace(Value) ? MetricAbsent : Value;

  private void ApplyDivider()
    {
    // Rule only on the left: for example, Divider true gives a 1px left rule and a 16px gap before
    // the text.
    Rule.BorderThickness = Divider ? new Thickness(1, 0, 0, 0) : new Thickness(0);
    Stack.Margin         = Divider ? new Thickness(16, 0, 0, 0) : new Thickness(0);
    }

  private void ApplySize()
    {
    string size = Compact ? "MetricValueCompactFontSize" : "MetricValueFontSize";

    // If the resource is missing or not a double, the font size is left as it was and no exception
    // is raised.
    if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(size, out object? value) && value is double fontSize)
      ValueText.FontSize = fontSize;
    }
  }
