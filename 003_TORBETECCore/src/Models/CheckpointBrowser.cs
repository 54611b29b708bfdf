/*
 * Builds the checkpoint browser tree: top-level groups of runs linked by warm-start ancestry, each
 * holding run nodes whose children are single checkpoints. Keys come from normalized paths so one
 * folder always maps to one identity. Caller-supplied names override fallback labels. Historical
 * entries only help trace ancestry, and only current library entries become nodes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TORBETEC.Core.Models;

public sealed record CheckpointBrowserNode(
    string Key,
    string Name,
    string Level,
    IReadOnlyList<LibraryEntry> Entries,
    IReadOnlyList<CheckpointBrowserNode> Children)
{
    public long Bytes => Entries.Sum(e => e.SizeBytes);
    public string Summary => $"{Entries.Count} checkpoint(s) · {Formatting.Bytes(Bytes)}";
}

public static class CheckpointBrowser
{
    // Checkpoint-folder and continuation identities are deliberately separate namespaces.
    public static string CheckpointKey(string directory) => "checkpoint:" + Normalize(directory);

    public static string RunKey(LibraryEntry entry) => entry.RunId.Length > 0
        ? "run:" + entry.Project + ":" + entry.RunId
        : CheckpointKey(entry.Directory);

    /// <summary>
    /// Full path, no trailing separator, upper-cased, so C:\lib\a\ and c:\LIB\a yield the same key.
    /// </summary>
    public static string Normalize(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)).ToUpperInvariant();

    public static IReadOnlyList<CheckpointBrowserNode> Build(
        ModelLibrary library, IReadOnlyDictionary<string, string>? names = null, IEnumerable<LibraryEntry>? historical = null)
    {
        string Name(string key, string fallback) => names?.GetValueOrDefault(key) ?? fallback;
        var runs = library.Entries.GroupBy(RunKey).ToDictionary(g => g.Key, g => g.ToArray());
        // Library entries come first, so they win over historical ones with the same folder; the
        // dedup also keeps byPath from meeting a duplicate key.
        var entries = library.Entries.Concat(historical ?? []).DistinctBy(e => Normalize(e.Directory)).ToArray();
        var ancestryRuns = entries.GroupBy(RunKey).ToDictionary(g => g.Key, g => g.ToArray());
        var byPath = entries.ToDictionary(e => Normalize(e.Directory), RunKey);
        // An intentional warm start has a different run identity but points at
        // its selected predecessor. Keep that edge in the browser tree rather
        // than making the child a second root.
        string Parent(string key)
        {
            var seen = new HashSet<string>();
            var cycle = new List<string>();
            string? target = null;
            // Follows the first non-empty InitFrom of each run. An unknown predecessor yields a
            // missing: key, so runs sharing it group together. Revisiting a key means a cycle,
            // named by its ordinal-smallest member so every run on it lands in one group; for
            // A→B→C→B the list is [A,B,C], Skip from B leaves [B,C], giving cycle:B.
            for (; seen.Add(key); key = target!)
            {
                cycle.Add(key);
                var path = ancestryRuns[key].Select(e => e.InitFrom).FirstOrDefault(p => p.Length > 0);
                if (path is null) return key;
                if (!byPath.TryGetValue(Normalize(path), out target)) return "missing:" + Normalize(path);
                if (target == key) return key;
            }
            return "cycle:" + cycle.Skip(cycle.IndexOf(key)).Order(StringComparer.Ordinal).First();
        }
        CheckpointBrowserNode Group(IGrouping<string, string> group)
        {
            var members = group.SelectMany(k => runs[k]).OrderBy(e => e.CreatedUtc).ToArray();
            var key = "group:" + group.Key;
            // missing: and cycle: keys are not in ancestryRuns, so the earliest member supplies
            // the fallback name.
            var root = ancestryRuns.GetValueOrDefault(group.Key)?.First() ?? members[0];
            var fallback = root.RunName.Length > 0 ? root.RunName : root.Name;
            var children = group.Select(k => Run(k)).OrderBy(n => n.Entries.Min(e => e.CreatedUtc)).ToArray();
            return new(key, Name(key, fallback), "group", members, children);
        }
        CheckpointBrowserNode Run(string runKey)
        {
            // Highest step first, so the run's fallback name comes from its latest checkpoint.
            var members = runs[runKey].OrderByDescending(e => e.Step).ToArray();
            var first = members[0];
            var fallback = first.RunName.Length > 0 ? first.RunName : first.Name;
            return new(runKey, Name(runKey, fallback), "run", members,
                members.Select(e => new CheckpointBrowserNode(
                    CheckpointKey(e.Directory), Name(CheckpointKey(e.Directory), e.Name),
                    "checkpoint", [e], [])).ToArray());
        }
        // Runs are grouped by their resolved root, and groups are sorted by displayed name,
        // ignoring case.
        return runs.Keys.GroupBy(Parent).Select(Group)
            .OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
