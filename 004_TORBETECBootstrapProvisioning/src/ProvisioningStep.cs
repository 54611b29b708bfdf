namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>The stages of building the training environment, in the order they run.</summary>
public enum ProvisioningStep
{
    ProbeHardware,
    AcquireInstaller,
    CreateEnvironment,
    InstallPackages,
    SmokeTest,
    Complete,
    /// <summary>Provisioning could not start at all, e.g. the engine files are missing.</summary>
    Failed,
}
