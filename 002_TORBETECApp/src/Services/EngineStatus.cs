using TORBETEC.Engine.Client;

namespace TORBETEC.App.Services;

/// <summary>
/// Everything the shell knows about the engine, gathered into one value that is replaced
/// wholesale when anything changes. Equality covers every stored field, so any change
/// produces a different state from the one held before.
/// </summary>
public sealed record EngineStatus
{
    /// <summary>
    /// Every field takes its default, so State holds the enum's default value. One shared instance
    /// is enough because the record cannot be changed after creation.
    /// </summary>
    public static readonly EngineStatus NotStarted = new();

    public EngineState State { get; init; }

    /// Why the engine stopped, shown alongside the Stopped headline when present.
    public string? Message { get; init; }

    public string? PythonPath { get; init; }
    public PythonSource? PythonSource { get; init; }
    public string? PythonVersion { get; init; }
    public string? EngineVersion { get; init; }
    public bool TorchPresent { get; init; }
    public int? ProcessId { get; init; }
    public TimeSpan? RoundTrip { get; init; }

    /// <summary>
    /// Unresponsive still counts as running, matching its "Running but not answering" headline.
    /// </summary>
    public bool IsRunning => State is EngineState.Ready or EngineState.Unresponsive;

    /// <summary>
    /// In the Ready text a null version shows as empty text. Any state not listed falls back to its
    /// enum name.
    /// </summary>
    public string Headline => State switch
    {
        EngineState.Stopped => "Not running",
        EngineState.Starting => "Starting",
        EngineState.Ready => $"Ready - Python {PythonVersion}, engine {EngineVersion}",
        EngineState.Unresponsive => "Running but not answering",
        EngineState.Exited => Message is null ? "Stopped" : $"Stopped - {Message}",
        _ => State.ToString()
    };
}
