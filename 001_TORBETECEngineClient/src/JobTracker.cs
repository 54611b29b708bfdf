using System;
using System.Collections.Generic;
using System.Threading;
using TORBETEC.Engine.Client.Protocol;

namespace TORBETEC.Engine.Client;

/// <summary>
/// Which job the single engine worker is running, so the application can say so.
/// </summary>
/// <remarks>
/// <para>
/// Event delivery runs on the client's reader task while a tab's cancel button runs on its UI
/// thread, so this type locks. The job must be observable while the start call is still in
/// flight, hence <see cref="Starting"/> and <see cref="Started"/>.
/// </para>
/// </remarks>
public sealed class JobTracker
{
    /// <summary>
    /// Sixteen finished ids are kept; a seventeenth pushes out the oldest.
    /// </summary>
    private const int RememberedFinished = 16;

    private readonly Lock _gate = new();
    private readonly Queue<string> _finished = new();
    /// <summary>
    /// Mirrors the queue so lookups stay constant time; both collections change only under the
    /// lock.
    /// </summary>
    private readonly HashSet<string> _finishedSet = new(StringComparer.Ordinal);
    private EngineJob _current;

    /// <summary>The job under way, or <c>null</c>.</summary>
    public EngineJob Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    /// <summary>
    /// Takes the lock through Current, so the answer can be stale by the time the caller acts on
    /// it.
    /// </summary>
    public bool IsBusy => Current is not null;

    /// <summary>Raised with the new current job, or <c>null</c> when none is running.</summary>
    public event EventHandler<EngineJob> Changed;

    /// <summary>
    /// Records the id the start call returned. A job that already finished is not taken up
    /// again; a pending entry for it is dropped.
    /// </summary>
    public EngineJob Started(string jobId, string method, string ownerTag = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        EngineJob job;
        var droppedPending = false;
        lock (_gate)
        {
            // A terminal event can arrive before the start call returns; taking up the id then
            // would leave a finished job shown as running.
            if (_finishedSet.Contains(jobId))
            {
                droppedPending = _current is { IsPending: true };
                if (droppedPending)
                {
                    _current = null;
                }
                job = null;
            }
            else
            {
                // A pending entry keeps its start time and owner, so elapsed time counts from the
                // click and the owner does not switch to the method's default.
                var pending = _current is { IsPending: true } ? _current : null;
                var startedAt = pending is not null ? pending.StartedAt : DateTimeOffset.UtcNow;
                var owner = pending is not null ? pending.OwnerTag : ownerTag ?? JobLabels.OwnerOf(method);
                job = new EngineJob(jobId, method, JobLabels.LabelFor(method), owner, startedAt);
                _current = job;
            }
        }

        // Raised outside the lock so a handler that reads Current cannot deadlock; when nothing
        // changed, no event is raised.
        if (job is not null || droppedPending)
        {
            Changed?.Invoke(this, job);
        }
        return job;
    }

    /// <summary>
    /// Records a start call before its id is known; returns <c>null</c> when a job is already under way.
    /// </summary>
    public EngineJob Starting(string method, string ownerTag = null)
    {
        EngineJob job;
        lock (_gate)
        {
            // Only one job at a time; a second start is refused here rather than queued.
            if (_current is not null)
            {
                return null;
            }
            job = new EngineJob(string.Empty, method, JobLabels.LabelFor(method), ownerTag ?? JobLabels.OwnerOf(method), DateTimeOffset.UtcNow);
            _current = job;
        }

        Changed?.Invoke(this, job);
        return job;
    }

    /// <summary>Drops a pending job whose start call failed.</summary>
    public bool Abandoned()
    {
        lock (_gate)
        {
            if (_current is not { IsPending: true })
            {
                return false;
            }
            _current = null;
        }

        Changed?.Invoke(this, null);
        return true;
    }

    /// <summary>Clears the current job when the engine reports that it ended.</summary>
    public bool Observe(EngineEvent engineEvent)
    {
        if (!IsTerminal(engineEvent.Method))
        {
            return false;
        }
        var jobId = engineEvent.JobId;
        // A terminal event with no id cannot match any job and is not remembered.
        if (string.IsNullOrEmpty(jobId))
        {
            return false;
        }

        lock (_gate)
        {
            // Remembered even when it matches no current job, so a later Started for the same id
            // is refused.
            Remember(jobId);
            if (_current?.JobId != jobId)
            {
                return false;
            }
            _current = null;
        }

        Changed?.Invoke(this, null);
        return true;
    }

    /// <summary>Forgets the current job, whatever its state.</summary>
    public bool Cleared()
    {
        lock (_gate)
        {
            if (_current is null)
            {
                return false;
            }
            // A pending entry has an empty id, which must not go into the finished set.
            if (!_current.IsPending)
            {
                Remember(_current.JobId);
            }
            _current = null;
        }

        Changed?.Invoke(this, null);
        return true;
    }

    private void Remember(string jobId)
    {
        // Add returns false for a duplicate, so the queue never holds the same id twice.
        if (!_finishedSet.Add(jobId))
        {
            return;
        }
        _finished.Enqueue(jobId);
        while (_finished.Count > RememberedFinished)
        {
            _finishedSet.Remove(_finished.Dequeue());
        }
    }

    private static bool IsTerminal(string method) =>
        method is "job.completed" or "job.failed" or "job.cancelled";
}
