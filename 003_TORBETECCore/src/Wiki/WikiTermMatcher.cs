/*
 * Finds wiki topic terms in free text. The constructor stems each topic's title, id and match
 * terms into keys of space-joined word stems and remembers the longest phrase. FindMatches stems
 * the text's word runs the same way and, at each word, takes the longest run whose key names
 * exactly one topic that applies to the given key.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace TORBETEC.Core.Wiki;

/// <summary>Longest-match wiki terms. Phrases combine at most five words; acronyms match only in upper case.</summary>
public sealed class WikiTermMatcher
{
    public sealed record TermMatch(int StartIndex,int Length,string Text,string TopicId);
    private static readonly Regex Words=new(@"[\p{L}\p{M}\p{Nd}]+",RegexOptions.Compiled|RegexOptions.CultureInvariant);
    private readonly string _language;
    private sealed record Alias(string TopicId,bool CaseSensitive);
    private readonly Dictionary<string,List<Alias>> _aliases=new(StringComparer.Ordinal);
    private int _maxWords;
    private readonly Dictionary<string,WikiTopic> _topics=new(StringComparer.Ordinal);
    public WikiTermMatcher(IEnumerable<WikiTopic> topics,string language)
    { ArgumentNullException.ThrowIfNull(topics); _language=language.ToLowerInvariant(); foreach(WikiTopic topic in topics){ _topics[topic.Id]=topic; Add(topic.Title,topic.Id); if(!topic.Id.Contains('-')&&!string.Equals(topic.Id,topic.Title,StringComparison.OrdinalIgnoreCase)) Add(topic.Id,topic.Id); foreach(string term in topic.MatchTerms??[]) Add(term,topic.Id);} }
    private void Add(string phrase,string topicId)
    { MatchCollection collection=Words.Matches(phrase); if(collection.Count is 0 or>5) return; if(collection.Count==1&&collection[0].Length<4&&!IsAcronym(collection[0].Value)) return; string normalised=string.Join(' ',collection.Select(word=>Stem(word.Value))); if(!_aliases.TryGetValue(normalised,out List<Alias>? aliases)) _aliases[normalised]=aliases=[]; aliases.Add(new(topicId,collection.Count==1&&IsAcronym(phrase))); _maxWords=Math.Max(_maxWords,collection.Count); }
    public IReadOnlyList<TermMatch> FindMatches(string text,string? key=null)
    {
        if(string.IsNullOrEmpty(text)||_aliases.Count==0)return Array.Empty<TermMatch>(); MatchCollection collection=Words.Matches(text); var found=new List<TermMatch>();
        for(int offset=0;offset<collection.Count;){ TermMatch? match=null; int length=0;
            // Lengths are tried longest first. A length is skipped when other punctuation joins
            // its words, when its key is unknown, or when not exactly one topic applies. It is
            // also skipped when its only alias for that topic is an acronym and the text is not
            // all upper case.
            for(int candidate=Math.Min(_maxWords,collection.Count-offset);candidate>0;candidate--){ if(!HasPhraseSeparators(text,collection,offset,candidate))continue; string phrase=string.Join(' ',Enumerable.Range(offset,candidate).Select(index=>Stem(collection[index].Value))); if(!_aliases.TryGetValue(phrase,out List<Alias>? aliases))continue; string[] ids=aliases.Select(alias=>alias.TopicId).Distinct(StringComparer.Ordinal).Where(id=>_topics[id].AppliesTo(key)).ToArray(); if(ids.Length!=1)continue; string id=ids[0]; int start=collection[offset].Index,end=collection[offset+candidate-1].Index+collection[offset+candidate-1].Length; string matchedText=text[start..end]; if(!aliases.Any(alias=>alias.TopicId==id&&(!alias.CaseSensitive||matchedText==matchedText.ToUpperInvariant())))continue; match=new(start,end-start,matchedText,id); length=candidate;break; }
            // A miss advances one word, and a hit skips all of its words so that they are never
            // matched again.
            if(match!=null)found.Add(match); offset+=length==0?1:length;
        }
        return found;
    }
    private static bool IsAcronym(string value) => value.Length is >=2 and <=5 && value.Any(char.IsLetter) && value.All(character=>!char.IsLetter(character)||char.IsUpper(character));
    /// <summary>
    /// Only whitespace, '&amp;', '-', '/' and an en dash may sit between words, so "research &amp;
    /// development" can form a phrase but "research, development" cannot.
    /// </summary>
    private static bool HasPhraseSeparators(string text,MatchCollection words,int start,int length)
    { for(int index=start+1;index<start+length;index++) for(int position=words[index-1].Index+words[index-1].Length;position<words[index].Index;position++) if(!char.IsWhiteSpace(text[position])&&text[position] is not '&' and not '-' and not '/' and not '–') return false; return true; }
    private string Stem(string word)
    {
        string value=word.Normalize(NormalizationForm.FormKC).ToLowerInvariant().Replace('ş','ș').Replace('ţ','ț');
        string[] suffixes=["isierungen","isierung","izations","ization","isations","isation","izările","izarea","izării","izări","izare","izators","izator","izers","izer","izing","ized","izes","isers","iser","ising","ised","ises"];
        // At most one suffix is removed per word, and the removal must leave at least four
        // characters. A derivational ending returns at once, so "tokenizations" becomes "token"
        // without the language endings being tried.
        foreach(string suffix in suffixes) if(value.EndsWith(suffix,StringComparison.Ordinal)&&value.Length-suffix.Length>=4) return value[..^suffix.Length];
        suffixes=_language switch{ "de"=>["heiten","keiten","ungen","ung","en","e","s"], "ro"=>["urilor","ului","elor","ilor","uri","ele","ile","lor","ul","le","s"], _=>["ies","es","s"]};
        // The first fitting ending wins. English "ies" becomes "y", so "policies" gives "policy",
        // while "bus" keeps its "s".
        foreach(string suffix in suffixes) if(value.EndsWith(suffix,StringComparison.Ordinal)&&value.Length-suffix.Length>=4) return suffix=="ies"?value[..^suffix.Length]+"y":value[..^suffix.Length];
        return value;
    }
}
