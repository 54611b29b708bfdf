using TORBETEC.Core.Learn;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Settings;

namespace TORBETEC.App.Services;

/// <summary>
/// The reading-level switch: the saved level, and the texts read through it (the plain variant
/// of a key or chapter summary where there is one).
/// </summary>
public sealed class ReadingLevelService
{
    private readonly AppSettingsStore _store;

    public ReadingLevelService(AppSettingsStore store)
    {
        _store = store;
        Level = store.Load().ReadingLevel;
    }

    public ReadingLevel Level { get; private set; }

    public bool IsPlain => Level == ReadingLevel.Plain;

    public event EventHandler<ReadingLevel>? LevelChanged;

    public void SetLevel(ReadingLevel level)
    {
        // Choosing the level already set writes nothing and raises nothing.
        if (Level == level) return;
        Level = _store.Update(settings => settings with { ReadingLevel = level }).ReadingLevel;
        LevelChanged?.Invoke(this, Level);
    }

    public string Text(StringCatalogue strings, string key) => ReadingText.Get(strings, key, Level);

    public string ChapterSummary(StringCatalogue strings, Chapter chapter) => ReadingText.ChapterSummary(strings, chapter, Level);
}
