using System.Text.Json;
using System.Text.Json.Serialization;
using TORBETEC.Core.Hardware;

namespace TORBETEC.Core.Runs;

public sealed record RunStateEvent
{
    public string State { get; init; } = string.Empty;
    public int Step { get; init; }
    public string Message { get; init; }

    public long Parameters { get; init; }
    public long TrainTokens { get; init; }
    public long ValTokens { get; init; }
    public int GradientAccumulationSteps { get; init; }
    public long EffectiveTokensPerStep { get; init; }

    /// <summary>"fp32" / "bf16" / "amp"; null before the engine resolved a precision.</summary>
    public string? Dtype { get; init; }

    /// <summary>
    /// Peak per-device throughput the MFU denominator used, in TFLOPS. Null when the
    /// device family is unknown.
    /// </summary>
    public double? PeakTflops { get; init; }

    /// <summary>The execution target's own description. Null on pre-target streams.</summary>
    public RunDeviceInfo? Device { get; init; }

    /// <summary>Set on the <c>started</c> event of a run resuming from a checkpoint.</summary>
    public string? ResumedFrom { get; init; }

    /// <summary>
    /// JsonIgnore keeps these computed flags out of the serialized event.
    /// </summary>
    [JsonIgnore]
    public bool IsPrepared => State == "prepared";

    /// <summary>
    /// An empty string counts as not resumed, the same as null.
    /// </summary>
    [JsonIgnore]
    public bool IsResumed => !string.IsNullOrEmpty(ResumedFrom);

    [JsonIgnore]
    public bool HasValidation => ValTokens > 0;
}

/// <summary>
/// What the engine measured about itself and its execution target, for one backend.
/// Truth for reporting is what this says — never a guess from the request. A run that
/// reports a GPU backend but resolved to <c>cpu</c> must surface as CPU.
/// </summary>
public sealed record RunDeviceInfo
{
    /// <summary>"cuda-0" / "mps" / "cpu".</summary>
    public string Uuid { get; init; }

    /// <summary>"cuda" / "mps" / "cpu" — always lower case, always present.</summary>
    public string Type { get; init; } = "cpu";

    /// <summary>
    /// With the "cpu" Type default, a device read with these fields absent reports as CPU.
    /// </summary>
    public string Name { get; init; } = "CPU";
    public int ComputeMajor { get; init; }
    public int ComputeMinor { get; init; }
    public long TotalMemoryBytes { get; init; }
    public bool SupportsBfloat16 { get; init; }

    /// <summary>
    /// Only "cuda" counts, and the match is case-sensitive; "mps" reports false here.
    /// </summary>
    [JsonIgnore]
    public bool IsGpu => Type == "cuda";

    /// <summary>
    /// Carries only name, compute capability and memory; Uuid, Type and SupportsBfloat16 are not
    /// passed on.
    /// </summary>
    public GpuInfo ToGpuInfo() => new()
    {
        Name = Name,
        ComputeMajor = ComputeMajor,
        ComputeMinor = ComputeMinor,
        TotalMemoryBytes = TotalMemoryBytes,
    };
}

public sealed record RunOomEvent
{
    public int Step { get; init; }
    public int PreviousMicroBatch { get; init; }
    public int MicroBatchSize { get; init; }
    public int GradientAccumulationSteps { get; init; }
    public long EffectiveTokensPerStep { get; init; }
    public long PreviousEffectiveTokensPerStep { get; init; }
    /// <summary>
    /// Defaults to true, so an event whose JSON omits this field reads as preserved.
    /// </summary>
    public bool BudgetPreserved { get; init; } = true;
    public string Message { get; init; } = string.Empty;
}

public sealed record RunPlan
{
    public JsonElement? TrainingCapture { get; init; }
    public long Parameters { get; init; }
    public long OptimizerStateBytes { get; init; }

    /// <summary>Declared forward+backward floating point operations per token.</summary>
    public long FlopsPerToken { get; init; }
    public int TokensPerMicroStep { get; init; }
    public int GradientAccumulationSteps { get; init; }
    public long EffectiveTokensPerStep { get; init; }
    public long TotalTokens { get; init; }
    public int MaxSteps { get; init; }
    public string Precision { get; init; } = string.Empty;

    /// <summary>
    /// Decimal millions: 124,000,000 parameters gives 124.0.
    /// </summary>
    [JsonIgnore]
    public double ParameterMillions => Parameters / 1e6;

    /// <summary>
    /// Uses binary gigabytes, unlike the decimal millions and billions beside it: 3,221,225,472
    /// bytes gives 3.0.
    /// </summary>
    [JsonIgnore]
    public double OptimizerStateGigabytes => OptimizerStateBytes / (1024.0 * 1024.0 * 1024.0);

    [JsonIgnore]
    public double TotalBillionTokens => TotalTokens / 1e9;
}
