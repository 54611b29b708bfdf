using System.Text.Json.Serialization;
using TORBETEC.Core.Sampling;

namespace TORBETEC.Core.Trace;

/// <summary>
/// One short piece of text tokenised, one forward pass through the model, and what
/// every block did to the tokens during that pass. This is the raw material for drawing
/// the tokens flowing through the model.
/// </summary>
public sealed record TraceSnapshot
{
	/// <summary>Which captured pass this is.</summary>
	public string SnapshotId { get; init; } = string.Empty;

	/// <summary>The text the snapshot was taken from.</summary>
	public string Text { get; init; } = string.Empty;

	/// <summary>The tokens in order, each with its id and its text.</summary>
	public IReadOnlyList<TraceToken> Tokens { get; init; } = Array.Empty<TraceToken>();

	/// <summary>How many tokens the pass covered.</summary>
	public int TokenCount { get; init; }

	/// <summary>True when the start of the text was dropped to fit.</summary>
	public bool Truncated { get; init; }

	/// <summary>What each block changed from its input. One entry per block.</summary>
	public IReadOnlyList<TraceLayerOverview> Layers { get; init; } = Array.Empty<TraceLayerOverview>();

	/// <summary>How many blocks the pass went through.</summary>
	public int LayerCount { get; init; }

	/// <summary>How many attention heads each block has.</summary>
	public int NHead { get; init; }

	/// <summary>How many numbers each token becomes as it passes through.</summary>
	public int NEmbd { get; init; }

	/// <summary>Which training step's weights the pass used.</summary>
	public int Step { get; init; }

	/// <summary>The number format the model computed in.</summary>
	public string Dtype { get; init; } = string.Empty;

	/// <summary>Where the model is held.</summary>
	public string Device { get; init; } = string.Empty;

	/// <summary>Bytes the held model occupies.</summary>
	public long HeldBytes { get; init; }

	/// <summary>Size and heritage of the model.</summary>
	public LoadedModelInfo Model { get; init; }

	/// <summary>Every cache of the model that was still loaded when this was read.</summary>
	public IReadOnlyList<TraceHeld> Held { get; init; } = Array.Empty<TraceHeld>();

	/// <summary>How much memory the held model occupies, in KB or MB.</summary>
	[JsonIgnore]
	public string HeldLabel => HeldBytes < 1024L * 1024L ? $"{HeldBytes / 1024.0:0} KB"
		: $"{HeldBytes / (1024.0 * 1024.0):0.#} MB";

	/// <summary>What was run and against which weights, in one line.</summary>
	[JsonIgnore]
	public string Summary => $"{TokenCount} tokens through {LayerCount} block(s) of {NEmbd} numbers, "
		+ $"{NHead} attention head(s) each, from step {Step:N0}"
		+ (Truncated ? ". The start of the text was dropped to fit." : ".");
}

/// <summary>One token of the traced text, with where it was and the id it was fed in as.</summary>
public sealed record TraceToken
{
	/// <summary>Position in the sequence, starting at zero.</summary>
	public int Position { get; init; }

	/// <summary>The token's id.</summary>
	public int TokenId { get; init; }

	/// <summary>The token's text, spaces shown as written.</summary>
	public string Text { get; init; } = string.Empty;

	/// <summary>The text with whitespace made visible, for displaying on its own line.</summary>
	[JsonIgnore]
	public string Visible => Text.Replace(" ", "␣").Replace("\n", "↵").Replace("\t", "⇥")
		.Replace("\r", string.Empty) is { Length: > 0 } visible ? visible : "·";
}

/// <summary>What one block did to the tokens as they passed through it.</summary>
public sealed record TraceLayerOverview
{
	/// <summary>Block number, starting at zero.</summary>
	public int Index { get; init; }

	/// <summary>Size of the activations entering the block, one figure per position.</summary>
	public IReadOnlyList<double> BeforeNorm { get; init; } = Array.Empty<double>();

	/// <summary>Size of the activations leaving the block, one figure per position.</summary>
	public IReadOnlyList<double> AfterNorm { get; init; } = Array.Empty<double>();

	/// <summary>Size of what the block added, one figure per position.</summary>
	public IReadOnlyList<double> ChangeNorm { get; init; } = Array.Empty<double>();

	/// <summary>The attention half's share of the change, one figure per position.</summary>
	public IReadOnlyList<double> AttentionShare { get; init; } = Array.Empty<double>();

	/// <summary>The feed-forward half's share of the change, one figure per position.</summary>
	public IReadOnlyList<double> MlpShare { get; init; } = Array.Empty<double>();

	/// <summary>What this block changed, relative to the size of its input.</summary>
	public IReadOnlyList<double> RelativeChange { get; init; } = Array.Empty<double>();

	/// <summary>How different this token is from its neighbours, one figure per position.</summary>
	public IReadOnlyList<double> NeighbourChange { get; init; } = Array.Empty<double>();

	/// <summary>What this block changed at one position, relative to its input.</summary>
	public double ChangeAt(int position) =>
		position >= 0 && position < RelativeChange.Count ? RelativeChange[position] : 0.0;

	/// <summary>One figure for one signal at one token.</summary>
	public double SignalAt(TraceSignalKind kind, int position)
	{
		// Any kind that Signal does not match by name, including RelativeChange itself, reads the
		// relative change list.
		var signal = Signal(kind);
		// A negative or too-large position gives 0.0 instead of throwing, the same rule ChangeAt
		// keeps. Callers can therefore walk every token position even when one signal list is
		// shorter than the token list, and the missing figures read as no change.
		return position >= 0 && position < signal.Count ? signal[position] : 0.0;
	}

	/// <summary>The same kind answered for every token at once.</summary>
	public IReadOnlyList<double> Signal(TraceSignalKind kind) => kind switch
	{
		TraceSignalKind.NeighbourChange => NeighbourChange,
		TraceSignalKind.AttentionShare => AttentionShare,
		TraceSignalKind.MlpShare => MlpShare,
		_ => RelativeChange,
	};

	/// <summary>Which half did more at this token: "attention", "feed-forward", or "neither".</summary>
	public string BusierHalfAt(int position)
	{
		// A position outside either list reads as 0.0, so lists of different lengths still
		// compare. With AttentionShare holding 3 figures and MlpShare 5, position 4 can only come
		// out "feed-forward" or "neither".
		var attention = position >= 0 && position < AttentionShare.Count ? AttentionShare[position] : 0.0;
		var mlp = position >= 0 && position < MlpShare.Count ? MlpShare[position] : 0.0;
		// When neither share is above zero, including when this position is missing from both
		// lists, no half is named. A negative share counts the same as zero in this test.
		if (attention <= 0.0 && mlp <= 0.0)
			return "neither";
		// A tie goes to attention, so shares of 0.5 and 0.5 read "attention"; only a strictly
		// larger feed-forward share names it. Past the test above, one positive share always beats
		// a zero or negative one.
		return attention >= mlp ? "attention" : "feed-forward";
	}
}
