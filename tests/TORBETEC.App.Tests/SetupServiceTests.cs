using System.IO.Compression;
using System.Security.Cryptography;
using TORBETEC.App.Services;
using TORBETEC.Bootstrap.Provisioning;
using TORBETEC.Core;
using TORBETEC.Engine.Client;

namespace TORBETEC.App.Tests;

/// <summary>
/// First-run setup as the Setup page drives it. SetupService finds its engine root beside the test
/// assembly (the engine stand-in copied there), so the lock it reads is written there for the test
/// and removed afterwards; the uv stand-in is seeded as the cached uv under the temporary root.
/// </summary>
public class SetupServiceTests
{
    [Fact]
    public async Task ProvisionsTheEnvironmentOnFirstRunAndOnboardingSeesIt()
    {
        await using var host = new AppHost();
        var setup = host.Get<SetupService>();
        using var stand = new SetupStandIns(host.Get<AppPaths>(), setup.EngineRoot!);
        stand.Lock(("tinypkg", "1.0", stand.Wheel("tinypkg", "1.0")));
        Assert.Equal(EnvironmentState.Missing, setup.Inspect().State);
        var steps = new List<ProvisioningUpdate>();

        var result = await setup.ProvisionAsync(forceRebuild: false, allowWithoutGpu: true,
            new Progress<ProvisioningUpdate>(u => { lock (steps) steps.Add(u); }));

        Assert.True(result.Success, result.Error + "\n" + result.Detail);
        Assert.Equal(EnvironmentState.Ready, setup.Inspect().State);
        // The engine now runs on the provisioned interpreter, and onboarding reads the step as done.
        var plan = await host.Get<OnboardingService>().RefreshAsync();
        Assert.True(plan.Steps.Single(s => s.Id == "setup").Done);
        Assert.Equal(PythonSource.ProvisionedEnvironment, EngineLocator.FindPython(host.Get<AppPaths>())!.Source);
        Assert.Equal(EngineState.Ready, host.Get<EngineService>().Status.State);
    }

    [Theory]
    [InlineData("busy")]
    [InlineData("unhashed-lock")]
    public async Task RefusesToProvisionWhileAJobRunsOrWithALooseLock(string fault)
    {
        await using var host = new AppHost();
        var setup = host.Get<SetupService>();
        var engine = host.Get<EngineService>();
        using var stand = new SetupStandIns(host.Get<AppPaths>(), setup.EngineRoot!);
        stand.Lock(("tinypkg", "1.0", fault == "unhashed-lock" ? "" : stand.Wheel("tinypkg", "1.0")));
        string? job = fault == "busy"
            ? await engine.StartJobAsync("job.demo", new { steps = 200, step_seconds = 0.05 }) : null;

        Exception refused = fault == "busy"
            ? await Assert.ThrowsAsync<InvalidOperationException>(() => setup.ProvisionAsync(false, true))
            : await Assert.ThrowsAsync<InvalidDataException>(() => setup.ProvisionAsync(false, true));

        Assert.NotNull(refused);
        // Nothing was touched: the running job's engine stays up and no environment was recorded.
        Assert.Equal(fault == "busy", engine.IsBusy);
        Assert.False(File.Exists(host.Get<AppPaths>().EnvironmentManifest));
        await engine.CancelJobAsync(job);
    }

    /// <summary>The uv stand-in as the cached uv, wheels in its cache, and the lock beside the engine.</summary>
    private sealed class SetupStandIns : IDisposable
    {
        private readonly AppPaths _paths;
        private readonly string _lock;

        public SetupStandIns(AppPaths paths, string engineRoot)
        {
            _paths = paths;
            _lock = Path.Combine(engineRoot, "requirements.lock");
            AppHost.SeedUv(paths);
        }

        public void Lock(params (string Name, string Version, string Sha256)[] pins) =>
            File.WriteAllLines(_lock, pins.Select(p => p.Name + "==" + p.Version
                + (p.Sha256.Length > 0 ? " \\\n    --hash=sha256:" + p.Sha256 : "")));

        /// <summary>A pure-Python wheel in the uv cache; returns its sha256.</summary>
        public string Wheel(string name, string version)
        {
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(_paths.Cache, "uv", "wheels")).FullName,
                $"{name}-{version}-py3-none-any.whl");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var code = new StreamWriter(zip.CreateEntry($"{name}/__init__.py").Open())) code.Write($"VERSION = '{version}'\n");
                using var metadata = new StreamWriter(zip.CreateEntry($"{name}-{version}.dist-info/METADATA").Open());
                metadata.Write($"Metadata-Version: 2.1\nName: {name}\nVersion: {version}\n");
            }
            return Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
        }

        public void Dispose() => File.Delete(_lock);
    }
}
