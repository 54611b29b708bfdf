/*
 * Checks LocalisationRules, which compare a translated StringCatalogue with the English one key by
 * key: missing or extra keys, placeholders that are dropped or added, glossary terms, and text
 * identical to English. CheckSource checks the English catalogue itself for unusable keys, blank
 * text and placeholder gaps.
 */
using TORBETEC.Core.Localisation;

namespace TORBETEC.Tests.Core;

public class LocalisationRulesTests
{
    /// <summary>
    /// "_comment" is skipped, and nested sections flatten to dotted keys such as "Data.Crawl.Seed".
    /// </summary>
    private static readonly StringCatalogue English = StringCatalogue.Parse("en", """
        {
          "_comment": "ignored",
          "Runs": { "Progress": "{0} of {1} steps", "Title": "Runs", "Dataset": "Pick a dataset" },
          "Data": { "Crawl": { "Seed": "Seed pages" } },
          "App": { "Name": "TORBETEC" },
          "Nav": { "Chat": "Chat" }
        }
        """);

    [Fact]
    public void ATranslationIsCheckedKeyByKeyAgainstEnglish()
    {
        var german = StringCatalogue.Parse("de", """
            {
              "Runs": { "Progress": "{1} von {2} Schritten", "Title": "Runs", "Dataset": "Wähle einen Datensatz" },
              "Data": { "Crawl": { "Seed": "Startseiten" } },
              "App": { "Name": "TORBETEC" },
              "Extra": { "Key": "Nur hier" }
            }
            """);

        // Problems are returned in key order, one per finding, with keys found only in the
        // translation at the end.
        var problems = LocalisationRules.Check(English, german).Select(problem => problem.ToString()).ToList();

        // App.Name is identical to English yet not reported, while Runs.Title is. The German
        // "Runs.Progress" produces three problems: a dropped {0}, an unfilled {2} and a glossary
        // miss.
        Assert.Collection(problems,
            problem => Assert.Equal("Nav.Chat: missing from this language.", problem),
            problem => Assert.StartsWith("Runs.Progress: drops {0}.", problem),
            problem => Assert.StartsWith("Runs.Progress: adds {2}, which nothing will fill.", problem),
            problem => Assert.StartsWith("Runs.Progress: says 'step' in English, so the German has to use 'Step'.", problem),
            problem => Assert.StartsWith("Runs.Title: is identical to the English. If that is correct, add the key to LocalisationRules.SameInBothLanguages", problem),
            problem => Assert.Equal("Extra.Key: is not in 'en'. Add it there first, or remove it here.", problem));
    }

    [Theory]
    [InlineData("Runs.Dataset", "Alege un set", false)]
    [InlineData("Runs.Title", "Runs", false)]
    [InlineData("Nav.Chat", "Chat", true)]
    [InlineData("Runs.Progress", "{1} din {0} pasi", true)]
    public void RomanianFollowsItsOwnGlossaryAndAllowList(string key, string text, bool clean)
    {
        // These values form a clean Romanian catalogue. Each row then swaps in one key's text.
        var values = new Dictionary<string, string>
        {
            ["Runs.Progress"] = "{0} din {1} pași", ["Runs.Title"] = "Rulări", ["Runs.Dataset"] = "Alege un set de date",
            ["Data.Crawl.Seed"] = "Pagini de pornire", ["App.Name"] = "TORBETEC", ["Nav.Chat"] = "Chat",
        };
        values[key] = text;
        var romanian = StringCatalogue.Parse("ro", System.Text.Json.JsonSerializer.Serialize(values));

        // Shortening "set de date" breaks the glossary, and an English "Runs" title is flagged.
        // "Chat" is allowed as is, and swapping placeholder order is accepted.
        Assert.Equal(clean, LocalisationRules.Check(English, romanian).Count == 0);
    }

    [Fact]
    public void TheSourceCatalogueNeedsUsableKeysAndGaplessPlaceholders()
    {
        // "{0} and {2}" skips {1}, blank text is refused, and the lower-case "settings" section is
        // refused. "{1} {0}" is fine because only gaps count.
        var source = StringCatalogue.Parse("en", """{ "settings": { "Start": "Go" }, "Runs": { "Gap": "{0} and {2}", "Blank": " ", "Fine": "{1} {0}" } }""");

        // Keys come back in ordinal order, so upper-case "Runs" sorts before "settings".
        Assert.Equal(new[] { "Runs.Blank", "Runs.Gap", "settings.Start" },
            LocalisationRules.CheckSource(source).Select(problem => problem.Key));
    }
}
