using System.Text.Json.Serialization;

namespace TORBETEC.Core.Data;

/// <summary>
/// What a finished catalogue download left on disk.
/// </summary>
public sealed record DownloadResult
{
    /// <summary>
    /// The catalogue entry as it now stands, downloaded and with its path.
    /// </summary>
    public CatalogEntry? Dataset { get; init; }

    /// <summary>
    /// The downloaded file.
    /// </summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// The file's size on disk.
    /// </summary>
    public long SizeBytes { get; init; }

    /// <summary>
    /// Whether the file's SHA-256 was checked against the catalogue's.
    /// </summary>
    public bool Verified { get; init; }

    /// <summary>
    /// The one line shown after the download.
    /// </summary>
    [JsonIgnore]
    public string Summary =>
        $"{Models.Formatting.Bytes(SizeBytes)} saved to {System.IO.Path.GetFileName(Path)}" +
        (Verified ? ", checksum verified." : ".");
}
