namespace TORBETEC.Tests.Mascot;

/// <summary>A placeholder mascot written to a temp folder, removed afterwards.</summary>
public sealed class PlaceholderFile : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("mascot-").FullName;

    public string Write(string name = "mascot.glb", params string[] omitClips) =>
        PlaceholderMascot.Write(Path.Combine(_folder, name), omitClips);

    public string Folder => _folder;

    public void Dispose() => Directory.Delete(_folder, recursive: true);
}
