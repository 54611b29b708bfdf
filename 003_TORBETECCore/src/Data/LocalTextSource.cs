namespace TORBETEC.Core.Data;

/// <summary>
/// One local text offered during assembly. Downloaded catalogue texts carry the catalogue's language and recommended tokenizer name, while collected crawl output carries only identity, path, origin and size.
/// </summary>
public sealed record LocalTextSource(string Id, string Name, string Path, long SizeBytes, LocalTextOrigin Origin, string Language, string RecommendedTokenizer)
{
    /// <summary>
    /// The size, human-readable.
    /// </summary>
    public string SizeLabel => SizeBytes switch
    {
        >= 1024L * 1024 * 1024 => $"{SizeBytes / (1024.0 * 1024 * 1024):0.00} GB",
        >= 1024L * 1024 => $"{SizeBytes / (1024.0 * 1024):0} MB",
        >= 1024L => $"{SizeBytes / 1024.0:0} KB",
        _ => $"{SizeBytes} B",
    };
}
