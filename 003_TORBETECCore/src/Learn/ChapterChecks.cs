/*
 * Loads the chapter-closing comprehension checks for a language from embedded JSON resources,
 * validates them and caches each parsed set by its two-letter tag. For looks up one chapter and
 * falls back to the "en" set when the locale lacks it, while All returns the whole set. Load runs
 * under one lock, so a set that parses is read only once, and a missing resource caches an empty
 * set.
 */
using System.Reflection;
using System.Text.Json;

namespace TORBETEC.Core.Learn;

/// <summary>The comprehension checks that close each chapter.</summary>
public static class ChapterChecks
{
    /// <summary>The shared namespace of the shipped checks.</summary>
    public const string ResourcePrefix = "TORBETEC.Content.Checks.";

    /// <summary>Three questions close each chapter.</summary>
    public const int QuestionsPerChapter = 3;

    /// <summary>Every question has exactly three options.</summary>
    public const int OptionsPerQuestion = 3;

    /// <summary>
    /// Keyed by language tag, ignoring case; empty sets for absent resources are kept here too, so
    /// their lookups are not retried.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyDictionary<string, IReadOnlyList<CheckQuestion>>> Cached
        = new(StringComparer.OrdinalIgnoreCase);

    private static readonly object Gate = new();

    /// <summary>The questions closing one chapter, by its file stem.</summary>
    public static IReadOnlyList<CheckQuestion>? For(string chapterId, string language)
    {
        // A tag such as "pt-BR" becomes "pt", so regional variants share one checks file.
        string tag = Tag(language);
        if (Load(tag).TryGetValue(chapterId, out var questions))
            return questions;
        // A locale without a check of its own uses the source text.
        return tag != "en" && Load("en").TryGetValue(chapterId, out var fallback) ? fallback : null;
    }

    /// <summary>Every chapter's questions, by chapter file stem.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<CheckQuestion>> All(string language)
        => Load(Tag(language));

    /// <summary>Parses a checks file; every chapter needs its three questions.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<CheckQuestion>> Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var chapters = new Dictionary<string, IReadOnlyList<CheckQuestion>>(StringComparer.Ordinal);
        foreach (var chapter in document.RootElement.GetProperty("chapters").EnumerateObject())
        {
            // Each chapter's value must be a JSON array of question objects.
            var questions = chapter.Value.EnumerateArray().Select(item =>
            {
                var options = item.GetProperty("options").EnumerateArray().Select(option => Text(option)).ToArray();
                int answer = item.GetProperty("answer").GetInt32();
                // The answer is a zero-based index into the options, so with three options only 0,
                // 1 or 2 pass.
                if (options.Length != OptionsPerQuestion || answer < 0 || answer >= options.Length)
                    throw new FormatException($"Check '{chapter.Name}': each question needs {OptionsPerQuestion} options and a valid answer.");
                return new CheckQuestion(Text(item.GetProperty("question")), options, answer, Text(item.GetProperty("why")));
            }).ToArray();
            // A chapter is rejected whole, and the file with it, unless it has exactly three
            // questions.
            if (questions.Length != QuestionsPerChapter)
                throw new FormatException($"Check '{chapter.Name}' has {questions.Length} questions, not {QuestionsPerChapter}.");
            chapters[chapter.Name] = questions;
        }
        return chapters;
    }

    private static string Text(JsonElement element)
    {
        // A null value and whitespace-only text both become empty and are rejected.
        string text = element.GetString()?.Trim() ?? string.Empty;
        return text.Length > 0 ? text : throw new FormatException("A check text is empty.");
    }

    private static IReadOnlyDictionary<string, IReadOnlyList<CheckQuestion>> Load(string tag)
    {
        lock (Gate)
        {
            if (Cached.TryGetValue(tag, out var cached))
                return cached;
            using var stream = typeof(ChapterChecks).Assembly
                .GetManifestResourceStream($"{ResourcePrefix}checks.{tag}.json");
            // With no resource for the tag, For falls back to "en" or returns null.
            var result = stream is null
                ? new Dictionary<string, IReadOnlyList<CheckQuestion>>()
                : Parse(new StreamReader(stream).ReadToEnd());
            Cached[tag] = result;
            return result;
        }
    }

    private static string Tag(string language)
    {
        string clean = (language ?? string.Empty).Trim().ToLowerInvariant();
        // Input shorter than two characters, including null or empty, maps to "en".
        return clean.Length >= 2 ? clean[..2] : "en";
    }
}
