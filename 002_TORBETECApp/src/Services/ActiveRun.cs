using System;
using System.Collections.Generic;
using System.Linq;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Metrics;
using TORBETEC.Core.Runs;

namespace TORBETEC.App.Services;

/// <summary>
/// One started training run as the app follows it: its config and output folder, the loss
/// history for the chart, the latest metrics and state, the checkpoints it wrote (newest first)
/// and how it ended. RunService applies the engine's events to it; pages only read it.
/// </summary>
public sealed class ActiveRun
{
    private IReadOnlyList<CheckpointInfo> checkpoints = Array.Empty<CheckpointInfo>();

    public ActiveRun(string runId, RunConfig config, string outputDirectory, int chartPointBudget)
    {
        RunId = runId;
        Config = config;
        OutputDirectory = outputDirectory;
        History = new MetricHistory(chartPointBudget);
    }

    /// <summary>The engine's job id for the run; events carry it.</summary>
    public string RunId { get; }
    public RunConfig Config { get; }
    public string OutputDirectory { get; }

    /// <summary>The loss curve, thinned to the chart point budget.</summary>
    public MetricHistory History { get; }

    /// <summary>What stopped the restore of a resumed run's logged history, if anything did.</summary>
    public MetricLogProblem? HistoryProblem { get; private set; }

    public RunMetricEvent? Latest { get; private set; }

    /// <summary>The engine's state name (preparing, prepared, running, validating, ...), or
    /// completed, cancelled or failed once the run ended.</summary>
    public string Phase { get; private set; } = "preparing";
    public string? PhaseMessage { get; private set; }

    /// <summary>The "prepared" state event: parameters, device, tokens per step.</summary>
    public RunStateEvent? Prepared { get; private set; }

    public RunResult? Result { get; private set; }
    public string? Failure { get; private set; }
    public bool IsFinished { get; private set; }
    public int OutOfMemoryEvents { get; private set; }

    /// <summary>The run's checkpoints, newest first.</summary>
    public IReadOnlyList<CheckpointInfo> Checkpoints => checkpoints;

    public void Apply(RunMetricEvent metric)
    {
        Latest = metric;
        History.Add(metric.ToPoint());
    }

    public void Apply(RunStateEvent state)
    {
        Phase = state.State;
        PhaseMessage = string.IsNullOrWhiteSpace(state.Message) ? null : state.Message;
        if (state.IsPrepared)
            Prepared = state;
    }

    public void Apply(RunOomEvent oom)
    {
        OutOfMemoryEvents++;
        PhaseMessage = string.IsNullOrWhiteSpace(oom.Message) ? PhaseMessage : oom.Message;
    }

    /// <summary>Adds a written checkpoint and drops the ones its save pruned (named by
    /// checkpoint id).</summary>
    public void Apply(CheckpointInfo checkpoint, IReadOnlyList<string> removed)
    {
        checkpoints = checkpoints
            .Where(c => !removed.Contains(c.CheckpointId, StringComparer.OrdinalIgnoreCase)
                && !string.Equals(c.Directory, checkpoint.Directory, StringComparison.OrdinalIgnoreCase))
            .Prepend(checkpoint)
            .ToArray();
    }

    public void Replace(IReadOnlyList<CheckpointInfo> listing) =>
        checkpoints = listing.OrderByDescending(c => c.Step).ToArray();

    public void Complete(RunResult result)
    {
        Result = result;
        Phase = "completed";
        PhaseMessage = null;
        IsFinished = true;
    }

    public void Cancel()
    {
        Phase = "cancelled";
        PhaseMessage = null;
        IsFinished = true;
    }

    public void Fail(string message)
    {
        Failure = message;
        Phase = "failed";
        IsFinished = true;
    }

    /// <summary>Seeds the history of a resumed run from its metrics log.</summary>
    public void RestoreHistory(MetricLogReadResult restored)
    {
        HistoryProblem = restored.Problem;
        foreach (var metric in restored.Events)
            Apply(metric);
    }
}
