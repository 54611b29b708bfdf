/*
 * Tests the bookkeeping that follows engine jobs from the call that starts them through the events
 * they raise. JobTracker allows one job at a time: a pending job from Starting becomes a real job
 * in Started, and a terminal event clears it and raises Changed. JobEventScope binds to the id of
 * the first job.started event whose method matches its own, then passes only that job's events
 * until a terminal one. Begin returns a token, and a newer Begin makes older tokens useless for
 * Bind.
 */
using System.Text.Json;
using TORBETEC.Engine.Client;
using TORBETEC.Engine.Client.Protocol;

namespace TORBETEC.Tests.Engine;

public class JobBookkeepingTests
{
    /// <summary>
    /// Parameters are serialized to a JsonElement, and an empty object stands in when none are
    /// given. The jobId! only silences the nullable warning, so a null id still reaches the event.
    /// </summary>
    private static EngineEvent Event(string method, string? jobId, object? parameters = null) =>
        new(method, jobId!, JsonSerializer.SerializeToElement(parameters ?? new { }));

    [Fact]
    public void TrackerRefusesASecondStartAndDropsAJobThatEndedBeforeItsStartReturned()
    {
        var tracker = new JobTracker();
        var changes = new List<EngineJob?>();
        tracker.Changed += (_, job) => changes.Add(job);

        var pending = tracker.Starting("tokenizer.train", "tokenizer");
        // While a start is pending, a second Starting is refused with null and raises no Changed.
        Assert.Null(tracker.Starting("run.pretrain"));
        // A terminal event for an id the tracker has not been told of yet returns false, but
        // Started then returns null for that id.
        Assert.False(tracker.Observe(Event("job.completed", "j-1")));
        var started = tracker.Started("j-1", "tokenizer.train");

        Assert.True(pending!.IsPending);
        Assert.Null(started);
        Assert.Null(tracker.Current);
        // Changed fired twice: once with the pending job, and once with null when the job that had
        // already ended was dropped.
        Assert.Equal([pending, null], changes);
    }

    [Fact]
    public void TrackerKeepsThePendingOwnerAndClearsOnTheTerminalEvent()
    {
        var tracker = new JobTracker();
        var pending = tracker.Starting("catalog.download", "fine-tuning");

        // The owner tag passed here ("raw-data") loses to the one given at Starting, and the start
        // time is kept from the pending job.
        var job = tracker.Started("j-2", "catalog.download", "raw-data");
        Assert.False(tracker.Observe(Event("job.progress", "j-2")));
        // Observe returns true only for the terminal event; progress returns false.
        Assert.True(tracker.Observe(Event("job.failed", "j-2")));

        Assert.Equal("fine-tuning", job!.OwnerTag);
        Assert.Equal(pending!.StartedAt, job.StartedAt);
        // The label comes from the method name, not from either owner tag.
        Assert.Equal("Downloading a source corpus", job.Label);
        Assert.False(tracker.IsBusy);
    }

    [Fact]
    public void ScopeBindsOnItsOwnJobStartedAndPassesOnlyThatJobsEventsUntilItEnds()
    {
        var scope = new JobEventScope("tokenizer.train");
        scope.Begin();

        // A job.started for another method does not bind, and Accept returns false even for the
        // job.started that does bind.
        Assert.False(scope.Accept(Event("job.started", "j-9", new { method = "dataset.tokenize" })));
        Assert.Null(scope.JobId);
        Assert.False(scope.Accept(Event("job.started", "j-1", new { method = "tokenizer.train" })));
        Assert.Equal("j-1", scope.JobId);

        Assert.False(scope.Accept(Event("job.progress", "j-9")));
        // Events for the bound id are also rejected when their parameters name a different method.
        Assert.False(scope.Accept(Event("job.progress", "j-1", new { method = "dataset.tokenize" })));
        Assert.True(scope.Accept(Event("log", "j-1", new { message = "reading" })));
        // A terminal event for the bound job is accepted and ends the scope, so later events for
        // j-1 are rejected.
        Assert.True(scope.Accept(Event("job.completed", "j-1", new { method = "tokenizer.train" })));
        Assert.False(scope.IsActive);
        Assert.False(scope.Accept(Event("log", "j-1")));
    }

    [Fact]
    public void ScopeIgnoresASupersededCallAndReportsWhetherTheIdsAgree()
    {
        var scope = new JobEventScope("chat.turn");
        var first = scope.Begin();
        var second = scope.Begin();

        // The first token was superseded by the second Begin, so Bind with it fails, and Abandon
        // with it leaves the scope active.
        Assert.False(scope.Bind(first, "j-1"));
        scope.Abandon(first);
        Assert.True(scope.IsActive);
        scope.Accept(Event("job.started", "j-2", new { method = "chat.turn" }));
        // Bind reports whether the id given matches the one the scope bound from job.started: j-3
        // does not, j-2 does.
        Assert.False(scope.Bind(second, "j-3"));
        Assert.True(scope.Bind(second, "j-2"));
    }
}
