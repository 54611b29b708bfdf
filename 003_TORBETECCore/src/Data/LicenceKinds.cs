namespace TORBETEC.Core.Data;

/// <summary>
/// The dataset catalogue's licence taxonomy, and each kind's badge tone. Every kind has a written name next to its colour, so no call ever turns on the colour alone.
/// </summary>
public static class LicenceKinds
{
    /// <summary>No rights are claimed over it.</summary>
    public const string PublicDomain = "public-domain";

    /// <summary>Free to use, with the licence's own small conditions.</summary>
    public const string Permissive = "permissive";

    /// <summary>Free to use if what is built from it keeps the same licence.</summary>
    public const string ShareAlike = "share-alike";

    /// <summary>Not free to use commercially.</summary>
    public const string NonCommercial = "non-commercial";

    /// <summary>
    /// The badge colour for one kind, written as hex. Anything unrecognised comes back empty.
    /// </summary>
    public static string Tone(string kind) => kind switch
    {
        PublicDomain => "#3FA34D",
        Permissive => "#3A86D1",
        ShareAlike => "#D19A2A",
        NonCommercial => "#D1495B",
        _ => string.Empty,
    };

    /// <summary>All four kinds, in taxonomy order.</summary>
    public static IReadOnlyList<string> All { get; } = [PublicDomain, Permissive, ShareAlike, NonCommercial];
}
