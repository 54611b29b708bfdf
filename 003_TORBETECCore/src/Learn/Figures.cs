/*
 * Loads figure definitions once from an embedded JSON resource, keyed by exact id. Resolve picks
 * the file for a language and theme and rejects anything but a bare .png name. Open then reads
 * that file from the embedded resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TORBETEC.Core.Learn;

/// <summary>
/// A figure is a vetted local PNG plus the alternative text that describes it.
/// </summary>
public sealed record FigureDefinition(
    string Id,
    Dictionary<string, string> Alt,
    Dictionary<string, string> Variants);

public static class FigureCatalogue
{
    /// <summary>
    /// Built on first access and then cached. Duplicate ids make ToDictionary throw, and Lazy
    /// rethrows that cached error on every later access.
    /// </summary>
    static readonly Lazy<IReadOnlyDictionary<string, FigureDefinition>> Items = new(() =>
    {
        using var stream = typeof(FigureCatalogue).Assembly
            .GetManifestResourceStream("TORBETEC.Content.Figures.json")!;
        var definitions = JsonSerializer.Deserialize<FigureDefinition[]>(stream);
        return definitions!.ToDictionary(item => item.Id, StringComparer.Ordinal);
    });

    /// <summary>
    /// An unknown id gives null.
    /// </summary>
    public static FigureDefinition? Find(string id) =>
        Items.Value.GetValueOrDefault(id);

    /// <summary>
    /// One embedded PNG per language and theme.
    /// </summary>
    public static string? Resolve(FigureDefinition figure, string language, string theme)
    {
        // Language "en" and theme "dark" give the key "en-dark".
        var key = language + "-" + theme;
        if (!figure.Variants.TryGetValue(key, out var file))
            return null;
        // "sub/a.png" fails because its file name differs from the whole string. "A.PNG" passes
        // because the case is ignored. A null entry is returned unchecked.
        if (file is not null &&
            (Path.GetFileName(file) != file || !file.EndsWith(".png", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("A figure must name a local PNG resource.");
        return file;
    }

    /// <summary>
    /// Gives null when no resource has that name; the caller must dispose the stream.
    /// </summary>
    public static Stream? Open(string file) =>
        typeof(FigureCatalogue).Assembly
            .GetManifestResourceStream("TORBETEC.Content.Figures." + file);
}
