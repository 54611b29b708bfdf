using System.Text.Json.Serialization;

namespace TORBETEC.Core.Data;

/// <summary>
/// The preview of one source under the Data page: the files it covers.
/// </summary>
public sealed record SourcePreview
{
    /// <summary>Every file the preview covers, in order - see <see cref="SourceFilePreview"/>.</summary>
    public IReadOnlyList<SourceFilePreview> Files { get; init; } = [];
}

/// <summary>
/// One file in a source's preview.
/// </summary>
public sealed record SourceFilePreview
{
    /// <summary>The file's path.</summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>Its size in bytes.</summary>
    public long Bytes { get; init; }

    /// <summary>
    /// The text read from it for the preview.
    /// </summary>
    public string Preview { get; init; } = string.Empty;

    /// <summary>What the preview is labelled with - the file's own name, never anything derived from its contents.</summary>
    [JsonIgnore]
    public string FileName => System.IO.Path.GetFileName(Path);
}
