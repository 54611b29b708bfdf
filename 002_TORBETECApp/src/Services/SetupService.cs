/*
 * Checks and rebuilds the environment the engine runs in. The engine root is located once at
 * construction and every entry point guards on it. Inspect asks the provisioner for the
 * environment state and reports a Ready environment as StaleManifest when the installed components
 * disagree with its manifest. ProvisionAsync runs its checks in order (engine files present, no
 * running job, enough free space), then stops the engine and hands the work to the provisioner.
 */
using TORBETEC.Bootstrap.Provisioning;
using TORBETEC.Core;
using TORBETEC.Core.Hardware;
using TORBETEC.Engine.Client;
using TORBETEC.Bootstrap.Gpu;

namespace TORBETEC.App.Services;

public sealed class SetupService
{
    private readonly AppPaths _paths;
    private readonly EngineService _engine;
    private readonly EnvironmentProvisioner _provisioner;

    public SetupService(AppPaths paths, EngineService engine)
    {
        _paths = paths;
        _engine = engine;
        _provisioner = new EnvironmentProvisioner();
        // A null root means the engine files are missing; Inspect and ProvisionAsync report that
        // as a result instead of throwing.
        EngineRoot = EngineLocator.FindEngineRoot();
    }

    public string? EngineRoot { get; }

    public GpuProbe ProbeHardware() => NvmlProbe.Probe();
    public bool IsEngineBusy => _engine.IsBusy;

    /// <summary>
    /// Throws when EngineRoot is null, so ProvisionAsync calls it only after its own null check.
    /// </summary>
    public SetupPreview Preview()
        => SetupPreview.Create(_paths.Environment, Path.Combine(
            EngineRoot ?? throw new InvalidOperationException("Engine files are missing."),
            "requirements.lock"));

    public EnvironmentInspection Inspect()
    {
        if (EngineRoot is null)
            return new EnvironmentInspection(EnvironmentState.RepairRequired, null);
        var inspection = EnvironmentProvisioner.Inspect(_paths, EngineRoot);
        // A mismatch only downgrades a Ready state, and the existing manifest is carried along in
        // the new result.
        if (inspection.State == EnvironmentState.Ready &&
            InstalledComponents.Mismatch(_paths, EngineRoot, inspection.Manifest) is not null)
        {
            return new EnvironmentInspection(EnvironmentState.StaleManifest, inspection.Manifest);
        }
        return inspection;
    }

    public async Task<ProvisioningResult> ProvisionAsync(
        bool forceRebuild,
        bool allowWithoutGpu,
        IProgress<ProvisioningUpdate>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (EngineRoot is null)
        {
            var verdict = new HardwareVerdict(
                RequirementSeverity.Blocking,
                "This installation is missing its engine files.",
                "Reinstall the app.");
            return new ProvisioningResult(
                false, null, verdict, ProvisioningStep.Failed, verdict.Summary);
        }
        // The busy check comes before StopAsync below, so a running job is refused instead of
        // being stopped mid-run.
        if (_engine.IsBusy)
        {
            throw new InvalidOperationException(
                "Finish or cancel the running job before changing the environment.");
        }
        if (!Preview().HasSpace) throw new IOException("Insufficient free space for the environment and download cache.");

        await _engine.StopAsync().ConfigureAwait(false);
        return await _provisioner.ProvisionAsync(new ProvisioningOptions
        {
            Paths = _paths,
            EngineRoot = EngineRoot,
            ForceRebuild = forceRebuild,
            AllowWithoutGpu = allowWithoutGpu,
        }, progress, cancellationToken).ConfigureAwait(false);
    }
}
