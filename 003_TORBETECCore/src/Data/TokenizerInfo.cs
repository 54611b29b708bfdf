using System.Text.Json.Serialization;

namespace TORBETEC.Core.Data;

/// <summary>Metadata for one tokenizer. Survives JSON round-trip, so nothing it holds may be behaviour.</summary>
public sealed record TokenizerInfo
{
	/// <summary>The tokenizer's stable identifier, which is what consumers record against a corpus.</summary>
	public string TokenizerId { get; init; } = string.Empty;

	/// <summary>How ids are produced and decoded.</summary>
	public TokenizerKind Kind { get; init; }

	/// <summary>The number of entries in the vocabulary.</summary>
	public int VocabSize { get; init; }

	/// <summary>The human-facing name, or empty when none was given.</summary>
	public string? Name { get; init; } = string.Empty;

	/// <summary>The end-of-text marker's id, or null when vocab.json records none.</summary>
	public int? EotId { get; init; }

	/// <summary>The unknown piece's id, or null when vocab.json records none.</summary>
	public int? UnkId { get; init; }

	/// <summary>Creation time as UTC ISO 8601, which keeps it sortable as text.</summary>
	public string CreatedUtc { get; init; } = string.Empty;

	/// <summary>The number of characters the vocabulary was trained on.</summary>
	public long TrainedOnCharacters { get; init; }

	/// <summary>The on-disk element type of an encoded corpus: uint16 or uint32.</summary>
	public string Dtype { get; init; } = "uint16";

	/// <summary>The tokenizer's directory.</summary>
	public string Directory { get; init; } = string.Empty;

	/// <summary>How a person sees the tokenizer: its name when it has one, otherwise its id.</summary>
	[JsonIgnore]
	public string DisplayName
	{
		// A whitespace-only Name counts as absent, so the id shows instead.
		get => string.IsNullOrWhiteSpace(this.Name) ? this.TokenizerId : this.Name;
	}

	/// <summary>Whether a corpus must be encoded locally; false only for the hosted GPT-2.</summary>
	[JsonIgnore]
	public bool IsTrainedLocally
	{
		// Any kind other than Gpt2, including one added later, counts as trained locally.
		get => this.Kind != TokenizerKind.Gpt2;
	}

	/// <summary>The bytes one encoded token occupies on disk, which follows from <see cref="Dtype" />.</summary>
	[JsonIgnore]
	public int BytesPerToken
	{
		// Only the exact lowercase text "uint32" gives 4 bytes; any other Dtype gives 2.
		get => this.Dtype == "uint32" ? 4 : 2;
	}

	/// <summary>One line describing the tokenizer for CLI output.</summary>
	[JsonIgnore]
	public string Summary
	{
		// Every kind other than Char and Gpt2 falls to the byte-level BPE line. N0 groups digits
		// by the current culture, so 50257 reads as "50,257" under en-US, while Char prints the
		// bare count.
		get => this.Kind switch
		{
			TokenizerKind.Char => $"{this.VocabSize} characters",
			TokenizerKind.Gpt2 => $"GPT-2, {this.VocabSize:N0} tokens",
			_ => $"{this.VocabSize:N0} tokens, byte-level BPE",
		};
	}
}
