using TORBETEC.Engine.Client.Protocol;

namespace TORBETEC.Engine.Client;

/// <summary>
/// Tells which engine events belong to the call currently under way, from the moment the call
/// begins until the moment the job ends.
/// </summary>
/// <remarks>
/// The <c>job.started</c> event for this scope's method binds the job id while the call is
/// still starting; later events count only when they carry that id and, if they name a method,
/// this scope's method.
/// </remarks>
public sealed class JobEventScope
{
    private readonly string _method;
    /// <summary>
    /// Each Begin bumps this, so a reply from an older call can be told apart and ignored.
    /// </summary>
    private long _generation;
    private string _jobId;
    /// <summary>
    /// True from Begin until an id is bound or the call is abandoned; IsActive covers this window
    /// with no id yet.
    /// </summary>
    private bool _starting;

    public JobEventScope(string method)
    {
        _method = method;
    }

    public bool IsActive => _starting || _jobId is not null;

    public string JobId => _jobId;

    /// <summary>Starts a new call and returns its generation.</summary>
    public long Begin()
    {
        _jobId = null;
        _starting = true;
        return ++_generation;
    }

    /// <summary>
    /// Binds the id the call returned, unless a newer call has begun; true when the scope holds that id.
    /// </summary>
    public bool Bind(long generation, string jobId)
    {
        // A reply from a superseded call must not bind its id to the newer call.
        if (generation != _generation)
        {
            return false;
        }

        // job.started may already have bound an id; a second bind does not overwrite it, and the
        // return says whether the ids agree.
        if (_starting)
        {
            _jobId = jobId;
            _starting = false;
        }

        return _jobId == jobId;
    }

    /// <summary>Ends the call of that generation without a job.</summary>
    public void Abandon(long generation)
    {
        // A failed older call cannot end a newer one.
        if (generation == _generation)
        {
            _jobId = null;
            _starting = false;
        }
    }

    /// <summary>Whether the event belongs to this scope's job; a terminal event closes the scope.</summary>
    public bool Accept(EngineEvent value)
    {
        // Read only when present; an event without a method field is filtered on the job id alone.
        var method = value.Params.TryGetProperty("method", out var element) ? element.GetString() : null;

        if (value.Method == "job.started")
        {
            // Binds only while starting and only for this scope's method, so another tab's job
            // does not capture the scope.
            if (_starting && method == _method && value.JobId is { Length: > 0 } jobId)
            {
                _jobId = jobId;
                _starting = false;
            }
            // job.started itself is never passed on, even when it binds the id.
            return false;
        }

        if (_jobId is null || value.JobId != _jobId || (method is not null && method != _method))
        {
            return false;
        }

        // The scope closes on the terminal event, and that event is still passed on.
        if (value.Method is "job.completed" or "job.failed" or "job.cancelled")
        {
            _jobId = null;
            _starting = false;
        }

        return true;
    }
}
