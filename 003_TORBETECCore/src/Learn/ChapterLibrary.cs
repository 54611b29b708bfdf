using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace TORBETEC.Core.Learn;

/// <summary>
/// The books shipped as embedded resources.
/// <para>Each book travels as a <c>.md</c> file inside the assembly; a folder
/// of books can be read with the same parser; both produce one <c>Chapter</c> model.</para>
/// </summary>
public static class ChapterLibrary
{
    /// <summary>The shared namespace the books are embedded under.</summary>
    public const string ResourcePrefix = "TORBETEC.Content.Chapters.";

    /// <summary>The source language of the books.</summary>
    public const string SourceLanguage = "en";

    private static readonly Dictionary<string, ChapterCatalogue> Cached = new(StringComparer.Ordinal);
    private static readonly object Gate = new();

    /// <summary>The shipped books, reading the source text.</summary>
    public static ChapterCatalogue Catalogue => For(SourceLanguage);

    /// <summary>
    /// The books in one language. A chapter without a file of its own in
    /// that language uses the source text, or else any file it has.
    /// </summary>
    public static ChapterCatalogue For(string language)
    {
        string tag = Tag(language);
        // The lock spans the whole load, so concurrent readers of one language parse its books
        // once, and a failed load caches nothing.
        lock (Gate)
        {
            if (Cached.TryGetValue(tag, out var cached))
                return cached;
            var catalogue = Load(tag);
            Cached[tag] = catalogue;
            return catalogue;
        }
    }

    /// <summary>The embedded chapter files, in a stable order.</summary>
    public static IReadOnlyList<string> ResourceNames(Assembly? assembly = null)
        => (assembly ?? typeof(ChapterLibrary).Assembly).GetManifestResourceNames()
            .Where(name => name.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                && name.EndsWith(".md", StringComparison.Ordinal))
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Each shipped chapter's SHA-256 fingerprint, in one stable order,
    /// keyed by the embedded resource name.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ContentHashes(string language, Assembly? assembly = null)
    {
        assembly ??= typeof(ChapterLibrary).Assembly;
        string tag = Tag(language);
        var selected = SelectedResources(assembly, tag);
        // Ordinal sorting keeps the entry order, and so the combined fingerprint, the same on
        // every machine and culture.
        var hashes = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, _) in selected)
        {
            using var stream = assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException($"The embedded chapter '{name}' could not be opened.");
            // Hashes the raw resource bytes, so a change of encoding or line endings alters the
            // fingerprint even when the parsed text does not.
            string hex = Convert.ToHexString(SHA256.HashData(stream));
            hashes[name] = hex;
        }
        return hashes;
    }

    /// <summary>
    /// One fingerprint of every shipped chapter: it changes whenever any
    /// chapter's text changes.
    /// </summary>
    public static string ContentFingerprint(string language, Assembly? assembly = null)
    {
        // Each line reads like "TORBETEC.Content.Chapters.L2.pt.md:" followed by 64 hex digits, and
        // lines are joined by "\n". Because the key names the file picked, switching a chapter
        // from its English file to a locale file changes the fingerprint.
        string material = string.Join("\n", ContentHashes(language, assembly)
            .Select(entry => $"{entry.Key}:{entry.Value}"));
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return Convert.ToHexString(digest);
    }

    /// <summary>Splits "L2.en" into ("L2", "en"); a plain "L2" has no language.</summary>
    public static (string BaseName, string Language) Describe(string resourceName)
    {
        string name = resourceName.StartsWith(ResourcePrefix, StringComparison.Ordinal)
            ? resourceName[ResourcePrefix.Length..]
            : resourceName;
        if (name.EndsWith(".md", StringComparison.Ordinal))
            name = name[..^".md".Length];
        // Only a trailing two-letter lowercase part counts as a language. "L2.pt" gives ("L2",
        // "pt"), but "L2.PT", "L2.por" and ".en" stay whole base names with no language.
        int dot = name.LastIndexOf('.');
        if (dot > 0 && name.Length - dot - 1 == 2 && name[(dot + 1)..].All(char.IsAsciiLetterLower))
            return (name[..dot], name[(dot + 1)..]);
        return (name, string.Empty);
    }

    private static string Tag(string language)
    {
        string clean = (language ?? string.Empty).Trim().ToLowerInvariant();
        // An empty or one-letter value falls back to the source language.
        if (clean.Length > 2)
            clean = clean[..2];
        return clean.Length == 2 ? clean : SourceLanguage;
    }

    private static ChapterCatalogue Load(string language)
    {
        var assembly = typeof(ChapterLibrary).Assembly;
        var selected = SelectedResources(assembly, language);
        var chapters = new List<Chapter>();
        foreach (var entry in selected)
            chapters.Add(Parse(assembly, entry.ResourceName, entry.BaseName));
        // Chapters are ordered by their Number using an ordinal string comparison, not by file
        // name.
        return new ChapterCatalogue { Chapters = chapters.OrderBy(chapter => chapter.Number, StringComparer.Ordinal).ToList() };
    }

    /// <summary>One file per chapter: the locale's file when there is one.</summary>
    private static IReadOnlyList<(string ResourceName, string BaseName)> SelectedResources(Assembly assembly, string language)
    {
        var grouped = ResourceNames(assembly)
            .Select(name => (ResourceName: name, Described: Describe(name)))
            .GroupBy(entry => entry.Described.BaseName, StringComparer.Ordinal);
        var selected = new List<(string, string)>();
        foreach (var group in grouped)
        {
            // The requested language wins, then English, then the first file in ordinal
            // resource-name order. An unsuffixed "L2.md" has an empty language and is reached only
            // by that last step.
            var picked = group.FirstOrDefault(entry => entry.Described.Language == language);
            if (picked.ResourceName is null)
                picked = group.FirstOrDefault(entry => entry.Described.Language == SourceLanguage);
            if (picked.ResourceName is null)
                picked = group.First();
            // The parser gets the base name without suffix, so every language's file of a chapter
            // is given the same name.
            selected.Add((picked.ResourceName, group.Key));
        }
        return selected.OrderBy(entry => entry.Item2, StringComparer.Ordinal).ToList();
    }

    private static Chapter Parse(Assembly assembly, string resourceName, string baseName)
    {
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"The embedded chapter '{resourceName}' could not be opened.");
        using var reader = new StreamReader(stream);
        return ChapterParser.Parse(reader.ReadToEnd(), baseName);
    }

    /// <summary>Loads chapters from a directory of .md books.</summary>
    public static ChapterCatalogue FromDirectory(string directory, string language = SourceLanguage)
    {
        string tag = Tag(language);
        // An L2.en.md and an L2.pt.md may both sit beside L2.md;
        // exactly one file per chapter is read.
        var grouped = Directory.EnumerateFiles(directory, "*.md")
            .Select(path => (Path: path, Described: Describe(Path.GetFileName(path))))
            .GroupBy(entry => entry.Described.BaseName, StringComparer.Ordinal);
        var chapters = new List<Chapter>();
        foreach (var group in grouped)
        {
            // This is the same preference as for embedded books. Base names compare
            // case-sensitively, so "l2.md" and "L2.md" count as separate chapters.
            var picked = group.FirstOrDefault(entry => entry.Described.Language == tag);
            if (picked.Path is null)
                picked = group.FirstOrDefault(entry => entry.Described.Language == SourceLanguage);
            // Directory enumeration order is left to the file system, so which file this fallback
            // picks is not fixed.
            if (picked.Path is null)
                picked = group.First();
            chapters.Add(ChapterParser.Parse(File.ReadAllText(picked.Path), group.Key));
        }
        return new ChapterCatalogue { Chapters = chapters.OrderBy(chapter => chapter.Number, StringComparer.Ordinal).ToList() };
    }
}
