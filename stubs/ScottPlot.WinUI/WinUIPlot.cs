// A stand-in for ScottPlot.WinUI's WinUIPlot, because that package is not served here: a control
// with a ScottPlot Plot that Refresh() renders (at the control's size) into an image it shows.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace ScottPlot.WinUI;

public partial class WinUIPlot : UserControl
{
    private readonly Microsoft.UI.Xaml.Controls.Image _image = new() { Stretch = Stretch.Fill };

    public WinUIPlot()
    {
        Content = _image;
        SizeChanged += (_, _) => Refresh();
    }

    public Plot Plot { get; } = new();

    /// <summary>Draws the plot again at the control's current size.</summary>
    public void Refresh()
    {
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (width < 1 || height < 1)
            return;
        byte[] png = Plot.GetImage(width, height).GetImageBytes(ImageFormat.Png);
        _ = ShowAsync(png);
    }

    private async Task ShowAsync(byte[] png)
    {
        using var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(png);
            await writer.StoreAsync();
            await writer.FlushAsync();
            writer.DetachStream();
        }
        stream.Seek(0);
        var bitmap = new BitmapImage();
        await bitmap.SetSourceAsync(stream);
        _image.Source = bitmap;
    }
}
