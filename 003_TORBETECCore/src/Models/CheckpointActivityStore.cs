/*
 * Keeps an append-only JSON-lines history of checkpoint activity in the library folder and
 * rebuilds current state by replaying it. Append writes one record per line and Read parses them
 * all back. Catalog and Names fold that list into the latest metadata per checkpoint key and into
 * display names. Observe records new or changed checkpoints and returns them with stored names
 * applied, while ForOperation builds a requested record from JSON parameters without writing it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Json;

namespace TORBETEC.Core.Models;

public sealed class CheckpointActivityStore(AppPaths paths)
{
    /// <summary>
    /// Static, so every store instance in the process shares one lock; Monitor locks are
    /// re-entrant, which lets Rename and Observe call the other locked methods while holding it.
    /// </summary>
    private static readonly object Gate = new();
    private string Folder => Path.Combine(paths.Root, "library");

    public Dictionary<string, string> Names()
    {
        lock (Gate)
        {
            var path = Path.Combine(Folder, "names.json");
            var names = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path), TorbetecJson.File) ??
                  throw new InvalidDataException("Invalid checkpoint names file.")
                : [];
            // History is replayed in file order, so the last completed rename for a key wins over
            // earlier ones and over names.json.
            foreach (var rename in Read().Where(a => a.Action == "rename" && a.Status == "completed"))
                names[rename.Checkpoint] = rename.Detail;
            return names;
        }
    }

    public void Rename(string key, string name)
    {
        name = name.Trim();
        // Checked after trimming, with the length counted in UTF-16 chars; a valid name is stored
        // only as a history record and is never written to names.json.
        if (name.Length is < 1 or > 120 || name.Any(char.IsControl))
            throw new ArgumentException("Use 1–120 printable characters.");
        lock (Gate)
            Append(new CheckpointActivity { Checkpoint = key, Action = "rename", Status = "completed", Detail = name });
    }

    public void Append(CheckpointActivity activity)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Folder);
            // FileShare.Read lets Read open the file meanwhile; each call adds exactly one line,
            // and Flush(true) pushes it to disk before returning.
            using var stream = new FileStream(Path.Combine(Folder, "history.jsonl"), FileMode.Append, FileAccess.Write, FileShare.Read);
            using var writer = new StreamWriter(stream);
            writer.WriteLine(JsonSerializer.Serialize(activity, TorbetecJson.Wire));
            writer.Flush();
            stream.Flush(true);
        }
    }

    public IReadOnlyList<CheckpointActivity> Read()
    {
        lock (Gate)
        {
            var path = Path.Combine(Folder, "history.jsonl");
            // Blank lines are skipped, but a line that deserializes to null aborts the whole read
            // rather than being dropped.
            return File.Exists(path)
                ? File.ReadLines(path).Where(l => !string.IsNullOrWhiteSpace(l))
                    .Select(l => JsonSerializer.Deserialize<CheckpointActivity>(l, TorbetecJson.Wire) ??
                                 throw new InvalidDataException("Invalid checkpoint activity record.")).ToArray()
                : [];
        }
    }

    public IReadOnlyDictionary<string, CheckpointHistoryEntry> Catalog()
    {
        var catalog = new Dictionary<string, CheckpointHistoryEntry>();
        foreach (var activity in Read())
        {
            // A record carrying metadata resets the entry to not deleted, so a checkpoint seen
            // again after deletion reappears; a completed delete or rotation only marks
            // checkpoints already in the catalog.
            if (activity.Metadata is { } metadata)
                catalog[activity.Checkpoint] = new CheckpointHistoryEntry(metadata, false);
            if (activity.Status == "completed" && activity.Action is "delete" or "rotation" &&
                catalog.TryGetValue(activity.Checkpoint, out var known))
                catalog[activity.Checkpoint] = known with { Deleted = true };
        }
        return catalog;
    }

    public IReadOnlyList<CheckpointInfo> Observe(IEnumerable<CheckpointInfo> checkpoints, string action = "discovered")
    {
        lock (Gate)
        {
            var known = Catalog();
            var names = Names();
            var observed = new List<CheckpointInfo>();
            foreach (var checkpoint in checkpoints)
            {
                // An entry without a directory has no key, so it passes through unrecorded and
                // unnamed.
                if (string.IsNullOrWhiteSpace(checkpoint.Directory)) { observed.Add(checkpoint); continue; }
                var key = CheckpointBrowser.CheckpointKey(checkpoint.Directory);
                known.TryGetValue(key, out var previous);
                // A record is appended only when the checkpoint is unknown, deleted, or its
                // serialized metadata differs, so repeated scans of an unchanged folder add
                // nothing.
                if (previous is null || previous.Deleted ||
                    JsonSerializer.Serialize(previous.Metadata, TorbetecJson.Wire) != JsonSerializer.Serialize(checkpoint, TorbetecJson.Wire))
                    Append(new CheckpointActivity
                    {
                        Checkpoint = key, Action = action, Status = "completed", Metadata = checkpoint,
                        RunId = checkpoint.RunId, Dataset = checkpoint.DatasetDir, Detail = checkpoint.BestLabel
                    });
                // The third ancestor folder's name supplies the project part of the run key,
                // matching the run:project:runId form built by CheckpointBrowser.RunKey.
                var project = new DirectoryInfo(checkpoint.Directory).Parent?.Parent?.Parent?.Name ?? "";
                observed.Add(checkpoint with
                {
                    DisplayName = names.GetValueOrDefault(key) ?? "",
                    RunName = names.GetValueOrDefault($"run:{project}:{checkpoint.RunId}") ?? checkpoint.RunName
                });
            }
            return observed;
        }
    }

    public static CheckpointActivity? ForOperation(string action, JsonElement parameters)
    {
        string Get(string key) => parameters.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";
        // Null means no record: either the parameters are not an object, or they name neither a
        // checkpoint path nor an output directory and the action is not model.import.
        if (parameters.ValueKind != JsonValueKind.Object) return null;
        var path = Get("init_from");
        if (path.Length == 0) path = Get("checkpoint_dir");
        if (path.Length == 0) path = Get("resume_from");
        if (path.Length == 0) path = Get("directory");
        if (path.Length == 0 && Get("output_dir").Length == 0 && action != "model.import") return null;
        var dataset = Get("dataset_dir");
        // Each top-level .json file in the dataset folder is listed as name:SHA-256 hex in ordinal
        // name order, so the combined hash does not depend on enumeration order; a missing or
        // empty folder gives an empty hash.
        string[] manifest = Directory.Exists(dataset)
            ? Directory.EnumerateFiles(dataset, "*.json", SearchOption.TopDirectoryOnly).Order(StringComparer.Ordinal)
                .Select(f => Path.GetFileName(f) + ":" + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f)))).ToArray()
            : [];
        var manifestHash = manifest.Length > 0
            ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", manifest))))
            : "";
        // Clone detaches the kept configuration values from the caller's JsonDocument; Output
        // falls back from output_dir to destination.
        return new CheckpointActivity
        {
            Checkpoint = path.Length > 0 ? CheckpointBrowser.CheckpointKey(path) : "", Action = action,
            Status = "requested", RunId = Get("run_id"), Dataset = dataset, DatasetManifestHash = manifestHash,
            Configuration = JsonSerializer.SerializeToElement(parameters.EnumerateObject()
                .Where(p => p.Name is "model" or "optimizer" or "dpo" or "orpo" or "name" or "kind" or "options" or "tokenizer_dir")
                .ToDictionary(p => p.Name, p => p.Value.Clone())),
            Output = Get("output_dir").Length > 0 ? Get("output_dir") : Get("destination")
        };
    }
}
