using TORBETEC.App.Views;

namespace TORBETEC.App.Services;

/// <summary>
/// Owns the single shared Explorer window. Each request creates it the first time and
/// then reveals that same window, so its section/page state survives between requests.
/// </summary>
public sealed class ExplorerWindowService
{
    /// <summary>
    /// Null whenever no window is open; every request builds a new window after the previous one
    /// has closed.
    /// </summary>
    private ExplorerWindow? _window;

    // A late launcher action must not resurrect the window while shutdown waits for the
    // engine reply that is closing it. The next app process starts with a fresh service.
    private bool _shuttingDown;

    /// <summary>Open the standard Explorer page, a concept, or the brain view.</summary>
    public void Open(string? concept = null, bool brain = false)
    {
        if (_shuttingDown) return;
        if (_window == null)
        {
            _window = new ExplorerWindow();
            // Clearing the field on close makes the next request create a new window instead of
            // activating a closed one.
            _window.Closed += (_, _) => _window = null;
        }
        // A concept wins over brain; with neither, the training page is shown.
        if (concept != null) _window.SelectConcept(concept);
        else if (brain) _window.SelectBrain();
        else _window.SelectTraining();
        _window.Activate();
    }

    /// <summary>Open directly to one comparison-only video recording.</summary>
    public void OpenVision(string recordingPath)
    {
        if (_shuttingDown) return;
        if (_window == null)
        {
            _window = new ExplorerWindow();
            _window.Closed += (_, _) => _window = null;
        }
        _window.SelectVisionRecording(recordingPath);
        _window.Activate();
    }

    /// <summary>Explain how a finished Trainer run created learned sound shapes.</summary>
    public void OpenTraining(ActiveRun run)
    {
        // Unfinished runs and runs without a training capture are ignored silently; no window
        // opens.
        if (_shuttingDown || !run.IsFinished || run.Config.TrainingCapture == null) return;
        if (_window == null)
        {
            _window = new ExplorerWindow();
            _window.Closed += (_, _) => _window = null;
        }
        _window.SelectTrainingRecording(run);
        _window.Activate();
    }

    /// <summary>Reveal the standard Explorer with one learned shape's usage information.</summary>
    public void OpenShapes(string recordingPath)
    {
        if (_shuttingDown) return;
        if (_window == null)
        {
            _window = new ExplorerWindow();
            _window.Closed += (_, _) => _window = null;
        }
        _window.SelectShapesRecording(recordingPath);
        _window.Activate();
    }

    /// <summary>Close the shared Explorer for app exit.</summary>
    public void Shutdown()
    {
        // The flag is set before Close so any request that arrives while the window closes returns
        // instead of reopening it.
        _shuttingDown = true;
        var window = _window;
        _window = null;
        window?.Close();
    }
}
