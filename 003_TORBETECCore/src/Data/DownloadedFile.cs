namespace TORBETEC.Core.Data;

/// <summary>
/// A file found in the datasets directory, complete or partial.
/// </summary>
public sealed record DownloadedFile
{
    public string DatasetId { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    /// <summary>
    /// Complete and PartialBytes are separate fields, and nothing here keeps them consistent.
    /// </summary>
    public bool Complete { get; init; }
    public long PartialBytes { get; init; }
}
