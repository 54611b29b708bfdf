namespace TORBETEC.Core.Checkpoints;

/// <summary>
/// The values the Python side's <c>training_metadata.json::checkpoints[*].reason</c> can actually carry.
/// Kept as strings in <see cref="CheckpointInfo.Reason"/> so a new value Python emits is never silently
/// dropped; these constants are for surface code that wants to speak nicely about the few known ones.
/// </summary>
public static class CheckpointReason
{
    /// <summary>Saved on the checkpoint interval during training.</summary>
    public const string Interval = "interval";
    /// <summary>Saved when the run reached its configured number of steps.</summary>
    public const string Completed = "completed";
    /// <summary>Saved when the run was stopped before completion.</summary>
    public const string Cancelled = "cancelled";

    /// <summary>
    /// Friendly sentence fragment for <paramref name="reason"/>. Falls back to the raw value for unknown reasons.
    /// </summary>
    public static string Describe(string reason) => reason switch
    {
        Interval => "on the checkpoint interval",
        Completed => "at the end of the run",
        Cancelled => "when the run was stopped",
        _ => reason,
    };
}
