using System.Collections.Generic;

namespace TORBETEC.Core.Data;

/// <summary>A registry directory whose tokenizer.json could not be read, named rather than dropped.</summary>
public sealed record BrokenEntry
{
	/// <summary>The directory that failed to load.</summary>
	public string Directory { get; init; } = string.Empty;

	/// <summary>What went wrong, phrased for the user.</summary>
	public string Reason { get; init; } = string.Empty;
}

/// <summary>The tokenizers a registry holds, plus any directory whose metadata could not be read.</summary>
public sealed record TokenizerListing
{
	/// <summary>The tokenizers that loaded, in ascending id order.</summary>
	public IReadOnlyList<TokenizerInfo> Tokenizers { get; init; } = [];

	/// <summary>The directories that failed; never a thrown error, which would hide the others.</summary>
	public IReadOnlyList<BrokenEntry> Broken { get; init; } = [];
}

/// <summary>What <c>torbetec tokenizers info</c> reports: one loaded tokenizer and its directory.</summary>
public sealed record TokenizerInspection
{
	/// <summary>The loaded tokenizer.</summary>
	public TokenizerInfo Tokenizer { get; init; } = new();

	/// <summary>The directory it was read from.</summary>
	public string Directory { get; init; } = string.Empty;
}
