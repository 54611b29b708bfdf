namespace TORBETEC.App.Services;

/// <summary>One engine event applied to a run: the run and the event's method
/// ("engine.gone" when the engine process died under it).</summary>
public sealed record RunChange(ActiveRun Run, string Method)
{
    /// <summary>True for the events that end a run.</summary>
    public bool IsTerminal => Method is "job.completed" or "job.cancelled" or "job.failed" or "engine.gone";
}
