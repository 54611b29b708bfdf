/*
 * Keeps at most one explorer window, created on first request and forgotten when it closes so the
 * next request builds a fresh one; after Shutdown, open requests do nothing.
 */
using TORBETEC.App.Views;

namespace TORBETEC.App.Services;

public sealed class ExplorerWindowService
{
    private ExplorerWindow? _window;
    private bool _shuttingDown;

    public void Open(string? concept = null)
    {
        if (_shuttingDown) return;
        if (_window is null)
        {
            _window = new ExplorerWindow();
            _window.Closed += OnClosed;
        }
        if (concept is null)
        {
            _window.SelectBrain();
        }
        else
        {
            _window.SelectConcept(concept);
        }
        _window.Activate();
    }

    public void OpenVision(string recordingPath)
    {
        if (_shuttingDown) return;
        if (_window is null)
        {
            _window = new ExplorerWindow();
            _window.Closed += OnClosed;
        }
        _window.SelectVisionRecording(recordingPath);
        _window.Activate();
    }

    public void Shutdown()
    {
        _shuttingDown = true;
        if (_window is { } window)
        {
            // The field is cleared before Close, so nothing refers to the closing window; OnClosed
            // then clears it again without effect.
            _window = null;
            window.Close();
        }
    }

    private void OnClosed(object sender, Microsoft.UI.Xaml.WindowEventArgs args) => _window = null;
}
