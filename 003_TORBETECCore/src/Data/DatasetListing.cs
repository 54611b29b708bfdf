namespace TORBETEC.Core.Data;

/// <summary>Every dataset under a root: the usable ones with what they contain, and the broken ones with why.</summary>
/// <remarks>
/// Svelak's <c>list_manifests</c> is the same shape: each directory <em>either</em> becomes a
/// dataset entry (manifest valid) or a broken-entry note (shards inconsistent with it), never
/// both and never silence. Listing is a console operation—a stray folder is the user's local
/// mess to fix—while tokenizing, materializing and packing are production paths that refuse.
/// </remarks>
public sealed record DatasetListing
{
    /// <summary>
    /// Directories whose manifest was valid. Each directory lands either here or in Broken, never
    /// both. The list is empty, not null, when none qualify.
    /// </summary>
    public IReadOnlyList<DatasetInfo> Datasets { get; init; } = Array.Empty<DatasetInfo>();

    /// <summary>Directories with a token shard but no valid manifest, or shards that disagree with it.</summary>
    public IReadOnlyList<BrokenEntry> Broken { get; init; } = Array.Empty<BrokenEntry>();
}
