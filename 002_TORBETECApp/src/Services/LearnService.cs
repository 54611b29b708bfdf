using TORBETEC.App.Localisation;
using TORBETEC.Core.Learn;
using TORBETEC.Core.Settings;

namespace TORBETEC.App.Services;

/// <summary>Read-only chapter content plus private per-language reading progress.</summary>
public sealed class LearnService
{
    private readonly AppSettingsStore _store;
    private readonly LanguageService _language;
    private AppSettings _settings;
    private string? _fingerprintLanguage;
    private string? _contentFingerprint;

    public LearnService(AppSettingsStore settings, LanguageService language)
    {
        _store = settings;
        _language = language;
        _settings = settings.Load();
        EnsureContentBaseline();
        // This notification is published by LanguageService before its own settings
        // write. Do not read this service's _settings field here: that would commit a
        // stale store snapshot and erase the just-updated language setting.
        language.LanguageChanged += (_, _) => RefreshContentState();
    }

    public ChapterCatalogue Catalogue => ChapterLibrary.For(_language.Tag);
    public ReadingProgress Progress => _settings.Reading;

    /// <summary>A one-shot location supplied by another Explorer surface.</summary>
    public string? PendingAnchor { get; set; }

    /// <summary>True once only when this language's chapter files changed after acknowledgement.</summary>
    public bool HasContentUpdate
    {
        get
        {
            // Setting this variable to "1" forces the banner on for every language.
            if (Environment.GetEnvironmentVariable("TORBETEC_VERIFY_LEARN_CONTENT_UPDATE") == "1")
                return true;

            // Compares this language's acknowledged fingerprint with the chapter files now
            // present.
            return Progress.HasContentUpdate(_language.Tag, CurrentContentFingerprint());
        }
    }

    public event EventHandler<ReadingProgress>? ProgressChanged;
    public event EventHandler<bool>? ContentUpdateChanged;

    public Chapter? Find(string id) => Catalogue.Find(id);
    public Chapter? Resume()
    {
        var last = Find(Progress.LastChapter);
        // The last chapter is resumed only if it still exists and is ready; otherwise the first
        // unread chapter is used.
        return last is { IsReady: true } ? last : Progress.NextUnread(Catalogue);
    }

    public void MarkRead(string chapterId, bool read) => Update(Progress.WithRead(chapterId, read));

    public IReadOnlyList<CheckQuestion> CheckFor(string chapterId)
        => ChapterChecks.For(chapterId, _language.Tag);

    public void MarkCheckPassed(string chapterId)
    {
        // Skipping an already passed check avoids a settings write and a ProgressChanged event.
        if (!Progress.HasPassedCheck(chapterId))
            Update(Progress.WithPassedCheck(chapterId));
    }

    public void AcknowledgeContent()
    {
        Update(Progress.WithContentFingerprint(
            _language.Tag,
            CurrentContentFingerprint()));
        RaiseContentUpdateChanged();
    }

    /// <summary>Clear this language's Learn progress, including its content banner state.</summary>
    public void ResetProgress()
    {
        // The current fingerprint is stored with the reset so the update banner does not appear
        // right after clearing.
        Update(Progress.Reset(_language.Tag, CurrentContentFingerprint()));
        RaiseContentUpdateChanged();
    }

    /// <summary>Persist only after the location is actually displayed, never while merely browsing.</summary>
    public void Remember(string chapterId)
    {
        if (Progress.LastChapter != chapterId) Update(Progress.WithLast(chapterId));
    }

    private void Update(ReadingProgress progress)
    {
        // The store's returned snapshot replaces the field, so Progress always reflects what was
        // written.
        _settings = _store.Update(current => current with { Reading = progress });
        ProgressChanged?.Invoke(this, progress);
    }

    private string CurrentContentFingerprint()
    {
        // The cache is keyed by language tag, so switching language recomputes it and switching
        // back recomputes it again.
        if (_fingerprintLanguage != _language.Tag || _contentFingerprint == null)
        {
            _fingerprintLanguage = _language.Tag;
            _contentFingerprint = ChapterLibrary.ContentFingerprint(_language.Tag);
        }
        return _contentFingerprint;
    }

    // Discovery existed before persisted language fingerprints. Seed absent baselines so that
    // this first incompatible release records a future chapter update instead of retroactively
    // presenting every historical English chapter as changed.
    private void EnsureContentBaseline()
    {
        if (Progress.ContentFingerprint(_language.Tag) != null) return;
        var fingerprint = CurrentContentFingerprint();
        // Builds from the store's current snapshot, not _settings, so a language setting written
        // meanwhile is kept.
        _settings = _store.Update(current => current with
        {
            Reading = current.Reading.WithContentFingerprint(_language.Tag, fingerprint)
        });
    }

    private void RefreshContentState()
    {
        // A language seen for the first time gets its baseline before listeners ask whether an
        // update exists.
        EnsureContentBaseline();
        RaiseContentUpdateChanged();
    }

    private void RaiseContentUpdateChanged()
        => ContentUpdateChanged?.Invoke(this, HasContentUpdate);
}
