namespace TORBETEC.Core.Data;

/// <summary>
/// One catalog plus the files found in its downloaded directory.
/// </summary>
public sealed record CatalogListing
{
    public string Note { get; init; } = string.Empty;
    public int Count { get; init; }
    /// <summary>
    /// InSuggestedOrder sorts again on every enumeration. The sort is stable, so entries with equal
    /// flag and size keep this list's order.
    /// </summary>
    public IReadOnlyList<CatalogEntry> Datasets { get; init; } = [];
    public IReadOnlyList<DownloadedFile> Downloaded { get; init; } = [];
    public string Directory { get; init; } = string.Empty;

    /// <summary>Good first datasets first, then the smallest first.</summary>
    public IEnumerable<CatalogEntry> InSuggestedOrder =>
        Datasets.OrderByDescending(entry => entry.GoodFirstDataset)
            .ThenBy(entry => entry.SizeBytes);
}
