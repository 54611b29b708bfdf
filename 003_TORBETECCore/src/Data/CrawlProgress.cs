using System.Text.Json.Serialization;

namespace TORBETEC.Core.Data;

/// <summary>
/// A snapshot of a crawl while it is running, for showing the user how it is going.
/// </summary>
public sealed record CrawlProgress
{
    /// <summary>
    /// The stage the crawl is in now: crawling, finishing, or done.
    /// </summary>
    public string Stage { get; init; } = string.Empty;

    /// <summary>
    /// The pages that were downloaded, including the rejected ones.
    /// </summary>
    public int Fetched { get; init; }

    /// <summary>
    /// The pages skipped before downloading, because they were disallowed or already seen.
    /// </summary>
    public int Skipped { get; init; }

    /// <summary>
    /// The pages still waiting to be downloaded.
    /// </summary>
    public int Queued { get; init; }

    /// <summary>
    /// The raw size of the HTML downloaded so far.
    /// </summary>
    public long BytesRead { get; init; }

    /// <summary>
    /// The page being downloaded right now, or empty when between pages.
    /// </summary>
    public string CurrentUrl { get; init; } = string.Empty;

    /// <summary>
    /// The pages kept as prose so far.
    /// </summary>
    public int Kept { get; init; }

    /// <summary>
    /// The downloaded pages that were rejected, either by the quality filter or by a download error.
    /// </summary>
    public int Rejected { get; init; }

    /// <summary>
    /// The kept pages that came out as duplicates during deduplication.
    /// </summary>
    public int Duplicates { get; init; }

    /// <summary>
    /// The cleaned prose collected so far, in characters.
    /// </summary>
    public long Characters { get; init; }

    /// <summary>
    /// Whether the crawl, and not the later finishing steps, is running.
    /// </summary>
    [JsonIgnore]
    public bool IsCrawling => Stage == "crawling";

    /// <summary>
    /// The one line of progress text shown to the user.
    /// </summary>
    [JsonIgnore]
    public string Label =>
        $"{Fetched:N0} fetched, {Kept:N0} kept, {Rejected:N0} filtered out, {Duplicates:N0} duplicate, {Queued:N0} queued";
}
