using System.Text.Json;
using TORBETEC.Core.Json;

namespace TORBETEC.Core.Settings;

public sealed class PageDraftStore(AppPaths paths)
{
    /// <summary>
    /// Static, so every instance in the process shares one lock, whatever root it was given.
    /// </summary>
    private static readonly object Gate = new();
    private AppPaths Paths { get; } = paths;
    private string Folder => Path.Combine(Paths.Root, "drafts", "pages");
    public PageDraftDocument? Read(string page)
    {
        // The key is checked before it becomes a file name: only lowercase letters, digits and '-'
        // up to 64 characters, so it holds no separator or dot.
        ValidateKey(page);
        lock (Gate)
        {
            var path = Path.Combine(Folder, page + ".json");
            var file = new FileInfo(path);
            // A page with no draft reads as null, not as an error.
            if (!file.Exists) return null;
            var length = file.Length;
            // The size on disk is checked before the file is read, so an empty or oversized file
            // is rejected without loading it.
            if (length <= 0 || length > MaxDocumentBytes) throw new InvalidDataException("Invalid page draft size.");
            var draft = JsonSerializer.Deserialize<PageDraftDocument>(File.ReadAllText(path), TorbetecJson.File)
                ?? throw new InvalidDataException("Invalid page draft.");
            // Checked against the requested page: a file whose stored Page differs from its file
            // name is rejected.
            Validate(draft, page);
            return draft;
        }
    }

    // 2 MiB holds roughly 512 forms by 4 KiB. A draft this large is not
    // drafting, it is a runaway input.
    public const long MaxDocumentBytes = 2L * 1024 * 1024;
    public const int MaxFields = 128;
    public const int MaxValueChars = 1_048_576;

    public void Write(PageDraftDocument draft)
    {
        // Stamping comes before validation, so a draft handed in with a default UpdatedUtc still
        // passes.
        var stamped = draft with { UpdatedUtc = DateTimeOffset.UtcNow };
        Validate(stamped, stamped.Page);
        // The check must measure what would be stored, not what was handed
        // in.
        var json = TorbetecJson.ToFile(stamped);
        // Counted in UTF-8 bytes, the same unit Read compares the file length against.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxDocumentBytes)
            throw new InvalidDataException("The page draft is too large.");
        lock (Gate) JsonFileStore.Write(Path.Combine(Folder, stamped.Page + ".json"), stamped);
    }

    /// <summary>Number of drafted pages kept, counted without reading or
    /// parsing any document.</summary>
    public int Count()
    {
        lock (Gate)
            return Directory.Exists(Folder)
                ? new DirectoryInfo(Folder).EnumerateFiles("*.json").Count()
                : 0;
    }
    /// <summary>
    /// Seeds a page by copying the named fields of another page's draft, only
    /// when the target page has no draft yet. It never merges and never
    /// overrides a saved page, and returns false when there is nothing to copy.
    ///
    /// The source must itself validate as this draft store's document. The
    /// copied values are kept as they are: translating a value that already
    /// validated into a value the target page accepts is that page's own job.
    /// </summary>
    public bool CopyFieldsIfTargetMissing(string sourcePage, string targetPage, IReadOnlyCollection<string> fields)
    {
        ValidateKey(sourcePage);
        ValidateKey(targetPage);
        ArgumentNullException.ThrowIfNull(fields);
        // The same page at both ends is an argument error rather than a quiet false.
        if (sourcePage == targetPage)
            throw new ArgumentException("Draft pages must be different.");
        if (fields.Count == 0 || fields.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("At least one valid draft field is required.", nameof(fields));
        lock (Gate)
        {
            var targetPath = Path.Combine(Folder, targetPage + ".json");
            // Checked first, so an existing target is never read or rewritten, whatever the source
            // holds.
            if (File.Exists(targetPath)) return false;

            var sourcePath = Path.Combine(Folder, sourcePage + ".json");
            if (!File.Exists(sourcePath)) return false;

            var source = JsonSerializer.Deserialize<PageDraftDocument>(File.ReadAllText(sourcePath), TorbetecJson.File)
                ?? throw new InvalidDataException("Invalid source page draft.");
            Validate(source, sourcePage);

            // Ordinal, so field names are case-sensitive; a name listed twice counts once.
            var names = fields.ToHashSet(StringComparer.Ordinal);
            var values = source.Values
                .Where(entry => names.Contains(entry.Key))
                .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal);
            // None of the requested fields is in the source, so no target file is created.
            if (values.Count == 0) return false;

            var copy = new PageDraftDocument
            {
                Page = targetPage,
                UpdatedUtc = DateTimeOffset.UtcNow,
                Values = values
            };
            // The copy carries a fresh stamp and is checked under the target's name before
            // anything is written.
            Validate(copy, targetPage);
            JsonFileStore.Write(targetPath, copy);
            return true;
        }
    }

    public void ClearAll()
    {
        lock (Gate)
        {
            if (!Directory.Exists(Folder))
                return;
            // Only *.json files are removed; the folder and any other files stay.
            foreach (var path in Directory.EnumerateFiles(Folder, "*.json"))
                File.Delete(path);
        }
    }
    private static void Validate(PageDraftDocument draft, string expectedPage)
    {
        ValidateKey(expectedPage);
        // SchemaVersion must be exactly 1; any other version is rejected, not migrated.
        if (draft.Values is null
            || draft.SchemaVersion != 1
            || draft.Page != expectedPage
            || draft.UpdatedUtc == default
            || draft.Values.Count > MaxFields)
            throw new InvalidDataException("Invalid page draft.");
        foreach (var (field, value) in draft.Values)
            if (string.IsNullOrWhiteSpace(field) || field.Length > MaxFields
                || value is null
                || value.Kind is not ("text" or "number" or "boolean" or "index" or "extra")
                || value.Value is null || value.Value.Length > MaxValueChars)
                throw new InvalidDataException("Invalid page draft value.");
    }
    private static void ValidateKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64
            || value.Any(static character => character is not (>= 'a' and <= 'z' or >= '0' and <= '9' or '-')))
            throw new ArgumentException("Invalid page draft key.", nameof(value));
    }
}
