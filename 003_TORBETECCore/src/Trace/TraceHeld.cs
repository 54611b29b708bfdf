namespace TORBETEC.Core.Trace;

/// <summary>
/// One loaded cache of the model that was still held when the table was read.
/// </summary>
public sealed record TraceHeld
{
	/// <summary>Which checkpoint the cache holds.</summary>
	public string SnapshotId { get; init; } = string.Empty;

	/// <summary>Which training step the checkpoint was taken after.</summary>
	public int Step { get; init; }

	/// <summary>How many tokens the cache covers.</summary>
	public int TokenCount { get; init; }

	/// <summary>Where the checkpoint sits on disk.</summary>
	public string CheckpointDir { get; init; } = string.Empty;
}
