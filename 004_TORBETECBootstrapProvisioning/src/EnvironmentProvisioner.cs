/*
 * Provisions a private Python training environment, checks whether one already exists, and records
 * what was built. Inspect is the cheap check: it reads the saved manifest and compares it with the
 * interpreter on disk and the hash of the requirements lockfile. ProvisionAsync runs seven steps
 * in a fixed order: hardware probe, lockfile validation, getting uv, creating the virtual
 * environment, installing hashed packages, an engine smoke test, and writing the manifest. Each
 * failure goes through Fail, which reports the step and returns an unsuccessful result.
 * Cancellation is rethrown rather than turned into a result. Only a fully successful run writes
 * the manifest, and Inspect and InstalledComponents later read it.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using TORBETEC.Bootstrap.Gpu;
using TORBETEC.Core;
using TORBETEC.Core.Hardware;
using TORBETEC.Core.Json;
using TORBETEC.Core.Validation;
using TORBETEC.Engine.Client;
using Microsoft.Extensions.Logging;

namespace TORBETEC.Bootstrap.Provisioning;

public sealed class EnvironmentProvisioner
{
    /// <summary>
    /// May be null. It is only passed through to UvTool.EnsureAsync when the installer is acquired.
    /// </summary>
    private readonly HttpClient? _httpClient;

    public EnvironmentProvisioner(HttpClient? httpClient = null)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Checks run from cheapest to most specific and stop at the first one that fails. The
    /// interpreter path is returned only for Ready and Outdated, because only then has the
    /// executable been seen on disk.
    /// </summary>
    public static EnvironmentInspection Inspect(AppPaths paths, string engineRoot)
    {
        ArgumentNullException.ThrowIfNull(paths);

        var manifestPath = paths.EnvironmentManifest;
        if (!File.Exists(manifestPath))
        {
            return new EnvironmentInspection(EnvironmentState.Missing, null, null);
        }

        // A manifest file that reads back as null counts as Missing, the same as having no file.
        var manifest = JsonFileStore.Read<EnvironmentManifest>(manifestPath);
        if (manifest is null)
        {
            return new EnvironmentInspection(EnvironmentState.Missing, null, null);
        }
        if (!manifest.IsCompatibleSchema)
        {
            return new EnvironmentInspection(EnvironmentState.IncompatibleSchema, manifest, null);
        }
        // The manifest is returned even here, so callers can still show what was once built after
        // its interpreter has been deleted.
        if (string.IsNullOrEmpty(manifest.PythonExecutable) || !File.Exists(manifest.PythonExecutable))
        {
            return new EnvironmentInspection(EnvironmentState.Missing, manifest, null);
        }

        // The environment is only current if it was built from the exact set of
        // packages this application version pins. Installing a new version of
        // the application must rebuild it, or new features will crash on absent
        // packages.
        var lockPath = Path.Combine(engineRoot, "requirements.lock");
        // If the lockfile is absent, the hash comparison is skipped and an otherwise intact
        // environment is reported as Ready.
        if (File.Exists(lockPath))
        {
            var requirements = RequirementsLock.Load(lockPath);
            if (!manifest.MatchesRequirements(requirements.Sha256))
            {
                return new EnvironmentInspection(EnvironmentState.Outdated, manifest, manifest.PythonExecutable);
            }
        }

        return new EnvironmentInspection(EnvironmentState.Ready, manifest, manifest.PythonExecutable);
    }

    /// <summary>
    /// Every early return carries Success false, the failing step, a user message and a detail
    /// string, and each one is reported to progress first. The hardware verdict is attached to
    /// every result, including successful ones.
    /// </summary>
    public async Task<ProvisioningResult> ProvisionAsync(
        ProvisioningOptions options,
        IProgress<ProvisioningUpdate>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Paths.EnsureCreated();

        // ----------------------------------------------------------------- //
        // 1. Hardware first. Nothing else is worth doing on a machine that
        //    cannot train.
        // ----------------------------------------------------------------- //
        progress?.Report(ProvisioningUpdate.Running(
            ProvisioningStep.ProbeHardware,
            "Looking for a CUDA device..."));

        var probe = NvmlProbe.Probe();
        var verdict = CudaRequirements.Evaluate(probe);

        // AllowWithoutGpu lets setup continue on a machine that cannot train. The verdict is then
        // reported as a Warning rather than a failure.
        if (!verdict.CanTrain && !options.AllowWithoutGpu)
        {
            progress?.Report(ProvisioningUpdate.Failed(
                ProvisioningStep.ProbeHardware, verdict.Summary, verdict.Advice));
            return new ProvisioningResult(false, null, verdict, ProvisioningStep.ProbeHardware,
                verdict.Summary, verdict.Advice);
        }

        // Done only when the severity is Ok. Any other severity, including an allowed machine with
        // no usable GPU, shows as Warning.
        progress?.Report(new ProvisioningUpdate(
            ProvisioningStep.ProbeHardware,
            verdict.Severity == RequirementSeverity.Ok ? StepState.Done : StepState.Warning,
            verdict.Summary, verdict.Advice));

        // ----------------------------------------------------------------- //
        // 2. Load and validate the lockfile. Provisioning against a lockfile
        //    with loose pins would reproduce a different environment each
        //    time, which is what the lockfile exists to prevent.
        // ----------------------------------------------------------------- //
        RequirementsLock requirements;
        try
        {
            // A missing or unreadable lockfile is reported under InstallPackages, because lockfile
            // validation has no progress step of its own.
            requirements = RequirementsLock.Load(options.RequirementsLockPath);
        }
        catch (Exception ex) when (ex is FileNotFoundException or IOException)
        {
            return Fail(progress, ProvisioningStep.InstallPackages, verdict,
                "The list of packages to install is missing from this installation.",
                ex.Message);
        }

        var lockValidation = requirements.Validate();
        if (!lockValidation.IsValid)
        {
            // Each validation error becomes one line of the detail text.
            return Fail(progress, ProvisioningStep.InstallPackages, verdict,
                "The list of packages to install is not fully pinned, so it cannot be verified.",
                string.Join(Environment.NewLine, lockValidation.Errors.Select(e => e.ToString())));
        }

        // ----------------------------------------------------------------- //
        // 3. Get the installer.
        // ----------------------------------------------------------------- //
        progress?.Report(ProvisioningUpdate.Running(
            ProvisioningStep.AcquireInstaller, "Preparing the installer..."));

        UvLocation uv;
        try
        {
            // uv's output lines are forwarded as log entries under AcquireInstaller. With no
            // progress sink, the callback does nothing.
            uv = await UvTool.EnsureAsync(
                options.Paths,
                _httpClient,
                line => progress?.Report(ProvisioningUpdate.Log(
                    ProvisioningStep.AcquireInstaller, line)),
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the caller sees a cancellation and not a failed result. The catch below
            // turns every other exception into an AcquireInstaller failure.
            throw;
        }
        catch (Exception ex)
        {
            return Fail(progress, ProvisioningStep.AcquireInstaller, verdict,
                "Could not prepare the installer.", ex.Message);
        }
        progress?.Report(ProvisioningUpdate.Done(
            ProvisioningStep.AcquireInstaller, $"uv {uv.Version} ready ({uv.Source})."));

        // ----------------------------------------------------------------- //
        // 4. Create the environment. Removing the old one first is what makes
        //    this resumable: a half-built environment cannot be recovered, a
        //    missing one can always be rebuilt.
        // ----------------------------------------------------------------- //
        if (options.ForceRebuild && Directory.Exists(options.Paths.Environment))
        {
            progress?.Report(ProvisioningUpdate.Running(
                ProvisioningStep.CreateEnvironment, "Removing the previous environment..."));

            // Deletion happens only when ForceRebuild is set and the folder exists. Otherwise uv
            // venv runs against whatever is already at that path.
            if (!TryDeleteEnvironment(options.Paths.Environment, out var deleteError))
            {
                return Fail(progress, ProvisioningStep.CreateEnvironment, verdict,
                    "Could not remove the previous environment. Close anything using it and try again.",
                    deleteError);
            }
        }

        progress?.Report(ProvisioningUpdate.Running(
            ProvisioningStep.CreateEnvironment,
            "Installing a private Python 3.13..."));

        // No output callback is given, so uv's messages only surface through Diagnostic if
        // creation fails.
        var venvResult = await ProcessRunner.RunAsync(
            uv.ExecutablePath,
            ["venv", options.Paths.Environment, "--python", PackageIndexes.PythonVersion],
            workingDirectory: options.EngineRoot,
            environment: PrivateRuntime.Variables(options.Paths),
            timeout: TimeSpan.FromMinutes(15),
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // Windows can refuse the optional version link Python writes. When an
        // interpreter is still available, check it and recreate the environment
        // with it directly, copying files instead of linking them.
        if (PythonLinkRecovery.FindInterpreter(venvResult, options.Paths) is { } directPython)
        {
            progress?.Report(ProvisioningUpdate.Log(
                ProvisioningStep.CreateEnvironment,
                "Checking an alternative Python setup method without Windows version links..."));
            // Before reusing the interpreter, it is run in isolated mode (-I). The asserts require
            // exactly Python 3.13 and an 8-byte pointer size, that is a 64-bit build, and any
            // failed assert gives a non-zero exit code.
            var probeDirect = await ProcessRunner.RunAsync(
                directPython,
                ["-I", "-c", "import sys,struct; assert sys.version_info[:2] == (3,13); assert struct.calcsize('P') == 8; print(sys.executable)"],
                environment: PrivateRuntime.Variables(options.Paths),
                timeout: TimeSpan.FromSeconds(30),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            if (probeDirect.Ok)
            {
                // Recreates the environment with the standard venv module. --copies avoids links,
                // and --without-pip is enough because uv installs packages later by targeting this
                // interpreter with --python.
                venvResult = await ProcessRunner.RunAsync(
                    directPython,
                    ["-I", "-m", "venv", "--without-pip", "--copies", options.Paths.Environment],
                    workingDirectory: options.EngineRoot,
                    environment: PrivateRuntime.Variables(options.Paths),
                    onOutput: line => progress?.Report(ProvisioningUpdate.Log(ProvisioningStep.CreateEnvironment, line)),
                    timeout: TimeSpan.FromMinutes(2),
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            // If the probe failed, venvResult still holds the original uv result, so the check
            // below reports uv's exit code and output.
            if (venvResult.Ok)
            {
                progress?.Report(ProvisioningUpdate.Log(
                    ProvisioningStep.CreateEnvironment,
                    "Warning: Windows does not allow the optional Python version link (448). The private environment was successfully created without it. Setup continues normally."));
            }
        }

        // Only the last 12 diagnostic lines go into the failure detail.
        if (!venvResult.Ok)
        {
            return Fail(progress, ProvisioningStep.CreateEnvironment, verdict,
                $"Could not create the Python environment (exit code {venvResult.ExitCode}).",
                venvResult.Diagnostic(lines: 12));
        }

        // Uses the Windows venv layout. InstalledComponents.CheckAsync launches this same path
        // when it verifies the environment later.
        var pythonExecutable = Path.Combine(options.Paths.Environment, "Scripts", "python.exe");
        if (!File.Exists(pythonExecutable))
        {
            return Fail(progress, ProvisioningStep.CreateEnvironment, verdict,
                "The environment was created but has no interpreter in it.",
                venvResult.Diagnostic(lines: 12));
        }

        progress?.Report(ProvisioningUpdate.Done(ProvisioningStep.CreateEnvironment, "Private Python installed."));

        // ----------------------------------------------------------------- //
        // 5. Install the packages. Every package is pinned by hash, so the
        //    install fails rather than silently taking a different wheel.
        // ----------------------------------------------------------------- //
        progress?.Report(ProvisioningUpdate.Running(
            ProvisioningStep.InstallPackages,
            $"Installing {requirements.Packages.Count} packages including PyTorch for CUDA. " +
            "This is a few gigabytes and takes a while."));

        // --python points uv at the new environment's interpreter. --require-hashes makes every
        // line of the lockfile carry a hash, and the install stops if any downloaded file does not
        // match.
        var installArgs = new List<string>
        {
            "pip", "install",
            "--python", pythonExecutable,
            "--require-hashes",
            "-r", options.RequirementsLockPath,
        };
        // Appends the PyPI index, the PyTorch CUDA index and the index strategy from
        // PackageIndexes.
        installArgs.AddRange(PackageIndexes.ResolutionArguments);

        // The timeout comes from the options rather than a constant, because this step downloads
        // the bulk of the environment.
        var installResult = await ProcessRunner.RunAsync(
            uv.ExecutablePath,
            installArgs,
            workingDirectory: options.EngineRoot,
            environment: PrivateRuntime.Variables(options.Paths),
            onOutput: line => progress?.Report(ProvisioningUpdate.Log(
                ProvisioningStep.InstallPackages, line)),
            timeout: options.InstallTimeout,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        if (!installResult.Ok)
        {
            return Fail(progress, ProvisioningStep.InstallPackages, verdict,
                $"Installing the packages failed (exit code {installResult.ExitCode}).",
                installResult.Diagnostic(lines: 20));
        }
        progress?.Report(ProvisioningUpdate.Done(ProvisioningStep.InstallPackages, "Packages installed and verified."));

        // ----------------------------------------------------------------- //
        // 6. Run a real training step on the GPU.
        // ----------------------------------------------------------------- //
        progress?.Report(ProvisioningUpdate.Running(
            ProvisioningStep.SmokeTest, "Running a training step on the GPU to prove it works..."));

        SmokeTestOutcome outcome;
        try
        {
            // Any exception other than cancellation, such as the engine failing to start or a
            // malformed reply, becomes a SmokeTest failure with the exception message as detail.
            outcome = await RunSmokeTestAsync(pythonExecutable, options, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return Fail(progress, ProvisioningStep.SmokeTest, verdict,
                "The environment was installed but could not be started.", ex.Message);
        }

        if (!outcome.Ok)
        {
            // The detail is the engine's own reason, which may be null if the reply had none.
            return Fail(progress, ProvisioningStep.SmokeTest, verdict,
                "The environment was installed but cannot train on this GPU.",
                outcome.Reason);
        }
        progress?.Report(ProvisioningUpdate.Done(ProvisioningStep.SmokeTest, outcome.Summary));

        // ----------------------------------------------------------------- //
        // 7. Record what was built. This manifest is what every later run
        //    validates against; without it the app considers the environment
        //    absent even after a successful provision.
        // ----------------------------------------------------------------- //
        var manifest = new EnvironmentManifest
        {
            AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0",
            PythonExecutable = pythonExecutable,
            PythonVersion = outcome.PythonVersion ?? string.Empty,
            TorchVersion = outcome.TorchVersion ?? string.Empty,
            CudaBuildVersion = outcome.CudaBuildVersion ?? string.Empty,
            RequirementsHash = requirements.Sha256,
            UvVersion = uv.Version,
            Gpu = outcome.Gpu ?? probe.PrimaryDevice,
            DriverVersion = probe.DriverVersion,
            SmokeTestMilliseconds = outcome.Milliseconds,
        };

        JsonFileStore.Write(options.Paths.EnvironmentManifest, manifest);

        progress?.Report(ProvisioningUpdate.Done(ProvisioningStep.Complete, "Setup finished."));

        return new ProvisioningResult(true, manifest, verdict);
    }

    private static ProvisioningResult Fail(
        IProgress<ProvisioningUpdate>? progress,
        ProvisioningStep step,
        HardwareVerdict verdict,
        string message,
        string? detail)
    {
        // Reporting and building the result in one place keeps the progress step and the returned
        // result carrying the same message and detail.
        progress?.Report(ProvisioningUpdate.Failed(step, message, detail));
        return new ProvisioningResult(false, null, verdict, step, message, detail);
    }

    /// <summary>
    /// Launch the environment's own interpreter as the Engine and exercise it
    /// over the real protocol, the same way training will.
    /// </summary>
    private static async Task<SmokeTestOutcome> RunSmokeTestAsync(
        string pythonExecutable,
        ProvisioningOptions options,
        CancellationToken cancellationToken)
    {
        // The same SmokeTestTimeout serves as the client's request timeout and as the explicit
        // timeout on the env.smoke call below.
        var engineOptions = new EngineOptions
        {
            PythonExecutable = pythonExecutable,
            EnvironmentVariables = PrivateRuntime.Variables(options.Paths),
            EngineRoot = options.EngineRoot,
            HeartbeatInterval = TimeSpan.Zero,
            RequestTimeout = options.SmokeTestTimeout,
        };

        // await using disposes the engine client when the method ends, including when a call
        // throws.
        await using var client = await EngineClient.StartAsync(
            engineOptions, logger: null, cancellationToken).ConfigureAwait(false);

        // The Python version is read only when the reply holds both python and version. Otherwise
        // it stays null and ends up as an empty string in the manifest.
        var info = await client.CallAsync("env.info", cancellationToken: cancellationToken).ConfigureAwait(false);
        string? pythonVersion = null;
        if (info.TryGetProperty("python", out var py) && py.TryGetProperty("version", out var v))
        {
            pythonVersion = v.GetString();
        }

        var smoke = await client.CallAsync("env.smoke", timeout: options.SmokeTestTimeout,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // ok is true only when the property exists and is JSON true. A non-boolean value makes
        // GetBoolean throw, which ProvisionAsync reports as an engine start failure.
        var ok = smoke.TryGetProperty("ok", out var passed) && passed.GetBoolean();

        GpuInfo? gpu = null;
        // GPU details are kept only when device_name is present. Missing numeric fields become 0
        // through ReadInt and ReadLong.
        if (smoke.TryGetProperty("device_name", out var deviceName))
        {
            gpu = new GpuInfo
            {
                Name = deviceName.GetString() ?? "GPU",
                ComputeMajor = ReadInt(smoke, "compute_major"),
                ComputeMinor = ReadInt(smoke, "compute_minor"),
                TotalMemoryBytes = ReadLong(smoke, "total_memory_bytes"),
            };
        }

        // A cuda_build_version that is not a JSON string, for example null, becomes null, so
        // Summary leaves out the CUDA clause.
        return new SmokeTestOutcome(
            Ok: ok,
            Reason: smoke.TryGetProperty("reason", out var reason) ? reason.GetString() : null,
            PythonVersion: pythonVersion,
            TorchVersion: smoke.TryGetProperty("torch_version", out var t) ? t.GetString() : null,
            CudaBuildVersion: smoke.TryGetProperty("cuda_build_version", out var c) && c.ValueKind == JsonValueKind.String
                ? c.GetString()
                : null,
            Gpu: gpu,
            Milliseconds: ReadNullableDouble(smoke, "matmul_milliseconds"),
            TeraFlops: ReadNullableDouble(smoke, "matmul_tflops"));
    }

    private static int ReadInt(JsonElement element, string name)
        => element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    private static long ReadLong(JsonElement element, string name)
        => element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    /// <summary>
    /// Kept nullable so that missing timings stay distinct from zero. Summary leaves out the
    /// TFLOP/s clause when TeraFlops is null.
    /// </summary>
    private static double? ReadNullableDouble(JsonElement element, string name)
        => element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    /// <summary>
    /// An absent folder counts as success. Only IO and access errors are caught, and their message
    /// becomes the detail of the CreateEnvironment failure.
    /// </summary>
    private static bool TryDeleteEnvironment(string path, out string? error)
    {
        error = null;
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Milliseconds is saved in the manifest as SmokeTestMilliseconds. TeraFlops is used only by
    /// Summary.
    /// </summary>
    private sealed record SmokeTestOutcome(
        bool Ok,
        string? Reason,
        string? PythonVersion,
        string? TorchVersion,
        string? CudaBuildVersion,
        GpuInfo? Gpu,
        double? Milliseconds,
        double? TeraFlops)
    {
        /// <summary>
        /// Example: Ok with no GPU name and TeraFlops 12.34 gives "Trained a step on the GPU at
        /// 12.3 TFLOP/s, torch …", because the 0.# format keeps one decimal. When Ok is false, it
        /// shows Reason or a generic fallback.
        /// </summary>
        public string Summary => Ok
            ? $"Trained a step on {Gpu?.Name ?? "the GPU"}"
              + (TeraFlops is { } f ? $" at {f:0.#} TFLOP/s" : string.Empty)
              + $", torch {TorchVersion}"
              + (CudaBuildVersion is { } c ? $" against CUDA {c}" : string.Empty) + "."
            : Reason ?? "The smoke test failed.";
    }
}
