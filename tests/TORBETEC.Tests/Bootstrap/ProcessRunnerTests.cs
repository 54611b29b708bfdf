/*
 * Runs real processes through ProcessRunner.RunAsync. A 30-second sleep is driven into a timeout,
 * a cancellation or a failed start, and the test checks the exception type for each. A shell
 * script then checks the exit code, the captured streams, the environment and the per-line
 * callback.
 */
using System.ComponentModel;
using TORBETEC.Bootstrap.Provisioning;

namespace TORBETEC.Tests.Bootstrap;

public class ProcessRunnerTests
{
    [Theory]
    [InlineData("timeout", typeof(TimeoutException))]
    [InlineData("cancel", typeof(OperationCanceledException))]
    [InlineData("missing", typeof(Win32Exception))]
    public async Task AProcessThatCannotFinishEndsInItsOwnException(string fault, Type expected)
    {
        using var cancel = new CancellationTokenSource();
        // Only "cancel" arms the token. The other faults come from the 300 ms timeout or an absent
        // executable, and the one-minute timeout keeps the cancel case from ending as a timeout.
        if (fault == "cancel") cancel.CancelAfter(TimeSpan.FromMilliseconds(300));
        var started = DateTime.UtcNow;

        var error = await Record.ExceptionAsync(() => ProcessRunner.RunAsync(
            fault == "missing" ? "/nonexistent/torbetec-tool" : "sleep", ["30"],
            timeout: fault == "timeout" ? TimeSpan.FromMilliseconds(300) : TimeSpan.FromMinutes(1),
            cancellationToken: cancel.Token));

        Assert.IsAssignableFrom(expected, error);
        // The sleeping process was killed rather than waited for.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ReportsEachLineAndKeepsTheFailureForTheDiagnostic()
    {
        var lines = new List<string>();

        var result = await ProcessRunner.RunAsync("sh", ["-c", "echo out; echo $GREETING >&2; exit 3"],
            environment: new Dictionary<string, string> { ["GREETING"] = "hello from the environment" },
            onOutput: line => { lock (lines) lines.Add(line); }, timeout: TimeSpan.FromSeconds(30));

        Assert.False(result.Ok);
        Assert.Equal(3, result.ExitCode);
        Assert.Equal("out", result.StandardOutput.Trim());
        Assert.Equal("hello from the environment", result.Diagnostic(lines: 1));
        // Lines from both streams reach onOutput, so they are collected under a lock and compared
        // sorted rather than in arrival order.
        Assert.Equal(["hello from the environment", "out"], lines.Order());
    }
}
