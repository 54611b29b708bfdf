namespace TORBETEC.Core.Hardware;

using TORBETEC.Core.Models;
using TORBETEC.Core.Runs;

/// <summary>
/// What the installer demands of a card, and what it does with one that arrives short of that.
///
/// The Blackwell minimum lives here too, because the drivers that address sm_120 are newer than
/// the blanket minimum that CUDA 12 requires.
/// </summary>
public static class CudaRequirements
{
    /// <summary>
    /// The lowest compute capability we support at all. The 10-series and 16-series cards are
    /// compute 6.1 and 7.5; current PyTorch wheels start at 7.0 and fp16 still works there.
    /// </summary>
    public const int MinimumComputeMajor = 7;

    /// <summary>12 GiB. Below this the 124M default still fits, but with a smaller micro batch.</summary>
    public const long ComfortableMemoryBytes = 12L * 1024 * 1024 * 1024;

    /// <summary>6 GiB. Below this the small model itself is too tight and we say so.</summary>
    public const long MinimumMemoryBytes = 6L * 1024 * 1024 * 1024;

    /// <summary>
    /// The driver floor for CUDA 12. Blackwell cards need 570.
    /// </summary>
    public static readonly DriverVersion MinimumForCuda12 = new(527, 41);

    /// <summary>
    /// Applied only when the compute major is 12 or higher. Every other card is held to
    /// MinimumForCuda12.
    /// </summary>
    public static readonly DriverVersion MinimumForBlackwell = new(570, 0);

    /// <summary>
    /// Turns what the probe found into an install decision and a one-line explanation of it.
    /// </summary>
    public static HardwareVerdict Evaluate(GpuProbe probe)
    {
        ArgumentNullException.ThrowIfNull(probe);

        // The checks run in order and the first that fails decides. Blocking checks come before
        // warnings, so a card failing several reports the most serious one.
        if (!probe.DriverPresent)
        {
            return new HardwareVerdict(
                RequirementSeverity.Blocking,
                "No NVIDIA driver found on this machine.",
                probe.Error is null
                    ? "Training needs an NVIDIA GPU. You can still read the textbook and use the playgrounds."
                    : $"Probing reported: {probe.Error}");
        }

        // Only the first enumerated device is judged. Any others the driver reported play no part
        // in the verdict.
        if (probe.PrimaryDevice is not { } gpu)
        {
            return new HardwareVerdict(
                RequirementSeverity.Blocking,
                "An NVIDIA driver is installed but no CUDA device was reported.",
                "If you have an external or disabled GPU, enable it and run setup again.");
        }

        if (gpu.ComputeMajor < MinimumComputeMajor)
        {
            return new HardwareVerdict(
                RequirementSeverity.Blocking,
                $"{gpu.Name} is compute capability {gpu.ComputeMajor}.{gpu.ComputeMinor}, " +
                "which current PyTorch builds no longer support.",
                "Training needs a Turing card or newer.");
        }

        // An unparsed driver version skips this check, so a version string that could not be read
        // never blocks installation on its own.
        var needed = gpu.ComputeMajor >= 12 ? MinimumForBlackwell : MinimumForCuda12;
        if (probe.DriverVersion.IsKnown && probe.DriverVersion < needed)
        {
            return new HardwareVerdict(
                RequirementSeverity.Blocking,
                $"Driver {probe.DriverVersion} is too old for {gpu.Name}.",
                $"Install driver {needed} or newer, then run setup again." +
                (gpu.ComputeMajor >= 12 ? " Blackwell cards are not addressable by earlier drivers at all." : string.Empty));
        }

        // A size of zero, meaning none was reported, skips this warning. It still reaches the
        // comfortable-memory warning below if the card has bfloat16.
        if (gpu.TotalMemoryBytes is > 0 and < MinimumMemoryBytes)
        {
            return new HardwareVerdict(
                RequirementSeverity.Warning,
                $"{gpu.Name} has {gpu.TotalMemoryGigabytes:0.#} GB of memory.",
                "The defaults will use the small preset. A GPT-2 sized model will not fit.");
        }

        // Only one warning is ever returned. A card under 6 GiB that also lacks bfloat16 reports
        // the memory warning alone.
        if (!gpu.SupportsBfloat16)
        {
            return new HardwareVerdict(
                RequirementSeverity.Warning,
                $"{gpu.Name} ({gpu.ArchitectureName}) has no bfloat16 tensor cores.",
                "Runs will use fp16 with a gradient scaler instead, which is slightly less stable.");
        }

        // Cards reach this point with bfloat16 and at least 6 GiB, or with an unreported size.
        if (gpu.TotalMemoryBytes < ComfortableMemoryBytes)
        {
            return new HardwareVerdict(
                RequirementSeverity.Warning,
                $"{gpu.Name}, {gpu.TotalMemoryGigabytes:0.#} GB, {gpu.ArchitectureName}.",
                "The 124M default will fit with a smaller micro batch, which trains a little slower.");
        }

        return new HardwareVerdict(
            RequirementSeverity.Ok,
            $"{gpu.Name}, {gpu.TotalMemoryGigabytes:0.#} GB, {gpu.ArchitectureName}, {gpu.ComputeTag}, bfloat16 available.",
            null);
    }

    /// <summary>The default model for a card, used to seed the first settings file.</summary>
    public static ModelConfig RecommendedModel(GpuInfo? device)
    {
        // A card between 6 and 12 GiB also gets Small below, so only 12 GiB and up gets Gpt2Small.
        if (device is null || device.TotalMemoryBytes < MinimumMemoryBytes)
        {
            return ModelConfig.Small;
        }

        return device.TotalMemoryBytes < ComfortableMemoryBytes ? ModelConfig.Small : ModelConfig.Gpt2Small;
    }

    /// <summary>
    /// Largest micro-batch that leaves the small model some headroom. This is a starting point
    /// for the installer, which offers it as a default.
    /// </summary>
    public static int RecommendedMicroBatch(GpuInfo? device)
    {
        // The thresholds compare fractional GiB: an 11.8 GiB card gets 4, a 24 GiB card gets 16.
        // No device counts as 0 and gets 1.
        var gigabytes = device?.TotalMemoryGigabytes ?? 0;
        return gigabytes switch
        {
            >= 22 => 16,
            >= 15 => 8,
            >= 11 => 4,
            >= 7 => 2,
            _ => 1,
        };
    }

    /// <summary>
    /// With no device there is nothing to accelerate, so the fallback is fp32.
    /// </summary>
    public static Precision RecommendedPrecision(GpuInfo? device) => device?.BestPrecision ?? Precision.Float32;

    /// <summary>A ready-made optimizer section for the installer's first settings write.</summary>
    public static OptimizerConfig RecommendedOptimizer(GpuInfo? device) => new()
    {
        MicroBatchSize = RecommendedMicroBatch(device),
        Precision = RecommendedPrecision(device),
    };
}
