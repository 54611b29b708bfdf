/*
 * Checks the rotating log end to end: four lines of 40 KiB each against a cap of 1 and two kept
 * copies, then an exception entry, then a write after disposal and an open under a path that is a
 * file.
 */
using TORBETEC.Core.Diagnostics;

namespace TORBETEC.Tests.Core;

public class RollingFileLogTests
{
    [Fact]
    public void TheLogRotatesAtItsCapAndKeepsOnlyTheNewestCopies()
    {
        using var temp = new TempFolder();
        using var log = RollingFileLog.TryOpen(Path.Combine(temp.Path, "logs"), "app.log", maxBytes: 1, keep: 2)!;
        var line = new string('x', 40 * 1024);

        foreach (var word in new[] { "first", "second", "third", "fourth" })
            log.Write(word == "second" ? "warn" : "info", word + " " + line);
        log.Exception("failed", new InvalidOperationException("boom"));

        var logs = Path.Combine(temp.Path, "logs");
        // Rotation leaves exactly the live file plus app.1 and app.2, so the entry for "first" has
        // been pushed out of every file.
        Assert.Equal(new[] { "app.1.log", "app.2.log", "app.log" }, Directory.GetFiles(logs).Select(Path.GetFileName).Order());
        Assert.Contains("Z WARN    second", File.ReadAllText(Path.Combine(logs, "app.2.log")));
        Assert.DoesNotContain("first", string.Concat(Directory.GetFiles(logs).Select(File.ReadAllText)));
        var current = File.ReadAllText(log.Path);
        Assert.Contains("Z ERROR   failed", current);
        Assert.Contains("    System.InvalidOperationException: boom", current);
        Assert.True(log.IsOpen);

        log.Dispose();
        // A write after Dispose must not throw, and IsOpen stays false afterwards.
        log.Write("info", "after close");
        Assert.False(log.IsOpen);
        Assert.Null(RollingFileLog.TryOpen(Path.Combine(log.Path, "nested"), "x.log"));
    }
}
