/*
 * Records carry the outcome of exporting one model package, importing one, and listing the
 * imported models with those that failed to load. The Summary text on the result records is
 * computed from their other fields and kept out of JSON output. A small helper turns byte counts
 * into readable sizes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TORBETEC.Core.Models;

public sealed record ModelExportResult
{
    public string Path { get; init; } = string.Empty;

    public ModelPackage? Manifest { get; init; }

    public long SizeBytes { get; init; }

    [JsonIgnore]
    public string Summary => $"Wrote {System.IO.Path.GetFileName(Path)}, {Formatting.Bytes(SizeBytes)}.";
}

public sealed record ModelImportResult
{
    public string Directory { get; init; } = string.Empty;

    public string TokenizerDir { get; init; } = string.Empty;

    public ModelPackage? Manifest { get; init; }

    [JsonIgnore]
    public string Summary => Manifest is null ? "Imported." : $"Imported {Manifest.Name}. {Manifest.Expectation}";
}

public sealed record ImportedModel
{
    public string Directory { get; init; } = string.Empty;

    public string TokenizerDir { get; init; } = string.Empty;

    public ModelPackage Manifest { get; init; } = new ModelPackage();

    public long SizeBytes { get; init; }
}

public sealed record BrokenImport
{
    public string Directory { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;
}

public sealed record ImportedModelListing
{
    public string Root { get; init; } = string.Empty;

    /// <summary>
    /// Empty lists by default, so readers can enumerate without null checks.
    /// </summary>
    public IReadOnlyList<ImportedModel> Models { get; init; } = [];

    public IReadOnlyList<BrokenImport> Broken { get; init; } = [];
}

internal static class Formatting
{
    /// <summary>
    /// Uses 1024-based steps and picks the largest unit the value reaches, e.g. 1,572,864 is at
    /// least 1,048,576 but below 1,073,741,824, so it gives "1.5 MB". Values under 1024, including
    /// zero and negatives, are printed as plain bytes.
    /// </summary>
    public static string Bytes(long value)
        =>
        value >= 1_073_741_824
            ? $"{value / 1073741824.0:F2} GB"
            : value >= 1_048_576
                ? $"{value / 1048576.0:F1} MB"
                : value >= 1024
                    ? $"{value / 1024.0:F0} KB"
                    : $"{value} B";
}
