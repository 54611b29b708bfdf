/*
 * Checks CudaRequirements.Evaluate, which turns a GPU probe into a severity, a summary and advice,
 * plus a CanTrain flag that is false only when blocking. Each probe has one device built from a
 * driver version, a compute capability and a memory size. The same class picks a default model and
 * optimizer settings from the device's memory. DriverVersion parses only the first two
 * dot-separated numbers.
 */
using TORBETEC.Core.Hardware;
using TORBETEC.Core.Models;
using TORBETEC.Core.Runs;

namespace TORBETEC.Tests.Core;

public class CudaRequirementsTests
{
    /// <summary>
    /// Memory in summaries is the byte count divided by this, so 24 * GiB prints as "24 GB".
    /// </summary>
    private const long GiB = 1024L * 1024 * 1024;

    /// <summary>
    /// A driver string that fails to parse becomes DriverVersion.Unknown. The "not a version" row
    /// still passes as Ok, so an unknown version is not treated as too old.
    /// </summary>
    private static GpuProbe Probe(string driver, int major, int minor, long memory) => new()
    {
        DriverPresent = true,
        DriverVersion = DriverVersion.TryParse(driver, out var version) ? version : DriverVersion.Unknown,
        Devices = [new GpuInfo { Name = "Card", ComputeMajor = major, ComputeMinor = minor, TotalMemoryBytes = memory }],
    };

    /// <summary>
    /// The order of checks matters. For example, 6.1 with 8 GB is blocked on compute capability
    /// before memory is looked at, and 7.5 with 4 GB warns about memory before bfloat16. A single
    /// driver version (560.94) is enough for 8.9 but too old for 12.0.
    /// </summary>
    [Theory]
    [InlineData("560.94", 8, 9, 24 * GiB, RequirementSeverity.Ok, "Card, 24 GB, Ada Lovelace, sm_89, bfloat16 available.")]
    [InlineData("560.94", 12, 0, 32 * GiB, RequirementSeverity.Blocking, "Driver 560.94 is too old for Card.")]
    [InlineData("572.16", 12, 0, 32 * GiB, RequirementSeverity.Ok, "Card, 32 GB, Blackwell, sm_120, bfloat16 available.")]
    [InlineData("527.9", 8, 6, 24 * GiB, RequirementSeverity.Blocking, "Driver 527.09 is too old for Card.")]
    [InlineData("not a version", 8, 6, 24 * GiB, RequirementSeverity.Ok, "Card, 24 GB, Ampere, sm_86, bfloat16 available.")]
    [InlineData("560.94", 6, 1, 8 * GiB, RequirementSeverity.Blocking, "Card is compute capability 6.1, which current PyTorch builds no longer support.")]
    [InlineData("560.94", 7, 5, 4 * GiB, RequirementSeverity.Warning, "Card has 4 GB of memory.")]
    [InlineData("560.94", 7, 5, 8 * GiB, RequirementSeverity.Warning, "Card (Turing) has no bfloat16 tensor cores.")]
    [InlineData("560.94", 8, 6, 8 * GiB, RequirementSeverity.Warning, "Card, 8 GB, Ampere.")]
    [InlineData("560.94", 8, 6, 0, RequirementSeverity.Warning, "Card, 0 GB, Ampere.")]
    public void TheFirstUnmetRequirementDecidesTheVerdict(string driver, int major, int minor, long memory,
        RequirementSeverity severity, string summary)
    {
        var verdict = CudaRequirements.Evaluate(Probe(driver, major, minor, memory));

        Assert.Equal((severity, summary), (verdict.Severity, verdict.Summary));
        // Warnings still allow training; only Blocking stops it.
        Assert.Equal(severity != RequirementSeverity.Blocking, verdict.CanTrain);
    }

    [Fact]
    public void AMachineWithoutADeviceCannotTrain()
    {
        // No driver, a failed probe and a driver with no devices each block training. Only the
        // failed probe passes its error text through as advice.
        var none = CudaRequirements.Evaluate(GpuProbe.None);
        var failed = CudaRequirements.Evaluate(new GpuProbe { Error = "nvidia-smi timed out" });
        var noDevice = CudaRequirements.Evaluate(new GpuProbe { DriverPresent = true });

        Assert.Equal("No NVIDIA driver found on this machine.", none.Summary);
        Assert.StartsWith("Training needs an NVIDIA GPU.", none.Advice);
        Assert.Equal("Probing reported: nvidia-smi timed out", failed.Advice);
        Assert.Equal("An NVIDIA driver is installed but no CUDA device was reported.", noDevice.Summary);
        Assert.All(new[] { none, failed, noDevice }, verdict => Assert.False(verdict.CanTrain));
    }

    [Theory]
    [InlineData(0L, "small", 1, Precision.Float32)]
    [InlineData(8 * GiB, "small", 2, Precision.Bfloat16)]
    [InlineData(12 * GiB, "gpt2", 4, Precision.Bfloat16)]
    [InlineData(24 * GiB, "gpt2", 16, Precision.Bfloat16)]
    public void TheInstallerSeedsDefaultsThatFitTheCard(long memory, string model, int microBatch, Precision precision)
    {
        // Zero memory stands for no device at all. That gives the small model with micro-batch 1
        // in Float32.
        GpuInfo? device = memory == 0 ? null : new GpuInfo { ComputeMajor = 8, ComputeMinor = 6, TotalMemoryBytes = memory };

        Assert.Equal(model == "gpt2" ? ModelConfig.Gpt2Small : ModelConfig.Small, CudaRequirements.RecommendedModel(device));
        // The micro-batch grows with memory: 8 GB gives 2, 12 GB gives 4 and 24 GB gives 16. From
        // 12 GB the GPT-2 small config is chosen.
        Assert.Equal(new OptimizerConfig { MicroBatchSize = microBatch, Precision = precision }, CudaRequirements.RecommendedOptimizer(device));
    }

    [Theory]
    [InlineData("591.74.01", 591, 74)]
    [InlineData(" 570. ", 570, 0)]
    [InlineData("5x0.1", 0, 0)]
    public void DriverVersionsParseTheFirstTwoComponents(string text, int major, int minor)
    {
        // The return value is ignored on purpose: "5x0.1" fails and leaves the default (0, 0). "
        // 570. " is trimmed, and its missing minor reads as 0.
        DriverVersion.TryParse(text, out var version);

        Assert.Equal(new DriverVersion(major, minor), version);
        // Minor versions are compared as numbers, so 41 ranks above 9.
        Assert.True(new DriverVersion(527, 41) > new DriverVersion(527, 9));
    }
}
