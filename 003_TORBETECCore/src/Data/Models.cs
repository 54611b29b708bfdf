using System.Text.Json.Serialization;

namespace TORBETEC.Core.Data;

/// <summary>
/// What a crawl or an ingestion actually kept, and why everything else was thrown away.
/// Persisted next to the corpus so the GUI and the MCP can show it long after the run.
/// </summary>
/// <param name="Kept">Every count below is a count of pages, except Characters and BytesRead.</param>
public sealed record CrawlResult
{
    /// <summary>The corpus folder these numbers are about, without it the result is just numbers.</summary>
    public string Directory { get; init; } = string.Empty;

    /// <summary>The corpus file the kept pages were written to.</summary>
    public string CorpusPath { get; init; } = string.Empty;

    /// <summary>The list of pages the crawl tried to read.</summary>
    public string PagesPath { get; init; } = string.Empty;

    /// <summary>Pages fetched and read, whatever the filters thought of them.</summary>
    public int Fetched { get; init; }

    /// <summary>Pages that passed every filter and are written to the corpus.</summary>
    public int Kept { get; init; }

    /// <summary>Pages read in full and then rejected; too short, wrong language, mostly links.</summary>
    public int Rejected { get; init; }

    /// <summary>Same text as a page already kept - mirrored documents and sitemaps full of aliases.</summary>
    public int Duplicates { get; init; }

    /// <summary>
    /// Never fetched. On a link-follow crawl this includes the link graph itself:
    /// order-catalog, stock-info and the rest are links, not content.
    /// </summary>
    public int Skipped { get; init; }

    /// <summary>Characters in the kept pages - the whole point of a corpus.</summary>
    public long Characters { get; init; }

    /// <summary>Bytes read off the wire, before stripping. The politeness budget is spent on this.</summary>
    public long BytesRead { get; init; }

    /// <summary>The user pressed Stop. Whatever was kept is already in the corpus.</summary>
    public bool Cancelled { get; init; }

    /// <summary>Rejections and non-2xx responses grouped on one line, e.g. "short" or "http 404".</summary>
    public IReadOnlyDictionary<string, int> Reasons { get; init; } = new Dictionary<string, int>();

    /// <summary>
    /// Every page that was never fetched, URL, HTTP status and reason.
    /// Machine-readable copy of the `skip.*.txt` beside `pages.txt`.
    /// </summary>
    public IReadOnlyList<SkippedPage> SkippedPages { get; init; } = [];

    /// <summary>Fraction of fetched pages that were kept. Informational; 0 on a run that fetched nothing.</summary>
    [JsonIgnore]
    public double KeptFraction => Fetched > 0 ? (double)Kept / Fetched : 0;

    /// <summary>The one line the Reader and the MCP both show after a run.</summary>
    [JsonIgnore]
    public string Summary =>
        $"Kept {Kept:N0} of {Fetched:N0} pages ({KeptFraction * 100:0}%): " +
        $"{Rejected:N0} filtered out, {Duplicates:N0} duplicates, {Skipped:N0} never fetched. " +
        $"{Characters:N0} characters.";

    /// <summary>Biggest loss first, so the GUI can show the two or three reasons worth showing.</summary>
    [JsonIgnore]
    public IEnumerable<KeyValuePair<string, int>> ReasonsByImpact => Reasons.OrderByDescending(pair => pair.Value);
}

/// <summary>
/// A corpus folder the app knows about, one row in the Reader's corpus list and one
/// entry in the MCP's corpus listing, with its crawl report when one sits beside it.
/// </summary>
public sealed record CorpusEntry
{
    /// <summary>The folder name, which is also how a context points at the corpus.</summary>
    public string CorpusId { get; init; } = string.Empty;

    /// <summary>Under the app's crawls folder, next to the built-in corpora.</summary>
    public string Directory { get; init; } = string.Empty;

    /// <summary>The corpus itself, whether plain text or JSON Lines.</summary>
    public string CorpusPath { get; init; } = string.Empty;

    /// <summary>The corpus file's size, the thing that says whether a crawl actually stored anything.</summary>
    public long SizeBytes { get; init; }

    /// <summary>When the corpus folder was made, i.e. when the crawl ran.</summary>
    public DateTimeOffset CreatedUtc { get; init; }

    /// <summary>
    /// What the crawl kept and why the rest was thrown away; null for corpora this app
    /// did not crawl, which have a folder and a file but no marker beside them.
    /// </summary>
    public CrawlResult? Report { get; init; }

    /// <summary>The size, readable: "14.2 MB" beats "14850213".</summary>
    [JsonIgnore]
    public string SizeLabel =>
        SizeBytes >= 1_048_576 ? $"{SizeBytes / 1_048_576.0:0.#} MB" :
        SizeBytes >= 1024 ? $"{SizeBytes / 1024.0:0} KB" :
        $"{SizeBytes} B";

    /// <summary>One context-list row: "2.4 MB from 312 page(s)", or just the size for a corpus with no report.</summary>
    [JsonIgnore]
    public string Summary => Report switch
    {
        null => SizeLabel,
        var report => $"{SizeLabel} from {report.Kept:N0} page(s)"
    };
}

/// <summary>
/// Every corpus folder the app knows about, and where it lives; what the Reader's
/// corpus list and the MCP's available_contexts listing are both drawn from.
/// </summary>
/// <param name="Count">The same as <see cref="Corpora.Count"/>; sent separately so a client
/// can show "3 corpora" without needing to know which array shape means "count".</param>
public sealed record CorpusListing
{
    /// <summary>Where the app looks for crawled corpora in the first place.</summary>
    public string Root { get; init; } = string.Empty;
    /// <summary>
    /// Nothing here ties this to Corpora, so whoever builds a listing sets both. A client showing
    /// "3 corpora" reads this number, not the array length.
    /// </summary>
    public int Count { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a crawls folder with no corpora serializes as [] rather than
    /// null, and a client can iterate it without a null check.
    /// </summary>
    public IReadOnlyList<CorpusEntry> Corpora { get; init; } = [];
}

/// <summary>What actually happened when the user confirmed deleting a crawled corpus.</summary>
/// <param name="Deleted">Refusal and a failure to delete are both <c>Deleted</c> false,
/// with <paramref name="Reason"/> saying which, anything else would throw from the middle
/// of a list the Reader needs to keep scrolling.</param>
public sealed record CorpusDeletion
{
    /// <summary>The corpus folder the deletion was about.</summary>
    public string Directory { get; init; } = string.Empty;
    /// <summary>
    /// False covers both a refusal and a failed delete, so callers must read Reason to tell them
    /// apart. A successful delete leaves Reason empty, and the Reader keeps its list going either
    /// way instead of catching an exception.
    /// </summary>
    public bool Deleted { get; init; }

    /// <summary>
    /// "refused" (built-in corpus, not inside the crawls folder), "failed" (the delete
    /// itself threw), or empty on a successful delete.
    /// </summary>
    public string Reason { get; init; } = string.Empty;
}

/// <summary>One shard file in a split corpus: its path and how many tokens it holds.</summary>
public sealed record ShardInfo
{
    /// <summary>Resolved from the index's relative file name, so a client never reconstructs one.</summary>
    public string File { get; init; } = string.Empty;
    /// <summary>
    /// Tokens in this shard alone. The corpus-wide figure is SplitInfo.TokenCount, and that total,
    /// not this one, decides IsEmpty.
    /// </summary>
    public long Tokens { get; init; }
}

/// <summary>
/// How a corpus that is too big for deployment got cut up: its shard files, totalled.
/// The one data set shared between the host's <c>split</c> command and the MCP server's
/// <c>split_corpus</c> tool, so the output lines have one implementation, not two that drift apart.
/// </summary>
public sealed record SplitInfo
{
    /// <summary>
    /// IsEmpty looks only at this total, so a zero here marks the whole split empty whatever Shards
    /// holds.
    /// </summary>
    public long TokenCount { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an empty split serializes as [] and the split output can loop
    /// over it without a null check.
    /// </summary>
    public IReadOnlyList<ShardInfo> Shards { get; init; } = [];

    /// <summary>True when the corpus had no tokens at all - the caller has nothing to report about it.</summary>
    [JsonIgnore]
    public bool IsEmpty => TokenCount == 0;
}
