using System.Text.Json;
using TORBETEC.Engine.Client;
using TORBETEC.Engine.Client.Protocol;

namespace TORBETEC.App.Services;

/// <summary>Runs one engine job to its end as a single awaitable call.</summary>
public static class EngineJobs
{
    /// <summary>
    /// Starts <paramref name="method"/>, hands each <c>job.progress</c>'s params to
    /// <paramref name="progress"/> and returns <c>job.completed</c>'s result. <c>job.failed</c>
    /// throws with the engine's message (or <paramref name="failureMessage"/>), <c>job.cancelled</c>
    /// throws <see cref="OperationCanceledException"/>, and <paramref name="ct"/> cancels the job.
    /// </summary>
    public static async Task<JsonElement> RunAsync(
        EngineService engine,
        string method,
        object? parameters,
        Action<JsonElement>? progress,
        CancellationToken ct,
        string? ownerTag,
        string failureMessage)
    {
        // Continuations run asynchronously so the caller never resumes on the event thread while
        // it holds the gate below.
        var result = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        string? id = null;
        var pending = new List<EngineEvent>();
        var gate = new Lock();

        void Handle(EngineEvent value)
        {
            if (value.JobId != id)
            {
                return;
            }
            switch (value.Method)
            {
                case "job.progress":
                    progress?.Invoke(value.Params);
                    break;
                case "job.completed":
                    result.TrySetResult(value.Params.TryGetProperty("result", out var payload) ? payload.Clone() : default);
                    break;
                case "job.failed":
                    result.TrySetException(new InvalidOperationException(
                        value.Params.TryGetProperty("message", out var message) && message.GetString() is { Length: > 0 } text
                            ? text
                            : failureMessage));
                    break;
                case "job.cancelled":
                    result.TrySetCanceled();
                    break;
            }
        }

        // Events can arrive before the start call returns the id; they wait here until it is
        // known, in the order they came.
        void OnEvent(object? sender, EngineEvent value)
        {
            lock (gate)
            {
                if (id is null)
                {
                    pending.Add(value);
                    return;
                }
                Handle(value);
            }
        }

        // A job whose engine died sends no terminal event.
        void OnExited(object? sender, EngineStatus status) =>
            result.TrySetException(new EngineGoneException($"The engine stopped ({status.Message ?? "no exit code"})."));

        engine.EngineEventReceived += OnEvent;
        engine.EngineExited += OnExited;
        try
        {
            // Not cancelled halfway: a job that started under an unknown id could not be stopped.
            var started = await engine.StartJobAsync(method, parameters, CancellationToken.None, ownerTag);
            lock (gate)
            {
                id = started;
                foreach (var value in pending)
                {
                    Handle(value);
                }
                pending.Clear();
            }

            using var registration = ct.Register(async () =>
            {
                try
                {
                    await engine.CancelJobAsync(started);
                }
                catch (Exception e)
                {
                    result.TrySetException(e);
                }
            });
            return await result.Task;
        }
        finally
        {
            engine.EngineEventReceived -= OnEvent;
            engine.EngineExited -= OnExited;
        }
    }
}
