using Microsoft.Extensions.DependencyInjection;
using TORBETEC.App.Services;

// Each host sets the process-wide data root before the container reads it, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TORBETEC.App.Tests;

/// <summary>
/// The app's services as App.ConfigureServices joins them, on a temporary data root, with the
/// engine stand-in beside the tests and this machine's python3 on the PATH under the name the
/// engine locator looks for.
/// </summary>
public sealed class AppHost : IAsyncDisposable
{
    private static readonly string PythonFolder = MakePythonFolder();

    public AppHost()
    {
        _ = PythonFolder;
        Root = Directory.CreateTempSubdirectory("torbetec-app-").FullName;
        Environment.SetEnvironmentVariable("TORBETEC_DATA_ROOT", Root);
        Services = App.ConfigureServices();
        Services.GetRequiredService<TORBETEC.Core.AppPaths>().EnsureCreated();
    }

    public string Root { get; }

    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public async ValueTask DisposeAsync()
    {
        await Get<EngineService>().StopAsync();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }

    /// <summary>The uv stand-in (stubs/uv/uv.py) seeded as the cached uv, &lt;Tools&gt;/uv/uv.exe.</summary>
    internal static void SeedUv(TORBETEC.Core.AppPaths paths)
    {
        var uv = Path.Combine(paths.Tools, "uv", "uv.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(uv)!);
        File.Copy(Path.Combine(Repository(), "stubs", "uv", "uv.py"), uv);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(uv, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static string Repository()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
            if (File.Exists(Path.Combine(folder.FullName, "stubs", "uv", "uv.py"))) return folder.FullName;
        throw new DirectoryNotFoundException("The repository with stubs/ was not found above the test output.");
    }

    private static string MakePythonFolder()
    {
        var folder = Directory.CreateTempSubdirectory("torbetec-python-").FullName;
        var probe = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "python3", "-c \"import sys; print(sys.executable)\"") { RedirectStandardOutput = true })!;
        var python = probe.StandardOutput.ReadToEnd().Trim();
        probe.WaitForExit();
        File.CreateSymbolicLink(Path.Combine(folder, "python3.exe"), python);
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        return folder;
    }
}
