namespace TORBETEC.Core.Data;

/// <summary>One token as <c>torbetec tokenize</c> reports it: its id, what it reads as, and where it sits.</summary>
/// <param name="Id">The token's id in the tokenizer's vocabulary.</param>
/// <param name="Piece">The characters it stands for.</param>
/// <param name="Token">The verbatim on-disk entry, which for a byte token is the form <c>&lt;0x1F&gt;</c>.</param>
/// <param name="Start">The offset the span starts at.</param>
/// <param name="End">The exclusive end offset. Equal to <see cref="Start" /> for a byte token reported on its own, whose <see cref="Piece" /> is therefore empty.</param>
public readonly record struct TokenView(int Id, string Piece, string Token, int Start, int End)
{
	/// <summary>True when the token is a single byte of a multi-byte character rather than a whole character.</summary>
	public bool IsPartial
	{
		// An empty span marks a lone byte token, so Start 4 and End 4 give true with an empty
		// Piece. Any token whose span has width is whole.
		get => this.Start == this.End;
	}
}
