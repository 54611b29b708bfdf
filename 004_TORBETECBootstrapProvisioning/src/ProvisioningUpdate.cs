namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>
/// One progress report from provisioning. A log-only update carries an installer output line in
/// <see cref="Detail"/> and an empty message, and changes no step.
/// </summary>
public sealed record ProvisioningUpdate(ProvisioningStep Step, StepState State, string Message, string? Detail = null)
{
    public bool IsLogOnly { get; init; }

    public static ProvisioningUpdate Running(ProvisioningStep step, string message) => new(step, StepState.Running, message);

    public static ProvisioningUpdate Done(ProvisioningStep step, string message) => new(step, StepState.Done, message);

    public static ProvisioningUpdate Failed(ProvisioningStep step, string message, string? detail) =>
        new(step, StepState.Failed, message, detail);

    public static ProvisioningUpdate Log(ProvisioningStep step, string line) =>
        new(step, StepState.Running, string.Empty, line) { IsLogOnly = true };
}
