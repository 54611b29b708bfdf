using System;
using System.IO;
using TORBETEC.Core;

namespace TORBETEC.Engine.Client;

/// <summary>
/// Where the engine's Python comes from — the environment the installer provisions, or, for a
/// developer, the engine's own virtual environment.
/// </summary>
/// <remarks>
/// A normal install ships no Python source and must not need a toolchain, so the provisioned
/// environment is the primary location and the developer paths are fallbacks that never
/// shadow it.
/// </remarks>
public static class EngineLocator
{
    private const string EngineModuleFolder = "torbetec_engine";
    private const string EngineEntryPoint = "__main__.py";

    /// <summary>
    /// The provisioned environment first, then the engine's virtual environment, then the PATH;
    /// <c>null</c> when none holds an interpreter.
    /// </summary>
    public static PythonRuntime FindPython(AppPaths paths, string engineRoot = null)
    {
        // The installer's environment is checked first, so a developer virtual environment or the
        // PATH never overrides it.
        var provisioned = Path.Combine(paths.Environment, "Scripts", "python.exe");
        if (File.Exists(provisioned))
        {
            return new PythonRuntime(provisioned, PythonSource.ProvisionedEnvironment);
        }

        // Also accepts a layout with python.exe at the environment root rather than in Scripts.
        var provisionedRoot = Path.Combine(paths.Environment, "python.exe");
        if (File.Exists(provisionedRoot))
        {
            return new PythonRuntime(provisionedRoot, PythonSource.ProvisionedEnvironment);
        }

        // Searched only when the provisioned environment has no interpreter.
        engineRoot ??= FindEngineRoot();
        if (engineRoot is not null)
        {
            var venv = Path.Combine(engineRoot, ".venv", "Scripts", "python.exe");
            if (File.Exists(venv))
            {
                return new PythonRuntime(venv, PythonSource.DeveloperVirtualEnvironment);
            }
        }

        // python.exe is tried before python3.exe on every PATH entry.
        var onPath = FindOnPath("python.exe") ?? FindOnPath("python3.exe");
        return onPath is not null ? new PythonRuntime(onPath, PythonSource.SystemPath) : null;
    }

    /// <summary>
    /// The engine directory beside or above <paramref name="startDirectory"/>, which defaults to
    /// the application's base directory; <c>null</c> when there is none.
    /// </summary>
    public static string FindEngineRoot(string startDirectory = null)
    {
        var start = startDirectory ?? AppContext.BaseDirectory;

        // An engine folder beside the start directory wins over the start directory being the
        // engine itself.
        var beside = Path.Combine(start, "engine");
        if (IsEngineRoot(beside))
        {
            return Path.GetFullPath(beside);
        }

        if (IsEngineRoot(start))
        {
            return Path.GetFullPath(start);
        }

        // Walks up to the drive root, checking each ancestor's engine folder; the first match
        // wins.
        for (var directory = new DirectoryInfo(start); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "engine");
            if (IsEngineRoot(candidate))
            {
                return Path.GetFullPath(candidate);
            }
        }

        return null;
    }

    /// <summary>
    /// Only a folder holding the package's entry script counts, so an unrelated directory named
    /// engine is passed over.
    /// </summary>
    private static bool IsEngineRoot(string directory) =>
        File.Exists(Path.Combine(directory, EngineModuleFolder, EngineEntryPoint));

    private static string FindOnPath(string fileName)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        // Empty entries, such as from a doubled separator, are skipped.
        foreach (var entry in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate;
            try
            {
                // Quotes are stripped from entries written like "C:\dir". An entry that
                // Path.Combine rejects is skipped rather than ending the search.
                candidate = Path.Combine(entry.Trim('"'), fileName);
            }
            catch (ArgumentException)
            {
                continue;
            }

            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
}
