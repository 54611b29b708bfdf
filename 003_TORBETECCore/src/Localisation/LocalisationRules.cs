/*
 * Compares a translated StringCatalogue with the English source and returns the problems it finds
 * as LocalisationProblem entries. Check walks the source keys in ordinal order. It flags keys that
 * are missing or blank, then runs the placeholder, copied-English and glossary checks on each key,
 * and finally flags keys that exist only in the translation. The language tags "de" and "ro"
 * choose which glossary and which list of keys allowed to equal English apply; any other language
 * gets empty ones. CheckSource checks the source on its own: key shape, blank text and placeholder
 * numbering.
 */
using System.Text.RegularExpressions;

namespace TORBETEC.Core.Localisation;

/// <summary>
/// Checks a translated catalogue against English.
/// </summary>
public static class LocalisationRules
{
    /// <summary>Keys in English whose text is identical in German.</summary>
    public static readonly IReadOnlySet<string> SameInBothLanguages = new HashSet<string>(StringComparer.Ordinal)
    {
        "App.Name",
        "Shapes.Seconds",
        "Shapes.Minutes",
        "Shapes.Split.Train",
        "Shapes.Split.Test",
        "Shapes.Colour.Orange",
        "Shapes.Steps",
        "Shapes.Seed",
        "Settings.About.Version",
        "Settings.Language.English",
        "Settings.Language.German",
        "Settings.Language.Romanian",
        "Toerken.Global.Button",
        "Nav.Wiki",
        "Nav.Vision",
        "Nav.Explorer",
        "Vision.Title",
        "Wiki.Title",
        "Chat.Bubble.Pending",
        "Chat.Bubble.System",
        "Chat.Rail.Sampling",
        "Chat.Rail.Seed",
        "Chat.Rail.Wild",
        "Nav.Sample",
        "Sample.Checkpoint",
        "Runs.Dpo.ShortAnswer",
        "Sample.Prompt",
        "Sample.Sampling",
        "Sample.Title",
        "Sample.Surprisal.Heading",
        "Sample.Rail.Decoding",
        "Sample.Rail.Wild",
        "Sample.Rail.FineTune",
        "Sample.Rail.Seed",
        "Sample.Rail.Compare",
        "Data.Tokenizer.Name",
        "Data.Tokenizer.Heading",
        "Data.Dataset.Name",
        "Data.Crawl.SeedsPlaceholder",
        "Trace.Block",
        "Trace.Head",
        "Trace.AttentionSummary",
        "Trace.Footer.BusiestEnd",
        "Trace.Prediction.ColToken",
        "Trace.Prediction.ColModel",
        "Trace.Rail.Model",
        "Trace.Rail.YourTextDefault",
        "Runs.Checkpoints.Heading",
        "Runs.Rail.MicroBatch",
        "Runs.Rail.ModelHeader",
        "Runs.Rail.PresetGpt2",
        "Runs.Rail.Steps",
        "Runs.Sft.BaseModel",
        "Setup.Steps.Installer",
        "Playground.Tokenizer.Text",
        "Playground.Parameters.Parameters",
        "Playground.NextToken.Wild",
        "Gpu.Status.Details",
    };

    /// <summary>Keys in English whose text is identical in Romanian.</summary>
    public static readonly IReadOnlySet<string> SameInEnglishAndRomanian = new HashSet<string>(StringComparer.Ordinal)
    {
        "About.Contact",
        "App.Name",
        "Shapes.Seconds",
        "Shapes.Minutes",
        "Shapes.CheckpointSeed",
        "Shapes.Split.Test",
        "Shapes.Seed",
        "Settings.Gpu.Compact",
        "Nav.Wiki",
        "Nav.Vision",
        "Nav.Explorer",
        "Vision.Title",
        "Wiki.Title",
        "Chat.Bubble.Model",
        "Chat.Bubble.Pending",
        "Chat.Rail.Seed",
        "Comparison.ModelA",
        "Comparison.ModelB",
        "Data.Crawl.SeedsPlaceholder",
        "Data.Tokenizer.Heading",
        "FineTuning.DpoSettings",
        "Nav.Chat",
        "Nav.Sample",
        "Playground.NextToken.Checkpoint",
        "Playground.NextToken.Prompt",
        "Playground.Tokenizer.Text",
        "Runs.Dpo.ShortAnswer",
        "Runs.Rail.MicroBatch",
        "Runs.Rail.ModelHeader",
        "Sample.Options.Seed",
        "Sample.Prompt",
        "Sample.Sampling",
        "Sample.Title",
        "Sample.Rail.FineTune",
        "Sample.Rail.Seed",
        "Sample.Surprisal.Heading",
        "Settings.About.Version",
        "Settings.Language.English",
        "Settings.Language.German",
        "Settings.Language.Romanian",
        "SftEditor.ColumnPrompt",
        "SftEditor.DefaultName",
        "SftEditor.Dialog.PromptLabel",
        "Trace.Prediction.ColModel",
        "Trace.Prediction.ColToken",
        "Trace.Rail.Model",
        "Toerken.Global.Button",
        "Unified.Model",
    };

    /// <summary>Plain English to German: the glossary wins on these.</summary>
    public static readonly IReadOnlyDictionary<string, string> Glossary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["attention"] = "Attention",
        ["batch"] = "Batch",
        ["checkpoint"] = "Checkpoint",
        ["dataset"] = "Datensatz",
        ["embedding"] = "Embedding",
        ["engine"] = "Engine",
        ["gradient"] = "Gradient",
        ["head"] = "Head",
        ["layer"] = "Schicht",
        ["logits"] = "Logits",
        ["loss"] = "Loss",
        ["prompt"] = "Prompt",
        ["seed"] = "Seed",
        ["step"] = "Step",
        ["temperature"] = "Temperatur",
        ["token"] = "Token",
        ["tokenizer"] = "Tokenizer",
        ["vocabulary"] = "Vokabular",
        ["weights"] = "Gewichte",
    };

    /// <summary>Plain English to Romanian: the glossary wins on these.</summary>
    public static readonly IReadOnlyDictionary<string, string> RomanianGlossary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["attention"] = "Attention",
        ["batch"] = "Batch",
        ["checkpoint"] = "Checkpoint",
        ["dataset"] = "dat",
        ["embedding"] = "Embedding",
        ["engine"] = "Engine",
        ["gradient"] = "gradient",
        ["head"] = "Head",
        ["layer"] = "strat",
        ["logits"] = "Logits",
        ["loss"] = "Loss",
        ["prompt"] = "Prompt",
        ["seed"] = "seed",
        ["step"] = "pas",
        ["token"] = "Token",
        ["tokenizer"] = "Tokenizer",
        ["vocabulary"] = "vocabular",
        ["weights"] = "ponder",
    };

    /// <summary>
    /// Key prefixes under which a glossary term is not held to its translation.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> GlossaryOutsideTerm = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
    {
        ["step"] = ["Toerken.", "Workflow.", "Course.", "Learn.ChapterPlain.", "Settings.Demo.", "Data.Empty.", "Runs.Download.", "Telemetry.", "Vision.Steps", "Vision.StepProgress", "Onboarding.Tokenizer.Why", "Sample.Rail.MinPHint"],
        ["seed"] = ["Data.Crawl."],
    };

    /// <summary>
    /// A key needs at least two dot-separated segments, each starting with an ASCII capital
    /// followed by letters or digits. "Settings.Engine.Start" passes; "Settings" and
    /// "settings.Engine" fail.
    /// </summary>
    private static readonly Regex KeyShape = new("^[A-Z][A-Za-z0-9]*(\\.[A-Z][A-Za-z0-9]*)+$", RegexOptions.Compiled);

    /// <summary>
    /// Matches only a brace, digits and a closing brace, capturing the digits, so "{0}" matches but
    /// "{0:N2}" does not.
    /// </summary>
    private static readonly Regex Placeholder = new("\\{(\\d+)\\}", RegexOptions.Compiled);

    /// <summary>Every problem a translated catalogue has against the source one.</summary>
    public static IReadOnlyList<LocalisationProblem> Check(StringCatalogue source, StringCatalogue translation)
    {
        var problems = new List<LocalisationProblem>();
        // For an unknown language the glossary is empty, so CheckGlossary reports nothing and
        // CheckUntranslated cannot excuse a copy as a glossary term.
        IReadOnlyDictionary<string, string> glossary = translation.Language switch
        {
            "de" => Glossary,
            "ro" => RomanianGlossary,
            _ => new Dictionary<string, string>(),
        };
        // For an unknown language the allow-list is empty, so every string identical to English is
        // reported.
        IReadOnlySet<string> sameAsSource = translation.Language switch
        {
            "de" => SameInBothLanguages,
            "ro" => SameInEnglishAndRomanian,
            _ => new HashSet<string>(),
        };

        // Ordinal sorting makes the report order independent of the catalogue's dictionary order.
        foreach (var key in source.Keys.OrderBy(key => key, StringComparer.Ordinal))
        {
            // A missing key skips the other checks, so it produces one problem rather than a
            // cascade.
            if (!translation.TryGet(key, out var translated))
            {
                problems.Add(new LocalisationProblem(key, "missing from this language."));
                continue;
            }

            var original = source[key];
            // Whitespace-only text counts as empty. Skipping further checks avoids also reporting
            // every placeholder as dropped.
            if (translated.Trim().Length == 0)
            {
                problems.Add(new LocalisationProblem(key, "is empty. Every key needs a string."));
                continue;
            }

            // The three checks are independent, so one key can collect several problems.
            CheckPlaceholders(key, original, translated, problems);
            CheckUntranslated(key, original, translated, translation.Language, sameAsSource, glossary, problems);
            CheckGlossary(key, original, translated, translation.Language, glossary, problems);
        }

        // Keys that exist only in the translation are appended after the sorted pass, in the
        // translation's own key order.
        foreach (var key in translation.Keys.Where(key => !source.TryGet(key, out _)))
        {
            problems.Add(new LocalisationProblem(key, "is not in '" + source.Language + "'. Add it there first, or remove it here."));
        }

        return problems;
    }

    /// <summary>Every problem the source catalogue has on its own.</summary>
    public static IReadOnlyList<LocalisationProblem> CheckSource(StringCatalogue source)
    {
        var problems = new List<LocalisationProblem>();
        // No check here uses continue, so a single key can collect up to three problems.
        foreach (var key in source.Keys.OrderBy(key => key, StringComparer.Ordinal))
        {
            if (!KeyShape.IsMatch(key))
            {
                problems.Add(new LocalisationProblem(key, "is not a usable key. Use dotted segments starting with a capital, like 'Settings.Engine.Start'."));
            }

            if (source[key].Trim().Length == 0)
            {
                problems.Add(new LocalisationProblem(key, "is empty."));
            }

            // The numbers are deduplicated and sorted. "{1} of {0} ({1})" gives [0, 1]; "{0} and
            // {2}" gives [0, 2].
            var numbers = Placeholder.Matches(source[key])
                .Select(match => int.Parse(match.Groups[1].Value))
                .Distinct()
                .OrderBy(number => number)
                .ToList();
            // For distinct sorted numbers, a first value of 0 and a last value of Count-1 together
            // rule out gaps. [0, 2] fails because 2 is not 1, and [1] fails because its first
            // value is not 0.
            if (numbers.Count > 0 && (numbers[0] != 0 || numbers[^1] != numbers.Count - 1))
            {
                problems.Add(new LocalisationProblem(key, "uses placeholders " + string.Join(", ", numbers) + ". They have to start at 0 with no gaps."));
            }
        }

        return problems;
    }

    private static void CheckPlaceholders(string key, string original, string translated, List<LocalisationProblem> problems)
    {
        var expected = Placeholders(original);
        var actual = Placeholders(translated);
        // The comparison is between sets, so order and repetition are ignored. "{0}/{1}"
        // translated as "{1} von {0}" passes, as does "{0}" translated as "{0} {0}".
        var dropped = expected.Except(actual).ToList();
        var added = actual.Except(expected).ToList();

        if (dropped.Count > 0)
        {
            problems.Add(new LocalisationProblem(key, "drops " + string.Join(", ", dropped.Select(number => $"{{{number}}}"))
                + ". A missing placeholder throws when the screen showing it opens. Keep every one, in any order."));
        }

        if (added.Count > 0)
        {
            problems.Add(new LocalisationProblem(key, "adds " + string.Join(", ", added.Select(number => $"{{{number}}}"))
                + ", which nothing will fill."));
        }
    }

    private static void CheckUntranslated(string key, string original, string translated, string language,
        IReadOnlySet<string> sameAsSource, IReadOnlyDictionary<string, string> glossary, List<LocalisationProblem> problems)
    {
        // Only an exact ordinal copy is treated as untranslated; text that differs only in case or
        // spacing passes.
        if (!string.Equals(original, translated, StringComparison.Ordinal))
        {
            return;
        }

        // Keys on the language's allow-list may legitimately match the English.
        if (sameAsSource.Contains(key))
        {
            return;
        }

        // A string that is nothing but a glossary term is accepted when the required translation
        // equals it. For German, "Token" maps to "Token" and passes, but "Dataset" maps to
        // "Datensatz", so an unchanged "Dataset" is reported.
        if (glossary.TryGetValue(original.Trim(), out var term) && string.Equals(term, translated.Trim(), StringComparison.Ordinal))
        {
            return;
        }

        // The message names the list to edit. Every language other than "de" is given the Romanian
        // list's name.
        var listName = language == "de" ? "SameInBothLanguages" : "SameInEnglishAndRomanian";
        problems.Add(new LocalisationProblem(key, "is identical to the English. If that is correct, add the key to LocalisationRules." + listName + " so the check stops asking."));
    }

    private static void CheckGlossary(string key, string original, string translated, string language,
        IReadOnlyDictionary<string, string> glossary, List<LocalisationProblem> problems)
    {
        // Used only in the message text; an unknown tag appears as the tag itself.
        var languageName = language switch
        {
            "de" => "German",
            "ro" => "Romanian",
            _ => language,
        };

        foreach (var (term, required) in glossary)
        {
            // Exemptions are looked up by English term, and the key prefixes are matched
            // ordinally, so they are case-sensitive. "Data.Crawl.SeedsPlaceholder" skips the
            // "seed" term but is still checked for every other term.
            if (GlossaryOutsideTerm.TryGetValue(term, out var prefixes)
                && prefixes.Any(prefix => key.StartsWith(prefix, StringComparison.Ordinal)))
            {
                continue;
            }

            // A key is reported only when the English uses the term and the translation lacks the
            // required word. For example, a German translation of "Load checkpoint" needs a word
            // starting with "Checkpoint".
            if (ContainsWord(original, term) && !ContainsWord(translated, required))
            {
                problems.Add(new LocalisationProblem(key, $"says '{term}' in English, so the {languageName} has to use '{required}'. Terminology is "
                    + "fixed across the app on purpose: a reader learning this cannot tell whether two words mean two things."));
            }
        }
    }

    /// <summary>
    /// Matches by word prefix, so the term "token" is found in "tokens" and in "Tokenizer", and
    /// "layer" is found in "layers".
    /// </summary>
    private static bool ContainsWord(string text, string term)
    {
        var folded = Fold(term);
        // Words are runs of letters only, so digits, hyphens and apostrophes split them:
        // "pre-trained" becomes "pre" and "trained".
        foreach (Match match in Regex.Matches(text, "[\\p{L}]+"))
        {
            // Both sides are folded, so inflected forms still match. Required "Datensatz" against
            // "Datensätze" compares "Datensatze" with "Datensatz" and matches.
            if (Fold(match.Value).StartsWith(folded, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reduces the German umlauts and ß, and Romanian ă, â, î, ș and ț, to plain letters in either
    /// case. ß becomes "ss".
    /// </summary>
    private static string Fold(string word)
    {
        return word
            .Replace("ä", "a", StringComparison.OrdinalIgnoreCase)
            .Replace("ö", "o", StringComparison.OrdinalIgnoreCase)
            .Replace("ü", "u", StringComparison.OrdinalIgnoreCase)
            .Replace("ß", "ss", StringComparison.OrdinalIgnoreCase)
            .Replace("ă", "a", StringComparison.OrdinalIgnoreCase)
            .Replace("â", "a", StringComparison.OrdinalIgnoreCase)
            .Replace("î", "i", StringComparison.OrdinalIgnoreCase)
            .Replace("ș", "s", StringComparison.OrdinalIgnoreCase)
            .Replace("ț", "t", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the distinct placeholder numbers in a string, ignoring order and repeats.
    /// </summary>
    private static HashSet<int> Placeholders(string text)
    {
        return Placeholder.Matches(text)
            .Select(match => int.Parse(match.Groups[1].Value))
            .ToHashSet();
    }
}
