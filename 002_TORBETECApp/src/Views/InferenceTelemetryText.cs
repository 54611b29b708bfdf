/*
 * Builds a multi-line telemetry text from a JSON object: context usage, planned cache size, an
 * optional cache-position count, seven memory rows and a closing note, each labelled from the
 * string catalogue.
 */
using System.Text.Json;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;

namespace TORBETEC.App.Views;

internal static class InferenceTelemetryText
{
    public static string Format(JsonElement data, StringCatalogue strings)
    {
        // Numbers are shown as their raw JSON text, e.g. 4096 stays 4096; absent or non-numeric
        // values show the Unknown text.
        string value(string key) => data.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.Number
            ? item.ToString() : strings["Recording.State.Unknown"];

        var summary = strings.Format("Telemetry.Context", value("context_used"), value("context_limit"), value("context_remaining"));
        summary += "\n" + $"{strings["Telemetry.PlannedCache"]}: " +
            (data.TryGetProperty("cache_budget_bytes", out var cacheBudget) && cacheBudget.ValueKind == JsonValueKind.Number && cacheBudget.TryGetInt64(out var budgetBytes)
                ? InferenceMemoryFormat.Gibibytes(budgetBytes, strings.Language) : strings["Recording.State.Unknown"]);
        // A missing memory object leaves a default element, so every memory row below prints
        // Unknown rather than being left out.
        var memory = data.TryGetProperty("memory", out var rawMemory) ? rawMemory : default;
        // Unlike the seven memory rows, this line appears only when the count is present.
        if (memory.ValueKind == JsonValueKind.Object && memory.TryGetProperty("cache_positions", out var cachePositions) && cachePositions.ValueKind == JsonValueKind.Number)
            summary += "\n" + $"{strings["Telemetry.CachePositions"]}: {cachePositions}";
        foreach (var (field, label) in new[]
        {
            ("process_working_set_bytes", "Process"),
            ("system_available_bytes", "SystemFree"),
            ("cuda_allocated_bytes", "Allocated"),
            ("cuda_reserved_bytes", "Reserved"),
            ("gpu_total_used_bytes", "GpuUsed"),
            ("gpu_available_bytes", "GpuFree"),
            ("cache_tensor_bytes", "Cache")
        })
        {
            // Negative byte counts are treated as unknown.
            var memoryItem = memory.ValueKind == JsonValueKind.Object && memory.TryGetProperty(field, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out var bytes) && bytes >= 0
                ? InferenceMemoryFormat.Gibibytes(bytes, strings.Language) : strings["Recording.State.Unknown"];
            summary += "\n" + $"{strings["Telemetry." + label]}: {memoryItem}";
        }
        summary += "\n" + strings["Telemetry.Note"];
        return summary;
    }
}
