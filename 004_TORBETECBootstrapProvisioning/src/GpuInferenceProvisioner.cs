using System.Text.Json;
using TORBETEC.Core;
using TORBETEC.Core.Json;

namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>
/// The GPU counterpart of <see cref="CpuInferenceProvisioner"/>: the hash-pinned inference packages
/// from PyPI, installed as an overlay for the training environment's CUDA interpreter. Torch itself
/// stays in the training environment, so the lock may not name it.
/// </summary>
public static class GpuInferenceProvisioner
{
    public const string LockFileName = "requirements-inference-gpu.lock";
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static SetupPreview Preview(AppPaths paths, string engineRoot)
    {
        var lock_ = Load(engineRoot);
        // Keyed by the lock hash like the CPU profile, so a changed lock gets a fresh overlay.
        return SetupPreview.Create(Path.Combine(paths.Root, "inference-gpu", lock_.Sha256[..16]), lock_.Path);
    }

    /// <summary>
    /// Download and installed size in bytes, from the lock's "# download-bytes: N" and
    /// "# install-bytes: N" header lines; null when the lock is absent or does not state both.
    /// </summary>
    public static (long, long)? Sizes(string engineRoot)
    {
        var path = Path.Combine(engineRoot, LockFileName);
        if (!File.Exists(path)) return null;
        long? download = null, install = null;
        foreach (var line in File.ReadLines(path))
        {
            var parts = line.TrimStart('#', ' ').Split(':', 2, StringSplitOptions.TrimEntries);
            if (!line.StartsWith('#') || parts.Length != 2 || !long.TryParse(parts[1], out var bytes)) continue;
            if (parts[0] == "download-bytes") download = bytes;
            else if (parts[0] == "install-bytes") install = bytes;
        }
        return download is { } d && install is { } i ? (d, i) : null;
    }

    public static bool HasSpace(SetupPreview preview) => preview.HasSpace;

    public static async Task<GpuInferenceManifest> InstallAsync(AppPaths paths, string engineRoot, string approvedHash, Action<string>? progress = null, CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // As for the CPU profile, the hash is taken fresh from the lock, so an edit after
            // approval is refused before anything is installed.
            var preview = Preview(paths, engineRoot);
            if (preview.RequirementsHash != approvedHash) throw new InvalidDataException("Package list changed after approval.");
            if (!HasSpace(preview)) throw new IOException("Insufficient disk space for the GPU runtime.");
            var python = Path.Combine(paths.Environment, "Scripts", "python.exe");
            if (!File.Exists(python)) throw new InvalidDataException("Set up the training environment first.");
            var uv = await UvTool.EnsureAsync(paths, null, progress, cancellationToken).ConfigureAwait(false);
            var env = PrivateRuntime.Variables(paths);
            var requirements = Load(engineRoot);
            var install = await ProcessRunner.RunAsync(uv.ExecutablePath, VisionRuntimeLock.InstallArguments(requirements, preview.EnvironmentPath, python), engineRoot, env, progress, TimeSpan.FromMinutes(45), cancellationToken).ConfigureAwait(false);
            if (!install.Ok) throw new InvalidOperationException(install.Diagnostic());
            if (Preview(paths, engineRoot).RequirementsHash != approvedHash) throw new InvalidDataException("Package list changed during installation.");
            if (!VisionRuntimeLock.PackagesMatch(requirements, preview.EnvironmentPath)) throw new InvalidDataException("Installed GPU runtime packages do not match the lock.");
            // Whether the training interpreter's torch reaches CUDA; no torch at all counts as no CUDA.
            var probe = await ProcessRunner.RunAsync(python, ["-I", "-c", "import json\ntry:\n import torch; c = torch.cuda.is_available()\nexcept ImportError:\n c = False\nprint(json.dumps(c))"], null, env, null, TimeSpan.FromMinutes(3), cancellationToken).ConfigureAwait(false);
            if (!probe.Ok) throw new InvalidOperationException(probe.Diagnostic());
            cancellationToken.ThrowIfCancellationRequested();
            var manifest = new GpuInferenceManifest(1, approvedHash, python, preview.EnvironmentPath, JsonSerializer.Deserialize<bool>(probe.StandardOutput.Trim()), DateTimeOffset.UtcNow);
            JsonFileStore.Write(Path.Combine(preview.EnvironmentPath, "inference-ready.json"), manifest);
            return manifest;
        }
        finally { Gate.Release(); }
    }

    private static RequirementsLock Load(string engineRoot)
    {
        var lock_ = RequirementsLock.Load(Path.Combine(engineRoot, LockFileName));
        if (!lock_.Validate().IsValid || lock_.Find("torch") is not null)
            throw new InvalidDataException("The GPU inference lock is invalid; torch must remain in the training environment.");
        return lock_;
    }
}
