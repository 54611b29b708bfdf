/*
 * Builds and checks a separate Python CPU environment from a hashed lock file kept in the engine
 * folder. Preview validates the lock and names the environment folder after the first 16
 * characters of the lock's hash. InstallAsync needs the hash the caller approved from a preview:
 * it creates the venv with uv, installs the hashed packages, re-checks versions, runs a smoke test
 * and then writes a ready marker. VerifiedPythonAsync accepts that marker only if it still matches
 * the current lock, and re-checks packages before returning the interpreter path. Paths are
 * checked to stay under the app root and not pass through links.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TORBETEC.Core;
using TORBETEC.Core.Json;

namespace TORBETEC.Bootstrap.Provisioning;

/// Creates the separate PyPI CPU environment for inference only.
public static class CpuInferenceProvisioner
{
    /// <summary>
    /// Only InstallAsync takes this, so two installs in one process cannot build into the same
    /// folder at once; VerifiedPythonAsync does not wait on it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    public static SetupPreview Preview(AppPaths paths, string engineRoot)
    {
        var lock_ = RequirementsLock.Load(Path.Combine(engineRoot, "requirements-inference-cpu.lock"));
        // The lock must validate, pin torch to a build ending in "+cpu" and pin transformers to
        // exactly 5.17.0, or nothing is previewed.
        if (!lock_.Validate().IsValid || !lock_.Packages.Any(p => p.Name == "torch" && p.Version.EndsWith("+cpu", StringComparison.Ordinal)) || !lock_.Packages.Any(p => p.Name == "transformers" && p.Version == "5.17.0")) throw new InvalidDataException("The CPU inference lock is invalid.");
        // A changed lock gives a new folder instead of overwriting the old one, e.g. a hash
        // starting "abcdef0123456789" gives env-inference-cpu/abcdef0123456789.
        var dir = Path.Combine(paths.Root, "env-inference-cpu", lock_.Sha256[..16]);
        CheckDestination(paths, dir);
        return SetupPreview.Create(dir, lock_.Path);
    }
    public static async Task<CpuInferenceManifest> InstallAsync(AppPaths paths, string engineRoot, string approvedHash, Action<string>? progress = null, CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Rebuilding the preview and comparing hashes means only the package list the user
            // approved gets installed.
            var preview = Preview(paths, engineRoot); if (preview.RequirementsHash != approvedHash) throw new InvalidDataException("Package list changed after approval."); if (!preview.HasSpace) throw new IOException("Insufficient disk space for the CPU profile.");
            var uv = await UvTool.EnsureAsync(paths, null, progress, cancellationToken).ConfigureAwait(false);
            var python = Path.Combine(preview.EnvironmentPath, "Scripts", "python.exe");
            var env = PrivateRuntime.Variables(paths);
            // The venv is created only when python.exe is missing; otherwise the existing one is
            // reused and packages are installed over it.
            if (!File.Exists(python)) { CheckDestination(paths, preview.EnvironmentPath); var create = await ProcessRunner.RunAsync(uv.ExecutablePath, ["venv", preview.EnvironmentPath, "--python", PackageIndexes.PythonVersion], engineRoot, env, progress, TimeSpan.FromMinutes(15), cancellationToken).ConfigureAwait(false); if (!create.Ok) throw new InvalidOperationException(create.Diagnostic()); }
            CheckDestination(paths, python);
            var marker = Path.Combine(preview.EnvironmentPath, "inference-ready.json");
            // The marker is written with both ready flags false before installing, so an
            // interrupted install leaves a marker that VerifiedPythonAsync rejects.
            JsonFileStore.Write(marker, new CpuInferenceManifest(1, approvedHash, python, false, false, DateTimeOffset.UtcNow));
            var lockPath = Path.Combine(engineRoot, "requirements-inference-cpu.lock");
            // --require-hashes makes uv refuse any file whose hash is not in the lock; the PyTorch
            // CPU index is added so the "+cpu" torch build can resolve.
            var install = await ProcessRunner.RunAsync(uv.ExecutablePath, ["pip", "install", "--python", python, "--require-hashes", "-r", lockPath, "--index-url", "https://pypi.org/simple", "--extra-index-url", "https://download.pytorch.org/whl/cpu", "--index-strategy", "unsafe-best-match"], engineRoot, env, progress, TimeSpan.FromMinutes(45), cancellationToken).ConfigureAwait(false);
            if (!install.Ok) throw new InvalidOperationException(install.Diagnostic());
            // The lock is read again after the long install, so an edit made meanwhile fails here
            // instead of being recorded as approved.
            if (Preview(paths, engineRoot).RequirementsHash != approvedHash) throw new InvalidDataException("Package list changed during installation.");
            await VerifyPackagesAsync(python, engineRoot, paths, cancellationToken).ConfigureAwait(false);
            // -I ignores user site-packages and PYTHON* variables; the engine root is passed as
            // argv[1] and put first on sys.path so the smoke module imports without being
            // installed.
            var verify = await ProcessRunner.RunAsync(python, ["-I", "-c", "import sys,json; sys.path.insert(0,sys.argv[1]); from torbetec_engine.model.inference_smoke import run; print(json.dumps(run()))", engineRoot], null, env, null, TimeSpan.FromMinutes(3), cancellationToken).ConfigureAwait(false);
            if (!verify.Ok) throw new InvalidOperationException(verify.Diagnostic());
            using var report = JsonDocument.Parse(verify.StandardOutput.Trim());
            // GetProperty throws if either key is missing; the report must say CPU ready and CUDA
            // not ready.
            if (!report.RootElement.GetProperty("cpu_inference_ready").GetBoolean() || report.RootElement.GetProperty("cuda_training_ready").GetBoolean()) throw new InvalidDataException("CPU inference verification failed.");
            // Checked before the final write so a cancelled install never leaves a ready marker.
            cancellationToken.ThrowIfCancellationRequested();
            var manifest = new CpuInferenceManifest(1, approvedHash, python, true, false, DateTimeOffset.UtcNow); JsonFileStore.Write(marker, manifest); return manifest;
        }
        finally { Gate.Release(); }
    }
    public static async Task<string> VerifiedPythonAsync(AppPaths paths, string engineRoot, CancellationToken ct = default)
    {
        var preview = Preview(paths, engineRoot);
        var python = Path.Combine(preview.EnvironmentPath, "Scripts", "python.exe");
        var marker = Path.Combine(preview.EnvironmentPath, "inference-ready.json");
        CheckDestination(paths, marker);
        if (!File.Exists(marker) || !File.Exists(python)) throw new InvalidDataException("Set up the CPU inference profile first.");
        var manifest = TorbetecJson.FromJson<CpuInferenceManifest>(File.ReadAllText(marker));
        // The marker must match the current lock's hash and this exact interpreter path, compared
        // ignoring case, so editing the lock invalidates the profile until it is reinstalled.
        if (manifest is null || manifest.SchemaVersion != 1 || !manifest.CpuInferenceReady || manifest.CudaTrainingReady || manifest.RequirementsHash != preview.RequirementsHash || !string.Equals(manifest.PythonExecutable, python, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("CPU profile verification is missing or outdated.");
        CheckDestination(paths, python);
        await VerifyPackagesAsync(python, engineRoot, paths, ct).ConfigureAwait(false);
        return python;
    }
    private static async Task VerifyPackagesAsync(string python, string engineRoot, AppPaths paths, CancellationToken ct)
    {
        // ToDictionary throws if the lock lists a package name twice.
        var expected = RequirementsLock.Load(Path.Combine(engineRoot, "requirements-inference-cpu.lock")).Packages.ToDictionary(p => p.Name, p => p.Version);
        // Versions are compared as exact strings, so "2.5.1+cpu" must match fully; a missing
        // package or failed assert gives a non-zero exit.
        var result = await ProcessRunner.RunAsync(python, ["-I", "-c", "import json,sys,importlib.metadata as m; expected=json.loads(sys.argv[1]); assert all(m.version(k)==v for k,v in expected.items()), 'Package versions changed'", JsonSerializer.Serialize(expected)], null, PrivateRuntime.Variables(paths), null, TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        if (!result.Ok) throw new InvalidDataException("CPU profile packages could not be verified: " + result.Diagnostic());
    }
    private static void CheckDestination(AppPaths paths, string destination)
    {
        // A relative path that starts with ".." or is still rooted, as with another drive, lies
        // outside the root.
        var root = Path.GetFullPath(paths.Root); var relative = Path.GetRelativePath(root, destination);
        if (Path.IsPathRooted(relative) || relative.StartsWith("..", StringComparison.Ordinal)) throw new InvalidDataException("Profile path escapes the app root.");
        // Each segment is walked from the root; segments that do not exist yet are skipped, which
        // is why callers check again after creating them.
        var current = root; foreach (var part in relative.Split(Path.DirectorySeparatorChar)) { current = Path.Combine(current, part); if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Profile paths may not redirect through links."); }
    }
}
