using System.IO;
using TORBETEC.App.Localisation;
using TORBETEC.Core.Wiki;

namespace TORBETEC.App.Services;

/// <summary>
/// The running app's Wiki. It parses this install's own Wiki file for the current language
/// and follows every language switch, so an open window updates in place.
/// <para>
/// Asset paths resolve against the install folder: the install's data travels with the
/// executable, nothing is fetched.
/// </para>
/// </summary>
public sealed class WikiService
{
    private readonly LanguageService _language;

    public WikiService(LanguageService language)
    {
        _language = language;
        // Loaded before subscribing, so Repository is set before any language change can replace
        // it.
        Repository = Load(language.Tag);
        language.LanguageChanged += OnLanguageChanged;
    }

    public WikiRepository Repository { get; private set; }

    /// <summary>
    /// The content revision of the bundled Wiki file for one of the supported languages.
    /// </summary>
    public string Revision(string language)
    {
        // Only these three bundled files are readable here. Any other value, including null,
        // throws before the disk is touched.
        if (language is not ("de" or "en" or "ro"))
            throw new ArgumentException("Unsupported Wiki language.", nameof(language));

        return WikiContributionLink.ContentRevision(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "Wiki", "wiki." + language + ".json")));
    }

    public event EventHandler? Reloaded;

    /// <summary>
    /// The repository for the given language. Returns the current repository when the tags
    /// match, so a same-language request costs nothing extra.
    /// </summary>
    public WikiRepository ForLanguage(string languageTag)
    {
        if (!WikiRepository.IsLanguageTag(languageTag))
            throw new ArgumentException("Not a language tag.", nameof(languageTag));

        var current = Repository;
        // The comparison is ordinal, so a tag that differs only in case loads a fresh repository
        // instead of reusing the current one.
        return string.Equals(current.Language, languageTag, StringComparison.Ordinal)
            ? current
            : Load(languageTag);
    }

    private void OnLanguageChanged(object? sender, string tag)
    {
        // Repository is replaced before Reloaded fires, so handlers read the new language.
        Repository = Load(tag);
        Reloaded?.Invoke(this, EventArgs.Empty);
    }

    private static WikiRepository Load(string languageTag) =>
        WikiRepository.Load(Path.Combine(AppContext.BaseDirectory, "Assets", "Wiki"), languageTag);
}
