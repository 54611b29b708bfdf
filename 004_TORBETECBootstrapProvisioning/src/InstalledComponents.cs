/*
 * Checks that an installed training environment still matches what this application version
 * requires, and returns a user-facing message describing the first mismatch, or null when all
 * checks pass. Mismatch works only from files: the manifest, each package's dist-info METADATA
 * under site-packages, and requirements.lock. CheckAsync runs Mismatch first and, only if it
 * passes, launches the environment's interpreter once to confirm the Python version and a 64-bit
 * build.
 */
using TORBETEC.Core.Hardware;
using TORBETEC.Core;
using TORBETEC.Core.Validation;

namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>
/// Verifies the installed private runtimes rather than trusting a manifest
/// that may be stale.
/// </summary>
public static class InstalledComponents
{
    /// <summary>
    /// Returns null only when every check passes. Example: a manifest PythonVersion of "3.13.1"
    /// parses to 3.13 and passes, "3.12.8" fails, and an empty string fails to parse.
    /// </summary>
    public static string? Mismatch(AppPaths paths, string engineRoot, EnvironmentManifest? manifest)
    {
        if (manifest is null || !manifest.IsCompatibleSchema)
            return "Training environment has no compatible verified manifest. Open Setup.";
        if (!Version.TryParse(manifest.PythonVersion, out var py) || $"{py.Major}.{py.Minor}" != PackageIndexes.PythonVersion)
            return "Python version differs from this application's requirement. Open Setup.";
        var root = Path.Combine(paths.Environment, "Lib", "site-packages");
        if (!Directory.Exists(root)) return "Training packages are missing. Open Setup.";
        try
        {
            var installed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var dist in Directory.EnumerateDirectories(root, "*.dist-info"))
            {
                var metadata = Path.Combine(dist, "METADATA");
                if (!File.Exists(metadata)) continue;
                string? name = null, version = null;
                foreach (var line in File.ReadLines(metadata))
                {
                    // Header fields end at the first blank line, so the package description that
                    // follows is never scanned.
                    if (line.Length == 0) break;
                    if (line.StartsWith("Name: ")) name = line[6..].Trim();
                    if (line.StartsWith("Version: ")) version = line[9..].Trim();
                }
                // Entries missing a Name or Version are skipped. Two dist-info folders whose names
                // normalize to the same key are reported as duplicates.
                if (name != null && version != null && !installed.TryAdd(Normalize(name), version))
                    return "Duplicate package metadata. Open Setup to repair.";
            }
            var lockPath = Path.Combine(engineRoot, "requirements.lock");
            var requirements = RequirementsLock.Load(lockPath);
            // Also rejects an empty lockfile or one with any package that cannot be verified.
            if (requirements.Packages.Count == 0 || requirements.Packages.Any(p => !p.IsVerifiable))
                return "Application package requirements are invalid. Reinstall the application.";
            if (!manifest.MatchesRequirements(requirements.Sha256))
                return "Package requirements changed in this application version. Open Setup.";
            foreach (var p in requirements.Packages)
            {
                // Versions must match as exact strings. A package with no metadata is reported as
                // "missing".
                if (!installed.TryGetValue(Normalize(p.Name), out var actual) || actual != p.Version)
                    return $"{p.Name}: expected {p.Version}, installed {actual ?? "missing"}. Open Setup.";
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "Could not verify installed component versions. Open Setup.";
        }
    }

    /// <summary>
    /// Example: "Zope_Interface" and "zope.interface" both become "zope-interface".
    /// </summary>
    private static string Normalize(string name) =>
        name.Replace('_', '-').Replace('.', '-').ToLowerInvariant();

    /// <summary>
    /// Fast metadata check plus one interpreter launch to catch Python
    /// version or architecture mismatches.
    /// </summary>
    public static async Task<string?> CheckAsync(
        AppPaths paths,
        string engineRoot,
        EnvironmentManifest? manifest,
        CancellationToken cancellationToken)
    {
        var structural = Mismatch(paths, engineRoot, manifest);
        if (structural is not null) return structural;
        try
        {
            var probe = await ProcessRunner.RunAsync(
                Path.Combine(paths.Environment, "Scripts", "python.exe"),
                ["-I", "-c", "import sys,struct; print(str(sys.version_info.major)+'.'+str(sys.version_info.minor)); print(struct.calcsize('P'))"],
                environment: PrivateRuntime.Variables(paths),
                timeout: TimeSpan.FromSeconds(30),
                cancellationToken: cancellationToken);
            var values = probe.StandardOutput.Split(['\r','\n'], StringSplitOptions.RemoveEmptyEntries);
            // Output must be exactly two non-empty lines, "3.13" and "8", and the process must
            // exit successfully. Only IO, Win32 and timeout exceptions become the could-not-verify
            // message; any other exception propagates.
            return probe.Ok && values.Length == 2 && values[0] == PackageIndexes.PythonVersion && values[1] == "8"
                ? null
                : "Installed Python does not match the required version/architecture. Open Setup.";
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or TimeoutException)
        {
            return "Installed Python could not be verified. Open Setup.";
        }
    }
}
