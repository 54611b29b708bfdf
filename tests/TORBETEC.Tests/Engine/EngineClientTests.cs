/*
 * Runs the real engine as a Python child process and talks to it through EngineClient: a call and
 * its answer, a job's ordered events, cancellation and the one-job-at-a-time rule, engine errors,
 * failed starts, shutdown on dispose, and a fake engine package that dies or goes silent after the
 * handshake.
 */
using System.Diagnostics;
using System.Text.Json;
using TORBETEC.Engine.Client;
using TORBETEC.Engine.Client.Protocol;

namespace TORBETEC.Tests.Engine;

public class EngineClientTests
{
    private static readonly string Python = OperatingSystem.IsWindows() ? "python" : "python3";

    /// <summary>
    /// Uses the located engine root unless one is given; the heartbeat interval is zero here, and
    /// only the heartbeat test sets real timings.
    /// </summary>
    private static EngineOptions Options(string? engineRoot = null) => new()
    {
        PythonExecutable = Python,
        EngineRoot = engineRoot ?? EngineLocator.FindEngineRoot()!,
        HeartbeatInterval = TimeSpan.Zero,
    };

    /// <summary>
    /// Shape into which ParamsAs reads a progress event's step and steps.
    /// </summary>
    private sealed record DemoStep(int Step, int Steps);

    [Fact]
    public async Task StartsAndAnswersACall()
    {
        // await using shuts the engine down at the end of each test.
        await using var client = await EngineClient.StartAsync(Options());

        var info = await client.CallAsync("env.info");

        Assert.Equal(EngineState.Ready, client.State);
        Assert.NotNull(client.EngineVersion);
        Assert.False(string.IsNullOrEmpty(info.GetProperty("python").GetProperty("version").GetString()));
    }

    [Fact]
    public async Task JobSendsItsEventsInOrderAndItsResult()
    {
        await using var client = await EngineClient.StartAsync(Options());
        var events = new List<EngineEvent>();
        // Asynchronous continuations keep the test's code after the await off the thread that
        // raises EventReceived.
        var ended = new TaskCompletionSource<EngineEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.EventReceived += (_, e) =>
        {
            // Events can arrive on a thread other than the test's, so the list is locked both here
            // and when asserting.
            lock (events) events.Add(e);
            // Any job event other than started or progress ends the job.
            if (e.Method.StartsWith("job.") && e.Method != "job.started" && e.Method != "job.progress") ended.TrySetResult(e);
        };

        // camelCase member names go out in snake_case.
        var jobId = await client.StartJobAsync("job.demo", new { steps = 3, stepSeconds = 0.01 });
        var end = await ended.Task.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal("job.completed", end.Method);
        Assert.Equal(3, end.Params.GetProperty("result").GetProperty("steps").GetInt32());
        lock (events)
        {
            Assert.All(events, e => Assert.Equal(jobId, e.JobId));
            // Three steps give one started, three progress and one completed event, all for the
            // same job id.
            Assert.Equal(["job.started", "job.progress", "job.progress", "job.progress", "job.completed"], events.Select(e => e.Method));
            // events[3] is the third progress event, which reports step 3 of 3.
            Assert.Equal(new DemoStep(3, 3), events[3].ParamsAs<DemoStep>());
        }
        // The job slot is empty again once the job has ended.
        Assert.Null(client.Jobs.Current);
    }

    [Fact]
    public async Task CancelEndsTheJobAndASecondStartIsRefusedMeanwhile()
    {
        await using var client = await EngineClient.StartAsync(Options());
        var ended = new TaskCompletionSource<EngineEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.EventReceived += (_, e) => { if (e.Method is "job.completed" or "job.failed" or "job.cancelled") ended.TrySetResult(e); };

        // With 1000 steps of 0.05 s the job is still running when the second start and the cancel
        // arrive; the owner tag is passed but not checked here.
        var jobId = await client.StartJobAsync("job.demo", new { steps = 1000, step_seconds = 0.05 }, ownerTag: "settings");
        Assert.Equal(jobId, client.Jobs.Current?.JobId);
        // Only one job runs at a time; a second start fails with the engine code "busy".
        var busy = await Assert.ThrowsAsync<EngineCallException>(() => client.StartJobAsync("job.demo"));
        Assert.Equal("busy", busy.Error.Code);

        await client.CancelJobAsync(jobId);
        var end = await ended.Task.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal("job.cancelled", end.Method);
        Assert.Equal(jobId, end.JobId);
        Assert.Null(client.Jobs.Current);
    }

    [Fact]
    public async Task EngineErrorReachesTheCaller()
    {
        await using var client = await EngineClient.StartAsync(Options());

        // The unknown method is reported with code "unknown_method" and no job is left registered.
        var error = await Assert.ThrowsAsync<EngineCallException>(() => client.StartJobAsync("tokenizer.nothing", new { steps = "many" }));

        Assert.Equal("unknown_method", error.Error.Code);
        Assert.Null(client.Jobs.Current);
    }

    [Fact]
    public async Task StartFailsWithTheEnginesLastWords()
    {
        var badInterpreter = Options() with { PythonExecutable = Path.Combine(Path.GetTempPath(), "no-such-python-" + Guid.NewGuid()) };
        var empty = Directory.CreateTempSubdirectory("torbetec-empty-").FullName;
        var noEngine = Options(empty);

        var notStarted = await Assert.ThrowsAsync<EngineStartException>(() => EngineClient.StartAsync(badInterpreter));
        // An empty engine root starts Python but without the engine package, whose name shows up
        // in the captured error output.
        var noPackage = await Assert.ThrowsAsync<EngineStartException>(() => EngineClient.StartAsync(noEngine));

        Assert.Contains("no-such-python-", notStarted.Message);
        Assert.Contains(noPackage.StandardError, line => line.Contains("torbetec_engine"));
        Directory.Delete(empty);
    }

    [Fact]
    public async Task DisposeShutsTheEngineDownAndLaterCallsFindItGone()
    {
        var client = await EngineClient.StartAsync(Options() with { ShutdownGrace = TimeSpan.FromSeconds(10) });
        using var process = Process.GetProcessById(client.ProcessId);
        var exited = false;
        // Stays false after a deliberate dispose, since Exited is not raised for a requested
        // shutdown.
        client.Exited += (_, _) => exited = true;
        var watch = Stopwatch.StartNew();

        await client.DisposeAsync();

        // Well inside the grace: the engine left on its own rather than being killed at the end.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
        Assert.True(process.HasExited);
        Assert.Equal(EngineState.Stopped, client.State);
        Assert.False(exited);
        await Assert.ThrowsAsync<EngineGoneException>(() => client.CallAsync("env.info"));
    }

    // An engine that answers the handshake and then misbehaves as TORBETEC_TEST_MODE says:
    // "die" exits on the next request, "mute" answers nothing more.
    private const string MisbehavingEngine = """
        import json, os, sys
        mode = os.environ["TORBETEC_TEST_MODE"]
        ping = json.loads(sys.stdin.readline())
        print(json.dumps({"type": "response", "id": ping["id"], "result": {"protocol": 1}}), flush=True)
        for line in sys.stdin:
            if mode == "die":
                print("engine fell over", file=sys.stderr, flush=True)
                sys.exit(3)
        """;

    /// <summary>
    /// Writes the script as __main__.py of a torbetec_engine package in a fresh temp root and
    /// passes the mode through an environment variable.
    /// </summary>
    private static EngineOptions MisbehavingOptions(string mode)
    {
        var root = Directory.CreateTempSubdirectory("torbetec-engine-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "torbetec_engine"));
        File.WriteAllText(Path.Combine(root, "torbetec_engine", "__main__.py"), MisbehavingEngine);
        return Options(root) with { EnvironmentVariables = new Dictionary<string, string> { ["TORBETEC_TEST_MODE"] = mode } };
    }

    [Fact]
    public async Task EngineDyingMidCallIsGone()
    {
        var options = MisbehavingOptions("die");
        await using var client = await EngineClient.StartAsync(options);
        var exited = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.Exited += (_, message) => exited.TrySetResult(message);

        // The call is the first request after the handshake, so the engine exits while it waits.
        var gone = await Assert.ThrowsAsync<EngineGoneException>(() => client.CallAsync("env.info"));

        // The engine's last stderr line reaches the Exited event, and its exit code reaches the
        // exception.
        Assert.Contains("engine fell over", await exited.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Contains("exit code 3", gone.Message);
        Assert.Equal(EngineState.Exited, client.State);
        Directory.Delete(options.EngineRoot, recursive: true);
    }

    [Fact]
    public async Task UnansweredHeartbeatMarksTheEngineUnresponsive()
    {
        // Heartbeats every 50 ms with a 200 ms answer limit, against an engine that answers
        // nothing after the handshake.
        var options = MisbehavingOptions("mute") with
        {
            HeartbeatInterval = TimeSpan.FromMilliseconds(50),
            HeartbeatTimeout = TimeSpan.FromMilliseconds(200),
            ShutdownGrace = TimeSpan.FromSeconds(1),
        };
        await using var client = await EngineClient.StartAsync(options);
        var unresponsive = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.StateChanged += (_, state) => { if (state == EngineState.Unresponsive) unresponsive.TrySetResult(); };

        await unresponsive.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(EngineState.Unresponsive, client.State);
        // Explicit dispose with a 1 s grace, before the temp engine folder is removed.
        await client.DisposeAsync();
        Directory.Delete(options.EngineRoot, recursive: true);
    }
}
