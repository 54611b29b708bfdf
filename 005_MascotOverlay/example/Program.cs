// Loads the mascot through its frame source, plays a clip, solves a placement beside a rectangle and
// reports the placement and the frame size. On Windows it then shows the overlay for real.
// Run from the repository root: dotnet run --project 005_MascotOverlay/example [path/to/mascot.glb]
using Mascot.Overlay;
using Mascot.Overlay.Interop;
using Mascot.Overlay.Render;

var glb = args.Length > 0 ? args[0] : Path.Combine("002_TORBETECApp", "Assets", "Mascot", "mascot.glb");
const int canvas = 320;
var target = new ScreenRect(800, 400, 200, 60);
var monitor = new Win32.RECT { Left = 0, Top = 0, Right = 1920, Bottom = 1080 };

var frames = new GlbFrameSource(glb);
frames.Initialize(canvas, canvas);
frames.SetVisible(true);
frames.SetClip("idle", loop: true);
for (int i = 0; i < 30; i++) frames.Tick(1 / 60.0);
frames.TryGetFrame(out var pixels);
Console.WriteLine($"clip idle: frame {canvas}x{canvas}, {pixels.Length} bytes BGRA premultiplied");

var result = frames.SolvePlacement(target, monitor);
if (result.Plan is { } plan)
{
    var v = plan.VisibleBounds;
    Console.WriteLine($"target [{target.X},{target.Y} {target.Width}x{target.Height}] on a 1920x1080 monitor: pose {plan.Pose}, window at ({plan.WindowX},{plan.WindowY}), " +
        $"fingertip ({plan.ActualContact.X:0.#},{plan.ActualContact.Y:0.#}), exact={plan.ExactContact}, " +
        $"error {plan.ContactErrorPixels:0.##} px, visible [{v.Left:0},{v.Top:0} .. {v.Right:0},{v.Bottom:0}]");
}
else Console.WriteLine($"no placement: {result.Failure}");
frames.Dispose();

if (!OperatingSystem.IsWindows())
{
    Console.WriteLine("The layered window needs Windows (user32/gdi32); on this OS only the frame source runs.");
    return;
}
using var overlay = MascotOverlay.Create(glb, canvasSize: canvas);
await overlay.EnterAtAsync(target);
Console.WriteLine($"shown: {overlay.LastPlacement}");
await Task.Delay(2000);
await overlay.LeaveAsync();
