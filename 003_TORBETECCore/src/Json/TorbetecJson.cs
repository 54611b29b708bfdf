using System.Text.Json;

using System.Text.Json.Serialization;


namespace TORBETEC.Core.Json;


/// <summary>
/// The one place a record's text shape was agreed: the configuration that renders it.
/// </summary>
public static class TorbetecJson
{
    /// <summary>
    /// Web defaults make property names case-insensitive on read, so other casing still loads.
    /// Named float literals let NaN or infinity be written as strings instead of throwing.
    /// </summary>
    private static JsonSerializerOptions Create(bool indented) =>
        new(JsonSerializerDefaults.Web)
        {
            WriteIndented = indented,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            // Enum names arrive already snake_case ("summary", "wiring_panel"), so the
            // same policy as property names is the right one, not a second vocabulary.
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: true) },
        };

    /// <summary>Compact output for anything that leaves this device or fills a UI round-trip.</summary>
    public static JsonSerializerOptions Wire { get; } = Create(indented: false);

    /// <summary>Indented output for files a person may open and read back, as progress is.</summary>
    public static JsonSerializerOptions File { get; } = Create(indented: true);

    public static string ToWire<T>(T value) => JsonSerializer.Serialize(value, Wire);

    /// <summary>
    /// Files and FromJson differ only in indentation, which reading ignores, so a file written here
    /// reads back through Wire.
    /// </summary>
    public static string ToFile<T>(T value) => JsonSerializer.Serialize(value, File);

    /// <summary>Returns null when the text parses to a literal null, which a read path must treat as missing rather than as a value.</summary>
    public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Wire);

    /// <summary>A number a JSON field can carry: finite values as they are, anything else the fallback.</summary>
    public static double BoundedDiagnosticNumber(double value, double fallback) =>
        double.IsFinite(value) ? value : fallback;
}
