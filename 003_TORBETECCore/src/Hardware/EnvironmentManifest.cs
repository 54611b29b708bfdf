namespace TORBETEC.Core.Hardware;

using System.Text.Json.Serialization;

/// <summary>
/// What was installed and against what, written once at the end of a successful install.
///
/// The installer decides whether to rebuild by comparing this against a fresh probe of the
/// machine. The GPU is recorded here so that a report can still name the card.
/// </summary>
public sealed record EnvironmentManifest
{
    /// <summary>
    /// A manifest carrying any other number fails IsCompatibleSchema and causes a rebuild.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>Stamp only. Two manifests that differ only here are the same environment.</summary>
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Empty string fields mean the value was not recorded.
    /// </summary>
    public string AppVersion { get; init; } = string.Empty;

    /// <summary>Absolute path to the venv's interpreter.</summary>
    public string PythonExecutable { get; init; } = string.Empty;

    public string PythonVersion { get; init; } = string.Empty;

    public string TorchVersion { get; init; } = string.Empty;

    /// <summary>The CUDA version torch was built against, e.g. "12.8". Not the driver, not the toolkit.</summary>
    public string CudaBuildVersion { get; init; } = string.Empty;

    /// <summary>Hash of the pinned <c>requirements.txt</c> this venv was built from.</summary>
    public string RequirementsHash { get; init; } = string.Empty;

    public string UvVersion { get; init; } = string.Empty;

    public GpuInfo? Gpu { get; init; }

    /// <summary>
    /// Stays Unknown when the driver version was not recorded or could not be parsed.
    /// </summary>
    public DriverVersion DriverVersion { get; init; } = DriverVersion.Unknown;

    /// <summary>
    /// Wall time of the one training step the installer ran to prove CUDA works. Null for an
    /// environment that has not been smoke tested.
    /// </summary>
    public double? SmokeTestMilliseconds { get; init; }

    /// <summary>
    /// False when the schema moved on since this was written; the installer then rebuilds rather
    /// than guessing at the meaning of fields this build does not know.
    /// </summary>
    [JsonIgnore]
    public bool IsCompatibleSchema => SchemaVersion == CurrentSchemaVersion;

    /// <summary>
    /// An empty recorded hash never matches, even against an empty argument, so a manifest without
    /// one always counts as stale. Case is ignored so hex digests match in either case.
    /// </summary>
    public bool MatchesRequirements(string requirementsHash) =>
        !string.IsNullOrEmpty(RequirementsHash)
        && string.Equals(RequirementsHash, requirementsHash, StringComparison.OrdinalIgnoreCase);
}
