namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>
/// The GPU inference runtime as verified after its install: the overlay folder, the training
/// interpreter it runs on, and whether that interpreter's torch could reach CUDA.
/// </summary>
public sealed record GpuInferenceManifest(
    int SchemaVersion,
    string RequirementsHash,
    string PythonExecutable,
    string Target,
    bool CudaAvailable,
    DateTimeOffset VerifiedAt);
