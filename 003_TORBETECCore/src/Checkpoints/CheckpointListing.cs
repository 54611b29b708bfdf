using System.Collections.Generic;
using System.Linq;

namespace TORBETEC.Core.Checkpoints;

/// <summary>Result of a two-level scan: any number of runs, each optionally holding checkpoints.</summary>
public sealed record CheckpointListing
{
    /// <summary>Resolved <c>trainer.output_dir</c>.</summary>
    public string OutputDir { get; init; } = string.Empty;

    /// <summary>Root directory of the scan.</summary>
    public string Root { get; init; } = string.Empty;

    /// <summary>Number of checkpoints across all runs.</summary>
    public int Count { get; init; }

    /// <summary>Total on-disk size across all checkpoints.</summary>
    public long TotalBytes { get; init; }

    /// <summary>The checkpoints themselves.</summary>
    public IReadOnlyList<CheckpointInfo> Checkpoints { get; init; } = System.Array.Empty<CheckpointInfo>();

    /// <summary>First checkpoint carrying optimizer + trainer state, or null if none. Drives "Continue" actions.</summary>
    public CheckpointInfo? Resumable => Checkpoints.FirstOrDefault(c => c.CanResume);

    /// <summary>Best checkpoint by <see cref="CheckpointInfo.ValLoss"/> (ascending). Selection key for <c>--auto-best</c>.</summary>
    public CheckpointInfo? Best => Checkpoints
        .Where(c => c.ValLoss is not null)
        .OrderBy(c => c.ValLoss)
        .FirstOrDefault();
}
