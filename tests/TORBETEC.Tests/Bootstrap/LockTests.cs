/*
 * Checks how requirements locks are read and trusted. RequirementsLock accepts only exact == pins,
 * each followed by sha256 hashes, and records the SHA-256 of the file itself. SetupPreview lists
 * packages and index sources from a valid lock, CpuInferenceProvisioner checks the CPU profile's
 * pins, and VisionRuntimeLock ties an installed overlay to a receipt for the lock it came from.
 * StandIns gives each test an engine folder and app paths, and is disposed at the end.
 */
using System.Security.Cryptography;
using System.Text;
using TORBETEC.Bootstrap.Provisioning;

namespace TORBETEC.Tests.Bootstrap;

public class LockTests
{
    /// <summary>
    /// Two distinct 64-character hex values used as sha256 hashes.
    /// </summary>
    private static readonly string H1 = new('a', 64), H2 = new('b', 64);

    /// <summary>
    /// The second column lists the fields with errors. A sha512 hash faults package a. A==1.0 and
    /// a==2.0 clash as one name, reported under A. A &gt;= range faults the packages field. The
    /// valid case accepts a comment line and a pin without a backslash.
    /// </summary>
    [Theory]
    [InlineData("a==1.0 \\\n    --hash=sha256:{H1}\n# note\nB_c==2.0\n    --hash=sha256:{H2}\n    --hash=sha256:{H1}", "")]
    [InlineData("a==1.0\n--hash=sha512:{H1}", "a")]
    [InlineData("A==1.0\n--hash=sha256:{H1}\na==2.0\n--hash=sha256:{H2}", "A")]
    [InlineData("a>=1.0\n--hash=sha256:{H1}", "packages")]
    public void OnlyExactPinsWithSha256HashesMakeAValidLock(string text, string errors)
    {
        using var stand = new StandIns(seedUv: false);
        var path = Path.Combine(stand.EngineRoot, "requirements.lock");
        File.WriteAllText(path, text.Replace("{H1}", H1).Replace("{H2}", H2));

        var requirements = RequirementsLock.Load(path);

        Assert.Equal(errors, string.Join(",", requirements.Validate().Errors.Select(e => e.Field)));
        // Sha256 is the hash of the file's raw bytes, whether or not the lock is valid.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))), requirements.Sha256);
        // Lookup ignores case, and hashes keep file order: H2 before H1.
        if (errors == "") Assert.Equal([H2, H1], requirements.Find("b_C")!.Hashes);
    }

    [Fact]
    public void ThePreviewShowsWhatWillBeInstalledFromWhereAndRefusesALooseLock()
    {
        using var stand = new StandIns(seedUv: false);
        var path = stand.Lock("requirements.lock", ("numpy", "2.3.0", H1));
        // Index options in both spellings, with a space and with an equals sign, become the
        // preview's sources in file order.
        File.AppendAllText(path, "--index-url https://pypi.org/simple\n--extra-index-url=https://download.pytorch.org/whl/cu128\n");

        var preview = SetupPreview.Create(stand.Paths.Environment, path);

        Assert.Equal(RequirementsLock.Load(path).Sha256, preview.RequirementsHash);
        Assert.Equal("numpy 2.3.0", string.Join(";", preview.Packages.Select(p => $"{p.Name} {p.Version}")));
        Assert.Equal(["https://pypi.org/simple", "https://download.pytorch.org/whl/cu128"], preview.Sources);
        Assert.True(preview.AvailableBytes > 0);
        File.AppendAllText(path, "scipy==1.16.0\n");
        // A pin with no hash line makes the lock invalid, so the preview throws.
        Assert.Throws<InvalidDataException>(() => SetupPreview.Create(stand.Paths.Environment, path));
    }

    /// <summary>
    /// The first row passes; a +cu128 torch or a different transformers version makes Preview
    /// throw.
    /// </summary>
    [Theory]
    [InlineData("2.9.0+cpu", "5.17.0", true)]
    [InlineData("2.9.0+cu128", "5.17.0", false)]
    [InlineData("2.9.0+cpu", "5.16.0", false)]
    public void TheCpuInferenceProfileTakesOnlyACpuTorchAndItsTransformers(string torch, string transformers, bool accepted)
    {
        using var stand = new StandIns(seedUv: false);
        stand.Lock("requirements-inference-cpu.lock", ("torch", torch, H1), ("transformers", transformers, H2));

        var error = Record.Exception(() => CpuInferenceProvisioner.Preview(stand.Paths, stand.EngineRoot));

        Assert.Equal(accepted, error is null);
        if (accepted)
            Assert.StartsWith(Path.Combine(stand.Paths.Root, "env-inference-cpu"), CpuInferenceProvisioner.Preview(stand.Paths, stand.EngineRoot).EnvironmentPath);
    }

    [Fact]
    public async Task AVisionOverlayIsReadyOnlyForTheLockItWasInstalledFrom()
    {
        using var stand = new StandIns();
        // Wheel returns the hash that the lock then pins for pillow-lite.
        var sha = stand.Wheel("pillow_lite", "1.0");
        stand.Lock("requirements-vision-captions.lock", ("pillow-lite", "1.0", sha), ("tokenizers", "0.22.0", H1));
        var target = Path.Combine(stand.Paths.Root, "vision");
        var requirements = VisionRuntimeLock.Load(stand.EngineRoot, VisionRuntimeProfile.Captions);

        // Runs uv with the captions install arguments into the target folder, using its own cache
        // folder and a one-minute limit.
        var install = await ProcessRunner.RunAsync(Path.Combine(stand.Paths.Tools, "uv", "uv.exe"),
            VisionRuntimeLock.InstallArguments(requirements, target, "/bin/sh"),
            environment: new Dictionary<string, string> { ["UV_CACHE_DIR"] = Path.Combine(stand.Paths.Cache, "uv") },
            timeout: TimeSpan.FromSeconds(60));
        Assert.True(install.Ok, install.Diagnostic());
        // Installed packages alone do not make the overlay ready; the receipt written next does.
        Assert.False(VisionRuntimeLock.Ready(stand.EngineRoot, target, VisionRuntimeProfile.Captions));
        await VisionRuntimeLock.WriteReceiptAsync(requirements, target, VisionRuntimeProfile.Captions, default);

        Assert.True(VisionRuntimeLock.Ready(stand.EngineRoot, target, VisionRuntimeProfile.Captions));
        // The receipt is for the captions profile, so it does not make training ready.
        Assert.False(VisionRuntimeLock.Ready(stand.EngineRoot, target, VisionRuntimeProfile.Training));
        File.AppendAllText(requirements.Path, "# edited\n");
        // Editing the lock file after the receipt makes the overlay no longer ready.
        Assert.False(VisionRuntimeLock.Ready(stand.EngineRoot, target, VisionRuntimeProfile.Captions));
        stand.Lock("requirements-vision-training.lock", ("torch", "2.9.0", H1));
        // A training lock pinning torch alone is refused on load.
        Assert.Throws<InvalidDataException>(() => VisionRuntimeLock.Load(stand.EngineRoot, VisionRuntimeProfile.Training));
    }
}
