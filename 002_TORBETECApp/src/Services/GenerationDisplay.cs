/*
 * Turns engine generation results into localised text: a token and time summary, a label for each
 * stop reason, and a warning only for stops the user should notice.
 */
using TORBETEC.Core.Localisation;

namespace TORBETEC.App.Services;

/// <summary>Presentation policy for engine-reported generation provenance.</summary>
public static class GenerationDisplay
{
    /// <summary>
    /// Uses the current culture. For example, in en-US 1234 tokens and 3.456 seconds format as
    /// "1,234" and "3.46".
    /// </summary>
    public static string CompactSummary(
        StringCatalogue strings,
        int generatedTokens,
        double seconds) => strings.Format(
            "Generation.Summary",
            generatedTokens.ToString("N0"),
            seconds.ToString("0.00"));

    /// <summary>
    /// Null and empty map to the shared unknown label. Unrecognised reasons are inserted verbatim
    /// into the Other template.
    /// </summary>
    public static string StopDescription(StringCatalogue strings, string? reason) => reason switch
    {
        "end_of_text" => strings["Generation.Stop.EndOfText"],
        "stop_sequence" => strings["Generation.Stop.StopSequence"],
        "length" => strings["Generation.Stop.Length"],
        "cancelled" => strings["Generation.Stop.Cancelled"],
        null or "" => strings["Comparison.Unknown"],
        _ => strings.Format("Generation.Stop.Other", reason)
    };

    /// <summary>Limited output and job cancellation are important; ordinary completions are not.</summary>
    public static string? ImportantStopMessage(StringCatalogue strings, string? reason) => reason switch
    {
        "length" => strings["Generation.Warning.Length"],
        "cancelled" => strings["Generation.Warning.Cancelled"],
        _ => null
    };
}
