using System.Text.Json.Serialization;
using TORBETEC.Core.Models;
using TORBETEC.Core.Validation;

namespace TORBETEC.Core.Runs;

/// <summary>
/// Everything needed to reproduce a training run.
/// </summary>
public sealed record RunConfig
{
    /// <summary>
    /// A fresh id on each construction; with-copies such as WithReducedMicroBatch keep the id of
    /// the run they copy.
    /// </summary>
    public string RunId { get; init; } = Guid.NewGuid().ToString("n");

    public string Name { get; init; } = "Untitled run";

    public RunKind Kind { get; init; } = RunKind.Pretrain;

    public ModelConfig Model { get; init; } = ModelConfig.Gpt2Small;

    public OptimizerConfig Optimizer { get; init; } = new();

    public DataConfig Data { get; init; } = new();

    /// <summary>
    /// For fine-tune and SFT runs, the checkpoint whose weights seed this one.
    /// </summary>
    public string? InitFromCheckpoint { get; init; }

    public TrainingCaptureConfig? TrainingCapture { get; init; }

    /// <summary>
    /// Tokens in a single micro batch; after accumulation the effective
    /// batch is this times <c>GradientAccumulationSteps</c>.
    /// </summary>
    [JsonIgnore]
    public int TokensPerMicroStep => Optimizer.MicroBatchSize * Model.BlockSize;

    /// <summary>
    /// How many micro steps to accumulate to reach
    /// <see cref="OptimizerConfig.TargetTokensPerStep"/>. At least one, and
    /// computed rather than stored so changing the model or batch size cannot
    /// leave it stale.
    /// </summary>
    [JsonIgnore]
    public int GradientAccumulationSteps
    {
        get
        {
            var perStep = TokensPerMicroStep;
            // A non-positive product returns one rather than dividing by it. With a block of 1024,
            // micro batch 8 gives 8192 tokens and 64 steps; micro batch 12 gives 42.67, rounded up
            // to 43, so the step slightly exceeds the target.
            return perStep <= 0
                ? 1
                : Math.Max(1, (int)Math.Ceiling(
                      Optimizer.TargetTokensPerStep / (double)perStep));
        }
    }

    [JsonIgnore]
    public long EffectiveTokensPerStep => (long)GradientAccumulationSteps * TokensPerMicroStep;

    /// <summary>
    /// Long arithmetic matters here: 524,288 tokens over 5,000 steps is 2,621,440,000, past
    /// int.MaxValue.
    /// </summary>
    [JsonIgnore]
    public long TotalTokens => EffectiveTokensPerStep * Optimizer.MaxSteps;

    /// <summary>
    /// A copy of this run with the micro batch halved, for automatic retry
    /// after CUDA out-of-memory.
    ///
    /// Gradient accumulation keeps the effective batch size, and therefore
    /// the learning rate's meaning, unchanged, so this trades speed for
    /// memory without changing the hyperparameters.
    ///
    /// A batch of one is the floor and stays one.
    /// </summary>
    public RunConfig WithReducedMicroBatch()
    {
        // 8 goes to 4, 5 to 2, and 1 stays 1. Halving doubles the accumulation steps, so the
        // effective batch is unchanged when the target divides evenly; otherwise the ceiling can
        // shift it a little.
        var reduced = Math.Max(1, Optimizer.MicroBatchSize / 2);

        return this with
        {
            Optimizer = Optimizer with { MicroBatchSize = reduced },
        };
    }

    /// <summary>
    /// At one, WithReducedMicroBatch returns an equal config, so retries should stop here.
    /// </summary>
    [JsonIgnore]
    public bool CanReduceMicroBatch => Optimizer.MicroBatchSize > 1;

    public ValidationResult Validate()
    {
        var result = new ValidationResult();

        result.AddIf(string.IsNullOrWhiteSpace(RunId),
                     "run_id", "Run id is required.");

        result.AddIf(string.IsNullOrWhiteSpace(Name),
                     "name", "Give the run a name.");

        result.Merge("model", Model.Validate());
        result.Merge("optimizer", Optimizer.Validate());
        result.Merge("data", Data.Validate());

        if (TrainingCapture is not null)
        {
            // Checked against the run as a whole, since the capture settings
            // depend on the model they are applied to.
            foreach (var problem in TrainingCapture.Problems(this))
            {
                result.AddIf(true, "training_capture", problem);
            }
        }

        // Every kind other than Pretrain must name a starting checkpoint.
        result.AddIf(Kind != RunKind.Pretrain
                         && string.IsNullOrWhiteSpace(InitFromCheckpoint),
                     "init_from_checkpoint",
                     "Fine-tuning needs a checkpoint to start from.");

        // bf16 has the range of fp32 and needs no gradient scaler.
        result.AddIf(
            Optimizer.Precision == Precision.Bfloat16 && Optimizer.Precision.RequiresGradScaler(),
            "optimizer.precision",
            "bf16 does not use a gradient scaler.");

        return result;
    }
}
