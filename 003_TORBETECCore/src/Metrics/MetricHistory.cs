using System.Globalization;

namespace TORBETEC.Core.Metrics;

/// <summary>
/// Formatting shared by every view that shows a metric. The spellings are the
/// convention's reported numbers, copied verbatim (docs/internals/CONVENTION_LEANING.md),
/// so a loss or a throughput reads the same in the monitor, the history, and a diff.
/// </summary>
public static class MetricFormat
{
    public const string Absent = "-";

    /// <summary>
    /// A training loss in the convention's own three-decimal spelling, or "diverged"
    /// when Python recorded null (a non-finite loss; CONVENTION_LEANING.md Verdicts).
    /// Absent, because no loss record was read at all, is Absent: the two are different
    /// facts and the view must not collapse them.
    /// </summary>
    public static string TrainLoss(double? value) =>
        value is { } loss ? Loss(loss) : "diverged";

    /// <summary>
    /// The spelling for an evaluation loss: three decimals, or Absent when the
    /// evaluation was skipped (eval_batches = 0) and the column is None.
    /// </summary>
    public static string OptionalLoss(double? value) =>
        value is { } loss ? Loss(loss) : Absent;

    /// <summary>The convention's own loss spelling, value:.3f.</summary>
    public static string Loss(double value) =>
        value.ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>
    /// The throughput the convention reports: one decimal of thousands of tokens a
    /// second. Small numbers spell their full value.
    /// </summary>
    public static string Throughput(double tokensPerSecond) => Compact(tokensPerSecond);

    /// <summary>The learning rate in the convention's own :.1e spelling.</summary>
    public static string LearningRate(double value) =>
        value.ToString("0.0e+00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Elapsed training time compact, in the two units per range the convention's eta
    /// output uses, extended a notch down: a crop finishes in seconds and a bounded run
    /// sometimes in minutes, and "0s" or "0h 00m" for those are wrong rather than short.
    /// </summary>
    public static string Duration(double seconds)
    {
        // Negative time clamps to 0s. NaN passes Math.Max unchanged, and TimeSpan.FromSeconds
        // rejects it.
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // Each unit is truncated, not rounded, and the lower unit is not padded: 3725 s reads "1h
        // 2m", 90000 s reads "1d 1h", and 59.9 s reads "59s".
        return span.TotalDays >= 1 ? $"{(int)span.TotalDays}d {span.Hours}h"
            : span.TotalHours >= 1 ? $"{(int)span.TotalHours}h {span.Minutes}m"
            : span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes}m {span.Seconds}s"
            : $"{(int)span.TotalSeconds}s";
    }

    /// <summary>Duration for a value that may be the documented "unknown" (null).</summary>
    public static string OptionalDuration(double? seconds) =>
        seconds is { } value ? Duration(value) : Absent;

    /// <summary>
    /// A whole percent from a 0..1 fraction, or Absent for null. The one spelling for a
    /// progress figure, used where the remaining time is not yet known.
    /// </summary>
    public static string OptionalPercent(double? fraction) =>
        fraction is { } value
            ? (value * 100).ToString("0", CultureInfo.InvariantCulture) + "%"
            : Absent;

    /// <summary>A count with a unit suffix: thousands as "k", millions as "M".</summary>
    public static string Compact(double value)
    {
        // The thresholds test the raw value, so rounding can cross a unit: 999.6 reads "1000" and
        // 999990 reads "1000k". Negative values always take the plain branch, so -2500 reads
        // "-2500".
        if (value >= 1_000_000)
        {
            return (value / 1_000_000).ToString("0.#", CultureInfo.InvariantCulture) + "M";
        }
        return value >= 1_000
            ? (value / 1_000).ToString("0.#", CultureInfo.InvariantCulture) + "k"
            : value.ToString("0", CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// The points of a convention metrics.jsonl, held so every view reads the same data.
/// Records are appended once per logging interval and never rewritten, so the length of
/// the history is what a monitor must not grow without bound while a run goes on all day.
/// </summary>
/// <remarks>
/// When the history reaches capacity it is halved by dropping every other point,
/// keeping the first and last: the curve's shape is preserved to half resolution.
/// BestValLoss and BestValStep are tracked across the whole file rather than derived
/// from the points, because decimation would otherwise move the running minimum.
/// </remarks>
public sealed class MetricHistory
{
    private readonly List<MetricPoint> _points;
    private readonly int _capacity;

    /// <param name="capacity">The most points kept before decimation.</param>
    public MetricHistory(int capacity = 4096)
    {
        if (capacity < 8) throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "Capacity must be at least 8.");
        _capacity = capacity;
        // Preallocated to the full capacity because the list grows to it before every halving.
        _points = new List<MetricPoint>(capacity);
    }

    public IReadOnlyList<MetricPoint> Points => _points;

    /// <summary>The most points kept at any one time.</summary>
    public int Capacity => _capacity;

    /// <summary>The step distance between two adjacent kept points.</summary>
    public int Stride => _points.Count == 0 ? 1 : Math.Max(1, TotalObserved / _points.Count);

    /// <summary>Times the history has been halved since the last clear.</summary>
    public int DecimationPasses { get; private set; }

    /// <summary>Records observed since the last clear, kept or dropped.</summary>
    public int TotalObserved { get; private set; }

    /// <summary>
    /// Null only when empty. Decimation always keeps the last point, so this is the most recent
    /// Add.
    /// </summary>
    public MetricPoint? Latest => _points.Count > 0 ? _points[^1] : null;

    /// <summary>The lowest val_loss seen so far in the run.</summary>
    public double? BestValLoss { get; private set; }

    /// <summary>Step of the record behind BestValLoss.</summary>
    public int? BestValStep { get; private set; }

    public void Add(MetricPoint point)
    {
        TotalObserved++;
        // Strict less-than keeps the earliest step on a tie. A record without ValLoss never
        // changes the best.
        if (point.ValLoss is { } loss &&
            (BestValLoss is not { } best || loss < best))
        {
            BestValLoss = loss;
            BestValStep = point.Step;
        }

        _points.Add(point);
        // Halving as soon as the count reaches capacity keeps Count below capacity after every
        // Add. At 4096 with no evals kept, indices 0, 2, ..., 4094 plus 4095 survive, which is
        // 2049 points.
        if (_points.Count >= _capacity) Decimate();
    }

    private void Decimate()
    {
        var last = _points.Count - 1;
        var output = 0;
        var evalCount = 0;
        // Counted before compaction, because the pass below overwrites the list in place.
        for (var index = 0; index <= last; index++)
        {
            if (_points[index].ValLoss is not null) evalCount++;
        }
        // The eval curve is the sparse record; dropping it whenever it thinned below a
        // quarter of the budget would erase exactly the points the best and the trend
        // are read from, so it is compacted less than the dense train curve.
        var keepAllEvals = evalCount < _capacity / 4;
        for (var index = 0; index <= last; index++)
        {
            // The last index is odd whenever the count is even, so it needs its own clause. Writes
            // go to output, which never runs ahead of index, so no unread point is overwritten.
            if (index == 0 || index == last || index % 2 == 0 ||
                (keepAllEvals && _points[index].ValLoss is not null))
            {
                _points[output++] = _points[index];
            }
        }
        _points.RemoveRange(output, _points.Count - output);
        if (DecimationPasses < int.MaxValue) DecimationPasses++;
    }

    public void Clear()
    {
        // The best val_loss is reset too, so a new run is not measured against the previous one.
        _points.Clear();
        DecimationPasses = 0;
        TotalObserved = 0;
        BestValLoss = null;
        BestValStep = null;
    }
}

/// <summary>
/// One problem found while reading a metrics.jsonl. Line is null for a problem the file's
/// shape explains rather than one line does (for example, no step records).
/// </summary>
public sealed record MetricLogProblem(string Kind, int? Line = null, string Detail = "");
