namespace TORBETEC.Core.Runs;

/// <summary>
/// What a finished run reports — the record under <c>runs/&lt;id&gt;/metrics.json</c>.
///
/// The same shape on every ladder rung and on every device: only the speed changes, so
/// the numbers line up across machines instead of needing translation. A run
/// that stopped mid-cycle still writes one — <see cref="StopReason"/> is why.
/// </summary>
public sealed record RunResult
{
    /// <summary>Where the text came from (<c>recording.json</c> there).</summary>
    public required string TrainingRecording { get; init; }

    /// <summary>
    /// Why the run ended: <c>micro-threshold</c>, <c>completed</c> or <c>interrupted</c>.
    /// </summary>
    public required string StopReason { get; init; }

    /// <summary>The run the text came from, as a string to match the other results.</summary>
    public string RunId { get; init; } = string.Empty;

    /// <summary>Gradient steps the weights accumulated.</summary>
    public int Steps { get; init; }

    /// <summary>Tokens read across the cycle. The time axis, with <see cref="Steps"/>.</summary>
    public long TokensSeen { get; init; }

    /// <summary>
    /// Loss at the last logged step, or <see langword="null"/> when no step ran.
    /// The loss on the training text — useful, but easy to read as a measure of how
    /// much has been learned, which it is not: the model has seen that text before.
    /// <see cref="BestValLoss"/> is the honest number.
    /// </summary>
    public double? TrainLoss { get; init; }

    /// <summary>
    /// The best loss on the evaluation split — text set aside that no step trained on.
    /// Its distance from <see cref="TrainLoss"/> is the most telling reading on the screen:
    /// narrowing, the run is beginning to generalise; opening, the model is remembering.
    /// <see langword="null"/> until an evaluation has run.
    /// </summary>
    public double? BestValLoss { get; init; }

    /// <summary>
    /// Speed over the cycle: tokens read per second.
    /// Stays <c>0</c> until a step has run, so a run that never got going is plainly so.
    /// </summary>
    public double TokensPerSecond { get; init; }

    /// <summary>
    /// Fraction of the device's peak throughput the run used over the cycle, 0–1.
    /// <see langword="null"/> while the device's peak is unknown.
    /// </summary>
    public double? Utilisation { get; init; }

    /// <summary>
    /// The device's peak throughput in teraflops, or <see langword="null"/> while unknown.
    /// </summary>
    public double? PeakTflops { get; init; }

    /// <summary>Wall-clock seconds the cycle ran.</summary>
    public double ElapsedSeconds { get; init; }

    /// <summary>
    /// <see cref="ElapsedSeconds"/> as text for display: "5:34" inside an
    /// hour, "1:05:41" past one.
    /// </summary>
    public string Elapsed { get; init; } = string.Empty;

    /// <summary>
    /// Where the run stopped reading: the count of tokens already consumed, which the
    /// next run resumes from.
    /// </summary>
    public long DataPosition { get; init; }

    /// <summary>
    /// The micro-batch size — one weight update from how many examples.
    /// Larger means a more faithful gradient and a slower cycle.
    /// </summary>
    public int MicroBatchSize { get; init; }

    /// <summary>
    /// Times a step ran out of memory and was recovered rather than ending the run.
    /// </summary>
    public int OutOfMemoryEvents { get; init; }

    /// <summary>Device memory in use at the end, in bytes.</summary>
    public long VramBytes { get; init; }

    /// <summary>
    /// Device memory reserved at the end, in bytes. A reservation with <see cref="VramBytes"/> well
    /// below it reads as fragmentation, not a larger live model.
    /// </summary>
    public long VramReservedBytes { get; init; }

    /// <summary>Resident memory of the host process at the end, in bytes.</summary>
    public long HostRssBytes { get; init; }

    /// <summary>The device the step ran on — platform, processors, memory.</summary>
    public required RunDeviceInfo Device { get; init; }

    /// <summary>The parameters' dtype, e.g. <c>"float32"</c>.</summary>
    public string Dtype { get; init; } = string.Empty;
}
