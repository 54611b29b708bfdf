/*
 * Holds a wiki's language, categories and topics, each defaulting to empty and never to null.
 */
namespace TORBETEC.Core.Wiki;

/// <summary>The root of wiki.&lt;lang&gt;.json.</summary>
public sealed class WikiDocument
{
    public string Language { get; set; } = string.Empty;
    public IReadOnlyList<string> Categories { get; set; } = [];
    public IReadOnlyList<WikiTopic> Topics { get; set; } = [];
}
