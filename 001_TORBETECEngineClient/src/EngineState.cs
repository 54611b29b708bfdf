namespace TORBETEC.Engine.Client;

/// <summary>Where the engine process stands; Stopped comes first, so a default status reads "Not running".</summary>
public enum EngineState
{
    Stopped,
    Starting,
    Ready,
    /// <summary>Running, but a heartbeat went unanswered for longer than the heartbeat timeout.</summary>
    Unresponsive,
    /// <summary>The process ended without being asked to.</summary>
    Exited,
}
