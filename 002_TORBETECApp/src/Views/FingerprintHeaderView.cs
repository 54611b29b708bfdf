using TORBETEC.Core.Trace;

namespace TORBETEC.App.Views;

/// <summary>Header cell with a readable initial and a full tooltip, so intent does not rest on glyph detail.</summary>
public sealed record FingerprintHeaderView(TraceToken Token)
{
    /// <summary>
    /// Only the first UTF-16 char is taken, so a surrogate pair is split; an empty token shows a
    /// middle dot.
    /// </summary>
    public string Initial => string.IsNullOrEmpty(Token.Visible) ? "·" : Token.Visible[..1];
    public string Tooltip => $"position {Token.Position}: “{Token.Visible}” (id {Token.TokenId})";
}
