/*
 * Turns a generation's JSON result into localised display text. Summary reads optional
 * "diagnostics" recording states and token counts, then optional "memory" sizes and a duration;
 * Telemetry passes an optional "telemetry" object to InferenceTelemetryText. StateKey turns raw
 * state strings into "Recording.State." catalogue keys.
 */
using System.Globalization;
using System.Text.Json;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;

namespace TORBETEC.App.Views;

internal static class GenerationRecordingText
{
    public static string? Telemetry(JsonElement result, StringCatalogue strings)
    {
        // Returns null when the result has no "telemetry" property.
        return result.TryGetProperty("telemetry", out var telemetry) ? InferenceTelemetryText.Format(telemetry, strings) : null;
    }

    public static string Summary(JsonElement result, StringCatalogue strings)
    {
        // Without diagnostics, data is a default element of kind Undefined, so each State lookup
        // yields "unknown" and the token segment is skipped.
        var data = result.ValueKind == JsonValueKind.Object && result.TryGetProperty("diagnostics", out var diagnostics) ? diagnostics : default;

        string State(string key) => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(key, out var value) ? value.GetString() ?? "unknown" : "unknown";

        var summary = $"{strings["Recording.Alternatives"]}: {strings["Recording.State." + StateKey(State("alternatives"))]}";
        // Shown only when both counts exist, as recorded/generated, e.g. 12/40.
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("tokens_recorded", out var recorded) && data.TryGetProperty("tokens_generated", out var generated))
            summary += $" · {strings["Recording.Tokens"]}: {recorded.GetInt32()}/{generated.GetInt32()}";
        summary += $" · Attention: {strings["Recording.State." + StateKey(State("attention"))]}";
        summary += $" · {strings["Recording.Hidden"]}: {strings["Recording.State." + StateKey(State("hidden_states"))]}";

        if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("memory", out var memory))
        {
            foreach (var field in new[] { "process_working_set_bytes", "cuda_allocated_bytes", "cuda_reserved_bytes" })
            {
                var label = field switch
                {
                    "process_working_set_bytes" => "ProcessRam",
                    "cuda_allocated_bytes" => "CudaAllocated",
                    _ => "CudaReserved"
                };
                // A missing or non-integer value shows the Unknown text instead of a size.
                summary += "\n" + $"{strings["Recording.Memory." + label]}: " + (memory.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var bytes) ? InferenceMemoryFormat.Gibibytes(bytes, strings.Language) : strings["Recording.State.Unknown"]);
            }
        }

        // "seconds" is read only when "generation_seconds" is absent; NaN or infinite values drop
        // the line, and 3.456 prints as 3.46 in every culture.
        if (result.ValueKind == JsonValueKind.Object && (result.TryGetProperty("generation_seconds", out var elapsed) || result.TryGetProperty("seconds", out elapsed)) && elapsed.TryGetDouble(out var seconds) && double.IsFinite(seconds))
            summary += "\n" + $"{strings["Recording.Duration"]}: {seconds.ToString("0.00", CultureInfo.InvariantCulture)}";

        return summary;
    }

    /// <summary>
    /// Any unlisted value, including "unknown", maps to Unknown, e.g. "not_requested" gives
    /// NotRequested but "partial" gives Unknown.
    /// </summary>
    public static string StateKey(string value) => value switch
    {
        "recorded" => "Recorded",
        "limited" => "Limited",
        "not_requested" => "NotRequested",
        "unsupported" => "Unsupported",
        "failed" => "Failed",
        _ => "Unknown"
    };
}
