using System;

namespace TORBETEC.Engine.Client;

/// <summary>
/// A long-running engine operation, named for a person and tagged with the part of the
/// application that owns it.
/// </summary>
/// <remarks>
/// An empty <see cref="JobId"/> marks a job whose start call is still in flight.
/// </remarks>
public sealed record EngineJob(string JobId, string Method, string Label, string OwnerTag, DateTimeOffset StartedAt)
{
    /// <summary>How long the job has been running.</summary>
    public TimeSpan Elapsed => DateTimeOffset.UtcNow - StartedAt;

    /// <summary>Whether the engine has not yet returned the job's id.</summary>
    public bool IsPending => JobId.Length == 0;
}
