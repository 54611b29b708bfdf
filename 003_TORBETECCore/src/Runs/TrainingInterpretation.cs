/*
 * Selects metric points for a before-and-after comparison and labels how validation loss moved
 * between two of them, treating rising validation loss with falling training loss as divergence.
 */
using TORBETEC.Core.Metrics;

namespace TORBETEC.Core.Runs;

public static class TrainingInterpretation
{
    public static IReadOnlyList<MetricPoint> ComparisonPoints(
        IEnumerable<MetricPoint> points)
    {
        var all = points.Where(p => double.IsFinite(p.TrainLoss))
            .OrderBy(p => p.Step).ToArray();
        var held = all.Where(p => p.ValLoss is { } v && double.IsFinite(v)).ToArray();
        // Falls back to every finite-train point when fewer than two carry a finite validation
        // loss.
        return held.Length >= 2 ? held : all;
    }

    public static string Explain(MetricPoint before, MetricPoint after)
    {
        if (before.ValLoss is not { } before_val ||
            after.ValLoss is not { } after_val ||
            !double.IsFinite(before_val) || !double.IsFinite(after_val))
            return "TrainOnly";
        // Validation 2.0 to 2.1 with training 3.0 to 2.8 gives "Divergence".
        if (after_val > before_val && after.TrainLoss < before.TrainLoss)
            return "Divergence";
        return after_val < before_val ? "ValidationImproved"
            : after_val > before_val ? "ValidationWorse" : "ValidationSame";
    }
}
