/*
 * Builds a multi-line, localised telemetry summary from a JSON object: context counts, planned
 * cache, cache positions, seven memory figures and a closing note. A value that is missing or not
 * a JSON number shows as the catalogue's unknown-state string, and byte counts are formatted as
 * gibibytes in the catalogue's language.
 */
using System.Text.Json;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;

namespace TORBETEC.App.Views;

internal static class InferenceTelemetryText
{
    public static string Format(JsonElement data, StringCatalogue strings)
    {
        // A numeric value is echoed as its raw JSON text, with no locale formatting.
        string inferenceRead(string key) => !data.TryGetProperty(key, out var item) || item.ValueKind != JsonValueKind.Number ? strings["Recording.State.Unknown"] : item.ToString();
        string text = strings.Format("Telemetry.Context", inferenceRead("context_used"), inferenceRead("context_limit"), inferenceRead("context_remaining"));

        // The budget must also fit in a long; otherwise it also shows as unknown.
        text += "\n" + strings["Telemetry.PlannedCache"] + ": " + (data.TryGetProperty("cache_budget_bytes", out var budget) && budget.ValueKind == JsonValueKind.Number && budget.TryGetInt64(out var planned) ? InferenceMemoryFormat.Gibibytes(planned, strings.Language) : strings["Recording.State.Unknown"]);

        // A missing "memory" yields a default JsonElement whose kind is Undefined, so every lookup
        // below falls back to unknown instead of throwing.
        JsonElement memory = data.TryGetProperty("memory", out var value) ? value : default;
        if (memory.ValueKind == JsonValueKind.Object && memory.TryGetProperty("cache_positions", out var positions) && positions.ValueKind == JsonValueKind.Number)
        {
            text += "\n" + strings["Telemetry.CachePositions"] + ": " + positions;
        }

        // Each pair maps a JSON key to a catalogue suffix, e.g. "cuda_reserved_bytes" is labelled
        // by "Telemetry.Reserved".
        foreach ((string key, string name) in new[] { ("process_working_set_bytes", "Process"), ("system_available_bytes", "SystemFree"), ("cuda_allocated_bytes", "Allocated"), ("cuda_reserved_bytes", "Reserved"), ("gpu_total_used_bytes", "GpuUsed"), ("gpu_available_bytes", "GpuFree"), ("cache_tensor_bytes", "Cache") })
        {
            // Negative byte counts are treated as unknown too.
            string memoryRead(string source) => memory.ValueKind == JsonValueKind.Object && memory.TryGetProperty(source, out var item1) && item1.ValueKind == JsonValueKind.Number && item1.TryGetInt64(out var bytes) && bytes >= 0 ? InferenceMemoryFormat.Gibibytes(bytes, strings.Language) : strings["Recording.State.Unknown"];
            text += "\n" + strings["Telemetry." + name] + ": " + memoryRead(key);
        }

        return text + "\n" + strings["Telemetry.Note"];
    }
}
