/*
 * Stores side-by-side answer comparisons as one JSON file each, named by a 32-digit hex GUID,
 * under library/comparisons in the app root. Save fills in a missing id and creation time,
 * validates the document and creates a new file. Read loads and revalidates one file. List reads
 * every file through TryRead, skips unreadable ones and returns summaries newest first. All three
 * take the same static lock.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Json;

namespace TORBETEC.Core.Models;

/// <summary>
/// A listing row built by List. ModelA and ModelB hold the names of the first and second stored
/// results, or a dash when that result is absent.
/// </summary>
public sealed record AnswerComparisonSummary(
    string Id,
    DateTimeOffset CreatedUtc,
    string Mode,
    string Status,
    string ModelA,
    string ModelB)
{
    /// <summary>
    /// Shows the creation time converted to local time in the short general date/time format,
    /// followed by both model names.
    /// </summary>
    public override string ToString()
        => $"{CreatedUtc.ToLocalTime():g} · {ModelA} / {ModelB}";
}

public sealed class AnswerComparisonStore
{
    /// <summary>
    /// This is 64 MiB, or 67,108,864 bytes. Save checks the serialized UTF-8 text against it, and
    /// Read checks the file length.
    /// </summary>
    private const long MaxDocumentBytes = 64 * 1024 * 1024;
    /// <summary>
    /// The lock is static, so it is shared by every instance. Monitor locks are reentrant, which
    /// lets List call Read through TryRead while already holding it.
    /// </summary>
    private static readonly object Gate = new();
    private readonly AppPaths _paths;

    public AnswerComparisonStore(AppPaths paths) => _paths = paths;
    private string Folder => Path.Combine(_paths.Root, "library", "comparisons");

    public AnswerComparisonDocument Save(AnswerComparisonDocument document)
    {
        lock (Gate)
        {
            // The first pass accepts an empty id, a default time and missing model source fields,
            // because a new document may not have them yet.
            Validate(document, allowMissingIdentity: true);
            var id = document.Id.Length == 0 ? Guid.NewGuid().ToString("N") : document.Id;
            // A caller-supplied id must also be 32 hex digits with no dashes, so it can only form
            // a plain file name inside Folder.
            if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid comparison id.");
            var next = document with
            {
                Id = id,
                CreatedUtc = document.CreatedUtc == default ? DateTimeOffset.UtcNow : document.CreatedUtc
            };
            Validate(next);
            var path = Path.Combine(Folder, id + ".json");
            // Saving only creates files. A second save with the same id fails instead of replacing
            // the stored comparison.
            if (File.Exists(path)) throw new IOException("This comparison has already been saved.");
            if (Encoding.UTF8.GetByteCount(TorbetecJson.ToFile(next)) > MaxDocumentBytes)
                throw new InvalidDataException("The comparison is too large to save.");
            JsonFileStore.Write(path, next);
            return next;
        }
    }

    public AnswerComparisonDocument Read(string id)
    {
        if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid comparison id.");
        lock (Gate)
        {
            var path = Path.Combine(Folder, id + ".json");
            var info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("The saved comparison no longer exists.", path);
            // Empty files and files over the cap are rejected before any text is read.
            if (info.Length is <= 0 or > MaxDocumentBytes) throw new InvalidDataException("Invalid comparison document size.");
            var document = JsonSerializer.Deserialize<AnswerComparisonDocument>(
                File.ReadAllText(path), TorbetecJson.File)
                ?? throw new InvalidDataException("Invalid comparison document.");
            Validate(document);
            // Rejects a file renamed or copied under another id, since List treats the file name
            // as the id.
            if (document.Id != id) throw new InvalidDataException("Comparison id does not match its file.");
            return document;
        }
    }

    public IReadOnlyList<AnswerComparisonSummary> List()
    {
        lock (Gate)
        {
            if (!Directory.Exists(Folder)) return Array.Empty<AnswerComparisonSummary>();
            // Bad files become null in TryRead and are dropped by OfType, so one bad file does not
            // break the whole list.
            return Directory.EnumerateFiles(Folder, "*.json", SearchOption.TopDirectoryOnly)
                .Select(path => TryRead(Path.GetFileNameWithoutExtension(path)))
                .OfType<AnswerComparisonDocument>()
                .OrderByDescending(item => item.CreatedUtc)
                .Select(item => new AnswerComparisonSummary(
                    item.Id, item.CreatedUtc, item.Mode, item.Status,
                    item.Results.ElementAtOrDefault(0)?.Model.Name ?? "—",
                    item.Results.ElementAtOrDefault(1)?.Model.Name ?? "—"))
                .ToArray();
        }
    }

    /// <summary>
    /// Only validation, JSON and I/O failures become null, and a missing file counts as an I/O
    /// failure. Any other exception still propagates.
    /// </summary>
    private AnswerComparisonDocument? TryRead(string id)
    {
        try { return Read(id); }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException) { return null; }
    }

    /// <summary>
    /// Throws InvalidDataException at the first broken rule. Sides B then A pass, since their
    /// ordinal order is A, B. Sides A and A fail, because only one side is distinct. A single B
    /// result passes unless Status is completed.
    /// </summary>
    private static void Validate(AnswerComparisonDocument value, bool allowMissingIdentity = false)
    {
        if (value.SchemaVersion != 1 || value.Mode is not ("continuation" or "chat") ||
            value.Status is not ("completed" or "partial" or "failed") ||
            string.IsNullOrWhiteSpace(value.Input) || value.Results is not { Count: >= 1 and <= 2 } ||
            value.Options is null || value.Options.Validate().Count > 0 ||
            (!allowMissingIdentity &&
             (string.IsNullOrWhiteSpace(value.Id) || value.CreatedUtc == default)))
            throw new InvalidDataException("Invalid comparison document.");
        if (value.Status == "completed" && value.Results.Count != 2)
            throw new InvalidDataException("A completed comparison needs both results.");
        if (value.Results.Select(result => result.Side).Distinct(StringComparer.Ordinal).Count()
                != value.Results.Count ||
            (value.Results.Count == 2 &&
             !value.Results.Select(result => result.Side).Order(StringComparer.Ordinal)
                 .SequenceEqual(["A", "B"], StringComparer.Ordinal)))
            throw new InvalidDataException("Comparison sides must be unique A and B results.");
        // Counts and durations must be zero or more, and durations must be finite. In strict mode
        // each model must also give its source kind, id and fingerprint.
        foreach (var result in value.Results)
            if (result is null || result.Model is null || result.Options is null ||
                result.Side is not ("A" or "B") || string.IsNullOrWhiteSpace(result.Model.Name) ||
                result.PromptTokens < 0 || result.GeneratedTokens < 0 || result.ContextLimit < 0 ||
                !double.IsFinite(result.LoadSeconds) || result.LoadSeconds < 0 ||
                !double.IsFinite(result.GenerationSeconds) || result.GenerationSeconds < 0 ||
                result.Options.Validate().Count > 0 ||
                (!allowMissingIdentity &&
                 (string.IsNullOrWhiteSpace(result.Model.SourceKind) ||
                  string.IsNullOrWhiteSpace(result.Model.SourceId) ||
                  string.IsNullOrWhiteSpace(result.Model.SourceFingerprint))))
                throw new InvalidDataException("Invalid comparison result.");
    }
}
