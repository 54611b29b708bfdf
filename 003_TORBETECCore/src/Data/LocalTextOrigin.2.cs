namespace TORBETEC.Core.Data;

/// Where a location came from.
public enum LocalTextOrigin
{
    /// <summary>
    /// Numbered 0 and 1 by order; reordering changes any stored value.
    /// </summary>
    Catalogue,
    Crawl,
}
