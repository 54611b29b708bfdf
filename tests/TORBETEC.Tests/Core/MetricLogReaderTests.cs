/*
 * Checks MetricLogReader.Read, which loads one run's JSONL metrics up to a step, sorts them by
 * step and reports the first bad line as a problem. Events before that line are kept.
 */
using TORBETEC.Core.Metrics;

namespace TORBETEC.Tests.Core;

public class MetricLogReaderTests
{
    /// <summary>
    /// A null loss is written as the bare JSON literal, not as a string.
    /// </summary>
    private static string Line(int step, string run = "r1", string loss = "2.5") =>
        $"{{\"run_id\":\"{run}\",\"step\":{step},\"max_steps\":10,\"train_loss\":{loss},\"learning_rate\":0.0006}}";

    [Fact]
    public void ARunsMetricsReadInStepOrderUpToTheCheckpoint()
    {
        using var temp = new TempFolder();
        var path = temp.File("metrics.jsonl");
        // The blank line is skipped. The later step 2 replaces the earlier one, and step 5 is past
        // throughStep 4 so it is dropped.
        File.WriteAllLines(path, [Line(2), "", Line(1, loss: "null"), Line(2, loss: "1.5"), Line(5)]);

        var result = MetricLogReader.Read(path, "r1", throughStep: 4);

        Assert.Null(result.Problem);
        Assert.Equal(new[] { 1, 2 }, result.Events.Select(metric => metric.Step));
        // A null loss counts as diverged and becomes NaN in the plotted point.
        Assert.True(result.Events[0].HasDiverged);
        Assert.True(double.IsNaN(result.Events[0].ToPoint().TrainLoss));
        Assert.Equal(1.5, result.Events[1].TrainLoss);
        // Progress is step over max_steps: 2 / 10 = 0.2.
        Assert.Equal(0.2, result.Events[1].Progress);
    }

    /// <summary>
    /// A truncated line gives a parser detail. Another run's id, a negative step or a bare null is
    /// reported with an empty detail.
    /// </summary>
    [Theory]
    [InlineData("{\"run_id\":\"r1\",\"step\":", true)]
    [InlineData("{\"run_id\":\"other\",\"step\":3}", false)]
    [InlineData("{\"run_id\":\"r1\",\"step\":-1}", false)]
    [InlineData("null", false)]
    public void TheFirstBadLineStopsTheReadAndKeepsWhatCameBefore(string bad, bool detailed)
    {
        using var temp = new TempFolder();
        var path = temp.File("metrics.jsonl");
        File.WriteAllLines(path, [Line(1), bad, Line(3)]);

        var result = MetricLogReader.Read(path, "r1", throughStep: 100);

        Assert.Equal(new MetricLogProblem("invalid_line", 2, result.Problem!.Detail), result.Problem);
        Assert.Equal(detailed, result.Problem.Detail.Length > 0);
        // Reading stops at the bad line, so step 3 after it is not loaded.
        Assert.Equal(1, result.Events.Single().Step);
    }

    [Fact]
    public void AMissingLogIsEmptyAndUnreadableBytesAreAnIoProblem()
    {
        using var temp = new TempFolder();
        var path = temp.File("metrics.jsonl");
        // A log that does not exist yet reads as empty, with no problem.
        Assert.Empty(MetricLogReader.Read(path, "r1", 0).Events);

        // The 0xFF byte is not valid UTF-8. That fails the whole read as "io", and even the good
        // first line is dropped.
        File.WriteAllBytes(path, [.. System.Text.Encoding.UTF8.GetBytes(Line(1) + "\n"), 0xFF, 0x0A]);
        var result = MetricLogReader.Read(path, "r1", 5);

        Assert.Equal("io", result.Problem!.Kind);
        Assert.Empty(result.Events);
        // A negative throughStep is rejected outright.
        Assert.Throws<ArgumentOutOfRangeException>(() => MetricLogReader.Read(path, "r1", -1));
    }
}
