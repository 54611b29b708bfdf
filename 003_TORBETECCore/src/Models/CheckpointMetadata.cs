/*
 * Records for checkpoint activity-log entries and for history entries that pair checkpoint
 * metadata with a deleted flag.
 */
using System;
using TORBETEC.Core.Checkpoints;

namespace TORBETEC.Core.Models;

public sealed record CheckpointActivity
{
    /// <summary>
    /// Each new instance gets the current UTC time unless an initializer overrides it.
    /// </summary>
    public DateTimeOffset At { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public string OperationId { get; init; } = Guid.NewGuid().ToString("N");
    public string Checkpoint { get; init; } = "";
    public string Action { get; init; } = "";
    public string Status { get; init; } = "";
    public string JobId { get; init; } = "";
    public string RunId { get; init; } = "";
    public string Dataset { get; init; } = "";
    public string DatasetManifestHash { get; init; } = "";
    public string Output { get; init; } = "";
    public string Detail { get; init; } = "";
    public CheckpointInfo? Metadata { get; init; }
    public System.Text.Json.JsonElement? Configuration { get; init; }
}

public sealed record CheckpointHistoryEntry(CheckpointInfo Metadata, bool Deleted);
