using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace TORBETEC.App.Views;

/// <summary>
/// The custom title-bar strip of a window that extends into its title bar: the app icon and the
/// caption text. The window passes it to SetTitleBar, so it is also the drag region.
/// </summary>
public sealed partial class WindowCaption : UserControl
{
    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.Register(nameof(Caption), typeof(string), typeof(WindowCaption),
            new PropertyMetadata(string.Empty, (owner, e) => ((WindowCaption)owner).CaptionText.Text = (string?)e.NewValue ?? ""));

    public WindowCaption()
    {
        InitializeComponent();
        AppIcon.Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "App.ico")));
    }

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }
}
