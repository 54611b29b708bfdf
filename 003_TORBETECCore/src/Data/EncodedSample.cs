using System.Text.Json.Serialization;

namespace TORBETEC.Core.Data;

/// <summary>
/// One document encoded through the selected tokeniser, with a preview cap applied.
/// The <c>*Count</c> properties reflect the full encoding; <c>Ids</c> …
/// <c>Offsets</c> hold only the first <c>Returned</c> rows. Because the preview
/// keeps a prefix, the pieces of that prefix concatenate to the prefix of the
/// cleaned input, which is what lets <see cref="RoundtripOk"/> speak about it.
/// </summary>
public sealed record EncodedSample
{
    public TokenizerInfo? Tokenizer { get; init; }
    public int Count { get; init; }
    public int Returned { get; init; }
    public IReadOnlyList<int> Ids { get; init; } = [];
    public IReadOnlyList<string> Pieces { get; init; } = [];
    public IReadOnlyList<string> Tokens { get; init; } = [];
    public IReadOnlyList<IReadOnlyList<int>> Offsets { get; init; } = [];
    public int Characters { get; init; }
    public double CharactersPerToken { get; init; }

    /// <summary>
    /// The pieces reconstruct the cleaned prefix exactly. A SentencePiece
    /// tokeniser surfaces its word-start marker as a visible glyph, which breaks
    /// that equality by design; read <see cref="PiecesReconstructInput"/> there.
    /// </summary>
    public bool RoundtripOk { get; init; }
    public bool PiecesReconstructInput { get; init; }

    /// <summary>One structured row per id, assembled once for the UI.</summary>
    [JsonIgnore]
    public IReadOnlyList<TokenView> Views
    {
        get
        {
            // Rows stop at the shortest of the three lists, so a length mismatch drops trailing
            // entries instead of throwing.
            var n = Math.Min(Ids.Count, Math.Min(Pieces.Count, Tokens.Count));
            var rows = new List<TokenView>(n);
            for (var i = 0; i < n; i++)
            {
                // An offset row that is absent or does not hold exactly two values becomes the
                // span 0..0 rather than an error.
                var span = i < Offsets.Count ? Offsets[i] : null;
                var start = span is { Count: 2 } ? span[0] : 0;
                var end = span is { Count: 2 } ? span[1] : 0;
                rows.Add(new TokenView(Ids[i], Pieces[i], Tokens[i], start, end));
            }
            return rows;
        }
    }

    /// <summary>
    /// Derived from Count and Returned and never serialized, so it cannot disagree with them. For
    /// example, Count 600 with Returned 512 is truncated.
    /// </summary>
    [JsonIgnore]
    public bool IsTruncated => Returned < Count;
}
