namespace TORBETEC.Core.Models;

/// <summary>
/// What an encoder actually cost when measured. Each value is null where it has not been measured.
/// </summary>
public sealed record VisionCatalogMeasurement
{
    /// <summary>
    /// Fields are independent, so a record can hold a GPU timing without a CPU timing or VRAM
    /// figure.
    /// </summary>
    public long? VramBytes { get; init; }
    public double? SecondsPerStepGpu { get; init; }
    public double? SecondsPerStepCpu { get; init; }
    public int? Size { get; init; }
    public int? Steps { get; init; }
    public string? DeviceName { get; init; }
    public string? MeasuredUtc { get; init; }
    public string? GpuPrecision { get; init; }
}
