namespace TORBETEC.App.Services;

using TORBETEC.App.Localisation;

/// <summary>A page the shell can navigate to, with its localised title.</summary>
public sealed record NavigationDestination(string Tag, string TitleKey, string Glyph, Type PageType)
{
    /// <summary>
    /// Looked up on every read, so the title follows a language change without rebuilding the
    /// destination.
    /// </summary>
    public string Title => LanguageService.Get(TitleKey);
}
