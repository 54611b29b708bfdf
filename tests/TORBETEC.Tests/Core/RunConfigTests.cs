/*
 * Exercises RunConfig validation, batch planning and micro-batch retry, the learning-rate schedule
 * and the memory estimate, all from one small valid config that each invalid case varies by one
 * field.
 */
using TORBETEC.Core.Models;
using TORBETEC.Core.Runs;

namespace TORBETEC.Tests.Core;

public class RunConfigTests
{
    private static readonly RunConfig Tiny = new()
    {
        Name = "tiny",
        Model = ModelConfig.Tiny,
        Optimizer = new OptimizerConfig { MicroBatchSize = 4, TargetTokensPerStep = 1000, Precision = Precision.Float32 },
        Data = new DataConfig { DatasetId = "d1", TokenizerId = "t1" },
    };

    [Fact]
    public void AValidRunPlansItsBatchesAndCanRetryWithLessMemory()
    {
        Assert.True(Tiny.Validate().IsValid);
        // The numbers fit rounding up: 1000 target tokens over 256 tokens per micro step needs 4
        // micro steps, so one optimizer step actually holds 4 × 256 = 1024 tokens.
        Assert.Equal((256, 4, 1024L, 5_120_000L), (Tiny.TokensPerMicroStep, Tiny.GradientAccumulationSteps, Tiny.EffectiveTokensPerStep, Tiny.TotalTokens));

        // Each reduction halves the micro batch, 4 → 2 → 1, and accumulation grows to 16, so 16 ×
        // 64 (256 / 4 per example) = 1024 tokens per step are kept; the run id stays the same.
        var retry = Tiny.WithReducedMicroBatch().WithReducedMicroBatch();
        Assert.Equal((1, 16, Tiny.RunId), (retry.Optimizer.MicroBatchSize, retry.GradientAccumulationSteps, retry.RunId));
        Assert.False(retry.CanReduceMicroBatch);
        // At a micro batch of 1 nothing is left to reduce, and the call returns an equal config
        // instead of throwing.
        Assert.Equal(retry, retry.WithReducedMicroBatch());
    }

    /// <summary>
    /// Each case breaks one rule, and the expected string is the snake_case field path the error
    /// must name.
    /// </summary>
    public static TheoryData<RunConfig, string> Invalid() => new()
    {
        { new RunConfig(), "data.dataset_id" },
        { Tiny with { Name = " " }, "name" },
        { Tiny with { Kind = RunKind.Sft }, "init_from_checkpoint" },
        { Tiny with { Model = ModelConfig.Tiny with { NHead = 3 } }, "model.n_head" },
        { Tiny with { Model = ModelConfig.Tiny with { BlockSize = 4 } }, "model.block_size" },
        { Tiny with { Optimizer = Tiny.Optimizer with { WarmupSteps = 5_000 } }, "optimizer.warmup_steps" },
        { Tiny with { Optimizer = Tiny.Optimizer with { MinLearningRate = 1 } }, "optimizer.min_learning_rate" },
        { Tiny with { Optimizer = Tiny.Optimizer with { EarlyStoppingMinDelta = double.NaN } }, "optimizer.early_stopping_min_delta" },
        { Tiny with { Data = Tiny.Data with { ValidationFraction = 0.5 } }, "data.validation_fraction" },
        { Tiny with { Optimizer = Tiny.Optimizer with { Precision = Precision.Bfloat16 }, TrainingCapture = new TrainingCaptureConfig() }, "training_capture" },
    };

    [Theory]
    [MemberData(nameof(Invalid))]
    public void ValidationNamesTheFieldThatIsWrong(RunConfig config, string field)
    {
        var result = config.Validate();

        Assert.Contains(result.Errors, error => error.Field == field);
        Assert.Throws<InvalidOperationException>(result.ThrowIfInvalid);
    }

    [Theory]
    [InlineData(0, 6e-6)]
    [InlineData(2550, 3.3e-4)]
    [InlineData(5000, 6e-5)]
    public void TheLearningRateWarmsUpThenFollowsACosineToItsFloor(int step, double rate) =>
        Assert.Equal(rate, new OptimizerConfig().LearningRateAt(step), 12);

    [Fact]
    public void TrainingMemoryAddsWeightsStateActivationsAndWorkspace()
    {
        var pretrain = TrainingMemory.Estimate(Tiny);
        var dpo = TrainingMemory.Estimate(Tiny with { Kind = RunKind.Dpo });

        Assert.Equal(136_960, ModelConfig.Tiny.ParameterCount);
        // Weights and gradients each take 136,960 × 4 = 547,840 bytes at float32, and optimizer
        // state takes twice that.
        Assert.Equal(new TrainingMemory(547_840, 547_840, 1_095_680, 5_505_024, 0, 538_410_189), pretrain);
        Assert.Equal(546_106_573, pretrain.Total);
        // DPO adds a weight-sized reference copy and more activation memory; ORPO, by the expected
        // values, exactly doubles activations and adds no reference.
        Assert.Equal((12_058_624L, 547_840L), (dpo.Activations, dpo.Reference));
        Assert.Equal(2 * pretrain.Activations, TrainingMemory.Estimate(Tiny with { Kind = RunKind.Orpo }).Activations);
        Assert.Throws<ArgumentOutOfRangeException>(() => new OptimizerConfig().LearningRateAt(-1));
    }
}
