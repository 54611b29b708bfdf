/*
 * Tests GlbFrameSource on the placeholder mascot written once per class by the PlaceholderFile
 * fixture. Each test loads its own source on a square canvas. The tests cover frames that appear
 * only while visible, placement that puts the posed fingertip on a rectangle's edge, and the exit:
 * it fades out and completes its TaskCompletionSource only after OnPresented. The exit needs an
 * idle clip, and disposing faults an exit still pending.
 */
using Mascot.Overlay;
using Mascot.Overlay.Interop;
using Mascot.Overlay.Render;

namespace TORBETEC.Tests.Mascot;

public sealed class GlbFrameSourceTests : IClassFixture<PlaceholderFile>
{
    /// <summary>
    /// A 1920×1080 monitor at the origin bounds every placement.
    /// </summary>
    private static readonly Win32.RECT Monitor = new() { Left = 0, Top = 0, Right = 1920, Bottom = 1080 };
    private readonly string _glb;

    public GlbFrameSourceTests(PlaceholderFile file) => _glb = file.Write();

    /// <summary>
    /// Initialize must run before use, and the caller owns and disposes the result.
    /// </summary>
    private GlbFrameSource Load(int canvas = 320)
    {
        var frames = new GlbFrameSource(_glb);
        frames.Initialize(canvas, canvas);
        return frames;
    }

    [Fact]
    public void Playing_a_clip_gives_a_frame_of_the_canvas_size_only_while_visible()
    {
        using var frames = Load(64);
        frames.SetClip("point_left", loop: false);
        frames.Tick(0.5);
        // While hidden, Tick advances the clip but no frame is produced.
        Assert.False(frames.TryGetFrame(out _));

        frames.SetVisible(true);
        frames.Tick(0.5);
        Assert.True(frames.TryGetFrame(out var pixels));
        // Four bytes per pixel: 64 × 64 × 4 = 16384 bytes.
        Assert.Equal(64 * 64 * 4, pixels.Length);
    }

    [Theory]
    [InlineData(300, 400, "point_left", 500, 430)]     // more room to the right: stands right, touches the right edge
    public void Placement_puts_the_posed_fingertip_on_the_rectangle_edge(int x, int y, string pose, double tipX, double tipY)
    {
        using var frames = Load();
        var plan = frames.SolvePlacement(new ScreenRect(x, y, 200, 60), Monitor).Plan;

        Assert.NotNull(plan);
        Assert.Equal(pose, plan.Pose);
        Assert.True(plan.ExactContact);
        Assert.InRange(plan.ActualContact.X, tipX - 1, tipX + 1);
        Assert.InRange(plan.ActualContact.Y, tipY - 1, tipY + 1);
    }

    [Fact]
    public async Task Leaving_walks_out_fades_and_completes_once_the_last_frame_is_shown()
    {
        using var frames = Load(64);
        frames.SetVisible(true);
        var left = new TaskCompletionSource<bool>();
        frames.BeginExit(0.5, left);

        // Ticks at 30 frames a second, for at most 40 frames (about 1.33 s), well past the 0.5 s
        // exit.
        for (int i = 0; i < 40 && frames.IsVisible; i++) frames.Tick(1 / 30.0);
        Assert.False(frames.IsVisible);
        Assert.Equal(0, frames.Opacity);
        // Fading out does not complete the task; only the presentation of the last frame does.
        Assert.False(left.Task.IsCompleted);

        frames.OnPresented();
        Assert.True(await left.Task);
    }

    [Fact]
    public void Leaving_needs_an_idle_clip()
    {
        using var file = new PlaceholderFile();
        // A copy written without the idle clip, so BeginExit must refuse.
        using var frames = new GlbFrameSource(file.Write("no-idle.glb", "idle"));
        frames.Initialize(64, 64);
        frames.SetVisible(true);

        var error = Assert.Throws<InvalidOperationException>(() => frames.BeginExit(0.5, new TaskCompletionSource<bool>()));
        Assert.Contains("idle", error.Message);
    }

    [Fact]
    public void Disposing_fails_a_pending_presence()
    {
        // No using here, because Dispose itself is what is being tested.
        var frames = Load(64);
        frames.SetVisible(true);
        var left = new TaskCompletionSource<bool>();
        frames.BeginExit(0.5, left);

        frames.Dispose();
        // The pending exit faults with ObjectDisposedException rather than being left incomplete.
        Assert.IsType<ObjectDisposedException>(left.Task.Exception?.InnerException);
    }
}
