using System;
using System.Collections.Generic;

namespace TORBETEC.Engine.Client;

/// <summary>
/// What the client needs to find and start the engine.
/// </summary>
/// <remarks>
/// The lifetime and sizing values have defaults, so a caller adjusts one only when it has
/// measured a reason to.
/// </remarks>
public sealed record EngineOptions
{
    /// <summary>The interpreter that runs the engine.</summary>
    public required string PythonExecutable { get; init; }

    /// <summary>The directory holding the engine's Python package.</summary>
    public required string EngineRoot { get; init; }

    /// <summary>Extra variables for the engine's process environment.</summary>
    public IReadOnlyDictionary<string, string> EnvironmentVariables { get; init; }

    /// <summary>
    /// Defaults to 30 seconds; the value is carried here and acted on by the client that reads it.
    /// </summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Longer than the 10-second heartbeat interval, so one late beat fits inside the timeout.
    /// </summary>
    public TimeSpan HeartbeatTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Given in seconds as a double rather than a TimeSpan; 0.1 means ten events a second at most.
    /// </summary>
    public double EventIntervalSeconds { get; init; } = 0.1;

    /// <summary>
    /// Counts standard-error lines, not bytes.
    /// </summary>
    public int StandardErrorLineBudget { get; init; } = 200;

    public string LogDirectory { get; init; }

    /// <summary>
    /// Defaults to 20 seconds.
    /// </summary>
    public TimeSpan ShutdownGrace { get; init; } = TimeSpan.FromSeconds(20);
}
