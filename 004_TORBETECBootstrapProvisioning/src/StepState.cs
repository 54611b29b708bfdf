namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>Where one provisioning step stands.</summary>
public enum StepState
{
    Pending,
    Running,
    Done,
    /// <summary>Finished, but with something the user should know.</summary>
    Warning,
    Failed,
}
