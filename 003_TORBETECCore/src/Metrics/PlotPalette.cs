namespace TORBETEC.Core.Metrics;

/// <summary>The shared plot colours as hex strings, so Core stays free of UI types.
/// ByResourceKey maps them to the keys of the UI theme resources.</summary>
public sealed record PlotPalette
{
    public required string Background { get; init; }
    public required string Axis { get; init; }
    public required string Grid { get; init; }
    public required string Train { get; init; }
    public required string Validation { get; init; }

    /// <summary>
    /// Returns the shared static instances, which init-only properties keep unchangeable after
    /// construction.
    /// </summary>
    public static PlotPalette For(bool dark) => dark ? Dark : Light;

    /// <summary>
    /// Builds a new dictionary on each get, so callers can change their copy without touching the
    /// palette.
    /// </summary>
    public IReadOnlyDictionary<string, string> ByResourceKey => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["HeroBackgroundBrush"] = Background,
        ["HeroLabelBrush"] = Axis,
        ["HeroGridLineBrush"] = Grid,
        ["MetricTrainBrush"] = Train,
        ["MetricValidationBrush"] = Validation
    };

    public static PlotPalette Dark { get; } = new()
    {
        Background = "#12182B", Axis = "#8FA3C8", Grid = "#2B3550",
        Train = "#6CA8FF", Validation = "#FFB259"
    };

    public static PlotPalette Light { get; } = new()
    {
        Background = "#EEF1F7", Axis = "#4A5875", Grid = "#D5DBE6",
        Train = "#1668D8", Validation = "#A85705"
    };
}
