/*
 * Holds per-step training figures; ValLoss is nullable, so a step may carry no validation loss,
 * and VramBytes is a long byte count.
 */
namespace TORBETEC.Core.Metrics;

/// <summary>One row of a run's metrics log.</summary>
public readonly record struct MetricPoint
{
    public int Step { get; init; }
    public double ElapsedSeconds { get; init; }
    public double TrainLoss { get; init; }
    public double? ValLoss { get; init; }
    public double LearningRate { get; init; }
    public double GradNorm { get; init; }
    public double TokensPerSecond { get; init; }
    public double Mfu { get; init; }
    public long VramBytes { get; init; }
}
