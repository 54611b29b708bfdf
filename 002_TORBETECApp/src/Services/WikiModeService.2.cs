using TORBETEC.Core.Settings;

namespace TORBETEC.App.Services;

/// <summary>
/// Whether page hovering is on — the tool that puts a wiki article behind whatever is under
/// the pointer. Persisted, because a tool stays where it was left.
/// </summary>
public sealed class WikiModeService
{
	private readonly AppSettingsStore _settings;

	public WikiModeService(AppSettingsStore settings)
	{
		_settings = settings;
		Enabled = settings.Load().WikiModeEnabled;
	}

	public bool Enabled { get; private set; }

	/// <summary>Raised after Enabled changes — not when SetEnabled is called without a change.</summary>
	public event EventHandler<bool>? Changed;

	public void SetEnabled(bool enabled)
	{
		// Returning early keeps Changed from firing and the settings from being rewritten when
		// nothing differs.
		if (Enabled == enabled) return;
		// Enabled takes the value the store returns after the update, not the argument, so it
		// matches what was persisted.
		Enabled = _settings.Update(current => current with { WikiModeEnabled = enabled }).WikiModeEnabled;
		Changed?.Invoke(this, Enabled);
	}
}
