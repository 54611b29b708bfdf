using System.Text.Json.Serialization;
using TORBETEC.Core.Validation;

namespace TORBETEC.Core.Runs;

/// <summary>
/// Optimiser settings: weight decay, global gradient-norm clipping, and a
/// schedule that warms up then follows a cosine down to a floor.
/// </summary>
public sealed record OptimizerConfig
{
    public double LearningRate { get; init; } = 6e-4;
    /// <summary>
    /// Defaults to a tenth of the peak. Validate refuses a floor above LearningRate, which would
    /// make the cosine phase climb instead of decay.
    /// </summary>
    public double MinLearningRate { get; init; } = 6e-5;
    public int WarmupSteps { get; init; } = 100;
    public int MaxSteps { get; init; } = 5_000;

    public double WeightDecay { get; init; } = 0.1;
    public double Beta1 { get; init; } = 0.9;
    public double Beta2 { get; init; } = 0.95;
    public double GradClip { get; init; } = 1.0;

    /// <summary>
    /// Halved by RunConfig.WithReducedMicroBatch after out-of-memory and never below one;
    /// accumulation steps are recomputed from it.
    /// </summary>
    public int MicroBatchSize { get; init; } = 8;

    /// <summary>Tokens of context per optimiser step; the rest is accumulated.</summary>
    public int TargetTokensPerStep { get; init; } = 524_288;

    public Precision Precision { get; init; } = Precision.Bfloat16;

    public bool UseTorchCompile { get; init; }

    public int EvalEverySteps { get; init; } = 250;
    public int EvalBatches { get; init; } = 20;
    public int CheckpointEverySteps { get; init; } = 500;
    public int SampleEverySteps { get; init; } = 500;

    /// <summary>Reproducibility of the optimisation itself, independent of the graph.</summary>
    public int Seed { get; init; } = 1337;

    /// <summary>
    /// Stop after this many evaluations without a genuine improvement. Zero
    /// disables it and the run goes the full budget, which is what a
    /// controlled experiment wants.
    /// </summary>
    public int EarlyStoppingPatience { get; init; }

    public double EarlyStoppingMinDelta { get; init; } = 0.001;

    /// <summary>
    /// The learning rate at a given step.
    ///
    /// Linear warmup, then a single cosine half-period down to the floor,
    /// and the floor holds after that. Scheduling off <c>MaxSteps</c> rather
    /// than whatever the run has reached keeps two runs of the same length
    /// identical, which is the whole point of running them.
    /// </summary>
    public double LearningRateAt(int step)
    {
        if (step < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(step), step, "Step cannot be negative.");
        }

        if (WarmupSteps > 0 && step < WarmupSteps)
        {
            // Uses step + 1 so step zero already trains and the last warmup step reaches the peak:
            // with 6e-4 over 100 steps, step 0 gives 6e-6 and step 99 gives 6e-4.
            return LearningRate * (step + 1) / WarmupSteps;
        }

        // From MaxSteps on the floor holds, so a run that overshoots keeps a small, steady rate.
        if (step >= MaxSteps)
        {
            return MinLearningRate;
        }

        var decaySteps = MaxSteps - WarmupSteps;
        if (decaySteps <= 0)
        {
            return MinLearningRate;
        }

        // Progress runs from 0 at the end of warmup towards 1 at MaxSteps. With the defaults, step
        // 2550 is halfway through 4900 decay steps: cosine 0.5, rate 6e-5 + 0.5 × 5.4e-4 = 3.3e-4.
        var progress = (step - WarmupSteps) / (double)decaySteps;
        var cosine = 0.5 * (1.0 + Math.Cos(Math.PI * progress));
        return MinLearningRate + (cosine * (LearningRate - MinLearningRate));
    }

    public ValidationResult Validate()
    {
        var result = new ValidationResult();

        result.AddIf(EarlyStoppingPatience < 0,
                     "early_stopping_patience", "Early stopping patience cannot be negative.");

        // IsFinite is needed because NaN fails every comparison and would pass the < 0 test.
        result.AddIf(!double.IsFinite(EarlyStoppingMinDelta) || EarlyStoppingMinDelta < 0,
                     "early_stopping_min_delta", "Minimum improvement must be finite and non-negative.");

        result.AddIf(LearningRate <= 0,
                     "learning_rate", "Learning rate must be positive.");

        result.AddIf(MinLearningRate < 0,
                     "min_learning_rate", "Minimum learning rate cannot be negative.");

        result.AddIf(MinLearningRate > LearningRate,
                     "min_learning_rate", "Minimum learning rate cannot exceed the peak learning rate.");

        result.AddIf(WarmupSteps < 0,
                     "warmup_steps", "Warmup cannot be negative.");

        result.AddIf(MaxSteps < 1,
                     "max_steps", "A run needs at least one step.");

        // Refused so that the cosine phase has at least one step.
        result.AddIf(WarmupSteps >= MaxSteps,
                     "warmup_steps", "Warmup must be shorter than the run.");

        result.AddIf(WeightDecay < 0,
                     "weight_decay", "Weight decay cannot be negative.");

        result.AddIf(Beta1 is <= 0 or >= 1,
                     "beta1", "Beta1 must be in (0, 1).");

        result.AddIf(Beta2 is <= 0 or >= 1,
                     "beta2", "Beta2 must be in (0, 1).");

        result.AddIf(GradClip < 0,
                     "grad_clip", "Gradient clipping cannot be negative.");

        result.AddIf(MicroBatchSize < 1,
                     "micro_batch_size", "Micro batch must be at least one sequence.");

        result.AddIf(TargetTokensPerStep < 1,
                     "target_tokens_per_step", "Token budget per step must be positive.");

        result.AddIf(EvalEverySteps < 1,
                     "eval_every_steps", "Evaluation interval must be positive.");

        result.AddIf(EvalBatches < 1,
                     "eval_batches", "At least one validation batch is required.");

        result.AddIf(CheckpointEverySteps < 1,
                     "checkpoint_every_steps", "Checkpoint interval must be positive.");

        result.AddIf(SampleEverySteps < 1,
                     "sample_every_steps", "Sample interval must be positive.");

        return result;
    }
}
