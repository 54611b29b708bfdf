/*
 * Runs a dedicated background STA thread that owns the layered window and drives the overlay at
 * about 60 frames per second. The constructor starts the thread and blocks until `Run` has created
 * the window and initialized the frame source; if that fails, the startup error is rethrown
 * wrapped. Other threads call `Post`, which enqueues commands. Each loop pass pumps Win32
 * messages, runs queued commands in order, ticks the frame source by the elapsed time, then
 * presents or hides the window. On shutdown, commands still queued are rejected, and the window
 * and frame source are disposed.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Mascot.Overlay.Interop;
using static Mascot.Overlay.Interop.Win32;
using Mascot.Overlay.Render;

namespace Mascot.Overlay;

/// <summary>
/// Owns the layered window and animation loop. Its single STA thread drains
/// Win32 messages, applies queued commands, ticks the frame source, and presents.
/// </summary>
internal sealed class OverlayThread : IDisposable
{
    private const int TargetFps = 60;
    private const uint PM_REMOVE = 0x0001;

    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Each command carries an optional rejection callback, invoked if the command throws on the
    /// render thread or is still queued when the loop ends.
    /// </summary>
    private readonly ConcurrentQueue<(Action<LayeredWindow> Command,
        Action<Exception>? Rejected)> _commands = new();
    /// <summary>
    /// Guards `_running` together with enqueueing, so once shutdown clears the flag no `Post` can
    /// slip a command in after the final drain.
    /// </summary>
    private readonly object _gate = new();
    private readonly ManualResetEventSlim _ready = new(false);
    private readonly IFrameSource _frameSource;
    private readonly Thread _thread;
    private volatile bool _running = true;
    private Exception? _startupError;

    public OverlayThread(int width, int height, IFrameSource frameSource)
    {
        _width = width;
        _height = height;
        _frameSource = frameSource;
        _thread = new Thread(Run)
        {
            Name = "MascotOverlay",
            IsBackground = true,
        };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // `Run`'s finally block also sets `_ready`, so this wait returns even when startup throws.
        _ready.Wait();
        if (_startupError is not null)
            throw new InvalidOperationException("The overlay thread failed to start.", _startupError);
    }

    /// <summary>
    /// Queues a command atomically with the running check. One queue and one
    /// render-thread drain keeps commands in order (e.g. MoveTo then PointAt).
    /// </summary>
    public void Post(Action<LayeredWindow> command, Action<Exception>? rejected = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(!_running, this);
            _commands.Enqueue((command, rejected));
        }
    }

    private void Run()
    {
        LayeredWindow? window = null;
        try
        {
            window = new LayeredWindow(_width, _height);
            _frameSource.Initialize(_width, _height);
            _ready.Set();

            var clock = System.Diagnostics.Stopwatch.StartNew();
            var previousSeconds = clock.Elapsed.TotalSeconds;
            while (_running)
            {
                DrainMessages();
                while (_commands.TryDequeue(out var item))
                {
                    try { item.Command(window); }
                    catch (Exception ex) { item.Rejected?.Invoke(ex); }
                }
                // Stops before ticking or presenting when a command or `Dispose` has just cleared
                // `_running`.
                if (!_running) break;

                var currentSeconds = clock.Elapsed.TotalSeconds;
                // Delta is real elapsed time, including the previous pass's sleep. For example, a
                // 16 ms sleep plus 1 ms of work gives about 0.017 s.
                var deltaSeconds = currentSeconds - previousSeconds;
                previousSeconds = currentSeconds;
                var frame = _frameSource.Tick(deltaSeconds);
                if (frame.Moved) window.MoveTo(frame.WindowX, frame.WindowY);
                if (_frameSource.IsVisible)
                {
                    if (_frameSource.TryGetFrame(out var frameBytes))
                    {
                        window.Opacity = _frameSource.Opacity;
                        window.Present(frameBytes);
                        window.Show();
                        // `OnPresented` is called only when a frame was actually obtained and
                        // shown, or after hiding.
                        _frameSource.OnPresented();
                    }
                }
                else
                {
                    window.Hide();
                    _frameSource.OnPresented();
                }

                var elapsedMs = (clock.Elapsed.TotalSeconds - currentSeconds) * 1000.0;
                // The frame budget is 1000/60 ≈ 16.67 ms. If this pass took 5 ms, the sleep is
                // (int)11.67 = 11 ms; passes over budget do not sleep.
                var sleepMs = (int)Math.Max(0, (1000.0 / TargetFps) - elapsedMs);
                if (sleepMs > 0) Thread.Sleep(sleepMs);
            }
        }
        catch (Exception ex)
        {
            // A failure before `_ready` was set becomes the constructor's startup error; later
            // failures are only reported to the frame source.
            if (!_ready.IsSet) _startupError = ex;
            _frameSource.OnPresentationFailed(ex);
        }
        finally
        {
            // Cleared under the lock so every later `Post` throws, making the drain below final.
            lock (_gate) _running = false;
            _ready.Set();
            var disposed = new ObjectDisposedException(nameof(OverlayThread));
            while (_commands.TryDequeue(out var item)) item.Rejected?.Invoke(disposed);
            // The nested finally disposes the frame source even if disposing the window throws.
            try { window?.Dispose(); }
            finally { (_frameSource as IDisposable)?.Dispose(); }
        }
    }

    private static void DrainMessages()
    {
        // `PM_REMOVE` removes each message; a window handle of 0 takes all messages for this
        // thread.
        while (PeekMessage(out var msg, 0, 0, 0, PM_REMOVE))
        {
            Win32.TranslateMessage(ref msg);
            Win32.DispatchMessage(ref msg);
        }
    }

    public void Dispose()
    {
        lock (_gate) _running = false;
        // Joining is skipped when called on the render thread itself, which would otherwise wait
        // on itself. Otherwise it waits at most 2 seconds.
        if (_thread.IsAlive && !ReferenceEquals(Thread.CurrentThread, _thread))
            _thread.Join(TimeSpan.FromSeconds(2));
        // `_ready` is disposed only after the thread has exited, because `Run`'s finally still
        // calls `Set` on it.
        if (!_thread.IsAlive) _ready.Dispose();
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PeekMessage(out MSG msg, nint window, uint min, uint max, uint remove);
}
