using System.IO.Compression;
using System.Security.Cryptography;
using TORBETEC.Core;

namespace TORBETEC.Tests.Bootstrap;

/// <summary>
/// A temporary app root and engine root for provisioning against the stand-ins: the uv stand-in
/// seeded as the cached uv, the engine stand-in's package, and locks and wheels made on the spot.
/// </summary>
internal sealed class StandIns : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("torbetec-boot-").FullName;

    public StandIns(bool seedUv = true)
    {
        Paths = AppPaths.WithOverride(Path.Combine(_folder, "app"));
        EngineRoot = Directory.CreateDirectory(Path.Combine(_folder, "engine")).FullName;
        Directory.CreateSymbolicLink(Path.Combine(EngineRoot, "torbetec_engine"),
            Path.Combine(Repository, "stubs", "engine", "torbetec_engine"));
        if (!seedUv) return;
        var uv = Path.Combine(Paths.Tools, "uv", "uv.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(uv)!);
        File.Copy(Path.Combine(Repository, "stubs", "uv", "uv.py"), uv);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(uv, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public AppPaths Paths { get; }
    public string EngineRoot { get; }

    public static string Repository { get; } = FindRepository();

    /// <summary>Writes a lock beside the engine; each pin gets the hashes given.</summary>
    public string Lock(string fileName, params (string Name, string Version, string Sha256)[] pins)
    {
        var path = Path.Combine(EngineRoot, fileName);
        File.WriteAllLines(path, pins.Select(p => $"{p.Name}=={p.Version} \\\n    --hash=sha256:{p.Sha256}"));
        return path;
    }

    /// <summary>A pure-Python wheel in the uv cache, the only place the uv stand-in installs from; returns its sha256.</summary>
    public string Wheel(string name, string version)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Paths.Cache, "uv", "wheels")).FullName;
        var path = Path.Combine(folder, $"{name}-{version}-py3-none-any.whl");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            Add(zip, $"{name}/__init__.py", $"VERSION = '{version}'\n");
            Add(zip, $"{name}-{version}.dist-info/METADATA", $"Metadata-Version: 2.1\nName: {name}\nVersion: {version}\n");
        }
        return Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }

    private static string FindRepository()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
            if (File.Exists(Path.Combine(folder.FullName, "stubs", "uv", "uv.py"))) return folder.FullName;
        throw new DirectoryNotFoundException("The repository with stubs/ was not found above the test output.");
    }

    public void Dispose()
    {
        try { Directory.Delete(_folder, recursive: true); }
        catch (IOException) { }
    }
}
