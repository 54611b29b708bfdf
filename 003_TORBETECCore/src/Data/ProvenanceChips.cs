namespace TORBETEC.Core.Data;

/// <summary>
/// The provenance chips a catalogue entry shows: its source, its paper, and always its licence.
/// </summary>
public static class ProvenanceChips
{
    /// <summary>
    /// The chips for one entry. The source chip appears when a source is named, the paper chip when a paper address is given (shown by its host), and the licence chip always, saying <see cref="ProvenanceChip.LicenceUnknown"/> when none is stated.
    /// </summary>
    public static IReadOnlyList<ProvenanceChip> For(CatalogEntry entry)
    {
        var chips = new List<ProvenanceChip>();

        if (!string.IsNullOrWhiteSpace(entry.Source))
        {
            // A blank source address becomes null, so the chip shows as plain text.
            chips.Add(new ProvenanceChip("Source", entry.Source, NullIfBlank(entry.SourceUrl)));
        }

        string? paperUrl = NullIfBlank(entry.PaperUrl);
        if (paperUrl is not null)
        {
            chips.Add(new ProvenanceChip("Paper", HostOf(paperUrl), paperUrl));
        }

        // Added last and unconditionally, so every entry shows at least one chip.
        chips.Add(new ProvenanceChip("Licence", string.IsNullOrWhiteSpace(entry.Licence) ? ProvenanceChip.LicenceUnknown : entry.Licence, NullIfBlank(entry.LicenceUrl)));
        return chips;
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private static string HostOf(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            // An unparsable address is shown whole.
            return url;
        }

        return uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host.Substring(4) : uri.Host;
    }
}
