/*
 * Turns raw GPU telemetry into display strings. From derives a memory fraction and a high-usage
 * flag and formats memory in GiB with a language-dependent decimal separator; Compact joins memory
 * and load into one line.
 */
namespace TORBETEC.Core.Hardware;

public sealed record GpuTelemetry(
    string Name,
    long? Total,
    long? Used,
    uint? Load,
    uint? Temperature,
    string? Uuid = null);

public sealed record GpuStatusView(
    string Name,
    string Memory,
    double? MemoryFraction,
    string? Load,
    string? Temperature,
    bool High)
{
    public const double HighMemoryFraction = 0.9;
    public static GpuStatusView? From(
        GpuTelemetry? reading, string language)
    {
        if (reading is null) return null;
        // A fraction exists only when Total is positive and Used is known, and it is clamped to
        // 0–1: 7.5 GiB of 8 GiB gives 0.9375, which sets High.
        var fraction = reading.Total is > 0 and var total && reading.Used is { } used
            ? Math.Clamp((double)used / total, 0, 1)
            : (double?)null;
        var memory = reading.Used is { } u && reading.Total is { } t
            ? $"{Gibibytes(u, language)} / {Gibibytes(t, language)} GiB" : "–";
        // An unknown fraction counts as 0, so such a reading is never marked high.
        return new GpuStatusView(reading.Name, memory, fraction,
            reading.Load is { } l ? $"{l.ToString(System.Globalization.CultureInfo.InvariantCulture)} %" : null,
            reading.Temperature is { } c ? $"{c.ToString(System.Globalization.CultureInfo.InvariantCulture)} °C" : null,
            (fraction ?? 0) >= HighMemoryFraction);
    }
    public string Compact => Load is null ? "VRAM " + Memory : "VRAM " + Memory + " · " + Load;

    private static string Gibibytes(long bytes, string language)
    {
        var format = (System.Globalization.NumberFormatInfo)System.Globalization
            .CultureInfo.InvariantCulture.NumberFormat.Clone();
        // Only "de" and "ro" get a comma: 8,589,934,592 bytes formats as "8,0" for them and "8.0"
        // otherwise.
        format.NumberDecimalSeparator = language is "de" or "ro" ? "," : ".";
        return (bytes / 1_073_741_824.0).ToString("0.0", format);
    }
}
