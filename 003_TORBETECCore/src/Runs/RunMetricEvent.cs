using TORBETEC.Core.Metrics;

namespace TORBETEC.Core.Runs;

/// <summary>
/// One point of a training run's performance telemetry — a snapshot, taken at a log boundary, of where
/// a run is and how fast it is going.
///
/// Measurements that the hardware or the run framework may not supply are nullable, and null means
/// "not reported" rather than zero.
/// </summary>
public sealed record RunMetricEvent
{
    /// <summary>The run this telemetry came from.</summary>
    public string RunId { get; init; } = string.Empty;

    /// <summary>1-based optimisation step this snapshot was taken at.</summary>
    public int Step { get; init; }

    /// <summary>How many optimisation steps the schedule runs for; zero or less when unknown.</summary>
    public int MaxSteps { get; init; }

    /// <summary>Smoothed training loss; null when there were no loss values since the last log.</summary>
    public double? TrainLoss { get; init; }

    /// <summary>Validation loss, present only on log boundaries that carry an evaluation.</summary>
    public double? ValLoss { get; init; }

    /// <summary>Best (lowest) validation loss seen so far in the run — the early-stopping signal.</summary>
    public double? BestValLoss { get; init; }

    /// <summary>Learning rate in effect at this snapshot.</summary>
    public double LearningRate { get; init; }

    /// <summary>Pre-clip global gradient norm; null when the trainer doesn't report it.</summary>
    public double? GradNorm { get; init; }

    /// <summary>Tokens ingested per second over the most recent logging window.</summary>
    public double TokensPerSecond { get; init; }

    /// <summary>Achieved model FLOP/s over the most recent logging window, in TFLOPS.</summary>
    public double AchievedTflops { get; init; }

    /// <summary>
    /// Peak matmul TFLOPS the active GPU is rated for, or null when it isn't known.
    /// </summary>
    public double? PeakTflops { get; init; }

    /// <summary>
    /// <c>AchievedTflops</c> as a percentage of <c>PeakTflops</c> — the MFU read point — or null when
    /// there's no peak to compare against.
    /// </summary>
    public double? Utilisation { get; init; }

    /// <summary>Live VRAM in use at this snapshot, in bytes.</summary>
    public long VramBytes { get; init; }

    /// <summary>VRAM held by the runtime's caching allocator at this snapshot, in bytes.</summary>
    public long VramReservedBytes { get; init; }

    /// <summary>The training process's resident set size at this snapshot, in bytes.</summary>
    public long HostRssBytes { get; init; }

    /// <summary>Seconds the run had been training at this snapshot.</summary>
    public double ElapsedSeconds { get; init; }

    /// <summary>Seconds spent in the current process before this event was emitted.</summary>
    public double SessionSeconds { get; init; }

    /// <summary>Estimated seconds remaining in the schedule, or null when it can't be reliably derived.</summary>
    public double? EtaSeconds { get; init; }

    /// <summary>Tokens processed so far in the run.</summary>
    public long TokensSeen { get; init; }

    /// <summary>Micro-batch size the run trains with.</summary>
    public int MicroBatchSize { get; init; }

    /// <summary>Gradient-accumulation steps the run trains with.</summary>
    public int GradientAccumulationSteps { get; init; }

    /// <summary>Records drawn from the data stream so far.</summary>
    public long DataPosition { get; init; }

    /// <summary>Preference pairs where the policy preferred the chosen response. Null during pretraining / SFT.</summary>
    public double? PreferenceAccuracy { get; init; }

    /// <summary>Running mean of <c>beta * (chosenReward - rejectedReward)</c>. Null during pretraining / SFT.</summary>
    public double? RewardMargin { get; init; }

    /// <summary>Mean beta-scaled reward gap. Null during pretraining / SFT.</summary>
    public double? PreferenceMargin { get; init; }

    /// <summary>Mean reward of the chosen response. Null during pretraining / SFT.</summary>
    public double? ChosenReward { get; init; }

    /// <summary>Mean reward of the rejected response. Null during pretraining / SFT.</summary>
    public double? RejectedReward { get; init; }

    /// <summary>Preference pairs consumed so far in the run. Null during pretraining / SFT.</summary>
    public long? PairsSeen { get; init; }

    /// <summary>Beta scale at this boundary. Null during pretraining / SFT.</summary>
    public double? Beta { get; init; }

    /// <summary>Mean supervised negative log-likelihood.</summary>
    public double? NllLoss { get; init; }

    /// <summary>Mean odds-ratio penalty.</summary>
    public double? OddsRatioLoss { get; init; }

    /// <summary>Effective objective weight. Null during pretraining / SFT.</summary>
    public double? LambdaWeight { get; init; }

    /// <summary>Fraction of the optimisation schedule completed, clamped to [0, 1]; zero when the schedule is unknown.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double Progress => MaxSteps <= 0 ? 0 : Math.Clamp(Step / (double)MaxSteps, 0, 1);

    /// <summary>
    /// Whether the run produced no training-loss reading over its logging window.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasDiverged => TrainLoss is null;

    /// <summary>
    /// Flattens this event to the metric-point shape the run charts read.
    /// </summary>
    public MetricPoint ToPoint()
    {
        // A missing training loss becomes NaN rather than zero, so a snapshot where HasDiverged is
        // true never plots as a loss of 0; any sum or mean over TrainLoss on these points turns to
        // NaN once such a point is included. ValLoss stays nullable, so a point without an
        // evaluation keeps its null. A missing GradNorm or Utilisation becomes 0, so on the point
        // it looks the same as a reported zero; code that must tell "not reported" apart has to
        // read this event, not the point. Utilisation fills Mfu unchanged, as a percentage rather
        // than a fraction, so 40 means 40% of PeakTflops. Only these fields are carried over.
        // Reserved VRAM, host RSS, ETA, batch settings, data position and all preference
        // statistics stay on the event. A field added here must also exist on MetricPoint.
        return new MetricPoint
        {
            Step = Step,
            ElapsedSeconds = ElapsedSeconds,
            TrainLoss = TrainLoss ?? double.NaN,
            ValLoss = ValLoss,
            LearningRate = LearningRate,
            GradNorm = GradNorm ?? 0,
            TokensPerSecond = TokensPerSecond,
            Mfu = Utilisation ?? 0,
            VramBytes = VramBytes,
        };
    }
}
