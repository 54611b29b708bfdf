/*
 * Checks the embedded string tables. English, German and Romanian must load and pass
 * LocalisationRules. Language tags and AppLanguage values pick a table, falling back to English.
 * Every key in the solution's code, found by scanning C# sources and the app's XAML with regular
 * expressions, must exist in the English table.
 */
using System.Text.RegularExpressions;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Settings;

namespace TORBETEC.Tests.Strings;

public class StringTableTests
{
    [Fact]
    public void EmbeddedTablesLoadAndPassTheLocalisationRules()
    {
        // Available lists exactly these three languages, in this order.
        Assert.Equal(["de", "en", "ro"], StringCatalogue.Available());
        var en = StringCatalogue.For("en");
        var de = StringCatalogue.For("de");
        var ro = StringCatalogue.For("ro");
        Assert.Equal(("en", "de", "ro"), (en.Language, de.Language, ro.Language));

        // English is checked on its own, and each translation is checked against it. The problems
        // are turned into strings so a failure prints them.
        var problems = LocalisationRules.CheckSource(en)
            .Concat(LocalisationRules.Check(en, de))
            .Concat(LocalisationRules.Check(en, ro))
            .Select(problem => problem.ToString());

        Assert.Empty(problems);
    }

    [Theory]
    [InlineData("de-AT", "de", "Abbrechen")]
    [InlineData(" RO ", "ro", "Anulează")]
    [InlineData("fr", "en", "Cancel")]
    [InlineData("", "en", "Cancel")]
    public void LanguageTagPicksItsTableOrFallsBackToEnglish(string tag, string language, string cancel)
    {
        var strings = StringCatalogue.For(tag);

        Assert.Equal(language, strings.Language);
        Assert.Equal(cancel, strings["Common.Cancel"]);
    }

    [Fact]
    public void LanguageSettingReadsItsOwnTable()
    {
        Assert.Equal("Weiter", StringCatalogue.For(AppLanguage.German)["Common.Continue"]);
        Assert.Equal("Continuă", StringCatalogue.For(AppLanguage.Romanian)["Common.Continue"]);
        // Format fills the entry's placeholders in order, giving "Step 3 of 7".
        Assert.Equal("Step 3 of 7", StringCatalogue.For(AppLanguage.English).Format("Runs.Phase.Step", 3, 7));
    }

    [Fact]
    public void EveryLiteralKeyInTheCodeIsInTheEnglishTable()
    {
        var en = StringCatalogue.For("en");
        // Each missing key is listed with the first file that names it, to make a failure easy to
        // trace.
        var missing = LiteralKeys().Where(key => !en.TryGet(key.Key, out _))
            .Select(key => key.Key + " (" + key.Value + ")")
            .ToList();

        Assert.Empty(missing);
    }

    /// <summary>
    /// Matches quoted text made of two or more dot-separated segments, each beginning with a
    /// capital letter, such as "Common.Cancel"; "Cancel" and "common.cancel" do not match.
    /// </summary>
    private static readonly Regex Key = new("\"([A-Z][A-Za-z0-9]*(?:\\.[A-Z][A-Za-z0-9]*)+)\"");
    /// <summary>
    /// Captures the whole value of a LiveStrings.Keys attribute, which is split into pairs later.
    /// </summary>
    private static readonly Regex XamlKeys = new("LiveStrings\\.Keys=\"([^\"]*)\"");
    /// <summary>
    /// Captures the key after "Str Key=" in a markup extension.
    /// </summary>
    private static readonly Regex StrKey = new("Str\\s+Key=([A-Za-z0-9.]+)");

    /// <summary>
    /// Quoted strings shaped like a key in the code of the five parts (comments, attributes and
    /// the generated XamlTypeInfo files left out) and the keys the app's XAML names, with the first
    /// file each appears in.
    /// </summary>
    private static Dictionary<string, string> LiteralKeys()
    {
        // Walks up from the test output folder until it finds the solution file. GetDirectoryName
        // returns null above the drive root, which ends the search with an exception.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "TORBETEC.sln")))
        {
            root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("TORBETEC.sln not found above the test folder.");
        }

        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        // The five project folders that are scanned.
        string[] parts = ["001_TORBETECEngineClient", "002_TORBETECApp", "003_TORBETECCore", "004_TORBETECBootstrapProvisioning", "005_MascotOverlay"];
        foreach (var file in parts.SelectMany(part => Directory.EnumerateFiles(Path.Combine(root, part), "*.cs", SearchOption.AllDirectories)))
        {
            var relative = Path.GetRelativePath(root, file);
            // Generated XamlTypeInfo files and the obj and bin build folders are skipped, so
            // generated code adds no keys.
            if (relative.Contains("XamlTypeInfo") || relative.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                || relative.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"))
            {
                continue;
            }

            // Lines with SuppressMessage attributes are skipped, because their quoted category
            // names look like keys.
            foreach (var line in File.ReadLines(file).Where(line => !line.Contains("SuppressMessage")))
            {
                // Only the code before a trailing // comment is searched, so keys quoted in
                // comments are not counted.
                foreach (Match match in Key.Matches(CodeOf(line)))
                {
                    var key = match.Groups[1].Value;
                    // Quoted names beginning with these namespaces, such as "System.Text.Json",
                    // look like keys but are not.
                    if (key.Split('.')[0] is not ("Microsoft" or "System" or "Windows" or "TORBETEC"))
                    {
                        // TryAdd keeps the first file in which a key was seen.
                        keys.TryAdd(key, relative);
                    }
                }
            }
        }

        // XAML names its keys in LiveStrings.Keys="Text=Key;Header=Key" and {loc:Str Key=Key}.
        foreach (var file in Directory.EnumerateFiles(Path.Combine(root, "002_TORBETECApp", "src"), "*.xaml", SearchOption.AllDirectories))
        {
            var text = File.ReadAllText(file);
            // "Text=Key;Header=Key" splits into pairs, and each pair keeps the text after its
            // first '=', or the whole pair if it has none.
            var named = XamlKeys.Matches(text).SelectMany(match => match.Groups[1].Value.Split(';', StringSplitOptions.RemoveEmptyEntries))
                .Select(pair => pair.Split('=', 2)[^1].Trim())
                .Concat(StrKey.Matches(text).Select(match => match.Groups[1].Value));
            foreach (var key in named) keys.TryAdd(key, Path.GetRelativePath(root, file));
        }

        // More than 900 keys must be found, so a scan that finds next to nothing (for example from
        // the wrong root) cannot pass with an empty list.
        Assert.True(keys.Count > 900, "Too few keys found: " + keys.Count);
        return keys;
    }

    /// <summary>The line up to a // comment that starts outside a string literal.</summary>
    private static string CodeOf(string line)
    {
        // Tracks whether the scan is inside a string literal, so a // inside quotes does not cut
        // the line.
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (quoted)
            {
                // Inside a string, a backslash skips the character after it, so \" does not end
                // the string.
                if (line[i] == '\\') i++;
                else if (line[i] == '"') quoted = false;
            }
            else if (line[i] == '"') quoted = true;
            else if (line[i] == '/' && i + 1 < line.Length && line[i + 1] == '/') return line[..i];
        }

        return line;
    }
}
