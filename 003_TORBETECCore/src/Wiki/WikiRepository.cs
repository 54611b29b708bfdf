/*
 * Serves the packaged offline Wiki. Load picks a JSON file by language and parses it, and the
 * instance then answers lookups by id, related-topic lists, a capped neighbourhood map and term
 * search. The constructor builds a case-insensitive id dictionary once, and that dictionary backs
 * Find, RelatedTo and the first half of MapAround. Search and the back-link half of MapAround
 * instead scan the topic list in document order.
 */
using System.Text.Json;

namespace TORBETEC.Core.Wiki
{
    /// <summary>
    /// Offline Wiki lookup. The packaged file is matched to the app language;
    /// any missing language falls back to English. Search is a
    /// case-insensitive scan over the topics with no index.
    /// </summary>
    public sealed class WikiRepository
    {
        private readonly WikiDocument _document;
        private readonly IReadOnlyDictionary<string, WikiTopic> _byId;

        private WikiRepository(WikiDocument document)
        {
            _document = document;
            // TryAdd keeps the first topic for an id and ignores later ones that differ only in
            // case. Those later topics still appear in Topics and Search, but Find and RelatedTo
            // cannot reach them.
            var byId = new Dictionary<string, WikiTopic>(StringComparer.OrdinalIgnoreCase);
            foreach (WikiTopic topic in document.Topics)
                byId.TryAdd(topic.Id, topic);
            _byId = byId;
        }

        public string Language => _document.Language;
        public IReadOnlyList<string> Categories => _document.Categories;
        public IReadOnlyList<WikiTopic> Topics => _document.Topics;
        public int Count => _document.Topics.Count;

        /// <summary>
        /// A null or empty id returns null instead of throwing. Lookups ignore case, so "Foo" finds
        /// "foo".
        /// </summary>
        public WikiTopic? Find(string? id) => string.IsNullOrEmpty(id)
            ? null
            : _byId.GetValueOrDefault(id);

        /// <summary>The topic-id format: 1 to 64 lowercase letters,
        /// digits or hyphens.</summary>
        public static bool IsTopicId([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? value)
            => value is { Length: > 0 and <= 64 }
               && value.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

        /// <summary>Language tags: exactly two lowercase letters.</summary>
        public static bool IsLanguageTag([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? value)
            => value is { Length: 2 } && value.All(c => c is >= 'a' and <= 'z');

        public IReadOnlyList<WikiTopic> RelatedTo(WikiTopic topic)
        {
            ArgumentNullException.ThrowIfNull(topic);
            // Ids in Related that have no matching topic are dropped without notice. Order and
            // repeated ids are kept, so a duplicate is returned twice and MapAround's set removes
            // it.
            var resolved = new List<WikiTopic>(topic.Related.Count);
            foreach (string id in topic.Related)
                if (_byId.TryGetValue(id, out WikiTopic? related))
                    resolved.Add(related);
            return resolved;
        }

        /// <summary>A reader-oriented neighbourhood: explicit "See also" links
        /// first, then pages linking back, deduplicated and capped so the
        /// panel never becomes a full navigation dump.</summary>
        public IReadOnlyList<WikiMapNeighbour> MapAround(WikiTopic topic, int limit = 10)
        {
            ArgumentNullException.ThrowIfNull(topic);
            // Seeding the set with the topic's own id keeps self-links out of the result. Because
            // both loops share the set, a page that is both related and linking back appears only
            // once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { topic.Id };
            var neighbours = new List<WikiMapNeighbour>();
            foreach (WikiTopic related in RelatedTo(topic))
            {
                // The limit is checked before each addition, so a limit of 0 or less yields an
                // empty list. For example, with limit 10 and 3 resolvable related ids, at most 7
                // back-linking pages follow.
                if (neighbours.Count >= limit) return neighbours;
                if (seen.Add(related.Id))
                    neighbours.Add(new WikiMapNeighbour(related, WikiMapLink.Related));
            }
            foreach (WikiTopic other in _document.Topics)
            {
                if (neighbours.Count >= limit) break;
                // A back-link is any topic whose own Related list names this id, ignoring case.
                // They are found by a linear pass in document order.
                if (!other.Related.Contains(topic.Id, StringComparer.OrdinalIgnoreCase)) continue;
                if (seen.Add(other.Id))
                    neighbours.Add(new WikiMapNeighbour(other, WikiMapLink.LinksHere));
            }
            return neighbours;
        }

        public IReadOnlyList<WikiTopic> Search(string? query, string? category = null)
        {
            IEnumerable<WikiTopic> scope = _document.Topics;
            // The category filter compares ordinally and is case-sensitive. A null, empty or
            // whitespace category means all topics.
            if (!string.IsNullOrWhiteSpace(category))
                scope = scope.Where(t => string.Equals(t.Category, category, StringComparison.Ordinal));
            // A null separator splits on any whitespace, so "  neural   net " gives two terms. A
            // blank query returns the whole scope.
            string[] terms = (query ?? string.Empty)
                .ToLowerInvariant()
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (terms.Length == 0) return scope.ToList();
            return scope.Where(topic =>
            {
                string haystack = Haystack(topic);
                // Every term must match, and the haystack is rebuilt for each topic on every call.
                return terms.All(term => Matches(haystack, term));
            }).ToList();
        }

        private static string Haystack(WikiTopic topic) => string.Join(' ',
            topic.Title, topic.Summary, topic.Definition, topic.Importance,
            topic.Boundary, topic.Category, string.Join(' ', topic.Keywords)
        ).ToLowerInvariant();

        /// <summary>Words longer than 3 characters match anywhere
        /// (substring); shorter terms (articles like "do", "is") match
        /// whole words only.</summary>
        private static bool Matches(string haystack, string term)
        {
            if (term.Length > 3)
                return haystack.Contains(term, StringComparison.Ordinal);
            // Short terms are compared with whitespace tokens stripped of surrounding punctuation,
            // so "is" matches "is," but not "this". By contrast, "tree" (4 characters) also
            // matches inside "trees".
            foreach (string token in haystack.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(token.Trim('.', ',', ';', ':', '(', ')', '/'), term, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        public static WikiRepository Load(string assetsDirectory, string languageTag)
        {
            ArgumentNullException.ThrowIfNull(assetsDirectory);
            // The fallback order is the requested language, then English, then an empty document,
            // so Load returns a repository even when no file can be read.
            WikiDocument? document = TryLoadFile(assetsDirectory, languageTag)
                ?? TryLoadFile(assetsDirectory, "en")
                ?? new WikiDocument();
            return new WikiRepository(document);
        }

        private static WikiDocument? TryLoadFile(string assetsDirectory, string? languageTag)
        {
            if (string.IsNullOrWhiteSpace(languageTag)) return null;
            // The tag is lowercased when forming the file name, so "DE" reads wiki.de.json.
            string path = Path.Combine(assetsDirectory, "wiki." + languageTag.ToLowerInvariant() + ".json");
            if (!File.Exists(path)) return null;
            try
            {
                using FileStream stream = File.OpenRead(path);
                WikiDocument? document = JsonSerializer.Deserialize(stream, WikiJsonContext.Default.WikiDocument);
                // A file that parses but has no topics is treated as missing, so the caller falls
                // back just as it would for an absent file.
                return document is { Topics.Count: > 0 } ? document : null;
            }
            catch (Exception)
            {
                // A damaged encyclopedia file must never take the app down;
                // the caller falls back to another language or an empty Wiki.
                return null;
            }
        }
    }
}
