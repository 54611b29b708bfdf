/*
 * Holds the active string catalogue, loaded from the saved language setting, and publishes the
 * newest instance through a static Current so static Get calls can localise without a reference.
 * SetLanguage persists the choice through the store, swaps the catalogue and raises
 * LanguageChanged with the new tag.
 */
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Settings;
namespace TORBETEC.App.Localisation;
public sealed class LanguageService
{
    private readonly AppSettingsStore _store;
    private AppSettings _settings;
    public LanguageService(AppSettingsStore store)
    {
        _store = store;
        _settings = store.Load();
        Strings = StringCatalogue.For(_settings.Language);
        Current = this;
    }
    public static LanguageService? Current { get; private set; }
    public StringCatalogue Strings { get; private set; }
    public AppLanguage Preference => _settings.Language;
    public string Tag => Strings.Language;
    public event EventHandler<string>? LanguageChanged;
    public string this[string key] => Strings[key];
    public string Format(string key, params object?[] arguments) => Strings.Format(key, arguments);
    public void SetLanguage(AppLanguage language)
    {
        // Choosing the language already in use does nothing, with no store write and no event.
        if (_settings.Language == language) return;
        _settings = _store.Update(settings => settings with { Language = language });
        Strings = StringCatalogue.For(language);
        LanguageChanged?.Invoke(this, Strings.Language);
    }
    /// <summary>
    /// Until an instance exists, lookups fall back to the "en" catalogue.
    /// </summary>
    public static string Get(string key) => Current?.Strings[key] ?? StringCatalogue.For("en")[key];
    public static string Get(string key, params object?[] arguments) => (Current?.Strings ?? StringCatalogue.For("en")).Format(key, arguments);
}
