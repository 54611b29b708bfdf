using System.Text.Json.Serialization;
using TORBETEC.Core.Checkpoints;

namespace TORBETEC.Core.Models;

/// <summary>
/// Every model the person has: the ones the app trained, and the ones it imported, in
/// one list. This is the model list of the application.
/// </summary>
public sealed record ModelLibrary
{
    private readonly IReadOnlyList<LibraryEntry> entriesValue = [];

    public static ModelLibrary Empty { get; } = new();

    public IReadOnlyList<LibraryEntry> Entries
    {
        get => entriesValue;
        init => entriesValue = value;
    }

    public int Count => Entries.Count;

    /// <summary>Those a person can hold a conversation with.</summary>
    public IReadOnlyList<LibraryEntry> Answering => [.. Entries.Where(entry => entry.Answers)];

    /// <summary>Those the application did not train.</summary>
    public IReadOnlyList<LibraryEntry> Imported => [.. Entries.Where(entry => entry.Origin == ModelOrigin.Imported)];

    /// <summary>Finds one entry by <see cref="LibraryEntry.Id"/>, or returns <see langword="null"/>.</summary>
    public LibraryEntry? Find(string? id)
        => id is null ? null : Entries.FirstOrDefault(entry => entry.Id == id);

    /// <summary>
    /// Builds the library from what is on disk and what was imported, and works out the
    /// lineage of every entry.
    ///
    /// A model's parent is the entry whose folder its <c>init_from</c> names. The result
    /// is ordered newest first.
    /// </summary>
    public static ModelLibrary Build(
        IEnumerable<(CheckpointInfo Info, string Project)> trained,
        IEnumerable<ImportedModel>? imported = null)
    {
        var entries = trained.Select(static pair => LibraryEntry.FromCheckpoint(pair.Info, pair.Project))
                             .Concat((imported ?? []).Select(LibraryEntry.FromImport))
                             .ToList();

        var byDirectory = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            // Imported entries come after trained ones, so when two entries share a folder
            // (compared ignoring case after normalising), the later one's id wins the lookup.
            byDirectory[Normalise(entry.Directory)] = entry.Id;
        }

        // A parent is set only when init_from is non-empty, matches a known folder, and is not the
        // entry itself, so no entry becomes its own parent. Ties on CreatedUtc fall back to the
        // higher step first.
        var linked = entries
            .Select(entry => entry.InitFrom.Length > 0 && byDirectory.TryGetValue(Normalise(entry.InitFrom), out var parentId) &&
                             !string.Equals(parentId, entry.Id, StringComparison.Ordinal)
                ? entry with { ParentId = parentId }
                : entry)
            .OrderByDescending(static entry => entry.CreatedUtc)
            .ThenByDescending(static entry => entry.Step)
            .ToList();

        return new ModelLibrary { Entries = linked };
    }

    /// <summary>The chain of ancestors of a model, oldest first and ending with the model itself, following <c>parent_id</c>.</summary>
    public IReadOnlyList<LibraryEntry> Lineage(string id)
    {
        var chain = new List<LibraryEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The seen set stops the walk on a cycle of parents. A ParentId that matches no entry, or
        // a null one, ends the chain.
        for (var current = Find(id); current is not null && seen.Add(current.Id); current = Find(current.ParentId))
        {
            chain.Add(current);
        }

        // The walk runs from the model up to its oldest ancestor; reversing gives oldest first.
        chain.Reverse();
        return chain;
    }

    /// <summary>The models that name this one as their parent.</summary>
    public IReadOnlyList<LibraryEntry> Descendants(string id)
        => [.. Entries.Where(entry => entry.ParentId == id)];

    /// <summary>"3 models, 1 that can hold a conversation." A single sentence a reader can take in at a glance.</summary>
    public string Summary
    {
        get
        {
            if (Count == 0)
            {
                return "No models yet.";
            }

            // A trained run counts as one model however many checkpoints it has. For example, 2
            // runs with 5 checkpoints and 1 import read "3 models, 5 checkpoints, ..." and the
            // checkpoint part appears only when checkpoints outnumber runs.
            var runCount = TrainedRunKeys.Count;
            var imported = Imported.Count;
            var totalModels = runCount + imported;
            var answering = AnsweringModelCount;

            var text = $"{totalModels} model{(totalModels == 1 ? string.Empty : "s")}";
            var checkpointCount = TrainedCount;
            if (checkpointCount > runCount)
            {
                text += $", {checkpointCount} checkpoint{(checkpointCount == 1 ? string.Empty : "s")}";
            }

            text += answering > 0 ? $", {answering} that can hold a conversation" : ", none fine-tuned yet";
            text += imported > 0 ? $", {imported} imported" : string.Empty;

            return text + ".";
        }
    }

    /// <summary>
    /// The number of trained checkpoints, each counted on its own.
    /// </summary>
    private int TrainedCount
        => Entries.Count(entry => entry.Origin == ModelOrigin.Trained);

    private IReadOnlySet<string> TrainedRunKeys
        => Entries.Where(entry => entry.Origin == ModelOrigin.Trained)
            .Select(ModelKey)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Several conversational checkpoints of one run count once here.
    /// </summary>
    private int AnsweringModelCount
        => Entries.Where(entry => entry.Answers).Select(ModelKey).Distinct(StringComparer.Ordinal).Count();

    /// <summary>
    /// A trained entry without a run id stands alone under its own id.
    /// </summary>
    private static string ModelKey(LibraryEntry entry)
        => entry.Origin == ModelOrigin.Trained && entry.RunId.Length > 0
            ? "run:" + entry.RunId
            : "id:" + entry.Id;

    private static string Normalise(string path)
    {
        if (path.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            // Relative paths resolve against the process's current directory, so the same relative
            // path can match different folders between runs.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be resolved is compared as written, less trailing separators.
            return path.TrimEnd('/', '\\');
        }
    }
}
