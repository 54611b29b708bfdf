/*
 * Drives EnvironmentProvisioner through a complete run and through each failure point, with
 * StandIns supplying the paths, engine root, uv tool and locally built wheels. A successful run
 * must leave an EnvironmentManifest that Inspect reports as Ready and whose interpreter imports
 * the installed package. Each fault must stop at its own ProvisioningStep and write no manifest.
 * Inspect is also judged directly against hand-written manifests.
 */
using System.Net;
using TORBETEC.Bootstrap.Provisioning;
using TORBETEC.Core.Hardware;
using TORBETEC.Core.Json;

namespace TORBETEC.Tests.Bootstrap;

public class ProvisioningTests
{
    private static readonly string Unknown = new('0', 64);

    [Fact]
    public async Task ProvisionsAnEnvironmentAgainstTheStandInsAndRecordsIt()
    {
        using var stand = new StandIns();
        var sha = stand.Wheel("tinypkg", "1.0");
        // torch has no local wheel: the uv stand-in records it rather than downloading it.
        stand.Lock("requirements.lock", ("tinypkg", "1.0", sha), ("torch", "2.9.0+cu128", Unknown));
        var updates = new Updates();

        // AllowWithoutGpu lets the run get past ProbeHardware on a machine without a GPU driver,
        // and the Updates collector receives every progress report.
        var result = await new EnvironmentProvisioner().ProvisionAsync(new ProvisioningOptions
        {
            Paths = stand.Paths, EngineRoot = stand.EngineRoot, AllowWithoutGpu = true,
        }, updates);

        Assert.True(result.Success, result.Error + "\n" + result.Detail);
        var manifest = JsonFileStore.Read<EnvironmentManifest>(stand.Paths.EnvironmentManifest);
        Assert.NotNull(manifest);
        Assert.Equal(result.Manifest!.RequirementsHash, manifest.RequirementsHash);
        Assert.Equal(UvTool.PinnedVersion, manifest.UvVersion);
        // The Python version and the timing come from the engine stand-in over the protocol.
        Assert.Matches(@"^3\.\d+", manifest.PythonVersion);
        Assert.NotNull(manifest.SmokeTestMilliseconds);
        Assert.Equal(EnvironmentState.Ready, EnvironmentProvisioner.Inspect(stand.Paths, stand.EngineRoot).State);
        Assert.Contains(updates.All, u => u is { Step: ProvisioningStep.InstallPackages, IsLogOnly: true });
        Assert.Contains(updates.All, u => u is { Step: ProvisioningStep.Complete, State: StepState.Done });
        // -I runs the recorded interpreter in isolated mode, which ignores user site-packages and
        // Python environment variables. The import therefore succeeds only if tinypkg was
        // installed into that environment.
        var import = await ProcessRunner.RunAsync(manifest.PythonExecutable,
            ["-I", "-c", "import tinypkg; print(tinypkg.VERSION)"], timeout: TimeSpan.FromSeconds(30));
        Assert.Equal("1.0", import.StandardOutput.Trim());
    }

    [Theory]
    [InlineData("no-gpu", ProvisioningStep.ProbeHardware, "No NVIDIA driver")]
    [InlineData("unhashed-lock", ProvisioningStep.InstallPackages, "Pinned without a hash")]
    [InlineData("uv-download", ProvisioningStep.AcquireInstaller, "does not match its pinned hash")]
    [InlineData("package-hash", ProvisioningStep.InstallPackages, "Hash mismatch for `tinypkg==1.0`")]
    public async Task StopsAtTheFailingStepAndWritesNoManifest(string fault, ProvisioningStep step, string reason)
    {
        // With seedUv false the uv tool is absent, so the provisioner must download it, and that
        // request reaches the Answer handler below.
        using var stand = new StandIns(seedUv: fault != "uv-download");
        var sha = stand.Wheel("tinypkg", "1.0");
        stand.Lock("requirements.lock", ("tinypkg", "1.0", fault == "package-hash" ? Unknown : sha));
        // Adds a requirement line that carries no hash, which must stop the run at
        // InstallPackages.
        if (fault == "unhashed-lock") File.AppendAllText(Path.Combine(stand.EngineRoot, "requirements.lock"), "numpy==2.3.0\n");
        // The download is answered here, with bytes that are not the pinned archive.
        using var http = new HttpClient(new Answer("not the uv archive"u8.ToArray()));

        // Only the no-gpu case keeps the hardware check strict, so every other fault gets past
        // ProbeHardware to its own step.
        var result = await new EnvironmentProvisioner(http).ProvisionAsync(new ProvisioningOptions
        {
            Paths = stand.Paths, EngineRoot = stand.EngineRoot, AllowWithoutGpu = fault != "no-gpu",
        });

        Assert.False(result.Success);
        Assert.Equal(step, result.Step);
        Assert.Contains(reason, result.Error + result.Detail);
        Assert.False(File.Exists(stand.Paths.EnvironmentManifest));
        // After the refused download the uv folder under Tools must hold no files, so a bad
        // archive is never kept.
        Assert.False(fault == "uv-download" && Directory.EnumerateFiles(Path.Combine(stand.Paths.Tools, "uv")).Any());
    }

    [Theory]
    [InlineData("none", EnvironmentState.Missing)]
    [InlineData("schema", EnvironmentState.IncompatibleSchema)]
    [InlineData("no-python", EnvironmentState.Missing)]
    [InlineData("other-lock", EnvironmentState.Outdated)]
    [InlineData("current", EnvironmentState.Ready)]
    public void InspectJudgesTheEnvironmentFromItsManifest(string manifest, EnvironmentState expected)
    {
        using var stand = new StandIns(seedUv: false);
        var lockPath = stand.Lock("requirements.lock", ("tinypkg", "1.0", Unknown));
        // An empty python.exe is enough to make the recorded interpreter path exist. The no-python
        // case instead records a path next to it that does not exist.
        var python = Path.Combine(stand.Paths.Root, "python.exe");
        Directory.CreateDirectory(stand.Paths.Root);
        File.WriteAllText(python, "");
        if (manifest != "none")
            JsonFileStore.Write(stand.Paths.EnvironmentManifest, new EnvironmentManifest
            {
                SchemaVersion = manifest == "schema" ? 2 : EnvironmentManifest.CurrentSchemaVersion,
                PythonExecutable = manifest == "no-python" ? python + ".gone" : python,
                RequirementsHash = manifest == "other-lock" ? Unknown : RequirementsLock.Load(lockPath).Sha256,
            });

        var inspection = EnvironmentProvisioner.Inspect(stand.Paths, stand.EngineRoot);

        Assert.Equal(expected, inspection.State);
        // The interpreter path is reported only for Ready and Outdated. The other states must not
        // hand back the manifest's path.
        Assert.Equal(expected is EnvironmentState.Ready or EnvironmentState.Outdated, inspection.PythonExecutable == python);
    }

    /// <summary>
    /// Report and All both lock the list, and All returns a copy, so a reader never sees the list
    /// while an update is being added.
    /// </summary>
    private sealed class Updates : IProgress<ProvisioningUpdate>
    {
        private readonly List<ProvisioningUpdate> _all = [];
        public IReadOnlyList<ProvisioningUpdate> All { get { lock (_all) return [.. _all]; } }
        public void Report(ProvisioningUpdate value) { lock (_all) _all.Add(value); }
    }

    /// <summary>
    /// Answers every request with status 200 and the given bytes, so any download receives content
    /// other than the pinned archive.
    /// </summary>
    private sealed class Answer(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }
}
