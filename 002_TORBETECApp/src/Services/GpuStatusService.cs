using TORBETEC.Core.Hardware;
using TORBETEC.Core.Settings;

namespace TORBETEC.App.Services;

/// <summary>
/// Keeps the selected GPU-status view explicit and persisted. Callers subscribe
/// rather than polling so Main updates on explicit refreshes without becoming a
/// periodic shell-command loop.
/// </summary>
public sealed class GpuStatusService
{
    private readonly AppSettingsStore settings;
    private GpuStatusMode _mode;

    public GpuStatusService(AppSettingsStore settings)
    {
        this.settings = settings;
        // Read once at construction. Later writes to the store from elsewhere are not reflected
        // here.
        _mode = settings.Load().GpuStatus;
    }

    public GpuStatusMode Mode
    {
        get => _mode;
        set
        {
            // Reassigning the same mode neither writes settings nor raises ModeChanged.
            if (value == _mode) return;
            _mode = value;
            // The setting is persisted before subscribers hear of the change. The event is raised
            // on the caller's thread.
            settings.Update(current => current with { GpuStatus = value });
            ModeChanged?.Invoke(this, value);
        }
    }

    public event EventHandler<GpuStatusMode>? ModeChanged;
}
