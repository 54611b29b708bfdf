namespace TORBETEC.Core.Hardware;

using System.Text.Json.Serialization;

/// <summary>
/// What the NVIDIA driver reports about the local hardware. <see cref="CudaRequirements"/> turns
/// this into a verdict with a severity and plain-language wording.
/// </summary>
public sealed record GpuProbe
{
    /// <summary>
    /// Reports no driver, no devices and no error, so Evaluate blocks with the generic "needs an
    /// NVIDIA GPU" hint.
    /// </summary>
    public static readonly GpuProbe None = new();

    /// <summary>True when an NVIDIA driver was found.</summary>
    public bool DriverPresent { get; init; }

    /// <summary>The driver version. Unknown when the driver is absent.</summary>
    public DriverVersion DriverVersion { get; init; } = DriverVersion.Unknown;

    /// <summary>Every CUDA device the driver reported, in enumeration order.</summary>
    public IReadOnlyList<GpuInfo> Devices { get; init; } = Array.Empty<GpuInfo>();

    /// <summary>
    /// HasDevice and PrimaryDevice both test Devices.Count, so PrimaryDevice is non-null exactly
    /// when HasDevice is true.
    /// </summary>
    [JsonIgnore]
    public bool HasDevice => Devices.Count > 0;

    /// <summary>
    /// The first reported device, or null when there is none.
    /// </summary>
    [JsonIgnore]
    public GpuInfo? PrimaryDevice => Devices.Count > 0 ? Devices[0] : null;

    /// <summary>
    /// What went wrong while probing, or null.
    /// </summary>
    public string? Error { get; init; }
}
