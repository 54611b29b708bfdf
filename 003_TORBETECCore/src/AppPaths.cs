namespace TORBETEC.Core;

/// <summary>
/// The single source of every on-disk location. Everything the app writes lives under one per-user
/// data root (%AppData%\TORBETEC by default), so moving that root moves everything.
/// </summary>
public sealed class AppPaths
{
    private AppPaths(string root) => Root = Path.GetFullPath(root);

    public string Root { get; }
    public string Cache => Path.Combine(Root, "cache");
    public string Tools => Path.Combine(Root, "tools");
    /// <summary>The managed Python environment the engine runs in.</summary>
    public string Environment => Path.Combine(Root, "env");
    public string EnvironmentManifest => Path.Combine(Root, "environment.json");
    public string Logs => Path.Combine(Root, "logs");
    public string Tokenizers => Path.Combine(Root, "tokenizers");
    public string Datasets => Path.Combine(Root, "datasets");
    /// <summary>Imported model packages.</summary>
    public string Models => Path.Combine(Root, "models");
    /// <summary>One folder per training run.</summary>
    public string Projects => Path.Combine(Root, "projects");
    public string ModelDownloads => Path.Combine(Root, "model-downloads");
    public string BrainRecordings => Path.Combine(Root, "brain-recordings");

    public string TokenizerFolder(string id) => Path.Combine(Tokenizers, id);
    public string DatasetFolder(string id) => Path.Combine(Datasets, id);
    public string ProjectFolder(string runId) => Path.Combine(Projects, runId);

    /// <summary>A null or blank root means the per-user default.</summary>
    public static AppPaths WithOverride(string? root) => new(string.IsNullOrWhiteSpace(root)
        ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "TORBETEC")
        : root);

    public void EnsureCreated()
    {
        foreach (var folder in new[] { Root, Cache, Tools, Logs, Tokenizers, Datasets, Models, Projects, ModelDownloads, BrainRecordings })
            Directory.CreateDirectory(folder);
    }
}
