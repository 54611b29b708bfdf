/*
 * Immutable value-equal record holding an interpreter path, requirements hash, CPU/CUDA readiness
 * flags and a timestamp.
 */
namespace TORBETEC.Bootstrap.Provisioning;

public sealed record CpuInferenceManifest(
    int SchemaVersion,
    string RequirementsHash,
    string PythonExecutable,
    bool CpuInferenceReady,
    bool CudaTrainingReady,
    DateTimeOffset VerifiedAt);
