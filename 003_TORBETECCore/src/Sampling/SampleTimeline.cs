using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Localisation;

namespace TORBETEC.Core.Sampling;

/// <summary>
/// The evolution inspector: one prompt, one seed, every saved checkpoint of the run that can be sampled, up to the selected one.
///
/// The stop list is thinned rather than exhaustive because each stop costs one pass through the checkpoint's weights. The first
/// and the last checkpoint are always kept, and the in-between stops are spaced evenly through the list of checkpoints.
/// </summary>
public static class SampleTimeline
{
    public const int MaxStops = 4;

    public static IReadOnlyList<CheckpointInfo> Stops(
        IReadOnlyList<CheckpointInfo> available, CheckpointInfo selected, int limit = MaxStops)
    {
        // At least two stops are needed to keep both the first and the last checkpoint. It also
        // keeps the divisor limit - 1 from being zero.
        limit = Math.Max(2, limit);

        // When checkpoints share a step, only the first one listed is kept. The survivors are
        // ordered by ascending step.
        var comparable = available
            .Where(checkpoint => checkpoint.RunId == selected.RunId)
            .Where(checkpoint => checkpoint.CanSample)
            .Where(checkpoint => checkpoint.Step <= selected.Step)
            .GroupBy(checkpoint => checkpoint.Step)
            .Select(group => group.First())
            .OrderBy(checkpoint => checkpoint.Step)
            .ToList();

        // The filter above is what makes the inspector refuse another run's weights for an architecture of the same size.
        if (comparable.Count <= limit)
        {
            return comparable;
        }

        var stops = new List<CheckpointInfo>(limit);
        var taken = new HashSet<int>();

        for (var i = 0; i < limit; i++)
        {
            // This spreads the indices evenly from 0 to Count - 1. With 10 checkpoints and a limit
            // of 4 it gives 0, 3, 6, 9. With 6 checkpoints it gives 0, 2, 3, 5.
            var index = (int)Math.Round((double)i * (comparable.Count - 1) / (limit - 1));
            if (taken.Add(index))
            {
                stops.Add(comparable[index]);
            }
        }

        return stops;
    }

    /// <summary>
    /// The seed every stop is sampled with. A positive seed fixed in the options is used as it is; otherwise a fresh one is
    /// drawn, so that the same prompt and the same seed make the same random draws at every stop.
    /// </summary>
    public static int SeedFor(SamplingOptions options, Func<int> fresh)
    {
        // A seed of zero or below counts as unfixed, so a fresh one is drawn.
        return options.Seed is { } seed and > 0 ? seed : fresh();
    }

    /// <summary>
    /// Records the seed that was actually drawn in the sampling options, so the stop you came from is reproducible as well.
    /// </summary>
    public static SamplingOptions Fix(SamplingOptions options, int seed)
    {
        // The with expression builds a new record, and the options passed in are left as they
        // were.
        return options with { Seed = seed };
    }

    public static string Key(string checkpointId, string prompt, int seed)
    {
        // prompt may be empty and checkpoint ids may look alike; the separator keeps the tuple from reading as one.
        return checkpointId + "␟" + seed + "␟" + prompt;
    }

    public static string? WhyNot(int stops)
    {
        // Zero stops also get this message. Any count above one returns null.
        return stops > 1
            ? null
            : "There is only one checkpoint in this run, so there is nothing to compare it with. Train for longer, or lower "
              + "the checkpoint interval, and the same prompt can be run against each step in turn.";
    }
}
