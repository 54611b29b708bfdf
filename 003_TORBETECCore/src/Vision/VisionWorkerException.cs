using System.Text.Json;

namespace TORBETEC.Core.Vision;

/// <summary>A Vision native failure that must not be promoted to a Brain timeout.</summary>
public sealed class VisionWorkerException(string diagnostic)
    : Exception("The Vision worker could not complete the operation.")
{
    public const string SafetyRejected = "VISION_SAFETY_REJECTED";

    /// <summary>The contained text is an operational diagnostic and never part of the generic message.</summary>
    public string Diagnostic { get; } = diagnostic;

    /// <summary>The structured Core error code, when the native boundary emitted one.</summary>
    public string? Code { get; } = Extract(diagnostic);

    private static string? Extract(string diagnostic)
    {
        // Lines are scanned from the last one, so the latest JSON error line wins. Lines that are
        // not JSON are skipped by the empty catch.
        foreach (var line in Enumerable.Reverse(diagnostic.Split('\n')))
        {
            try
            {
                using var document = JsonDocument.Parse(line.Trim());
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("error", out var error)
                    && error.ValueKind == JsonValueKind.Object
                    && error.TryGetProperty("code", out var code)
                    && code.ValueKind == JsonValueKind.String)
                    return code.GetString();
            }
            catch (JsonException)
            {
            }
        }

        // This fallback runs only when no line carries a structured code. The plain-text rejection
        // must match a whole line exactly after trimming, which also drops a trailing carriage
        // return.
        return diagnostic.Split('\n').Any(line => line.Trim() == "The pipeline rejected the generated image; no recording was saved.")
            ? SafetyRejected
            : null;
    }
}
