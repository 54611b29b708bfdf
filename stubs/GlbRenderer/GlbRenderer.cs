// Stand-in for the mascot's GlbRenderer, the OpenGL renderer (Silk.NET, the GLSL in Shaders) that the
// real program draws the skinned GLB with, because a renderer is not rebuilt here. It has only the
// members GlbFrameSource calls and returns a cleared frame of the right size and format: width×height×4
// bytes, BGRA, premultiplied alpha, top-down rows, with the debug marker drawn where one is set.
using System.Numerics;
using SharpGLTF.Runtime;

namespace Mascot.Overlay.Render;

internal sealed class GlbRenderer : IDisposable
{
    private const int MarkerHalf = 2;
    private readonly int _width;
    private readonly int _height;
    private readonly byte[] _frame;

    public GlbRenderer(int width, int height)
    {
        _width = width;
        _height = height;
        _frame = new byte[checked(width * height * 4)];
    }

    /// <summary>Canvas pixel (top-left origin) to mark, or null for none.</summary>
    public Vector2? DebugMarker { get; set; }

    public void Initialize(GlbModel model) => ArgumentNullException.ThrowIfNull(model);

    public ReadOnlySpan<byte> Render(SceneInstance instance, Matrix4x4 view, Matrix4x4 proj)
    {
        Array.Clear(_frame);
        if (DebugMarker is { } marker)
        {
            int cx = (int)MathF.Round(marker.X), cy = (int)MathF.Round(marker.Y);
            for (int y = Math.Max(0, cy - MarkerHalf); y <= Math.Min(_height - 1, cy + MarkerHalf); y++)
            for (int x = Math.Max(0, cx - MarkerHalf); x <= Math.Min(_width - 1, cx + MarkerHalf); x++)
            {
                int i = (y * _width + x) * 4;
                _frame[i + 2] = 255;   // opaque red: B, G, R, A
                _frame[i + 3] = 255;
            }
        }
        return _frame;
    }

    public void Dispose()
    {
    }
}
