/*
 * Turns generation results into display text from a string catalogue: a token and time summary, a
 * description for each stop reason, and a warning only for length and cancelled stops.
 */
using TORBETEC.Core.Localisation;

namespace TORBETEC.App.Services;

public static class GenerationDisplay
{
    /// <summary>
    /// Example in an en-US culture: 1234 tokens over 3.456 seconds are passed as 1,234 and 3.46.
    /// </summary>
    public static string CompactSummary(StringCatalogue strings, int generatedTokens, double seconds)
        => strings.Format("Generation.Summary", generatedTokens.ToString("N0"), seconds.ToString("0.00"));

    public static string StopDescription(StringCatalogue strings, string? reason) => reason switch
    {
        "end_of_text" => strings["Generation.Stop.EndOfText"],
        "stop_sequence" => strings["Generation.Stop.StopSequence"],
        "length" => strings["Generation.Stop.Length"],
        "cancelled" => strings["Generation.Stop.Cancelled"],
        "" or null => strings["Comparison.Unknown"],
        _ => strings.Format("Generation.Stop.Other", reason)
    };

    public static string? ImportantStopMessage(StringCatalogue strings, string? reason) => reason switch
    {
        "length" => strings["Generation.Warning.Length"],
        "cancelled" => strings["Generation.Warning.Cancelled"],
        _ => null
    };
}
