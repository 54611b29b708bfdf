namespace TORBETEC.App.Services;

/// <summary>The engine's answer to asking a dataset for a stretch of text at a place: the portion it comes from,
/// the exact place so a slider can resume from it, what it decoded to, and the ids that produced it - so that the
/// round trip back to text can be checked rather than taken on faith.</summary>
public sealed record DatasetSampleResult
{
    public string Split { get; init; } = string.Empty;
    /// <summary>
    /// The position this text was read from, so a slider can ask again from here.
    /// </summary>
    public long Offset { get; init; }
    /// <summary>
    /// The ids the text was decoded from, so the decoding can be checked against them.
    /// </summary>
    public IReadOnlyList<int> Ids { get; init; } = Array.Empty<int>();
    public string Text { get; init; } = string.Empty;
}
