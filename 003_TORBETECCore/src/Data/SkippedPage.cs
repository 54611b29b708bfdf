namespace TORBETEC.Core.Data;

/// <summary>
/// A page the crawl decided not to keep, and why.
/// </summary>
public sealed record SkippedPage
{
    /// <summary>
    /// The page address.
    /// </summary>
    public string Url { get; init; } = string.Empty;

    /// <summary>
    /// The rule that rejected the page, or the terminal downloading error such as an http status or a network failure.
    /// </summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// The reason in plain English, for users reading the page.
    /// </summary>
    public string Explanation { get; init; } = string.Empty;

    /// <summary>
    /// The deeper detail that did not fit in the explanation, such as which boilerplate markers were hit.
    /// </summary>
    public string Detail { get; init; } = string.Empty;
}
