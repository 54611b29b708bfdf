/*
 * Builds the link that takes a reader from the app to the Wiki's contribution form, and computes
 * the content revision that the link carries. ContentRevision hashes the Wiki JSON into 64
 * lowercase hex characters, which is exactly the form that Create's revision check accepts, so the
 * revision passed to Create would normally come from ContentRevision.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TORBETEC.Core.Wiki
{
    public static class WikiContributionLink
    {
        public static string ContentRevision(string json)
        {
            // Normalise only line endings: the Wiki and app inspect the same
            // content, while schema/version semantics cannot be reformatted.
            string normalised = json.TrimStart('\uFEFF')
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n');
            // CRLF is replaced before any lone CR, so "a\r\nb" becomes "a\nb" and not "a\n\nb"; a
            // file saved with either kind of line ending therefore gives the same hash.
            byte[] bytes = Encoding.UTF8.GetBytes(normalised);
            return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        }

        public static Uri Create(
            string language,
            string appVersion,
            string revision,
            string topic,
            string kind)
        {
            if (language is not ("de" or "en" or "ro"))
                throw new ArgumentException("Unsupported language.", nameof(language));
            // \A and \z anchor the whole string, so even a trailing newline fails. "1.2.3" and
            // "10.0.1-beta.2" pass, while "1.2" fails.
            if (!Regex.IsMatch(appVersion,
                    @"\A\d{1,3}\.\d{1,3}\.\d{1,3}(?:-[a-zA-Z0-9.-]{1,40})?\z"))
                throw new ArgumentException("Invalid app version.", nameof(appVersion));
            if (!Regex.IsMatch(revision, @"\A[0-9a-f]{64}\z"))
                throw new ArgumentException("Invalid Wiki revision.", nameof(revision));
            if (kind is not ("correction" or "unclear" or "new"))
                throw new ArgumentException("Invalid contribution type.", nameof(kind));
            // An empty topic is allowed only for a "new" contribution. Any other kind, or any
            // non-empty topic, must match the slug pattern.
            if (kind != "new" || topic.Length > 0)
            {
                if (!Regex.IsMatch(topic, @"\A[a-z0-9][a-z0-9-]{0,95}\z"))
                    throw new ArgumentException("Invalid topic.", nameof(topic));
            }

            var values = new[]
            {
                ("source", "app"),
                ("appVersion", appVersion),
                ("wikiRevision", revision),
                ("topic", topic),
                ("kind", kind)
            };
            // The parameters always appear in this fixed order, and both names and values are
            // percent-escaped. The query comes after the '#', so it travels in the URI fragment.
            string query = string.Join("&", values.Select(value =>
                Uri.EscapeDataString(value.Item1) +
                "=" + Uri.EscapeDataString(value.Item2)));
            return new Uri(
                "https://www.wiki-portal.example/" + language + "/wiki/#contribute?" + query);
        }
    }
}
