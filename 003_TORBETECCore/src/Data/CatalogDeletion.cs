namespace TORBETEC.Core.Data;

/// <summary>
/// What the engine's catalog.delete removed from the download folder for one catalogue entry.
/// </summary>
public sealed record CatalogDeletion
{
    /// <summary>
    /// False when nothing of the entry was on disk, so there was nothing to remove.
    /// </summary>
    public bool Deleted { get; init; }

    /// <summary>
    /// The file names removed, the finished file and any partial one.
    /// </summary>
    public IReadOnlyList<string> Removed { get; init; } = [];
}
