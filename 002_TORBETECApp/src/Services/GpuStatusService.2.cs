/*
 * Holds the GPU status display mode, read once from settings at construction, and saves and
 * announces each real change.
 */
using TORBETEC.Core.Hardware;
using TORBETEC.Core.Settings;

namespace TORBETEC.App.Services;

public sealed class GpuStatusService
{
    private readonly AppSettingsStore _settings;
    private GpuStatusMode _mode;

    public GpuStatusService(AppSettingsStore settings)
    {
        _settings = settings;
        _mode = _settings.Load().GpuStatus;
    }

    public GpuStatusMode Mode
    {
        get => _mode;
        set
        {
            // Setting the current value again neither writes settings nor raises ModeChanged.
            if (value == _mode) return;
            _mode = value;
            // Remember the choice.
            _settings.Update(current => current with { GpuStatus = value });
            ModeChanged?.Invoke(this, value);
        }
    }

    public event EventHandler<GpuStatusMode>? ModeChanged;
}
