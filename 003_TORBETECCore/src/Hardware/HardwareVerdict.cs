namespace TORBETEC.Core.Hardware;

/// <summary>How comfortably the device meets a hardware note, judged before training starts.</summary>
public sealed record HardwareVerdict(RequirementSeverity Severity, string Summary, string? Advice = null)
{
    /// <summary>
    /// Recommended does not stop a run; only a blocking note does, and even then
    /// the learner may read on and decide.
    /// </summary>
    public bool CanTrain => Severity != RequirementSeverity.Blocking;
}
