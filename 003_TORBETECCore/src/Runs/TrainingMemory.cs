/*
 * Estimates training memory in bytes from model size, batch shape, precision and run kind, split
 * into weights, gradients, optimizer state, activations, a reference copy for DPO only, and
 * workspace.
 */
using TORBETEC.Core.Models;

namespace TORBETEC.Core.Runs;

public sealed record TrainingMemory(
    long Weights, long Gradients, long Optimizer,
    long Activations, long Reference, long Workspace)
{
    public long Total => Weights + Gradients + Optimizer + Activations +
        Reference + Workspace;

    public static TrainingMemory Estimate(RunConfig config)
    {
        var model = config.Model;
        var tokens = (double)Math.Max(1, config.Optimizer.MicroBatchSize) * model.BlockSize;
        var bytesPerValue = config.Optimizer.Precision == Precision.Float32 ? 4 : 2;
        // Four microbatches of 64 tokens, 2 layers, width 64, Float32 and vocabulary 8192 give 256
        // × (17,408 + 65,536) = 21,233,664 bytes.
        var activations = tokens * ((double)model.NLayer * model.NEmbd * 34 * bytesPerValue +
            model.VocabSize * 8d);
        if (config.Kind == RunKind.Dpo)
            activations = activations * 2 + tokens * model.VocabSize * 8;
        else if (config.Kind == RunKind.Orpo)
            activations *= 2;
        // Parameters are costed at four bytes whatever the precision; checked arithmetic throws
        // OverflowException instead of wrapping.
        var parameter = checked(model.ParameterCount * 4L);
        var activation = checked((long)Math.Ceiling(activations));
        // Adds 512 MiB to 20% of the weight, gradient and optimizer bytes (four times the
        // parameter bytes) plus activations.
        var workspace = checked(512L * 1024 * 1024 +
            (long)Math.Ceiling((parameter * 4d + activations) * .2));
        return new TrainingMemory(parameter, parameter, checked(parameter * 2),
            activation, config.Kind == RunKind.Dpo ? parameter : 0, workspace);
    }
}
