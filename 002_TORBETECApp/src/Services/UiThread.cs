using Microsoft.UI.Dispatching;

namespace TORBETEC.App.Services;

/// <summary>Marshals work onto the main window's UI thread.</summary>
public static class UiThread
{
    private static DispatcherQueue? _queue;

    /// <summary>Called once by the main window, with its own dispatcher queue.</summary>
    public static void Attach(DispatcherQueue queue) => _queue = queue;

    /// <summary>
    /// Runs the action now when already on the UI thread (or before a window is attached),
    /// otherwise queues it there.
    /// </summary>
    public static void Post(Action action)
    {
        if (_queue is null || _queue.HasThreadAccess) action();
        else _queue.TryEnqueue(() => action());
    }

    /// <summary>Always queues the action, even from the UI thread, so it runs after the current work.</summary>
    public static void Enqueue(Action action)
    {
        if (_queue is null) action();
        else _queue.TryEnqueue(() => action());
    }
}
