namespace TORBETEC.Core.Checkpoints;

/// <summary>An on-disk file inside a checkpoint folder, for the detail page's Files listing.</summary>
public sealed record CheckpointFile
{
    /// <summary>File name relative to the checkpoint folder.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>File size in bytes.</summary>
    public long SizeBytes { get; init; }
}
