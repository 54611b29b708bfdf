namespace TORBETEC.Core.Data;

/// <summary>
/// Local text the workbench already knows about: downloaded catalogue texts and collected crawl output.
/// </summary>
public static class LocalTextSources
{
    /// <summary>
    /// Builds the source list from downloaded catalogue texts, in suggested order, then collected crawl output. A downloaded text's size comes from the catalogue's list of downloaded files when it is there, and from the catalogue entry otherwise.
    /// </summary>
    public static IReadOnlyList<LocalTextSource> From(CatalogListing? catalog, CorpusListing? corpora)
    {
        var textSources = new List<LocalTextSource>();

        // Catalogue texts first, in suggested order: only downloaded entries of kind "text" that have a path.
        foreach (CatalogEntry entry in catalog?.InSuggestedOrder ?? [])
        {
            if (entry.Kind != "text" || !entry.Downloaded || string.IsNullOrWhiteSpace(entry.Path))
            {
                continue;
            }

            // catalog is non-null here, since a null catalogue gives nothing to loop over. The
            // downloaded-files size wins for the first matching id, and with no match the entry's
            // own size is used.
            long size = catalog!.Downloaded.FirstOrDefault(downloaded => downloaded.DatasetId == entry.DatasetId)?.SizeBytes ?? entry.SizeBytes;
            textSources.Add(new LocalTextSource(entry.DatasetId, entry.Name, entry.Path, size, LocalTextOrigin.Catalogue, entry.Language, entry.RecommendedTokenizer));
        }

        foreach (CorpusEntry corpus in corpora?.Corpora ?? [])
        {
            if (string.IsNullOrWhiteSpace(corpus.CorpusPath))
            {
                continue;
            }

            // Crawl output has no display name, so its id serves as both id and name, and language
            // and tokenizer stay empty.
            textSources.Add(new LocalTextSource(corpus.CorpusId, corpus.CorpusId, corpus.CorpusPath, corpus.SizeBytes, LocalTextOrigin.Crawl, string.Empty, string.Empty));
        }

        return textSources;
    }

    /// <summary>Whether any of the selected paths names the given source.</summary>
    public static bool IsSelected(IEnumerable<string> selectedPaths, string path) => selectedPaths.Any(selected => SamePath(selected, path));

    /// <summary>Whether two paths name the same thing, case and trailing separator aside.</summary>
    public static bool SamePath(string left, string right) =>
        string.Equals(Normal(left), Normal(right), StringComparison.OrdinalIgnoreCase);

    private static string Normal(string path)
    {
        try
        {
            // Relative paths are resolved and trailing separators dropped, so "data/" and "data"
            // compare equal.
            return Path.GetFullPath(path).TrimEnd('\\', '/');
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Paths GetFullPath rejects are compared as trimmed text.
            return path.Trim();
        }
    }
}
