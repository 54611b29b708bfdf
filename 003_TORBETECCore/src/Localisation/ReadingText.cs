using TORBETEC.Core.Learn;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Settings;
using System.Text.Json;

namespace TORBETEC.Core.Localisation;

/// <summary>
/// How a screen's text is read: the main English text, or the simpler English
/// text written next to it.
/// </summary>
public enum ReadingLevel
{
    Adult = 0,
    Plain = 1,
}

/// <summary>
/// Reads the strings a screen shows, with the reading-level switch applied.
/// </summary>
public static class ReadingText
{
    /// <summary>The key suffix for the easier English text.</summary>
    public const string PlainSuffix = ".Plain";

    public static string Get(StringCatalogue strings, string key, ReadingLevel level)
    {
        // Plain looks for the same key with '.Plain' appended, e.g. 'Sample.Title.Plain', and
        // otherwise shows the main text. A missing main key shows the key itself.
        return level == ReadingLevel.Plain && strings.TryGet(key + PlainSuffix, out var simple)
            ? simple
            : strings[key];
    }

    /// <summary>
    /// The key of a chapter's simple-English text, built from its id
    /// (<c>Learn.ChapterPlain.{Id}</c>).
    /// </summary>
    public static string ChapterPlainKey(string chapterId)
    {
        // Turns a hyphen-separated id into PascalCase: 'next-token' gives
        // 'Learn.ChapterPlain.NextToken'. Empty segments are dropped, so part[0] always exists.
        // Only the first letter of each segment is raised.
        var parts = chapterId.Split('-', System.StringSplitOptions.RemoveEmptyEntries);
        return "Learn.ChapterPlain." + string.Concat(parts.Select(part =>
            char.ToUpperInvariant(part[0]) + part[1..]));
    }

    /// <summary>The chapter summary at the chosen reading level.</summary>
    public static string ChapterSummary(StringCatalogue strings, Chapter chapter, ReadingLevel level)
    {
        // The fallback is the chapter's own summary, not a catalogue string.
        return level == ReadingLevel.Plain && strings.TryGet(ChapterPlainKey(chapter.Id), out var simple)
            ? simple
            : chapter.Summary;
    }

    /// <summary>A Format helper for strings with {0}s in them.</summary>
    public static string Format(StringCatalogue strings, string key, ReadingLevel level,
        params object[] arguments)
    {
        var template = Get(strings, key, level);
        // With no arguments the template is returned as written, so '{{' stays doubled. The
        // invariant culture keeps 1.5 as '1.5' in German and Romanian too.
        return arguments.Length == 0 ? template : string.Format(System.Globalization.CultureInfo.InvariantCulture, template, arguments);
    }
}

/// <summary>A catalogue of display strings for one language.</summary>
public sealed class StringCatalogue
{
    /// <summary>The prefix of the embedded catalogue resources.</summary>
    public const string ResourcePrefix = "TORBETEC.Content.Strings.";

    /// <summary>The language the catalogues are written in.</summary>
    public const string SourceLanguage = "en";

    /// <summary>
    /// Keyed by normalised tag and touched only under Gate. A tag with no catalogue caches the
    /// English fallback under its own tag, so For("fr").Language is 'en'.
    /// </summary>
    private static readonly Dictionary<string, StringCatalogue> Cached = new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, string> _values;

    private StringCatalogue(string language, Dictionary<string, string> values)
    {
        Language = language;
        _values = values;
    }

    /// <summary>The language this catalogue is written in.</summary>
    public string Language { get; }

    /// <summary>How many keys the catalogue defines.</summary>
    public int Count => _values.Count;

    /// <summary>Every key the catalogue defines.</summary>
    public IReadOnlyCollection<string> Keys => _values.Keys;

    /// <summary>
    /// The translated string, or the key itself if there is none.
    /// </summary>
    public string this[string key]
    {
        // Returning the key keeps a screen from going blank. Callers that need to tell absence
        // apart use TryGet.
        get => _values.TryGetValue(key, out string? value) ? value : key;
    }

    /// <summary>Whether a key has a string in this language.</summary>
    /// <param name="key">The translation key (dotted, e.g. <c>Settings.Language.English</c>).</param>
    /// <param name="value">The translated string when present.</param>
    public bool TryGet(string key, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? value) => _values.TryGetValue(key, out value);

    /// <summary>
    /// Formats a translation so culture settings do not change the output.
    /// </summary>
    /// <param name="key">The translation key (dotted, e.g. <c>Settings.Language.English</c>).</param>
    /// <param name="arguments">Values for the numbered placeholders in the translated string.</param>
    public string Format(string key, params object[] arguments)
    {
        var template = this[key];
        return arguments.Length == 0 ? template : string.Format(System.Globalization.CultureInfo.InvariantCulture, template, arguments);
    }

    /// <summary>
    /// The languages whose catalogues are compiled into the assembly, in ordinal order.
    /// </summary>
    public static IReadOnlyList<string> Available(System.Reflection.Assembly? assembly = null)
    {
        var prefix = ResourcePrefix;
        return (assembly ?? typeof(StringCatalogue).Assembly).GetManifestResourceNames()
            .Where(name => name.StartsWith(prefix, StringComparison.Ordinal) && name.EndsWith(".json", StringComparison.Ordinal))
            .Select(name => name[prefix.Length..^".json".Length])
            .OrderBy(tag => tag, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The catalogue for a language - a two-letter tag. A language with no catalogue of its own
    /// reads the English one instead, so a screen never goes blank.
    /// </summary>
    public static StringCatalogue For(string language)
    {
        var tag = Normalise(language);
        // Lookup and load happen under one lock, so each tag is parsed once even when several
        // callers ask at the same time.
        lock (Gate)
        {
            if (Cached.TryGetValue(tag, out var existing))
            {
                return existing;
            }

            var loaded = Load(tag)
                ?? Load(SourceLanguage)
                ?? Empty(tag);
            Cached[tag] = loaded;
            return loaded;
        }
    }

    /// <summary>The catalogue for a language setting.</summary>
    public static StringCatalogue For(Settings.AppLanguage language) => For(TagFor(language));

    /// <summary>
    /// The language a setting asks for. Anything but a named language asks the operating system.
    /// </summary>
    public static string TagFor(Settings.AppLanguage language)
    {
        return language switch
        {
            Settings.AppLanguage.English => SourceLanguage,
            Settings.AppLanguage.German => "de",
            Settings.AppLanguage.Romanian => "ro",
            _ => Normalise(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName),
        };
    }

    private static string Normalise(string language)
    {
        var tag = (language ?? string.Empty).Trim().ToLowerInvariant();
        // Region and script parts are cut off, so 'de-AT' and ' DE ' both become 'de'. Null, empty
        // or one-letter input becomes 'en'.
        if (tag.Length > 2)
        {
            tag = tag[..2];
        }

        return tag.Length == 2 ? tag : SourceLanguage;
    }

    /// <summary>
    /// A catalogue from its JSON text. Nested objects become dotted keys.
    /// </summary>
    public static StringCatalogue Parse(string language, string json)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        using var document = JsonDocument.Parse(json);
        Flatten(document.RootElement, string.Empty, values);
        return new StringCatalogue(language, values);
    }

    private static void Flatten(JsonElement element, string prefix, Dictionary<string, string> into)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var property in element.EnumerateObject())
        {
            // Names starting with '_' are skipped, along with everything nested under them.
            if (property.Name.StartsWith('_'))
            {
                continue;
            }

            string key = prefix.Length == 0 ? property.Name : prefix + "." + property.Name;
            // Numbers, booleans, null and arrays produce no key, because Flatten returns at once
            // for anything but an object.
            if (property.Value.ValueKind == JsonValueKind.String)
            {
                // A later key overwrites an earlier one. '"A": {"B": "x"}' and '"A.B": "y"'
                // collide, and the last one wins.
                into[key] = property.Value.GetString() ?? string.Empty;
            }
            else
            {
                Flatten(property.Value, key, into);
            }
        }
    }

    private static StringCatalogue? Load(string tag)
    {
        using var stream = typeof(StringCatalogue).Assembly
            .GetManifestResourceStream(ResourcePrefix + tag + ".json");
        if (stream is null)
        {
            return null;
        }
        using var reader = new StreamReader(stream);
        return Parse(tag, reader.ReadToEnd());
    }

    private static StringCatalogue Empty(string tag) => new(tag, new Dictionary<string, string>());

    private static readonly System.Threading.Lock Gate = new();
}
