using System.Text.Json.Serialization;

namespace TORBETEC.Core.Data;

/// <summary>
/// A snapshot of a catalogue download while it runs, read from the job's progress events.
/// </summary>
public sealed record DownloadProgress
{
    /// <summary>
    /// The stage the download is in: downloading, verifying, or done.
    /// </summary>
    public string Stage { get; init; } = string.Empty;

    /// <summary>
    /// Bytes on disk so far, a resumed part included.
    /// </summary>
    public long BytesDownloaded { get; init; }

    /// <summary>
    /// The whole file's size, or zero when the source does not say.
    /// </summary>
    public long BytesTotal { get; init; }

    /// <summary>
    /// Whether bytes are still arriving, and not the checks after them.
    /// </summary>
    [JsonIgnore]
    public bool IsDownloading => Stage == "downloading";

    /// <summary>
    /// The part done, 0 to 1, or null while the size is unknown.
    /// </summary>
    [JsonIgnore]
    public double? Fraction => BytesTotal > 0 ? Math.Min(1.0, (double)BytesDownloaded / BytesTotal) : null;

    /// <summary>
    /// The one line of progress text shown to the user.
    /// </summary>
    [JsonIgnore]
    public string Label => BytesTotal > 0
        ? $"{Models.Formatting.Bytes(BytesDownloaded)} of {Models.Formatting.Bytes(BytesTotal)}"
        : Models.Formatting.Bytes(BytesDownloaded);
}
