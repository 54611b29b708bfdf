/*
 * Turns a generation result JSON object into localised display text. It produces an optional
 * telemetry line, handed off to the telemetry formatter, and a multi-line summary of what the run
 * recorded, its memory use and its duration. Diagnostics that are absent or not objects show as an
 * "unknown" state instead of being dropped.
 */
using System.Globalization;
using System.Text.Json;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;

namespace TORBETEC.App.Views;

internal static class GenerationRecordingText
{
    /// <summary>
    /// Returns null when the result has no "telemetry" property, so callers can omit the line.
    /// </summary>
    public static string? Telemetry(JsonElement result, StringCatalogue strings)
        => result.TryGetProperty("telemetry", out var telemetry)
            ? InferenceTelemetryText.Format(telemetry, strings)
            : null;

    public static string? Summary(JsonElement result, StringCatalogue strings)
    {
        // Without diagnostics, data is a default JsonElement whose ValueKind is Undefined, so the
        // object checks below skip lookups and every state reads "unknown".
        var data = result.ValueKind == JsonValueKind.Object && result.TryGetProperty("diagnostics", out var d)
            ? d
            : default;
        string State(string key) => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(key, out var v)
            ? v.GetString() ?? "unknown"
            : "unknown";
        // Each raw state goes through StateKey to build a catalogue key, for example
        // "not_requested" becomes Recording.State.NotRequested.
        var text = $"{strings["Recording.Alternatives"]}: {strings["Recording.State." + StateKey(State("alternatives"))]}";
        // Token counts are shown only when both are present, as recorded/generated, for example
        // 40/50.
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("tokens_recorded", out var tokens)
            && data.TryGetProperty("tokens_generated", out var generated))
            text += $" · {strings["Recording.Tokens"]}: {tokens.GetInt32()}/{generated.GetInt32()}";
        text += $" · Attention: {strings["Recording.State." + StateKey(State("attention"))]}";
        text += $" · {strings["Recording.Hidden"]}: {strings["Recording.State." + StateKey(State("hidden_states"))]}";

        if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("memory", out var memory))
        {
            foreach (var memoryKey in new[] { "process_working_set_bytes", "cuda_allocated_bytes", "cuda_reserved_bytes" })
            {
                var key = memoryKey switch
                {
                    "process_working_set_bytes" => "ProcessRam",
                    "cuda_allocated_bytes" => "CudaAllocated",
                    _ => "CudaReserved"
                };
                // A missing, non-numeric or non-Int64 value shows the Unknown state instead of a
                // size.
                var formatted = memory.TryGetProperty(memoryKey, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var bytes)
                    ? InferenceMemoryFormat.Gibibytes(bytes, strings.Language)
                    : strings["Recording.State.Unknown"];
                text += $"\n{strings["Recording.Memory." + key]}: {formatted}";
            }
        }
        // "generation_seconds" is tried before "seconds". Non-finite values omit the line, and
        // 3.456 prints as 3.46 in every culture.
        if (result.ValueKind == JsonValueKind.Object
            && (result.TryGetProperty("generation_seconds", out var wall) || result.TryGetProperty("seconds", out wall))
            && wall.TryGetDouble(out var seconds)
            && double.IsFinite(seconds))
            text += $"\n{strings["Recording.Duration"]}: {seconds.ToString("0.00", CultureInfo.InvariantCulture)}";
        return text;
    }

    /// <summary>
    /// Any value not listed, including the "unknown" fallback, maps to Unknown.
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
