using Mascot.Overlay.Render;

namespace Mascot.Overlay;

/// <summary>
/// An animated GLB mascot presented through a layered overlay window.
/// </summary>
public sealed class MascotOverlay : IDisposable
{
    private readonly OverlayThread _thread;
    private readonly GlbFrameSource _frames;
    private volatile bool _disposed;

    /// <summary>The most recently solved physical coverage and contact.</summary>
    public MascotPlacement LastPlacement => _frames.LastPlacement;

    private MascotOverlay(string glbPath, string? anchorPath, int width, int height)
    {
        _frames = new GlbFrameSource(glbPath, anchorPath);
        _thread = new OverlayThread(width, height, _frames);
    }

    /// <summary>Loads the source GLB and creates the overlay.</summary>
    /// <param name="glbPath">Source-of-truth GLB path.</param>
    /// <param name="anchorPath">Optional contact-anchor JSON path.</param>
    /// <param name="canvasSize">
    /// Off-screen canvas edge in pixels; defaults to 320.
    /// </param>
    public static MascotOverlay Create(string glbPath, string? anchorPath = null, int canvasSize = 320)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(glbPath);
        if (canvasSize <= 0) throw new ArgumentOutOfRangeException(nameof(canvasSize));
        return new MascotOverlay(glbPath, anchorPath, canvasSize, canvasSize);
    }

    /// <summary>
    /// Sets the rendered animation clip.
    /// </summary>
    public void SetPose(string clip, bool loop = true)
    {
        ThrowIfDisposed();
        _thread.Post(_ => _frames.SetClip(clip, loop));
    }

    /// <summary>Shows the mascot.</summary>
    public void Show()
    {
        ThrowIfDisposed();
        _thread.Post(_ => _frames.SetVisible(true));
    }

    /// <summary>Hides the mascot without disposing it.</summary>
    public void Hide()
    {
        ThrowIfDisposed();
        _thread.Post(_ => _frames.SetVisible(false));
    }

    /// <summary>Brings the mascot in at the target rectangle.</summary>
    public Task EnterAtAsync(
        ScreenRect target,
        TimeSpan? duration = null,
        bool pointAfterArrival = true,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var seconds = Duration(duration);
        return QueuePresence(
            completion => _frames.BeginEnter(target, seconds, pointAfterArrival, completion),
            hideOldFrame: true,
            cancellationToken);
    }

    /// <summary>
    /// Brings the mascot in at the target rectangle while keeping clear of the
    /// avoid rectangle.
    /// </summary>
    public Task EnterAtAvoidingAsync(
        ScreenRect target,
        ScreenRect avoid,
        int clearancePixels = 0,
        TimeSpan? duration = null,
        bool pointAfterArrival = true,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // An empty avoid rectangle is rejected here, before anything is queued, so the caller gets
        // the exception synchronously.
        if (avoid.Width <= 0 || avoid.Height <= 0) throw new ArgumentOutOfRangeException(nameof(avoid));
        if (clearancePixels < 0) throw new ArgumentOutOfRangeException(nameof(clearancePixels));
        var seconds = Duration(duration);
        return QueuePresence(
            completion => _frames.BeginEnter(target, avoid, clearancePixels, seconds,
                pointAfterArrival, completion),
            hideOldFrame: true,
            cancellationToken);
    }

    /// <summary>Plays the exit and hides the mascot.</summary>
    public Task LeaveAsync(TimeSpan? duration = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var seconds = Duration(duration);
        return QueuePresence(
            completion => _frames.BeginExit(seconds, completion),
            hideOldFrame: false,
            cancellationToken);
    }

    private static double Duration(TimeSpan? duration)
    {
        // A null duration means 1.6 seconds; zero is accepted, while negative, NaN and infinite
        // values throw.
        var seconds = duration?.TotalSeconds ?? Motion.PresenceMotion.DefaultDuration;
        if (!double.IsFinite(seconds) || seconds < 0)
            throw new ArgumentOutOfRangeException(nameof(duration));
        return seconds;
    }

    /// <summary>
    /// All presence commands share one completion source; the task ends when the frame source
    /// completes it, when the token fires, or when posting fails because the thread has stopped.
    /// </summary>
    private Task QueuePresence(
        Action<TaskCompletionSource<bool>> begin,
        bool hideOldFrame,
        CancellationToken token)
    {
        // An already-cancelled token returns a cancelled task without posting anything, so no
        // enter or exit starts.
        if (token.IsCancellationRequested) return Task.FromCanceled(token);
        // Continuations run asynchronously so a caller awaiting the task never resumes on the
        // render thread inside a queued command.
        var completion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var registration = token.Register(() =>
        {
            try
            {
                // Cancellation is routed through the render thread so CancelPresence runs serially
                // with the animation; if the command is rejected at shutdown, the task is still
                // cancelled.
                _thread.Post(_ =>
                {
                    _frames.CancelPresence(completion);
                    completion.TrySetCanceled(token);
                }, _ => completion.TrySetCanceled(token));
            }
            catch (ObjectDisposedException) { completion.TrySetCanceled(token); }
        });
        // The registration is released once the task finishes by any path, so a long-lived token
        // does not keep this completion reachable.
        completion.Task.ContinueWith(
            _ => registration.Dispose(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        try
        {
            _thread.Post(window =>
            {
                // The token may fire between queueing and draining; checking here keeps a
                // cancelled presence from starting at all.
                if (token.IsCancellationRequested)
                {
                    completion.TrySetCanceled(token);
                    return;
                }
                begin(completion);
                // Hiding runs after BeginEnter so the frame from the previous position is not
                // shown at the new target; exits keep the current frame visible while they play.
                if (hideOldFrame) window.Hide();
            }, ex => completion.TrySetException(ex));
        }
        catch (ObjectDisposedException ex) { completion.TrySetException(ex); }
        return completion.Task;
    }

    /// <summary>
    /// Points toward a desktop pixel. <paramref name="settle"/> defaults to 600 ms.
    /// </summary>
    public void PointAt(int screenX, int screenY, TimeSpan? settle = null)
    {
        ThrowIfDisposed();
        // The settle time is not range-checked here, unlike the enter and exit durations.
        var seconds = (settle ?? TimeSpan.FromMilliseconds(600)).TotalSeconds;
        _thread.Post(_ => _frames.PointAt(screenX, screenY, seconds));
    }

    /// <summary>
    /// Points toward a rectangle. <paramref name="settle"/> defaults to 600 ms.
    /// </summary>
    public void PointAtRect(ScreenRect target, TimeSpan? settle = null)
    {
        ThrowIfDisposed();
        var seconds = (settle ?? TimeSpan.FromMilliseconds(600)).TotalSeconds;
        _thread.Post(_ => _frames.PointAtRect(target, seconds));
    }

    /// <summary>
    /// Moves the mascot to a screen position. Serial with every other render command.
    /// </summary>
    public void MoveTo(int screenX, int screenY)
    {
        ThrowIfDisposed();
        _thread.Post(_ => _frames.MoveTo(screenX, screenY));
    }

    /// <summary>
    /// Stops the render thread and removes the layered window. Safe to call more
    /// than once.
    /// </summary>
    public void Dispose()
    {
        // Two racing calls can both pass this check; OverlayThread.Dispose tolerates a second
        // call.
        if (_disposed) return;
        _disposed = true;
        _thread.Dispose();
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}

/// <summary>
/// Integer screen bounds (right/bottom exclusive).
/// </summary>
public readonly record struct ScreenRect(int X, int Y, int Width, int Height)
{
    /// <summary>Exclusive right edge.</summary>
    public int Right => X + Width;

    /// <summary>Exclusive bottom edge.</summary>
    public int Bottom => Y + Height;

    /// <summary>Horizontal midpoint.</summary>
    public int CenterX => X + Width / 2;

    /// <summary>Vertical midpoint.</summary>
    public int CenterY => Y + Height / 2;
}

/// <summary>Measured coverage and physical contact geometry for one frame.</summary>
public sealed record MascotPlacement(
    ScreenRect VisibleBounds,
    string Pose,
    bool ExactContact,
    double ContactErrorPixels);
