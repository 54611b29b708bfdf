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
