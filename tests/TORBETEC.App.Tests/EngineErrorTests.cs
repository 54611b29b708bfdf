/*
 * Tests how EngineService behaves when a job ends badly or competes for the engine: a killed
 * engine process, a cancelled token, a second job under another owner tag, and a reserved
 * sequence. LongDemo starts a job.demo job through EngineJobs.RunAsync and completes a signal on
 * the first progress report. Each test awaits that signal so it acts only once the job is really
 * running.
 */
using System.Diagnostics;
using System.Text.Json;
using TORBETEC.App.Services;
using TORBETEC.Engine.Client;

namespace TORBETEC.App.Tests;

public class EngineErrorTests
{
    // A demo job long enough to outlast the test's actions; the task and a signal of its first step.
    private static (Task<JsonElement> Job, Task Running) LongDemo(EngineService engine, string owner, CancellationToken ct, int steps = 200)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inside the engine's
        // progress callback.
        var running = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var job = EngineJobs.RunAsync(engine, "job.demo", new { steps, step_seconds = 0.05 },
            _ => running.TrySetResult(), ct, owner, "demo failed");
        // 200 steps of 0.05 seconds last about ten seconds. If the job never reports progress, the
        // 30-second timeout fails the wait.
        return (job, running.Task.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task EngineKilledMidJobFailsTheJobAndTheNextCallStartsItAgain()
    {
        await using var host = new AppHost();
        var engine = host.Get<EngineService>();
        var (job, running) = LongDemo(engine, "settings", CancellationToken.None);
        await running;
        // The process id of the engine running the job, which is killed next.
        var first = engine.Status.ProcessId!.Value;

        Process.GetProcessById(first).Kill();

        // The job fails with EngineGoneException, and the service marks the engine Exited and no
        // longer busy.
        await Assert.ThrowsAsync<EngineGoneException>(() => job.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal(EngineState.Exited, engine.Status.State);
        Assert.False(engine.IsBusy);
        // The next call starts a new engine, so the state is Ready again under a different process
        // id.
        await engine.CallAsync<JsonElement>("env.info");
        Assert.Equal(EngineState.Ready, engine.Status.State);
        Assert.NotEqual(first, engine.Status.ProcessId);
    }

    [Fact]
    public async Task CancelledTokenCancelsTheJobAndLeavesTheEngineIdle()
    {
        await using var host = new AppHost();
        var engine = host.Get<EngineService>();
        using var cts = new CancellationTokenSource();
        var (job, running) = LongDemo(engine, "settings", cts.Token);
        await running;

        cts.Cancel();

        // ThrowsAnyAsync also accepts subtypes such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => job.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.False(engine.IsBusy);
        Assert.Equal(EngineState.Ready, engine.Status.State);
    }

    [Fact]
    public async Task SecondJobFromAnotherPageIsRefusedWhileOneRuns()
    {
        await using var host = new AppHost();
        var engine = host.Get<EngineService>();
        // Twenty steps take about a second: long enough for the refusals below, and short enough
        // to await at the end.
        var (job, running) = LongDemo(engine, "settings", CancellationToken.None, steps: 20);
        await running;
        // BusyGuard reports the running job as seen from the settings page, which owns it, and
        // from the runs page, which does not.
        var mine = new BusyGuard(engine, "settings", () => { });
        var other = new BusyGuard(engine, "runs", () => { });

        var refused = await Assert.ThrowsAsync<EngineCallException>(() =>
            engine.StartJobAsync("job.demo", new { steps = 1 }, ownerTag: "runs"));

        Assert.Equal("busy", refused.Error.Code);
        // A sequence cannot be reserved by another owner while the job runs either.
        Assert.Throws<EngineCallException>(() => engine.ReserveSequence("job.demo", "demo", "runs"));
        Assert.True(mine.IsMine);
        Assert.Null(mine.ElsewhereNotice());
        Assert.True(other.IsElsewhere);
        Assert.False(string.IsNullOrWhiteSpace(other.ElsewhereNotice()));
        await job;
        Assert.False(engine.IsBusy);
    }

    [Fact]
    public async Task ReservedSequenceAdmitsOnlyItsOwnerUntilReleased()
    {
        await using var host = new AppHost();
        var engine = host.Get<EngineService>();

        // The reservation lasts until the using block disposes it. Inside it, only the owner tag
        // models may start jobs or make calls.
        using (engine.ReserveSequence("job.demo", "demo sequence", "models"))
        {
            var refused = await Assert.ThrowsAsync<EngineCallException>(() =>
                engine.StartJobAsync("job.demo", new { steps = 1 }, ownerTag: "runs"));
            Assert.Equal("busy", refused.Error.Code);
            await Assert.ThrowsAsync<EngineCallException>(() => engine.CallAsync<JsonElement>("env.info", ownerTag: "runs"));

            await EngineJobs.RunAsync(engine, "job.demo", new { steps = 1, step_seconds = 0.01 }, null,
                CancellationToken.None, "models", "demo failed");
            // The reservation still holds after its owner's job ends, so the engine stays busy for
            // runs.
            Assert.True(engine.IsBusyForOther("runs"));
        }

        // Disposing the reservation leaves the engine idle.
        Assert.False(engine.IsBusy);
    }
}
