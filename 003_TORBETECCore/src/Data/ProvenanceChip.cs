namespace TORBETEC.Core.Data;

/// <summary>
/// One provenance chip on a catalogue entry: a label, an optional value, and an optional address it links to.
/// </summary>
public sealed record ProvenanceChip(string Label, string? Value, string? Url)
{
    /// <summary>What the licence chip says when the entry states no licence.</summary>
    public const string LicenceUnknown = "not stated";

    /// <summary>The label, followed by the value when there is one.</summary>
    public string Display => !string.IsNullOrWhiteSpace(Value) ? Label + " " + Value : Label;

    /// <summary>Whether the chip links somewhere.</summary>
    public bool IsLink => LinkUri is not null;

    /// <summary>Whether the chip is plain text.</summary>
    public bool IsText => !IsLink;

    /// <summary>The address as an absolute http or https link, or <c>null</c> when it is not one.</summary>
    public Uri? LinkUri =>
        Uri.TryCreate(Url, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri
            : null;
}
