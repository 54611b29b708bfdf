using System.Text.Json.Serialization;


namespace TORBETEC.Core.Learn;


/// <summary>
/// What the learner has done, exactly as it is kept on disk. It lives only on
/// this device when the chapters first ship: `ReadChapters` keeps its shape so
/// syncing it later is an extension rather than a migration.
/// </summary>
public sealed record ReadingProgress
{
    /// <summary>
    /// With these defaults a record stored without a field reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<string> ReadChapters { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The content fingerprint of the guide each chapter was read under, by language. A
    /// new guide publication can move a chapter's meaning while keeping its id, so a
    /// read mark has to remember which guide it was earned against.
    /// </summary>
    public IReadOnlyDictionary<string, string> ContentFingerprints { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The chapter the learner last opened, so the welcome can pick up where they were.</summary>
    public string LastChapter { get; init; }

    /// <summary>
    /// The chapters whose practice check the learner has answered to the last rule, kept on
    /// their own list rather than folded into <see cref="ReadChapters"/> so that what counts
    /// as done can tighten later without rewriting anyone's history.
    /// </summary>
    public IReadOnlyList<string> PassedChecks { get; init; } = Array.Empty<string>();

    /// <summary>Whether this chapter's practice check has been answered to the last rule.</summary>
    public bool HasPassedCheck(string chapterId) => PassedChecks.Contains(chapterId);

    /// <summary>Records the practice check as passed, under the current rule. Changes
    /// nothing when the check was already answered to the rule.</summary>
    public ReadingProgress WithPassedCheck(string chapterId)
    {
        // Returns the same instance when nothing changes, so comparing references tells whether a
        // save is needed.
        if (HasPassedCheck(chapterId)) return this;
        return this with { PassedChecks = [.. PassedChecks, chapterId] };
    }

    public bool IsRead(string chapterId) => ReadChapters.Contains(chapterId);

    /// <summary>
    /// Marks or clears one chapter, returning the new state rather than mutating,
    /// so a failed save never leaves the screen ticked for something undone.
    /// </summary>
    /// <remarks>
    /// <paramref name="read"/> describes the whole desired state rather than a request to
    /// toggle. A button that thinks it is marking a chapter read, on a chapter another
    /// view has already marked, would otherwise flip it back to unread.
    /// </remarks>
    public ReadingProgress WithRead(string chapterId, bool read)
    {
        // No id is ever added twice through here, because an already-read chapter returns early.
        if (read == IsRead(chapterId)) return this;
        return this with
        {
            ReadChapters = read
                               ? [.. ReadChapters, chapterId]
                               : ReadChapters.Where(id => id != chapterId).ToList(),
        };
    }

    public ReadingProgress WithLast(string chapterId) => this with { LastChapter = chapterId };

    /// <summary>The fingerprint of the guide <paramref name="language"/> was last read under, if any.</summary>
    public string ContentFingerprint(string language) =>
        ContentFingerprints.TryGetValue(NormalizeLanguage(language), out var value) ? value : null;

    /// <summary>
    /// Whether a language's read marks were earned against an earlier guide. True only when
    /// a fingerprint was recorded for that language and it differs from the current one;
    /// with nothing recorded there is nothing to make obsolete.
    /// </summary>
    public bool HasContentUpdate(string language, string currentFingerprint)
    {
        // The language is normalized first, so "en-GB" checks the "en" entry.
        var recorded = ContentFingerprint(language);
        return recorded is not null && !string.Equals(recorded, currentFingerprint, StringComparison.Ordinal);
    }

    /// <summary>
    /// Records which guide a language was read under, without touching the read marks.
    /// Recording a fingerprint is not the same as deciding that the read marks are still
    /// valid against it, so this is never the reset.
    /// </summary>
    public ReadingProgress WithContentFingerprint(string language, string fingerprint)
    {
        // A blank fingerprint throws. A blank or one-letter language is stored under "en".
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        // A copy, so the record this came from keeps its own fingerprints.
        var fingerprints = new Dictionary<string, string>(ContentFingerprints, StringComparer.Ordinal)
        {
            [NormalizeLanguage(language)] = fingerprint,
        };
        return this with { ContentFingerprints = fingerprints };
    }

    /// <summary>
    /// Clears every chapter read and records which guide the next reads of a language
    /// belong to. Kept deliberately separate from recording a fingerprint: this is the
    /// destructive decision of the two, and it is the only one a learner chooses.
    /// </summary>
    public ReadingProgress Reset(string language, string fingerprint)
    {
        // Everything but the fingerprints goes; those of every other language survive, so
        // resetting one read path does not forget that the others were earned somewhere.
        return new ReadingProgress { ContentFingerprints = WithContentFingerprint(language, fingerprint).ContentFingerprints };
    }

    private static string NormalizeLanguage(string language)
    {
        var normalized = (language ?? string.Empty).Trim().ToLowerInvariant();
        // "EN-us" and " en " both give "en"; "pt-BR" and "pt-PT" share "pt"; null, "" or "x" fall
        // back to "en".
        return normalized.Length >= 2 ? normalized[..2] : "en";
    }

    /// <summary>The share of the shipped guide read, from 0 to 1.</summary>
    public double FractionOf(ChapterCatalogue catalogue)
    {
        var ready = catalogue.Ready;
        // An empty catalogue gives 0 rather than dividing by zero.
        if (ready.Count == 0) return 0;
        // Read ids outside the ready chapters are not counted: 3 read of 12 ready gives 0.25.
        return (double)ready.Count(chapter => IsRead(chapter.Id)) / ready.Count;
    }

    /// <summary>The first shipped chapter not yet read, or null when the guide is complete.</summary>
    public Chapter NextUnread(ChapterCatalogue catalogue) =>
        catalogue.Ready.FirstOrDefault(chapter => !IsRead(chapter.Id));

    /// <summary>How many chapters have been read, for places that only need the number.</summary>
    [JsonIgnore]
    public int Count => ReadChapters.Count;

    /// <summary>"3 of 12 chapters read", counting only the ones that exist yet.</summary>
    public string SummaryFor(ChapterCatalogue catalogue)
    {
        var total = catalogue.Ready.Count;
        var read = catalogue.Ready.Count(chapter => IsRead(chapter.Id));
        // Example: 15 chapters with 12 ready and 3 read gives "3 of 12 chapters read, 3 still
        // being written".
        var pending = catalogue.Chapters.Count - total;
        var note = pending > 0 ? $", {pending} still being written" : string.Empty;
        return $"{read} of {total} chapters read{note}";
    }

    // Reference equality on an array would make an unchanged record look different every save.
    public bool Equals(ReadingProgress other) =>
        other is not null
        && LastChapter == other.LastChapter
        && ReadChapters.SequenceEqual(other.ReadChapters)
        && PassedChecks.SequenceEqual(other.PassedChecks)
        && ContentFingerprints
               .OrderBy(entry => entry.Key, StringComparer.Ordinal)
               .SequenceEqual(other.ContentFingerprints.OrderBy(entry => entry.Key, StringComparer.Ordinal));

    /// <summary>
    /// Hashes the same fields Equals compares, lists in order, so equal records hash alike. Read
    /// order counts: the same chapters in another order are unequal.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(LastChapter);
        foreach (var id in ReadChapters) hash.Add(id);
        // A prefix, because a check and a chapter of the same name are not the same mark.
        foreach (var id in PassedChecks) hash.Add("check:" + id);

        // Sorted by key because Equals ignores the dictionary's own order.
        foreach (var entry in ContentFingerprints.OrderBy(entry => entry.Key, StringComparer.Ordinal))
        {
            hash.Add(entry.Key); hash.Add(entry.Value);
        }

        return hash.ToHashCode();
    }
}
