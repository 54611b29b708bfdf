using TORBETEC.App.Localisation;
using TORBETEC.Core.Learn;
using TORBETEC.Core.Settings;

namespace TORBETEC.App.Services;

/// <summary>
/// The Learn section's catalogue and reading progress. The chapters are shipped, read-only
/// content; only progress is the learner's own, so changes to it are written through the
/// settings store that already holds the rest of their preferences.
/// </summary>
public sealed class LearnService
{
    private readonly AppSettingsStore _store;
    private readonly LanguageService _language;
    private AppSettings _settings;
    private string? _fingerprintLanguage;
    private string? _contentFingerprint;

    /// <summary>
    /// The baseline is recorded before subscribing, so a first run does not report all content as
    /// updated.
    /// </summary>
    public LearnService(AppSettingsStore settings, LanguageService language)
    {
        _store = settings;
        _language = language;
        _settings = settings.Load();
        EnsureContentBaseline();
        language.LanguageChanged += (_, _) => RefreshContentState();
    }

    /// <summary>The chapters for the current language.</summary>
    public ChapterCatalogue Catalogue => ChapterLibrary.For(_language.Tag);

    public ReadingProgress Progress => _settings.Reading;

    /// <summary>The concept a chapter asked us to point out.</summary>
    public string? PendingAnchor { get; set; }

    /// <summary>
    /// The environment variable forces the update flag on regardless of stored progress.
    /// </summary>
    public bool HasContentUpdate =>
        Environment.GetEnvironmentVariable("TORBETEC_VERIFY_LEARN_CONTENT_UPDATE") == "1"
        || Progress.HasContentUpdate(_language.Tag, CurrentContentFingerprint());

    public event EventHandler<ReadingProgress>? ProgressChanged;
    public event EventHandler<bool>? ContentUpdateChanged;

    public Chapter? Find(string id) => Catalogue.Find(id);

    /// <summary>Where a returning learner picks up: their last chapter, or the next unread one.</summary>
    public Chapter? Resume()
    {
        Chapter? last = Find(Progress.LastChapter);
        // Returns the last chapter only if it exists in this language and is ready; otherwise the
        // next unread.
        return last is
        {
            IsReady: true
        }
            ? last
            : Progress.NextUnread(Catalogue);
    }

    public void MarkRead(string chapterId, bool read) => Update(Progress.WithRead(chapterId, read));

    public void AcknowledgeContent()
    {
        Update(Progress.WithContentFingerprint(_language.Tag, CurrentContentFingerprint()));
        RaiseContentUpdateChanged();
    }

    public void ResetProgress()
    {
        Update(Progress.Reset(_language.Tag, CurrentContentFingerprint()));
        RaiseContentUpdateChanged();
    }

    /// <summary>
    /// Quietly notes where the learner has got to. An unchanged value is neither written
    /// nor announced.
    /// </summary>
    public void Remember(string chapterId)
    {
        if (Progress.LastChapter == chapterId)
        {
            return;
        }
        Update(Progress.WithLast(chapterId));
    }

    private void Update(ReadingProgress progress)
    {
        // Settings are replaced with the store's returned copy so later reads see what was saved.
        _settings = _store.Update(current => current with { Reading = progress });
        ProgressChanged?.Invoke(this, progress);
    }

    private string CurrentContentFingerprint()
    {
        // Cached per language; recomputed only when the language tag changes.
        if (_fingerprintLanguage != _language.Tag || _contentFingerprint is null)
        {
            _fingerprintLanguage = _language.Tag;
            _contentFingerprint = ChapterLibrary.ContentFingerprint(_language.Tag);
        }
        return _contentFingerprint;
    }

    /// <summary>
    /// Records the current content fingerprint for a language that has none yet, so only later
    /// content changes count as updates.
    /// </summary>
    private void EnsureContentBaseline()
    {
        if (Progress.ContentFingerprint(_language.Tag) is not null)
        {
            return;
        }
        var fingerprint = CurrentContentFingerprint();
        _settings = _store.Update(current => current with
        {
            Reading = current.Reading.WithContentFingerprint(_language.Tag, fingerprint)
        });
    }

    /// <summary>
    /// A newly selected language gets its own baseline before the update flag is re-evaluated and
    /// announced.
    /// </summary>
    private void RefreshContentState()
    {
        EnsureContentBaseline();
        RaiseContentUpdateChanged();
    }

    private void RaiseContentUpdateChanged()
        => ContentUpdateChanged?.Invoke(this, HasContentUpdate);
}
