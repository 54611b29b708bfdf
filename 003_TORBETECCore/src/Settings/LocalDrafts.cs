/*
 * Stores recovery drafts as versioned JSON envelopes. EditorDraftStore keeps one file per editor
 * key under drafts/editors. It checks the key before any path is built, and checks the size limit
 * on both write and read. A read rejects any file whose schema, stored key, timestamp or payload
 * fails its checks. One static lock guards every file operation across all store instances.
 * PageDraftDocument holds a page's saved primitive values keyed by name.
 */
using System.Text.Json;
using TORBETEC.Core.Json;
namespace TORBETEC.Core.Settings;
/// <summary>
/// Versioned bounded recovery envelope for one editor.  Payload shape is
/// owned by the editor; this storage boundary validates identity,
/// schema and size without leaking page models into Core.
/// </summary>
public sealed record EditorDraftDocument
{
    public int SchemaVersion { get; init; } = 1;
    public string Editor { get; init; } = "";
    public DateTimeOffset UpdatedUtc { get; init; }
    public JsonElement Payload { get; init; }
}
public sealed class EditorDraftStore
{
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes; Read applies it to the file length, Write to the UTF-8
    /// byte count of the serialised envelope.
    /// </summary>
    public const long MaxDocumentBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Static, so every EditorDraftStore in the process shares this one lock.
    /// </summary>
    private static readonly object Gate = new();
    private AppPaths _paths;
    public EditorDraftStore(AppPaths paths) => _paths = paths;
    private string Folder => Path.Combine(_paths.Root, "drafts", "editors");
    public EditorDraftDocument? Read(string editor)
    {
        ValidateKey(editor);
        lock (Gate)
        {
            string p = Path.Combine(Folder, editor + ".json");
            var info = new FileInfo(p);
            if (!info.Exists)
            {
                return null;
            }
            // An empty or oversized file throws rather than returning null; only a missing file
            // means no draft.
            if (info.Length is <= 0 or > MaxDocumentBytes)
            {
                throw new InvalidDataException("Invalid editor draft size.");
            }
            var doc = JsonSerializer.Deserialize<EditorDraftDocument>(File.ReadAllText(p), TorbetecJson.File)
                ?? throw new InvalidDataException("Invalid editor draft.");
            // The stored Editor must equal the requested key, so a file copied under the other
            // editor's name is rejected; a default UpdatedUtc means the timestamp was absent.
            if (doc.SchemaVersion != 1 || doc.Editor != editor
                || doc.UpdatedUtc == default
                || doc.Payload.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                throw new InvalidDataException("Invalid editor draft.");
            }
            return doc;
        }
    }
    public void Write(string editor, JsonElement payload)
    {
        ValidateKey(editor);
        if (payload.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            throw new InvalidDataException("Invalid editor draft payload.");
        }
        // SchemaVersion keeps its initialiser of 1, which Read requires; Clone lets the payload
        // outlive the JsonDocument it came from.
        var doc = new EditorDraftDocument
        {
            Editor = editor,
            UpdatedUtc = DateTimeOffset.UtcNow,
            Payload = payload.Clone()
        };
        // Measures the whole envelope, not just the payload, and does so before taking the lock.
        if (System.Text.Encoding.UTF8.GetByteCount(TorbetecJson.ToFile(doc)) > MaxDocumentBytes)
        {
            throw new InvalidDataException("The editor recovery draft is too large.");
        }
        lock (Gate)
        {
            JsonFileStore.Write(Path.Combine(Folder, editor + ".json"), doc);
        }
    }
    /// <summary>
    /// Counts every top-level .json file, including names other than the two valid keys.
    /// </summary>
    public int Count()
    {
        lock (Gate)
        {
            return Directory.Exists(Folder)
                ? Directory.EnumerateFiles(Folder, "*.json", SearchOption.TopDirectoryOnly).Count()
                : 0;
        }
    }
    public void Clear(string editor)
    {
        ValidateKey(editor);
        lock (Gate)
        {
            string p = Path.Combine(Folder, editor + ".json");
            if (File.Exists(p))
            {
                File.Delete(p);
            }
        }
    }
    public void ClearAll()
    {
        lock (Gate)
        {
            if (!Directory.Exists(Folder))
            {
                return;
            }
            // Deletes any top-level .json file without a key check; subfolders are untouched.
            foreach (string p in Directory.EnumerateFiles(Folder, "*.json", SearchOption.TopDirectoryOnly))
            {
                File.Delete(p);
            }
        }
    }
    private static void ValidateKey(string value)
    {
        // Only the exact, case-sensitive strings "sft" and "dpo" pass; null fails too.
        if (value is not "sft" and not "dpo")
        {
            throw new ArgumentException("Invalid editor draft key.", nameof(value));
        }
    }
}
/// <summary>
/// Versioned declarative draft for standalone Studio pages.  Values are
/// compatibility primitives; no page report, result, token, command or model
/// object is ever persisted in this storage primitive.
/// </summary>
public sealed record PageDraftValue(string Kind, string Value);
public sealed record PageDraftDocument
{
    public int SchemaVersion { get; init; } = 1;
    public string Page { get; init; } = "";
    public DateTimeOffset UpdatedUtc { get; init; }
    /// <summary>
    /// Ordinal comparer, so value names differ by case.
    /// </summary>
    public IReadOnlyDictionary<string, PageDraftValue> Values { get; init; } = new Dictionary<string, PageDraftValue>(StringComparer.Ordinal);
}
