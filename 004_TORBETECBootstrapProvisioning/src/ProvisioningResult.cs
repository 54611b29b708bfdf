using TORBETEC.Core.Hardware;

namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>
/// The outcome of a provisioning run. On failure, Step names where it stopped and Error/Detail say
/// why; the hardware verdict is returned either way.
/// </summary>
public sealed record ProvisioningResult(
    bool Success,
    EnvironmentManifest? Manifest,
    HardwareVerdict Verdict,
    ProvisioningStep? Step = null,
    string? Error = null,
    string? Detail = null);
