/*
 * Holds lesson content as records. A chapter carries its blocks and any problems, each tied to a
 * line number. From its blocks it derives level-2 sections, every playground (including those
 * nested inside callouts) and a reading-time label. A catalogue keeps chapters in order, lists all
 * problems prefixed by chapter id, and steps to the nearest ready neighbour.
 */
using System.Collections.Generic;
using System.Linq;

namespace TORBETEC.Core.Learn;

public sealed record Playground(
    string Kind,
    IReadOnlyDictionary<string, string> Options) : Block
{
    /// <summary>
    /// A missing option gives null instead of throwing.
    /// </summary>
    public string? Option(string name) => Options.TryGetValue(name, out var value) ? value : null;
}

public sealed record Divider : Block;

public sealed record ContentProblem(int Line, string Message)
{
    public override string ToString() => $"line {Line}: {Message}";
}

public sealed record Chapter
{
    public string Id { get; init; } = string.Empty;
    public string Number { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public int Minutes { get; init; }
    public ChapterStatus Status { get; init; }
    public IReadOnlyList<Block> Blocks { get; init; } = [];
    public IReadOnlyList<ContentProblem> Problems { get; init; } = [];

    public bool IsReady => Status == ChapterStatus.Ready;
    public bool HasProblems => Problems.Count > 0;

    /// <summary>
    /// Only level-2 headings count, and only at the top level; the list is rebuilt on every access.
    /// </summary>
    public IReadOnlyList<Heading> Sections =>
        Blocks.OfType<Heading>().Where(heading => heading.Level == 2).ToList();

    /// <summary>
    /// Flatten walks callouts recursively, so playgrounds at any depth appear in document order.
    /// </summary>
    public IReadOnlyList<Playground> Playgrounds =>
        Blocks.SelectMany(Flatten).OfType<Playground>().ToList();

    /// <summary>
    /// Zero or negative minutes shows "short"; 7 shows "7 min read".
    /// </summary>
    public string ReadingTimeLabel => Minutes > 0 ? $"{Minutes} min read" : "short";

    /// <summary>
    /// Yields the block before its nested content, giving depth-first pre-order.
    /// </summary>
    static IEnumerable<Block> Flatten(Block block)
    {
        yield return block;
        if (block is Callout c)
            foreach (var nested in c.Body.SelectMany(Flatten))
                yield return nested;
    }
}

public sealed record ChapterCatalogue
{
    public IReadOnlyList<Chapter> Chapters { get; init; } = [];

    public IReadOnlyList<Chapter> Ready =>
        Chapters.Where(chapter => chapter.IsReady).ToList();

    public IReadOnlyList<string> Problems =>
        Chapters.SelectMany(chapter =>
            chapter.Problems.Select(problem => $"{chapter.Id}: {problem}")).ToList();

    /// <summary>
    /// With duplicate ids the first match wins; an unknown id gives null.
    /// </summary>
    public Chapter? Find(string id) =>
        Chapters.FirstOrDefault(chapter => chapter.Id == id);

    /// <summary>
    /// The next chapter a reader may open. Chapters that are not ready are skipped.
    /// </summary>
    public Chapter? After(string id) => Step(id, forwards: true);

    public Chapter? Before(string id) => Step(id, forwards: false);

    /// <summary>
    /// Finds the first chapter with the id, then scans one way for the nearest ready chapter; the
    /// starting chapter need not be ready. With statuses [Ready, Draft, Ready], After on the first
    /// returns the third, while Before on it returns null.
    /// </summary>
    Chapter? Step(string id, bool forwards)
    {
        var at = -1;
        for (var index = 0; index < Chapters.Count; index++)
            if (Chapters[index].Id == id)
            {
                at = index;
                break;
            }
        if (at < 0) return null;

        var direction = forwards ? 1 : -1;
        // The bounds stop the scan at either end of the list.
        for (var index = at + direction; index >= 0 && index < Chapters.Count; index += direction)
            if (Chapters[index].IsReady) return Chapters[index];
        return null;
    }
}
