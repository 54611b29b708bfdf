using System.Text.Json.Serialization;

namespace TORBETEC.Core.Data;

/// <summary>
/// One dataset in a download catalog, as read from the catalog JSON, together
/// with its state on disk.
/// </summary>
public sealed record CatalogEntry
{
    public string DatasetId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    /// <summary>
    /// IsLargeDownload compares this against 500,000,000, and the suggested order sorts by it.
    /// SizeLabel is shown as given and is never derived from this value.
    /// </summary>
    public long SizeBytes { get; init; }
    public string SizeLabel { get; init; } = string.Empty;

    /// <summary>
    /// SHA-256 of the dataset file, or empty when the entry carries none.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;

    public string Licence { get; init; } = string.Empty;
    public string LicenceUrl { get; init; } = string.Empty;

    /// <summary>
    /// The kind of licence the dataset is under; it selects
    /// <see cref="LicenceTone"/>.
    /// </summary>
    public string LicenceKind { get; init; } = string.Empty;

    /// <summary>
    /// The tone <see cref="LicenceKind"/> is rendered in, so the kind and its
    /// colour never drift apart.
    /// </summary>
    [JsonIgnore]
    public string LicenceTone => LicenceKinds.Tone(LicenceKind);

    public string Source { get; init; } = string.Empty;
    public string SourceUrl { get; init; } = string.Empty;
    public string PaperUrl { get; init; } = string.Empty;
    /// <summary>
    /// These defaults hold when the catalog JSON omits the field.
    /// </summary>
    public string Language { get; init; } = "en";
    public string Kind { get; init; } = "text";
    public IReadOnlyList<string> Tags { get; init; } = [];
    public string RecommendedTokenizer { get; init; } = "bpe";
    /// <summary>
    /// This places the entry ahead of entries without it in CatalogListing.InSuggestedOrder.
    /// </summary>
    public bool GoodFirstDataset { get; init; }

    /// <summary>
    /// Whether the entry is complete on disk.
    /// </summary>
    public bool Downloaded { get; init; }

    /// <summary>
    /// This is computed from Downloaded and ignored by JSON in both directions, so it never appears
    /// in catalog files.
    /// </summary>
    [JsonIgnore]
    public bool NotDownloaded => !Downloaded;

    /// <summary>
    /// Bytes of an interrupted download for this entry, or zero when there is
    /// none.
    /// </summary>
    public long PartialBytes { get; init; }

    /// <summary>
    /// Path of the files on disk for a downloaded entry, or empty otherwise.
    /// </summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// Downloaded wins over any leftover PartialBytes, and zero or negative counts as none,
    /// matching StateLabel below, where 1,572,864 partial bytes reads as "1.5 MB downloaded, can
    /// continue".
    /// </summary>
    [JsonIgnore]
    public bool HasPartialDownload => !Downloaded && PartialBytes > 0;

    /// <summary>The "states" column: on disk, partly downloaded, or the catalog size.</summary>
    [JsonIgnore]
    public string StateLabel =>
        Downloaded ? "on disk"
        : PartialBytes > 0 ? $"{PartialBytes / 1_048_576.0:0.#} MB downloaded, can continue"
        : SizeLabel;

    /// <summary>
    /// Whether the download is over 500 MB.
    /// </summary>
    [JsonIgnore]
    public bool IsLargeDownload => SizeBytes > 500_000_000;

    /// <summary>
    /// An empty or null Source gives the licence alone; otherwise the result is "Source - Licence".
    /// </summary>
    [JsonIgnore]
    public string Attribution =>
        string.IsNullOrEmpty(Source) ? Licence : $"{Source} - {Licence}";

    /// <summary>
    /// The provenance chips for this entry, as built by
    /// <see cref="ProvenanceChips"/>.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ProvenanceChip> Provenance => ProvenanceChips.For(this);
}
