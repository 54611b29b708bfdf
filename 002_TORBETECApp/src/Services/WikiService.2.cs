using TORBETEC.App.Localisation;
using TORBETEC.Core.Wiki;

namespace TORBETEC.App.Services;

/// <summary>
/// The one place the app's articles are loaded from — the source every entry shares, so the
/// wiki window and the hover cards show the same words.
/// </summary>
/// <remarks>
/// The repository is loaded from the <c>Assets/Wiki</c> folder beside the executable, in the
/// current language, and reloaded when the language changes.
/// </remarks>
public sealed class WikiService
{
	private readonly LanguageService _language;

	public WikiService(LanguageService language)
	{
		_language = language;
		Repository = Load(language.Tag);

		language.LanguageChanged += OnLanguageChanged;
	}

	public WikiRepository Repository { get; private set; }

	/// <summary>
	/// The set in a given language. Hands over the loaded one unless the caller names a
	/// different language — then the one for it, loaded now.
	/// </summary>
	public WikiRepository ForLanguage(string languageTag)
	{
		// Rejected before any load, so a malformed tag never reaches the file path.
		if (!WikiRepository.IsLanguageTag(languageTag))
			throw new ArgumentException("Not a language tag.", nameof(languageTag));

		// Read once into a local so a reload on language change between the check and the return
		// cannot hand back a different set.
		var loaded = Repository;

		// Ordinal comparison: a tag differing only in case loads a fresh set rather than reusing
		// the current one.
		return string.Equals(loaded.Language, languageTag, StringComparison.Ordinal)
			? loaded
			: Load(languageTag);
	}

	/// <summary>
	/// Raised after a language change has reloaded the set — the wiki window re-reads from
	/// <see cref="Repository"/> then.
	/// </summary>
	public event EventHandler? Reloaded;

	private void OnLanguageChanged(object? sender, string tag)
	{
		// Repository is swapped before Reloaded is raised, so handlers re-reading it see the new
		// language.
		Repository = Load(tag);
		Reloaded?.Invoke(this, EventArgs.Empty);
	}

	private static WikiRepository Load(string languageTag) =>
		WikiRepository.Load(Path.Combine(AppContext.BaseDirectory, "Assets", "Wiki"), languageTag);
}
