/*
 * Holds the app settings and applies the theme preference to one attached root element. Settings
 * load once at construction and are replaced by what the store returns on each update.
 * ResolvedThemeChanged relays the root's ActualThemeChanged event.
 */
using TORBETEC.Core.Settings;
using Microsoft.UI.Xaml;

namespace TORBETEC.App.Services;

public sealed class ThemeService
{
    private readonly AppSettingsStore _store;
    private FrameworkElement? _root;
    private AppSettings _settings;

    public ThemeService(AppSettingsStore store)
    {
        _store = store;
        _settings = _store.Load();
    }

    public ThemePreference Current => _settings.Theme;
    public AppSettings Settings => _settings;
    /// <summary>
    /// Reports Light until a root is attached.
    /// </summary>
    public ElementTheme ResolvedTheme => _root?.ActualTheme ?? ElementTheme.Light;
    public event EventHandler? ResolvedThemeChanged;

    public void AttachRoot(FrameworkElement root)
    {
        // Detaches from the previous root so that only the current root raises
        // ResolvedThemeChanged.
        if (_root is not null) _root.ActualThemeChanged -= OnActualThemeChanged;
        _root = root;
        _root.ActualThemeChanged += OnActualThemeChanged;
        Apply(_settings.Theme);
    }

    public void SetTheme(ThemePreference preference)
    {
        // An unchanged preference skips both the store write and the re-apply.
        if (_settings.Theme == preference) return;
        _settings = _store.Update(settings => settings with { Theme = preference });
        Apply(preference);
    }

    /// <summary>
    /// This persists the change but does not re-apply the theme. A Theme change made this way
    /// reaches the root only on the next AttachRoot or SetTheme.
    /// </summary>
    public void Update(Func<AppSettings, AppSettings> change) => _settings = _store.Update(change);

    private void Apply(ThemePreference preference)
    {
        if (_root is null) return;
        // Any preference other than Light or Dark maps to Default, so the root takes the theme it
        // would inherit.
        _root.RequestedTheme = preference switch
        {
            ThemePreference.Light => ElementTheme.Light,
            ThemePreference.Dark => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };
    }

    private void OnActualThemeChanged(FrameworkElement sender, object args)
        => ResolvedThemeChanged?.Invoke(this, EventArgs.Empty);
}
