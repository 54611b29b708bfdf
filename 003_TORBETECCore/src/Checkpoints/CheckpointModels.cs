namespace TORBETEC.Core.Checkpoints;

using System.Text.Json;

/// <summary>The contents of one checkpoint directory.</summary>
public sealed record CheckpointDetails
{
    /// <summary>Gets the checkpoint directory.</summary>
    public required string Directory { get; init; }

    /// <summary>Gets an identifier safe to display and search, usually the directory name.</summary>
    public required string CheckpointId { get; init; }

    /// <summary>Gets every file in the directory, weights first.</summary>
    public required IReadOnlyList<CheckpointFile> Files { get; init; } = [];

    /// <summary>Gets the combined size of the files shown.</summary>
    public required long SizeBytes { get; init; }

    /// <summary>Gets a value indicating whether the files required to resume training are all present.</summary>
    public required bool CanResume { get; init; }

    /// <summary>Gets the raw <c>trainer_state.json</c> contents, or an empty object when absent.</summary>
    public required JsonElement TrainerState { get; init; }

    /// <summary>Gets the training step recorded in the checkpoint, or zero when unknown.</summary>
    public int Step => TrainerState.ValueKind == JsonValueKind.Object
        && TrainerState.TryGetProperty("step", out var value)
        && value.TryGetInt32(out var result) ? result : 0;
}

/// <summary>The outcome of deleting one checkpoint directory.</summary>
public sealed record CheckpointDeletion
{
    /// <summary>Gets the directory that was targeted.</summary>
    public required string Directory { get; init; }

    /// <summary>Gets a value indicating whether it was removed.</summary>
    public required bool Deleted { get; init; } = false;

    /// <summary>Gets a user-facing explanation when nothing was deleted.</summary>
    public string? Reason { get; init; }
}

/// <summary>One-shot requests to open a checkpoint in another view.</summary>
/// <remarks>
/// One view records a request, the hosting page reads it once and decides which tab to switch to,
/// so neither view has to know about the other directly.
/// </remarks>
public sealed class CheckpointNavigation
{
    /// <summary>The most recent unconsumed request per destination, keyed by destination name.</summary>
    private readonly Dictionary<string, CheckpointInfo> _pending = [];

    /// <summary>Records a request to open a checkpoint in another view.</summary>
    /// <param name="destination">The destination name, for example <c>chat</c>.</param>
    /// <param name="checkpoint">The checkpoint to open.</param>
    public void Request(string destination, CheckpointInfo checkpoint)
    {
        // Only these two destinations are accepted, so Has and Take for any other name always find
        // nothing.
        if (destination is not ("sample" or "chat"))
        {
            throw new ArgumentException("Unsupported checkpoint destination.", nameof(destination));
        }

        // Validation runs before storing, so a rejected request leaves any earlier pending request
        // for that destination untouched.
        if (!checkpoint.CanSample)
        {
            // Refusing the checkpoint here means Take only hands out checkpoints that passed
            // CanSample when they were requested.
            throw new ArgumentException("Checkpoint and tokenizer paths are required.", nameof(checkpoint));
        }

        // A newer request replaces an unconsumed one for the same destination; requests for
        // different destinations are kept side by side, each until its own Take.
        _pending[destination] = checkpoint;
    }

    /// <summary>Gets a value indicating whether a request is waiting for <paramref name="destination"/>, without consuming it.</summary>
    /// <param name="destination">The destination name.</param>
    public bool Has(string destination) => _pending.ContainsKey(destination);

    /// <summary>Returns and clears the pending request for <paramref name="destination"/>, or null.</summary>
    /// <param name="destination">The destination name.</param>
    public CheckpointInfo? Take(string destination) => _pending.Remove(destination, out var checkpoint) ? checkpoint : null;
}
