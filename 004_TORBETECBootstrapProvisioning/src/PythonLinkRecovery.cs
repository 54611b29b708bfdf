using TORBETEC.Core;

namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>
/// Windows can refuse the version link uv writes while creating an environment (os error 448,
/// an untrusted mount point). The managed interpreter uv already installed is still usable then,
/// and the environment can be made with it directly.
/// </summary>
public static class PythonLinkRecovery
{
    /// <summary>
    /// The managed Python <see cref="PackageIndexes.PythonVersion"/> interpreter when the venv step
    /// failed with the link error; null for any other outcome.
    /// </summary>
    public static string? FindInterpreter(ProcessResult venvResult, AppPaths paths)
    {
        if (venvResult.Ok ||
            !(venvResult.StandardError + venvResult.StandardOutput).Contains("os error 448", StringComparison.OrdinalIgnoreCase))
            return null;
        // PrivateRuntime points UV_PYTHON_INSTALL_DIR here; uv names each install
        // cpython-<version>-<platform>.
        var installs = Path.Combine(paths.Tools, "python");
        if (!Directory.Exists(installs)) return null;
        return Directory.EnumerateDirectories(installs, $"cpython-{PackageIndexes.PythonVersion}.*")
            .OrderDescending(StringComparer.OrdinalIgnoreCase)
            .Select(directory => Path.Combine(directory, "python.exe"))
            .FirstOrDefault(File.Exists);
    }
}
