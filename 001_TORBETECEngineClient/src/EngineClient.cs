/*
 * Starts a Python engine module as a child process, writes each request as one JSON object per
 * line to its standard input, and reads responses and events line by line from its standard output
 * on a background task. Each call gets a string id and a Pending entry in a shared dictionary. The
 * reader completes that entry when the matching response arrives, and OnGoneAsync fails every
 * remaining entry once output ends. StartAsync must finish the ping handshake before the state
 * becomes Ready and the heartbeat begins. DisposeAsync sends shutdown, waits, kills the process,
 * awaits the reader and heartbeat, and only then releases the process, semaphore and log. A lock
 * guards state and disposal, a semaphore serialises writes, and a bounded queue keeps the last
 * standard-error lines for failure messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TORBETEC.Core.Json;
using TORBETEC.Engine.Client.Protocol;

namespace TORBETEC.Engine.Client;

/// <summary>
/// Owns one engine process: starts <c>&lt;python&gt; -m torbetec_engine</c> in the engine root,
/// speaks the line-delimited JSON protocol over its standard streams, tracks its one job, keeps a
/// heartbeat, and stops it on dispose.
/// </summary>
/// <remarks>
/// Responses and events are read on a background reader task; <see cref="EventReceived"/>,
/// <see cref="StateChanged"/> and <see cref="Exited"/> are raised there.
/// </remarks>
public sealed class EngineClient : IAsyncDisposable
{
    /// <summary>
    /// The encoder emits no byte-order mark, so the first line written to the engine does not begin
    /// with a BOM ahead of the first JSON object.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);
    /// <summary>
    /// Events that arrive without a params object get this shared empty object. It is cloned so it
    /// outlives the parsed document.
    /// </summary>
    private static readonly JsonElement EmptyObject = JsonDocument.Parse("{}").RootElement.Clone();

    private readonly EngineOptions _options;
    private readonly ILogger _logger;
    private readonly Process _process;
    /// <summary>
    /// Calls still waiting for a response, keyed by request id. Whichever comes first of a
    /// response, timeout, cancellation, write failure or exit removes the entry, so each call
    /// completes at most once.
    /// </summary>
    private readonly ConcurrentDictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Lets one writer at a time onto standard input, so two concurrent calls never interleave
    /// their lines.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Guards _state and _disposing, which the caller, the reader task and the heartbeat task all
    /// touch.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Holds the engine's standard-error lines plus stray stdout lines that are not protocol
    /// messages. It is bounded in KeepErrorLine and locked on itself.
    /// </summary>
    private readonly Queue<string> _stderr = new();
    /// <summary>
    /// Cancelled at the start of DisposeAsync so the heartbeat loop and any in-flight ping end.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    private readonly StreamWriter _log;
    private Task _reader;
    private Task _errorReader;
    private Task _heartbeat;
    /// <summary>
    /// Incremented atomically per call, so ids are unique per client and the first request is "1".
    /// </summary>
    private long _nextId;
    /// <summary>
    /// Stays Starting until the handshake succeeds; OnGoneAsync relies on this to raise no Exited
    /// event during a failed start.
    /// </summary>
    private EngineState _state = EngineState.Starting;
    private bool _disposing;

    private EngineClient(EngineOptions options, ILogger logger, Process process, StreamWriter log)
    {
        _options = options;
        _logger = logger;
        _process = process;
        _log = log;
    }

    /// <summary>The one job the engine runs, as the client has seen it start and end.</summary>
    public JobTracker Jobs { get; } = new();

    public EngineOptions Options => _options;

    public int ProcessId { get; private set; }

    /// <summary>The version the engine named in its handshake.</summary>
    public string EngineVersion { get; private set; }

    /// <summary>How long the last answered ping took.</summary>
    public TimeSpan? RoundTrip { get; private set; }

    /// <summary>Why the process ended, once it has; <c>null</c> while it runs.</summary>
    public string ExitMessage { get; private set; }

    public EngineState State
    {
        get
        {
            // Read under _gate because SetState runs on the reader and heartbeat tasks.
            lock (_gate)
            {
                return _state;
            }
        }
    }

    /// <summary>The engine's last standard-error lines, oldest first.</summary>
    public IReadOnlyList<string> StandardErrorTail
    {
        get
        {
            lock (_stderr)
            {
                // Returns a copy, so callers can enumerate it while the readers keep adding lines.
                return _stderr.ToArray();
            }
        }
    }

    /// <summary>Every event the engine sends, after <see cref="Jobs"/> has observed it.</summary>
    public event EventHandler<EngineEvent> EventReceived;

    /// <summary>
    /// Raised by SetState outside the lock, on whichever task changed the state.
    /// </summary>
    public event EventHandler<EngineState> StateChanged;

    /// <summary>Raised once when the process ends without being asked to; the argument is <see cref="ExitMessage"/>.</summary>
    public event EventHandler<string> Exited;

    /// <summary>
    /// Starts the engine and completes when it has answered the <c>ping</c> handshake within
    /// <see cref="EngineOptions.ConnectTimeout"/>.
    /// </summary>
    /// <exception cref="EngineStartException">The process could not start, exited, or did not answer in time.</exception>
    public static async Task<EngineClient> StartAsync(EngineOptions options, ILogger logger = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        var info = new ProcessStartInfo(options.PythonExecutable)
        {
            WorkingDirectory = options.EngineRoot,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Utf8,
            StandardOutputEncoding = Utf8,
            StandardErrorEncoding = Utf8,
        };
        // Each ArgumentList item is passed as its own argument, so no quoting is built by hand.
        info.ArgumentList.Add("-m");
        info.ArgumentList.Add("torbetec_engine");
        // Unbuffered Python output makes each response line reach the reader as soon as it is
        // printed.
        info.Environment["PYTHONUNBUFFERED"] = "1";
        info.Environment["PYTHONIOENCODING"] = "utf-8";
        // Uses the invariant culture so a fractional interval is written with a dot, e.g. 0.5
        // rather than 0,5.
        info.Environment["TORBETEC_EVENT_INTERVAL"] = options.EventIntervalSeconds.ToString(CultureInfo.InvariantCulture);
        if (options.EnvironmentVariables is not null)
        {
            // Applied after the three fixed variables, so the options can override them.
            foreach (var (name, value) in options.EnvironmentVariables)
            {
                info.Environment[name] = value;
            }
        }

        StreamWriter log = null;
        // A log that cannot be opened only produces a warning; the engine still starts, and Log
        // does nothing while _log is null.
        if (!string.IsNullOrEmpty(options.LogDirectory))
        {
            try
            {
                Directory.CreateDirectory(options.LogDirectory);
                log = new StreamWriter(Path.Combine(options.LogDirectory, "engine.log"), append: true, Utf8) { AutoFlush = true };
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                logger?.LogWarning(e, "The engine log in {Directory} cannot be written.", options.LogDirectory);
            }
        }

        var process = new Process { StartInfo = info };
        try
        {
            // Checked inside the try so a missing folder is reported as an EngineStartException,
            // like a failed Start (DirectoryNotFoundException is an IOException).
            if (!Directory.Exists(options.EngineRoot))
            {
                throw new DirectoryNotFoundException($"The engine folder {options.EngineRoot} does not exist.");
            }
            process.Start();
        }
        catch (Exception e) when (e is Win32Exception or IOException or InvalidOperationException)
        {
            log?.Dispose();
            process.Dispose();
            throw new EngineStartException($"The engine could not be started with {options.PythonExecutable}: {e.Message}", null, e);
        }

        // The client exists only once Start has succeeded, so process.Id is valid here.
        var client = new EngineClient(options, logger, process, log) { ProcessId = process.Id };
        client.Log($"started {options.PythonExecutable} -m torbetec_engine in {options.EngineRoot}, pid {process.Id}");
        logger?.LogInformation("Engine process {ProcessId} started with {Python}.", process.Id, options.PythonExecutable);
        // Both readers run before the handshake is sent: the ping answer needs the stdout reader,
        // and the stderr reader collects lines for a start failure message.
        client._errorReader = Task.Run(client.ReadErrorsAsync);
        client._reader = Task.Run(client.ReadAsync);

        var watch = Stopwatch.StartNew();
        try
        {
            // The handshake waits ConnectTimeout rather than RequestTimeout and sends the client's
            // protocol version.
            var pong = await client.CallAsync("ping", new { protocol = EngineProtocol.Version }, options.ConnectTimeout, cancellationToken).ConfigureAwait(false);
            // A missing or non-integer protocol value counts as 0 and is compared like any other
            // number.
            var protocol = pong.TryGetProperty("protocol", out var p) && p.TryGetInt32(out var v) ? v : 0;
            if (protocol != EngineProtocol.Version)
            {
                throw new EngineProtocolException($"The engine speaks protocol {protocol}, the client {EngineProtocol.Version}.");
            }
            client.EngineVersion = pong.TryGetProperty("engine_version", out var version) ? version.GetString() : null;
            client.RoundTrip = watch.Elapsed;
        }
        catch (Exception e)
        {
            // KillAsync awaits the reader, whose OnGoneAsync fails pending calls. Because the
            // state is still Starting, Exited is not raised; Release then frees the handles.
            await client.KillAsync().ConfigureAwait(false);
            client.Release();
            // Only a cancellation from the caller's own token is rethrown unchanged; any other
            // OperationCanceledException is wrapped like other failures.
            if (e is OperationCanceledException && cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            var lines = client.StandardErrorTail;
            var reason = e switch
            {
                TimeoutException => $"The engine did not answer within {options.ConnectTimeout.TotalSeconds:0.#} s.",
                EngineGoneException => $"The engine exited before it answered ({client.ExitMessage}).",
                _ => $"The engine did not start: {e.Message}",
            };
            var tail = lines.Skip(Math.Max(0, lines.Count - 10));
            throw new EngineStartException(lines.Count == 0 ? reason : reason + Environment.NewLine + string.Join(Environment.NewLine, tail), lines, e);
        }

        // Ready is set only after a matching handshake.
        client.SetState(EngineState.Ready);
        // A zero or negative interval means no heartbeat task, and KillAsync skips a null
        // _heartbeat.
        if (options.HeartbeatInterval > TimeSpan.Zero)
        {
            client._heartbeat = Task.Run(client.HeartbeatAsync);
        }
        return client;
    }

    /// <summary>
    /// Sends one request and returns its result. Params are written with <see cref="TorbetecJson.Wire"/>;
    /// the call waits <paramref name="timeout"/>, or <see cref="EngineOptions.RequestTimeout"/> when it is null.
    /// </summary>
    /// <exception cref="EngineCallException">The engine answered with an error.</exception>
    /// <exception cref="EngineGoneException">The process exited or the pipe closed.</exception>
    /// <exception cref="TimeoutException">No answer within the timeout.</exception>
    public async Task<JsonElement> CallAsync(string method, object parameters = null, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        var id = Interlocked.Increment(ref _nextId).ToString(CultureInfo.InvariantCulture);
        var pending = new Pending(method);
        _pending[id] = pending;
        // Registered before the exit check, so an exit in between still fails this call.
        if (ExitMessage is not null || _disposing && method != "shutdown")
        {
            // During disposal only shutdown may still be sent; any other call fails as gone
            // without writing.
            _pending.TryRemove(id, out _);
            throw Gone();
        }

        try
        {
            // Encoding happens before the gate is taken, so a serialisation error reaches the bare
            // catch, removes the entry and is rethrown unchanged.
            var line = Encode(id, method, parameters);
            // A cancellation while waiting for the gate also goes to the bare catch, which removes
            // the entry.
            await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await _process.StandardInput.WriteLineAsync(line).ConfigureAwait(false);
                // Flushing after every line lets the engine see the request at once instead of
                // when a buffer fills.
                await _process.StandardInput.FlushAsync().ConfigureAwait(false);
            }
            finally
            {
                _writeGate.Release();
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // Write failures of these kinds mean the pipe or process is gone, so they surface as
            // EngineGoneException.
            _pending.TryRemove(id, out _);
            throw Gone(e);
        }
        catch
        {
            _pending.TryRemove(id, out _);
            throw;
        }

        try
        {
            // WaitAsync throws TimeoutException when time runs out; the entry is completed by the
            // reader task, by OnGoneAsync, or by nobody.
            return await pending.Completion.Task.WaitAsync(timeout ?? _options.RequestTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Removing the entry makes a late response find no match in OnResponse and be dropped.
            _pending.TryRemove(id, out _);
            throw new TimeoutException($"The engine did not answer '{method}' within {(timeout ?? _options.RequestTimeout).TotalSeconds:0.#} s.");
        }
        catch (OperationCanceledException)
        {
            _pending.TryRemove(id, out _);
            throw;
        }
    }

    /// <summary>
    /// Starts a job and returns the id the engine gave it. A second job while one is under way is
    /// refused here with an <see cref="EngineCallException"/> coded <c>busy</c>.
    /// </summary>
    public async Task<string> StartJobAsync(string method, object parameters = null, string ownerTag = null, CancellationToken cancellationToken = default)
    {
        // A null from Jobs.Starting is treated as busy, and no request is sent to the engine.
        var pending = Jobs.Starting(method, ownerTag);
        if (pending is null)
        {
            throw new EngineCallException(method, new EngineError("busy", $"The engine is busy: {Jobs.Current?.Label ?? "another job"} is under way."));
        }

        string jobId;
        try
        {
            var result = await CallAsync(method, parameters, cancellationToken: cancellationToken).ConfigureAwait(false);
            // job_id must be a JSON string. A missing or null value, or an empty string, fails the
            // check below; a non-string value makes GetString throw, which also reaches the catch.
            jobId = result.TryGetProperty("job_id", out var id) ? id.GetString() : null;
            if (string.IsNullOrEmpty(jobId))
            {
                throw new EngineProtocolException($"The engine started '{method}' without naming a job id.");
            }
        }
        catch
        {
            // Every failure, including a missing job id, releases the reservation made by Starting
            // before rethrowing.
            Jobs.Abandoned();
            throw;
        }

        // The job is recorded only after the engine has named its id.
        Jobs.Started(jobId, method, ownerTag);
        return jobId;
    }

    /// <summary>Asks the engine to cancel a job; a null or empty id does nothing.</summary>
    public async Task CancelJobAsync(string jobId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(jobId))
        {
            return;
        }
        // The engine's result is ignored; errors from CallAsync propagate to the caller.
        await CallAsync("job.cancel", new { job_id = jobId }, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends <c>shutdown</c>, waits up to <see cref="EngineOptions.ShutdownGrace"/> for the process to
    /// exit, then kills it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // _disposing is set under the gate, so a second call returns at once without waiting for
        // the first to finish.
        lock (_gate)
        {
            if (_disposing)
            {
                return;
            }
            _disposing = true;
        }
        // Stops the heartbeat before shutdown, so no ping competes with the shutdown request.
        _stopping.Cancel();

        // The shutdown call and the exit wait share one grace budget. For example, with a 5 s
        // grace and shutdown answered after 2 s, about 3 s remain for the exit.
        using (var grace = new CancellationTokenSource(_options.ShutdownGrace))
        {
            if (!_process.HasExited)
            {
                try
                {
                    // CallAsync lets shutdown through even though _disposing is already set.
                    await CallAsync("shutdown", timeout: _options.ShutdownGrace, cancellationToken: grace.Token).ConfigureAwait(false);
                }
                catch (Exception e) when (e is EngineGoneException or EngineCallException or TimeoutException or OperationCanceledException)
                {
                    _logger?.LogDebug(e, "The engine did not acknowledge shutdown.");
                }
            }

            try
            {
                // A cancellation here means the shared grace period ran out.
                await _process.WaitForExitAsync(grace.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _logger?.LogWarning("The engine did not exit within {Grace}; killing it.", _options.ShutdownGrace);
            }
        }

        // Kill does nothing if the process already exited, but the awaits inside KillAsync still
        // ensure every pending call has failed before Release.
        await KillAsync().ConfigureAwait(false);
        // Stopped is final: SetState ignores any later change.
        SetState(EngineState.Stopped);
        Release();
    }

    /// <summary>
    /// Runs only after KillAsync has awaited the reader and heartbeat, which use the process
    /// streams, the write gate and _stopping.
    /// </summary>
    private void Release()
    {
        _process.Dispose();
        if (_log is not null)
        {
            // Takes the same lock as Log, so a line being written is finished before the writer
            // closes; later writes hit ObjectDisposedException, which Log ignores.
            lock (_log)
            {
                _log.Dispose();
            }
        }
        _writeGate.Dispose();
        _stopping.Dispose();
    }

    private async Task KillAsync()
    {
        try
        {
            if (!_process.HasExited)
            {
                // Ends the whole tree, so processes the engine started go with it.
                _process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            _logger?.LogDebug(e, "The engine process could not be killed.");
        }

        // The reader ends when stdout closes; waiting for it settles every pending call.
        if (_reader is not null)
        {
            await _reader.ConfigureAwait(false);
        }
        // The heartbeat ends through _stopping on dispose, or when a ping fails as gone after an
        // exit.
        if (_heartbeat is not null)
        {
            await _heartbeat.ConfigureAwait(false);
        }
    }

    private async Task ReadAsync()
    {
        var output = _process.StandardOutput;
        try
        {
            // ReadLineAsync returns null at end of stream, which ends the loop; empty lines are
            // skipped.
            while (await output.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                if (line.Length > 0)
                {
                    Dispatch(line);
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            _logger?.LogDebug(e, "The engine's output closed.");
        }

        // Runs once per reader, whether output ended normally or with an IO error.
        await OnGoneAsync().ConfigureAwait(false);
    }

    private void Dispatch(string line)
    {
        JsonDocument document;
        try
        {
            // Each line must hold one complete JSON value; anything else is kept as an error line.
            document = JsonDocument.Parse(line);
        }
        catch (JsonException)
        {
            // Stray output is kept with the standard error so a failure message can show it.
            KeepErrorLine(line);
            return;
        }

        // The document is disposed after dispatch, so everything handed on is cloned first.
        using (document)
        {
            var root = document.RootElement;
            // A root that is not an object, or has no type, is treated as stray output.
            var type = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("type", out var t) ? t.GetString() : null;
            if (type == EngineProtocol.TypeResponse)
            {
                OnResponse(root);
            }
            else if (type == EngineProtocol.TypeEvent)
            {
                OnEvent(root);
            }
            else
            {
                KeepErrorLine(line);
            }
        }
    }

    private void OnResponse(JsonElement root)
    {
        // A response without a string id has no call to complete and is ignored.
        var id = root.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
        // An answer to a call that timed out or was cancelled has nobody waiting for it.
        if (id is null || !_pending.TryRemove(id, out var pending))
        {
            return;
        }

        if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
        {
            // The code defaults to "error" and the message to the code, so
            // {"error":{"code":"busy"}} gives the message "busy".
            var code = error.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : "error";
            var message = error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : code;
            // data is cloned because the document is disposed after Dispatch; a JSON null becomes
            // a C# null.
            JsonElement? data = error.TryGetProperty("data", out var d) && d.ValueKind != JsonValueKind.Null ? d.Clone() : null;
            pending.Completion.TrySetException(new EngineCallException(pending.Method, new EngineError(code, message, data)));
        }
        else if (root.TryGetProperty("result", out var result))
        {
            // If both error and result are present, the error is used because it is checked first.
            pending.Completion.TrySetResult(result.Clone());
        }
        else
        {
            pending.Completion.TrySetException(new EngineProtocolException($"The engine answered '{pending.Method}' with neither a result nor an error."));
        }
    }

    private void OnEvent(JsonElement root)
    {
        // Events without a string method are dropped before the tracker or handlers see them.
        var method = root.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
        if (method is null)
        {
            return;
        }
        var jobId = root.TryGetProperty("job_id", out var j) && j.ValueKind == JsonValueKind.String ? j.GetString() : null;
        // Missing or non-object params become the shared empty object, so handlers always get an
        // object.
        var parameters = root.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object ? p.Clone() : EmptyObject;
        var engineEvent = new EngineEvent(method, jobId, parameters);

        // The tracker sees a terminal event first, so a handler that starts the next job finds
        // the engine free.
        Jobs.Observe(engineEvent);
        // A failing handler is logged, and the reader goes on to the next line.
        try
        {
            EventReceived?.Invoke(this, engineEvent);
        }
        catch (Exception e)
        {
            _logger?.LogError(e, "An engine event handler failed on {Method}.", method);
        }
    }

    private async Task ReadErrorsAsync()
    {
        try
        {
            // Runs until standard error closes; every line is both kept and logged.
            while (await _process.StandardError.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                KeepErrorLine(line);
                _logger?.LogDebug("engine: {Line}", line);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            _logger?.LogDebug(e, "The engine's standard error closed.");
        }
    }

    private void KeepErrorLine(string line)
    {
        lock (_stderr)
        {
            _stderr.Enqueue(line);
            // Math.Max keeps at least one line even when the budget is zero or negative. With a
            // budget of 50, the 51st line drops the oldest.
            while (_stderr.Count > Math.Max(1, _options.StandardErrorLineBudget))
            {
                _stderr.Dequeue();
            }
        }
        // The file log is written outside the _stderr lock, so a slow disk does not block
        // StandardErrorTail readers.
        Log(line);
    }

    private void Log(string line)
    {
        if (_log is null)
        {
            return;
        }
        try
        {
            lock (_log)
            {
                // Writes the round-trip ISO 8601 format, including the local offset.
                _log.WriteLine($"{DateTimeOffset.Now:O} {line}");
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // The log is a courtesy; losing a line must not stop the engine.
        }
    }

    private async Task OnGoneAsync()
    {
        // Standard error is read to its end so the exit message can quote it.
        try
        {
            // Waits up to 5 s for the exit and 2 s more for stderr to drain; on timeout the
            // message is built from whatever is there.
            await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            if (_errorReader is not null)
            {
                await _errorReader.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
        }
        catch (TimeoutException)
        {
        }

        // "unknown" appears when the process is still running after the 5 s wait.
        var code = _process.HasExited ? _process.ExitCode.ToString(CultureInfo.InvariantCulture) : "unknown";
        var lastLine = StandardErrorTail.LastOrDefault(l => !string.IsNullOrWhiteSpace(l));
        // For example, exit code 1 with the last non-blank stderr line "boom" gives "exit code 1:
        // boom".
        ExitMessage = lastLine is null ? $"exit code {code}" : $"exit code {code}: {lastLine}";
        Log("exited, " + ExitMessage);

        // ExitMessage is already set here. A call registered after this loop sees it in
        // CallAsync's check, so no call is left waiting.
        foreach (var id in _pending.Keys)
        {
            if (_pending.TryRemove(id, out var pending))
            {
                pending.Completion.TrySetException(Gone());
            }
        }
        // The job record is cleared after every pending call has failed.
        Jobs.Cleared();

        bool unexpected;
        lock (_gate)
        {
            // Exited is raised only when the process ends after a successful start and outside
            // disposal.
            unexpected = !_disposing && _state != EngineState.Starting;
        }
        if (unexpected)
        {
            _logger?.LogWarning("The engine exited: {Message}", ExitMessage);
            SetState(EngineState.Exited);
            Exited?.Invoke(this, ExitMessage);
        }
    }

    private async Task HeartbeatAsync()
    {
        // The first ping comes one full interval after start, not immediately.
        using var timer = new PeriodicTimer(_options.HeartbeatInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(_stopping.Token).ConfigureAwait(false))
            {
                var watch = Stopwatch.StartNew();
                try
                {
                    // Uses HeartbeatTimeout and the stopping token, so disposal ends an in-flight
                    // ping.
                    await CallAsync("ping", new { protocol = EngineProtocol.Version }, _options.HeartbeatTimeout, _stopping.Token).ConfigureAwait(false);
                    RoundTrip = watch.Elapsed;
                    // A ping answered after an earlier timeout returns the engine to Ready.
                    if (State == EngineState.Unresponsive)
                    {
                        SetState(EngineState.Ready);
                    }
                }
                catch (TimeoutException)
                {
                    // Only Ready turns Unresponsive; Exited and Stopped are left alone.
                    if (State == EngineState.Ready)
                    {
                        SetState(EngineState.Unresponsive);
                    }
                }
                catch (EngineCallException e)
                {
                    // An error answer still shows the engine is alive, so the state is unchanged
                    // and the loop continues.
                    _logger?.LogWarning("The engine refused a heartbeat: {Message}", e.Message);
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or EngineGoneException or ObjectDisposedException)
        {
            // Stopping or gone: the heartbeat ends with the process.
        }
    }

    private void SetState(EngineState state)
    {
        lock (_gate)
        {
            // Repeating the current state raises nothing, and nothing leaves Stopped.
            if (_state == state || _state == EngineState.Stopped)
            {
                return;
            }
            _state = state;
        }
        // Raised after the lock is released, so handlers run without holding _gate.
        StateChanged?.Invoke(this, state);
    }

    /// <summary>
    /// Includes the exit message once the process has ended.
    /// </summary>
    private EngineGoneException Gone(Exception inner = null) =>
        new(ExitMessage is null ? "The engine is not running." : $"The engine is not running ({ExitMessage}).", inner);

    private static string Encode(string id, string method, object parameters)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("type", EngineProtocol.TypeRequest);
            writer.WriteString("id", id);
            writer.WriteString("method", method);
            writer.WritePropertyName("params");
            // Null parameters are sent as {}, so params is always an object.
            if (parameters is null)
            {
                writer.WriteStartObject();
                writer.WriteEndObject();
            }
            else
            {
                // Serialises by runtime type, so anonymous objects passed as object keep all their
                // properties.
                JsonSerializer.Serialize(writer, parameters, parameters.GetType(), TorbetecJson.Wire);
            }
            writer.WriteEndObject();
        }
        // GetBuffer avoids a copy; only the written length is decoded.
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    /// <summary>
    /// Keeps the method name so errors and protocol failures can say which call they belong to.
    /// </summary>
    private sealed class Pending(string method)
    {
        public string Method { get; } = method;

        /// <summary>
        /// Continuations run asynchronously, so the reader completing a call never runs the
        /// caller's code on its own loop.
        /// </summary>
        public TaskCompletionSource<JsonElement> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
