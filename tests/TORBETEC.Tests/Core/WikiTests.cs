/*
 * Loads a per-language topic file with English as fallback, then checks lookup, word search,
 * category filtering, the related-topic map and the matcher that links terms in running text to
 * topics.
 */
using TORBETEC.Core.Wiki;

namespace TORBETEC.Tests.Core;

public class WikiTests
{
    /// <summary>
    /// The sample uses JSON comments, a related id "missing" that names no topic, a matchTerms
    /// alias and a notIn key prefix.
    /// </summary>
    private const string English = """
        {
          // comments are allowed
          "language": "en", "categories": ["Basics", "Training"],
          "topics": [
            { "id": "token", "title": "Token", "category": "Basics", "summary": "A piece of text (BPE) the model reads.", "keywords": ["unit"],
              "related": ["vocabulary", "missing"] },
            { "id": "vocabulary", "title": "Vocabulary", "category": "Basics", "summary": "Splits text into tokens.", "keywords": [],
              "related": ["token"], "matchTerms": ["BPE"] },
            { "id": "learning-rate", "title": "Learning rate", "category": "Training", "summary": "How far a step moves.", "keywords": ["lr"],
              "related": ["token"], "notIn": ["Runs.Rail."] }
          ]
        }
        """;

    [Fact]
    public void TheWikiLoadsItsLanguageFindsSearchesAndMapsTopics()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("wiki.en.json"), English);
        File.WriteAllText(temp.File("wiki.de.json"), "{ broken");
        File.WriteAllText(temp.File("wiki.ro.json"), """{"language":"ro","categories":[],"topics":[]}""");

        // The German file does not parse, so loading for "DE" falls back to English.
        var wiki = WikiRepository.Load(temp.Path, "DE");

        Assert.Equal(("en", 3), (wiki.Language, wiki.Count));
        Assert.Equal("Vocabulary", wiki.Find("VOCABULARY")!.Title);
        Assert.Equal(new[] { "token" }, wiki.Search("bpe").Select(topic => topic.Id));
        // "tok" is only part of a word and finds nothing.
        Assert.Empty(wiki.Search("tok"));
        // Every query word must match: "text token" finds both Basics topics, while "text step"
        // matches no single topic.
        Assert.Equal(new[] { "token", "vocabulary" }, wiki.Search("text token").Select(topic => topic.Id).Order());
        Assert.Empty(wiki.Search("text step"));
        Assert.Equal(new[] { "learning-rate" }, wiki.Search(null, "Training").Select(topic => topic.Id));
        Assert.Equal(3, wiki.Search("   ").Count);
        // Token's own related list gives vocabulary, learning-rate lists token so it links here,
        // and the unknown "missing" is left out.
        Assert.Equal(new[] { ("vocabulary", WikiMapLink.Related), ("learning-rate", WikiMapLink.LinksHere) },
            wiki.MapAround(wiki.Find("token")!).Select(neighbour => (neighbour.Topic.Id, neighbour.Link)));
        Assert.Single(wiki.MapAround(wiki.Find("token")!, limit: 1));
        // The Romanian file loads but holds no topics, and the result is English as well.
        Assert.Equal("en", WikiRepository.Load(temp.Path, "ro").Language);
        Assert.Equal(0, WikiRepository.Load(Path.Combine(temp.Path, "none"), "en").Count);
    }

    /// <summary>
    /// Plural forms and two-word titles link, the "BPE" alias matches only in its own case, a key
    /// starting with the "Runs.Rail." notIn prefix suppresses learning-rate, and punctuation
    /// between the words breaks the two-word term.
    /// </summary>
    [Theory]
    [InlineData("Two tokens and a vocabulary.", null, "tokens=token;vocabulary=vocabulary")]
    [InlineData("The BPE merges, not bpe.", null, "BPE=vocabulary")]
    [InlineData("Set the learning rates.", null, "learning rates=learning-rate")]
    [InlineData("Set the learning rates.", "Runs.Rail.Lr", "")]
    [InlineData("learning, rate", null, "")]
    public void TermsInTextLinkToTheirTopic(string text, string? key, string expected)
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("wiki.en.json"), English);
        var matcher = new WikiTermMatcher(WikiRepository.Load(temp.Path, "en").Topics, "en");

        Assert.Equal(expected, string.Join(";", matcher.FindMatches(text, key).Select(match => match.Text + "=" + match.TopicId)));
    }
}
