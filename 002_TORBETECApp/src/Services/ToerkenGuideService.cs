using System.Runtime.InteropServices;
using Mascot.Overlay;
using Microsoft.Extensions.Logging;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace TORBETEC.App.Services;

/// <summary>
/// Törken, the guide: the mascot overlay walks in beside a teaching tip and points at what the
/// tip is about. Where the overlay cannot be created (no Windows desktop, no model file) the guide
/// stays quiet and the tip is shown on its own.
/// </summary>
public sealed class ToerkenGuideService(AppLog log) : IDisposable
{
    /// <summary>Physical pixels kept free between the mascot and the tip.</summary>
    private const int TipClearance = 12;

    private Task<MascotOverlay?>? _overlay;
    private bool _disposed;

    /// <summary>Raised whenever the guide is sent away; listeners close the tips it was showing.</summary>
    public event EventHandler? Hidden;

    /// <summary>Brings Törken in beside the open tip, pointing at the target element.</summary>
    public async Task PointAtAsync(FrameworkElement target, TeachingTip tip)
    {
        if (await OverlayAsync() is not { } overlay || ScreenBounds(target) is not { } aim) return;
        try
        {
            if (TipBounds(tip) is { } avoid) await overlay.EnterAtAvoidingAsync(aim, avoid, TipClearance);
            else await overlay.EnterAtAsync(aim);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ObjectDisposedException or ArgumentException)
        {
            log.Write(LogLevel.Warning, "Törken could not walk to the target: " + exception.Message);
        }
    }

    /// <summary>Hides Törken at once and tells listeners to close their tips.</summary>
    public void Hide()
    {
        if (_overlay is { IsCompletedSuccessfully: true, Result: { } overlay } && !_disposed) overlay.Hide();
        Hidden?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Lets Törken walk off.</summary>
    public async Task LeaveAsync()
    {
        if (_overlay is not { IsCompletedSuccessfully: true, Result: { } overlay } || _disposed) return;
        try { await overlay.LeaveAsync(); }
        catch (Exception exception) when (exception is InvalidOperationException or ObjectDisposedException)
        {
            log.Write(LogLevel.Warning, "Törken could not leave: " + exception.Message);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_overlay is { IsCompletedSuccessfully: true, Result: { } overlay }) overlay.Dispose();
    }

    /// <summary>The overlay, created on first use off the UI thread (loading the model takes a moment); null when it cannot exist here.</summary>
    private Task<MascotOverlay?> OverlayAsync()
    {
        if (_disposed) return Task.FromResult<MascotOverlay?>(null);
        return _overlay ??= Task.Run<MascotOverlay?>(() =>
        {
            if (!OperatingSystem.IsWindows()) return null;
            try { return MascotOverlay.Create(Path.Combine(AppContext.BaseDirectory, "Assets", "Mascot", "mascot.glb")); }
            catch (Exception exception)
            {
                log.Write(LogLevel.Warning, "Törken is unavailable: " + exception.Message);
                return null;
            }
        });
    }

    /// <summary>The tip's bubble: the largest open popup of the tip's window.</summary>
    private static ScreenRect? TipBounds(TeachingTip tip)
    {
        if (tip.XamlRoot is not { } root) return null;
        return VisualTreeHelper.GetOpenPopupsForXamlRoot(root)
            .Select(popup => popup.Child as FrameworkElement)
            .Where(child => child is { ActualWidth: > 0, ActualHeight: > 0 })
            .OrderByDescending(child => child!.ActualWidth * child.ActualHeight)
            .Select(child => ScreenBounds(child!))
            .FirstOrDefault();
    }

    /// <summary>An element's bounds in physical screen pixels, or null while it is not laid out.</summary>
    private static ScreenRect? ScreenBounds(FrameworkElement element)
    {
        if (element.XamlRoot is not { } root || element.ActualWidth <= 0 || element.ActualHeight <= 0) return null;
        var bounds = element.TransformToVisual(null).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
        var scale = root.RasterizationScale;
        var origin = new ClientPoint();
        ClientToScreen(Win32Interop.GetWindowFromWindowId(root.ContentIslandEnvironment.AppWindowId), ref origin);
        return new ScreenRect(origin.X + (int)Math.Round(bounds.X * scale), origin.Y + (int)Math.Round(bounds.Y * scale),
            Math.Max(1, (int)Math.Round(bounds.Width * scale)), Math.Max(1, (int)Math.Round(bounds.Height * scale)));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ClientPoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint window, ref ClientPoint point);
}
