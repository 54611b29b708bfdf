using TORBETEC.Core.Settings;

namespace TORBETEC.App.Services;

/// <summary>
/// The running app's Wiki-mode switch. State lives on <see cref="AppSettingsStore"/> so it
/// survives restart; every open Wiki window merely follows.
/// </summary>
public sealed class WikiModeService(AppSettingsStore settings)
{
    public bool Enabled { get; private set; } = settings.Load().WikiModeEnabled;

    public event EventHandler<bool>? Changed;

    public void SetEnabled(bool enabled)
    {
        // Skips the settings write and the Changed event when the value is unchanged.
        if (Enabled == enabled) return;
        // Enabled takes the value Update returns, so it always matches what was stored.
        Enabled = settings
            .Update(current => current with { WikiModeEnabled = enabled })
            .WikiModeEnabled;
        Changed?.Invoke(this, Enabled);
    }
}
