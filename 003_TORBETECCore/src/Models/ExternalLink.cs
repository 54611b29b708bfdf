/*
 * Stores external model links as an append-only JSON Lines journal and rebuilds current state by
 * replaying it. Each change reads current state through List and Get, then appends one event that
 * carries the full resulting model. History rejects the whole journal on its first bad line. Every
 * public entry point takes the shared lock, so a check and the append that follows it do not
 * interleave with other calls in this process.
 */
namespace TORBETEC.Core.Models;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record ExternalLinkEvent(
    int SchemaVersion,
    string Id,
    string Action,
    DateTimeOffset At,
    ExternalModelLink Model,
    Dictionary<string, string>? Hashes = null,
    string Status = "completed");

public sealed class ExternalLinkStore
{
    /// <summary>
    /// Because it is static, every store instance shares this one lock. C# locks are reentrant,
    /// which lets List call History and Change call Get while already holding it.
    /// </summary>
    private static readonly object Gate = new();
    private AppPaths _paths;
    public ExternalLinkStore(AppPaths paths) => _paths = paths;
    private string FilePath => Path.Combine(_paths.Root, "library", "external-links.jsonl");

    /// <summary>
    /// Returns events in file order, or an empty list when no journal file exists yet.
    /// </summary>
    public IReadOnlyList<ExternalLinkEvent> History()
    {
        lock (Gate)
        {
            if (!File.Exists(FilePath)) return [];
            List<ExternalLinkEvent> rows = [];
            // A blank or oversized line fails the whole read instead of being skipped.
            foreach (string line in File.ReadLines(FilePath))
                if (line.Length > 32 * 1024 * 1024 || string.IsNullOrWhiteSpace(line))
                    throw new InvalidDataException("Invalid external link journal.");
                else
                {
                    ExternalLinkEvent item = JsonSerializer.Deserialize<ExternalLinkEvent>(line)
                        ?? throw new InvalidDataException("Invalid external link journal.");
                    if (item.Status is not ("requested" or "completed" or "cancelled" or "failed"))
                        throw new InvalidDataException("Invalid external operation status.");
                    // Ids must be 32 hex digits without hyphens, which is the "N" format Link
                    // generates.
                    if (item.SchemaVersion != 1 || !Guid.TryParseExact(item.Id, "N", out _) ||
                        item.Action is not ("linked" or "renamed" or "removed" or "profile" or "relinked" or "generate" or "checksummed" or "load"))
                        throw new InvalidDataException("Unsupported external link event.");
                    rows.Add(item);
                }
            return rows;
        }
    }
    /// <summary>
    /// For each id, the last non-removal event sets the model and a removal drops it.
    /// </summary>
    public IReadOnlyList<ExternalModelLink> List()
    {
        lock (Gate)
        {
            Dictionary<string, ExternalModelLink> active = new();
            HashSet<string> renamed = new();
            foreach (ExternalLinkEvent item in History())
            {
                if (item.Action == "renamed") renamed.Add(item.Id);
                if (item.Action == "removed") active.Remove(item.Id);
                else if (item.Model is null || item.Model.Id != item.Id) throw new InvalidDataException("Invalid link metadata.");
                else active[item.Id] = item.Model;
            }
            // A never-renamed link whose name still equals its folder's directory name (folder
            // C:\models\foo named "foo") is shown with the ExternalModelName.Suggest name instead,
            // and the journal is left unchanged. Results are sorted by name, ignoring case.
            return [.. active.Values.Select(m => renamed.Contains(m.Id) || m.Name != new DirectoryInfo(m.Folder).Name
                ? m : m with { Name = ExternalModelName.Suggest(m.Folder, m.Configuration) })
                .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)];
        }
    }
    /// <summary>
    /// Rejects a reviewed model whose source no longer matches, or whose folder is already linked
    /// (compared ignoring case). It then assigns a fresh id and a trimmed, validated name.
    /// </summary>
    public ExternalModelLink Link(ExternalModelLink reviewed)
    {
        lock (Gate)
        {
            if (!ExternalModelInspector.Matches(reviewed)) throw new InvalidDataException("Source changed since review.");
            if (List().Any(m => string.Equals(m.Folder, reviewed.Folder, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("This folder is already linked.");
            ExternalModelLink linked = reviewed with { Id = Guid.NewGuid().ToString("N"), Name = ValidName(reviewed.Name) };
            Append(new(1, linked.Id, "linked", DateTimeOffset.UtcNow, linked));
            return linked;
        }
    }
    public void Rename(string id, string name) => Change(id, "renamed", m => m with { Name = ValidName(name) });
    public void Relink(string id, ExternalModelLink reviewed)
    {
        Change(id, "relinked", m =>
        {
            if (!ExternalModelInspector.Matches(reviewed)) throw new InvalidDataException("Source changed since review.");
            // The link being replaced is excluded, so relinking to its own folder is allowed.
            if (List().Any(other => other.Id != id && string.Equals(other.Folder, reviewed.Folder, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("This folder is already linked.");
            return reviewed with { Id = id, Name = m.Name };
        });
    }
    public void Remove(string id) => Change(id, "removed", m => m);
    /// <summary>
    /// Copies the current model into the event so that replay leaves the link unchanged. Unknown
    /// actions or statuses throw before anything is written.
    /// </summary>
    public void RecordOperation(string id, string action, string status)
    {
        if (action is not ("load" or "generate") ||
            status is not ("requested" or "completed" or "cancelled" or "failed"))
            throw new ArgumentException("Unsupported external operation.");
        lock (Gate) Append(new(1, id, action, DateTimeOffset.UtcNow,
            Get(id), null, status));
    }
    public void SetExecution(string id, ExternalExecutionPreferences preferences)
        => Change(id, "profile", model =>
        {
            // Context length must lie between 2 and the configuration's max_position_embeddings. A
            // configuration without that property makes GetProperty throw.
            if (string.IsNullOrWhiteSpace(preferences.DeviceId) ||
                preferences.ContextTokens < 2 || !model.SupportedArchitecture ||
                preferences.ContextTokens > model.Configuration.GetProperty("max_position_embeddings").GetInt32())
                throw new ArgumentException("Invalid execution preferences.");
            return model with { Execution = preferences };
        });
    public void RecordHashes(string id, Dictionary<string, string> hashes)
    {
        lock (Gate)
        {
            ExternalModelLink current = Get(id);
            Append(new(1, id, "checksummed", DateTimeOffset.UtcNow, current, hashes));
        }
    }
    private ExternalModelLink Get(string id)
        => List().SingleOrDefault(m => m.Id == id) ?? throw new InvalidDataException("Link no longer exists.");
    /// <summary>
    /// Any exception from update leaves the journal unwritten.
    /// </summary>
    private void Change(string id, string action, Func<ExternalModelLink, ExternalModelLink> update)
    {
        lock (Gate)
        {
            ExternalModelLink next = update(Get(id));
            Append(new(1, id, action, DateTimeOffset.UtcNow, next));
        }
    }
    private void Append(ExternalLinkEvent entry)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        string line = JsonSerializer.Serialize(entry);
        // Matches the read limit in History, so every written line can be replayed.
        if (line.Length > 32 * 1024 * 1024) throw new InvalidDataException("Link record too large.");
        using FileStream stream = new(FilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
        using StreamWriter writer = new(stream);
        writer.WriteLine(line);
        writer.Flush();
        // Flushes the writer, then the OS buffers, so the event reaches the disk before the method
        // returns.
        stream.Flush(flushToDisk: true);
    }
    private static string ValidName(string name)
    {
        string clean = name.Trim();
        // For example, "  My model  " becomes "My model". An empty or whitespace-only name, one
        // over 120 characters, or one containing a control character throws.
        if (clean is not { Length: > 0 and <= 120 } || clean.Any(char.IsControl))
            throw new ArgumentException("Use 1–120 printable characters.");
        return clean;
    }
}
