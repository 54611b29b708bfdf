using System.Text.Json.Serialization;

namespace TORBETEC.Core.Models;

/// <summary>
/// One entry of the text-to-image catalogue. It records what the run consumes, not what the
/// registry happens to store.
///
/// A diffusers directory holds several component folders. Which of them a checkpoint reads,
/// and under what filenames, is the whole of its load contract; see
/// docs/internals/VISION_LEANING.md. Listing and downloading live in
/// TORBETEC.Data.VisionCatalog. They consume this definition.
/// </summary>
public sealed record VisionCatalogModel
{
    public string ModelId { get; init; } = "";
    public string Name { get; init; } = "";

    /// <summary>Hub repo id, not a URL.</summary>
    public string Repo { get; init; } = "";
    /// <summary>Pinned commit sha; a moving branch would make verification meaningless.</summary>
    public string Revision { get; init; } = "";

    public string Pipeline { get; init; } = "";
    public string BaseModel { get; init; } = "";
    public string WeightVariant { get; init; } = "";
    public string Scheduler { get; init; } = "";
    public bool SafetyChecker { get; init; }
    public int NativeSize { get; init; }
    public string Licence { get; init; } = "";
    public string LicenceUrl { get; init; } = "";
    public string CardUrl { get; init; } = "";
    public string SourceUrl { get; init; } = "";
    public Dictionary<string, string> Summary { get; init; } = new();
    public bool GoodFirstModel { get; init; }
    public VisionCatalogMeasurement? Measurement { get; init; }

    // Per-model fact, set by TORBETEC.Data.VisionCatalog.

    public long SizeBytes { get; init; }
    /// <summary>
    /// Derived from SizeBytes on every read and left out of JSON, so it cannot disagree with the
    /// stored size.
    /// </summary>
    [JsonIgnore]
    public string SizeLabel => Formatting.Bytes(SizeBytes);
    public string FolderName { get; init; } = "";
    public static string Bytes(long value) => Formatting.Bytes(value);

    public VisionCatalogFile[] Files { get; init; } = [];

    // Per-copy fact, set by TORBETEC.Data.VisionCatalog.LoadAsync.

    public string Folder { get; init; } = "";
    /// <summary>Complete, every file at its pinned size.</summary>
    public bool Downloaded { get; init; }
    public long PartialBytes { get; init; }

    /// <summary>
    /// Keeps at most the first twelve characters of the sha. A shorter Revision is returned whole
    /// instead of throwing.
    /// </summary>
    [JsonIgnore]
    public string ShortRevision => Revision[..Math.Min(12, Revision.Length)];

    /// <summary>
    /// If the requested language has no entry this falls back to the "en" text, and to an empty
    /// string when neither exists. Asking for "de" when only "en" is present returns the English
    /// summary.
    /// </summary>
    public string SummaryFor(string language) =>
        Summary.TryGetValue(language, out var value) ? value : Summary.GetValueOrDefault("en", "");

    public override string ToString() => Name;
}

/// <summary>The catalogue with the local state found for it.</summary>
public sealed record VisionCatalogListing
{
    public string Note { get; init; } = "";
    public VisionCatalogModel[] Models { get; init; } = [];
    /// <summary>Free space on the catalogue's volume, or null when it could not be read.</summary>
    public long? FreeBytes { get; init; }
}
