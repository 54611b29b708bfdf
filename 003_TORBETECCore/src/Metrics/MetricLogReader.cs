/*
 * Reads a run's metrics log, one JSON event per line, into events sorted by step, keeping only
 * steps at or below throughStep. The first bad line ends the read, and the events gathered so far
 * come back with a problem carrying its line number. A missing file yields no events and no
 * problem. An oversized file or a read or decoding error yields no events and a problem.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using TORBETEC.Core.Json;
using TORBETEC.Core.Runs;

namespace TORBETEC.Core.Metrics;

public sealed record MetricLogReadResult(
    IReadOnlyList<RunMetricEvent> Events,
    MetricLogProblem? Problem = null);

public static class MetricLogReader
{
    /// <summary>
    /// 64 MiB, i.e. 67,108,864 bytes, compared with the file length before any reading.
    /// </summary>
    public const long MaxBytes = 64L * 1024 * 1024;
    private const int MaxLineChars = 1024 * 1024;

    public static MetricLogReadResult Read(string path, string runId, int throughStep)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(runId);
        if (throughStep < 0) throw new ArgumentOutOfRangeException(nameof(throughStep));
        if (!File.Exists(path)) return new(Array.Empty<RunMetricEvent>());
        try
        {
            var info = new FileInfo(path);
            if (info.Length > MaxBytes) return new(Array.Empty<RunMetricEvent>(), Problem: new("too_large"));
            // Keyed by step, so a repeated step keeps its last line and Values come out in
            // ascending step order.
            var events = new SortedDictionary<int, RunMetricEvent>();
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
            // Throwing on invalid UTF-8 turns bad bytes into a DecoderFallbackException, which is
            // reported below as io.
            using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false, true),
                detectEncodingFromByteOrderMarks: false, bufferSize: 64 * 1024, leaveOpen: false);
            // Blank lines are counted too, so reported numbers match the file's 1-based lines.
            var lineNumber = 0;
            while (reader.ReadLine() is { } line)
            {
                ++lineNumber;
                if (line.Length == 0) continue;
                if (line.Length > MaxLineChars) return new(events.Values.ToArray(), new("invalid_line", lineNumber));
                RunMetricEvent? metric;
                try { metric = JsonSerializer.Deserialize<RunMetricEvent>(line, TorbetecJson.Wire); }
                catch (JsonException exception)
                {
                    return new(events.Values.ToArray(), new("invalid_line", lineNumber, exception.Message));
                }
                if (metric is null || metric.RunId != runId || metric.Step < 0)
                    return new(events.Values.ToArray(), new("invalid_line", lineNumber));
                // Later steps are still checked but not kept.
                if (metric.Step <= throughStep)
                    events[metric.Step] = metric;
            }
            return new(events.Values.ToArray());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or DecoderFallbackException)
        {
            return new(Array.Empty<RunMetricEvent>(), new("io", Detail: exception.Message));
        }
    }
}
