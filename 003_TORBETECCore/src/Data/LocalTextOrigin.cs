namespace TORBETEC.Core.Data;

/// <summary>
/// Where a local text came from: a downloaded catalogue text or collected crawl output.
/// </summary>
public enum LocalTextOrigin
{
    /// <summary>
    /// Only catalogue texts carry a language and recommended tokenizer.
    /// </summary>
    Catalogue,
    Crawl,
}
