namespace TORBETEC.Core.Hardware;

using System.Text.Json.Serialization;
using TORBETEC.Core.Runs;

/// <summary>
/// What the driver reported for one CUDA device.
///
/// Compute capability is the NVIDIA "sm_XY" number: 8.9 is an RTX 4090, 12.0 is a 5090. It picks
/// which precision the card can actually accelerate.
/// </summary>
public sealed record GpuInfo
{
    public int Index { get; init; }

    public string Name { get; init; } = "Unknown GPU";

    /// <summary>Bytes of device memory as the driver reports it.</summary>
    public long TotalMemoryBytes { get; init; }

    /// <summary>
    /// A zero major, the default, reads as "unrecognised", has no bfloat16, and would fail the
    /// minimum compute check.
    /// </summary>
    public int ComputeMajor { get; init; }

    public int ComputeMinor { get; init; }

    /// <summary>
    /// Binary gigabytes: 12,884,901,888 bytes gives 12.0. This is derived from TotalMemoryBytes, so
    /// it is not serialised.
    /// </summary>
    [JsonIgnore]
    public double TotalMemoryGigabytes => TotalMemoryBytes / (1024.0 * 1024.0 * 1024.0);

    /// <summary>"sm_89", the form PyTorch and nvcc print.</summary>
    [JsonIgnore]
    public string ComputeTag => $"sm_{ComputeMajor}{ComputeMinor}";

    /// <summary>
    /// Tensor cores take bfloat16 from Ampere (sm_80) up.
    /// </summary>
    [JsonIgnore]
    public bool SupportsBfloat16 => ComputeMajor >= 8;

    /// <summary>
    /// Precision this card earns by default.
    /// </summary>
    [JsonIgnore]
    public Precision BestPrecision => PrecisionExtensions.BestFor(ComputeMajor, ComputeMinor);

    /// <summary>Families for friendlier messages.</summary>
    [JsonIgnore]
    public string ArchitectureName => ComputeMajor switch
    {
        8 when ComputeMinor == 9 => "Ada Lovelace",
        8 => "Ampere",
        7 when ComputeMinor == 5 => "Turing",
        7 => "Volta",
        12 => "Blackwell",
        10 => "Blackwell",
        9 => "Hopper",
        6 => "Pascal",
        5 => "Maxwell",
        _ => "unrecognised",
    };

    /// <summary>
    /// One decimal place: a 25,769,803,776-byte sm_89 card prints as "24 GB, Ada Lovelace, sm_89".
    /// </summary>
    public override string ToString() => $"{Name} ({TotalMemoryGigabytes:0.#} GB, {ArchitectureName}, {ComputeTag})";
}
