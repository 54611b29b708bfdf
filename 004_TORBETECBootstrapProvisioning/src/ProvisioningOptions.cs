/*
 * Holds the settings for one provisioning run: app paths, engine folder, rebuild and no-GPU flags,
 * and time limits.
 */
using TORBETEC.Core;

namespace TORBETEC.Bootstrap.Provisioning;

public sealed record ProvisioningOptions
{
    public required AppPaths Paths { get; init; }
    public required string EngineRoot { get; init; }
    /// <summary>
    /// Computed on every read, so it follows EngineRoot after a with-expression.
    /// </summary>
    public string RequirementsLockPath => Path.Combine(EngineRoot, "requirements.lock");
    public bool AllowWithoutGpu { get; init; }
    public bool ForceRebuild { get; init; }
    public TimeSpan InstallTimeout { get; init; } = TimeSpan.FromMinutes(45);
    public TimeSpan SmokeTestTimeout { get; init; } = TimeSpan.FromMinutes(5);
}
