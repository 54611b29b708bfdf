/*
 * Describes one downloadable caption-catalog item, either a dataset or an encoder, with its
 * source, licence, files and local download state. The JsonIgnore properties are computed when
 * read and are not serialized.
 */
using System.Text.Json.Serialization;

namespace TORBETEC.Core.Models;

public sealed record CaptionCatalogEntry
{
    public const string KindDataset = "dataset";
    public const string KindEncoder = "encoder";

    public string EntryId { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Name { get; init; } = "";
    public string Repo { get; init; } = "";
    public string Revision { get; init; } = "";
    public string Format { get; init; } = "";
    public string Licence { get; init; } = "";
    public string LicenceUrl { get; init; } = "";
    public string LicenceKind { get; init; } = "";
    public string ImageLicence { get; init; } = "";
    public string CardUrl { get; init; } = "";
    public string SourceUrl { get; init; } = "";
    public Dictionary<string, string> Summary { get; init; } = new();
    public long SizeBytes { get; init; }
    public string FolderName { get; init; } = "";
    public VisionCatalogFile[] Files { get; init; } = [];
    /// <summary>
    /// Starts as missing. Ready is true only for the exact value ready.
    /// </summary>
    public string State { get; init; } = "missing";
    public string Folder { get; init; } = "";
    public long DownloadedBytes { get; init; }

    [JsonIgnore] public bool Ready => State == "ready";
    [JsonIgnore] public bool IsDataset => Kind == KindDataset;
    [JsonIgnore] public bool IsEncoder => Kind == KindEncoder;
    [JsonIgnore] public string SizeLabel => Formatting.Bytes(SizeBytes);
    /// <summary>
    /// Keeps at most the first 12 characters, so a 40-character revision shows 12. A shorter or
    /// empty revision is returned whole.
    /// </summary>
    [JsonIgnore] public string ShortRevision => Revision[..Math.Min(12, Revision.Length)];

    /// <summary>
    /// Falls back to the en summary, then to an empty string, when the requested language has no
    /// entry.
    /// </summary>
    public string SummaryFor(string language)
        => Summary.TryGetValue(language, out var value) ? value : Summary.GetValueOrDefault("en", "");

    public override string ToString() => Name;
}
