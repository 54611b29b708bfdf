using System.Text.Json;

namespace TORBETEC.Core.About;

/// One open-source component TORBETEC1 is built on, and how its copyright is
/// kept. Written down because a copyright a release silently loses is a
/// copyright the release no longer keeps - dropping a notice is how MIT,
/// BSD and Apache 2.0 all stop being met, and none of the three waive it.
public sealed record ComponentCredit
{
    public string Id { get; init; } = "";

    public string Version { get; init; } = "";

    /// Key into the *.resx resources.
    public string PurposeKey { get; init; } = "";

    /// The exact copyright line the component's own licence requires kept
    /// in every copy and substantial portion. Never reworded.
    public string Copyright { get; init; } = "";

    public string License { get; init; } = "";

    public string ProjectUrl { get; init; } = "";

    public string LicenseUrl { get; init; } = "";

    /// Bundled wholesale rather than re-typed. Several of these licences
    /// are long, and a copy made by hand is one that quietly stops
    /// matching the upstream text.
    public string[] LicenseFiles { get; init; } = [];

    /// <summary>
    /// Id and Version on separate lines for display; ToString keeps them on one line.
    /// </summary>
    public string Label => $"{Id}\n{Version}";

    public override string ToString() => Id + " " + Version;
}

public static class ComponentCatalogue
{
    /// Read from the bundled JSON, so a maintainer adds a component by
    /// editing one file and none of the code that shows it.
    public static IReadOnlyList<ComponentCredit> Load()
    {
        var text = Read(CatalogueResource);
        // Only a JSON null gives no list and throws. An empty array loads as an empty catalogue.
        return JsonSerializer.Deserialize<List<ComponentCredit>>(text)
            ?? throw new InvalidDataException("The component catalogue is empty.");
    }

    /// Every licence file the component named, concatenated.
    public static string Notices(ComponentCredit component)
    {
        // Files are read in the order listed and joined with a blank line. No files gives an empty
        // string, and a missing one throws.
        var parts = component.LicenseFiles.Select(file => Read(LicensePrefix + file));
        return string.Join("\n\n", parts);
    }

    private const string CatalogueResource = "TORBETEC.Content.Components.json";
    /// <summary>
    /// Prefix plus the listed file name must equal the embedded resource name exactly.
    /// </summary>
    private const string LicensePrefix = "TORBETEC.Content.Licenses.";

    private static string Read(string name)
    {
        // A missing resource throws rather than showing a blank notice.
        using var stream = typeof(ComponentCatalogue).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidDataException("Missing bundled notice: " + name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
