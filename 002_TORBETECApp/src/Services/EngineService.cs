using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using TORBETEC.Bootstrap.Provisioning;
using TORBETEC.Core;
using TORBETEC.Core.Json;
using TORBETEC.Core.Models;
using TORBETEC.Core.Settings;
using TORBETEC.Engine.Client;
using TORBETEC.Engine.Client.Protocol;

namespace TORBETEC.App.Services;

/// <summary>
/// The app's one engine process. It is started on the first call that needs it and started
/// again on the next call after it died; every page trains, samples and inspects through here.
/// </summary>
/// <remarks>
/// Events come from the client's reader task; once <see cref="AttachDispatcher"/> has been
/// called they are raised on that dispatcher, so page handlers may touch their controls.
/// </remarks>
public sealed class EngineService
{
    /// <summary>
    /// A native job (training, sampling, chat, tracing) took the engine's model slot
    /// (<see cref="Started"/>) or gave it back.
    /// </summary>
    public sealed record NativeModelUse(bool Started, string Method, string? JobId);

    // Jobs that load one of the app's own checkpoints into the engine, replacing whatever it held.
    private static readonly HashSet<string> NativeModelMethods = new(StringComparer.Ordinal)
    {
        "run.pretrain", "run.sft", "run.dpo", "run.orpo", "sample.generate", "chat.turn", "trace.generation",
    };

    private readonly AppPaths _paths;
    private readonly AppSettingsStore _settings;
    private readonly AppLog _log;
    private readonly EngineOptions? _options;
    private readonly SemaphoreSlim _startGate = new(1, 1);
    private readonly Lock _gate = new();
    private EngineClient? _client;
    private PythonSource? _pythonSource;
    private EngineJob? _reservation;

    /// <param name="options">
    /// Names the interpreter, engine root and timeouts directly; without it both are found with
    /// <see cref="EngineLocator"/> when the engine starts.
    /// </param>
    public EngineService(AppPaths paths, AppSettingsStore settings, AppLog log, EngineOptions? options = null)
    {
        _paths = paths;
        _settings = settings;
        _log = log;
        _options = options;
        UsesCpuInferenceProfile = settings.Load().UseCpuInferenceProfile;
    }

    public EngineStatus Status { get; private set; } = EngineStatus.NotStarted;

    /// <summary>The engine runs on the separate CPU inference environment rather than the training one.</summary>
    public bool UsesCpuInferenceProfile { get; private set; }

    /// <summary>The job under way, or the sequence reserved with <see cref="ReserveSequence"/>; null when idle.</summary>
    public EngineJob? CurrentJob
    {
        get
        {
            lock (_gate)
            {
                return _client?.Jobs.Current ?? _reservation;
            }
        }
    }

    public bool IsBusy => CurrentJob is not null;

    /// <summary>Busy with a job (or reserved sequence) that <paramref name="ownerTag"/> does not own.</summary>
    public bool IsBusyForOther(string? ownerTag) => CurrentJob is { } job && job.OwnerTag != ownerTag;

    public event EventHandler<EngineStatus>? StatusChanged;

    /// <summary>The engine ended without being asked to; the status says why.</summary>
    public event EventHandler<EngineStatus>? EngineExited;

    /// <summary>Raised with the new current job, or null when the engine became free.</summary>
    public event EventHandler<EngineJob?>? BusyChanged;

    public event EventHandler<EngineEvent>? EngineEventReceived;

    public event EventHandler<NativeModelUse>? NativeModelUsed;

    /// <summary>From now on events are raised on <paramref name="dispatcher"/>.</summary>
    public void AttachDispatcher(DispatcherQueue dispatcher) => UiThread.Attach(dispatcher);

    /// <summary>
    /// Sends one request and reads its result with <see cref="TorbetecJson.Wire"/>. A call that
    /// names an owner is refused while another owner's job or sequence holds the engine.
    /// </summary>
    public async Task<T?> CallAsync<T>(string method, object? parameters = null, CancellationToken cancellationToken = default, string? ownerTag = null)
    {
        if (ownerTag is not null && IsBusyForOther(ownerTag))
        {
            throw Busy(method);
        }
        var client = await ClientAsync(cancellationToken).ConfigureAwait(false);
        var result = await client.CallAsync(method, parameters, cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.Deserialize<T>(TorbetecJson.Wire);
    }

    /// <summary>Starts a job and returns the id the engine gave it.</summary>
    public async Task<string> StartJobAsync(string method, object? parameters, CancellationToken cancellationToken = default, string? ownerTag = null)
    {
        EngineJob? reservation;
        lock (_gate)
        {
            reservation = _reservation;
        }
        // Inside a reserved sequence only its owner starts jobs.
        if (reservation is not null && reservation.OwnerTag != (ownerTag ?? JobLabels.OwnerOf(method)))
        {
            throw Busy(method);
        }
        var client = await ClientAsync(cancellationToken).ConfigureAwait(false);
        return await client.StartJobAsync(method, parameters, ownerTag, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Asks the engine to cancel a job; a null id does nothing.</summary>
    public async Task CancelJobAsync(string? jobId, CancellationToken cancellationToken = default)
    {
        // Without a running engine there is no job to cancel, and no reason to start one.
        if (string.IsNullOrEmpty(jobId) || Running() is not { } client)
        {
            return;
        }
        await client.CancelJobAsync(jobId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Holds the engine for <paramref name="ownerTag"/> across several calls and jobs until the
    /// result is disposed; other owners find it busy meanwhile.
    /// </summary>
    public IDisposable ReserveSequence(string method, string label, string ownerTag)
    {
        var job = new EngineJob(string.Empty, method, label, ownerTag, DateTimeOffset.UtcNow);
        bool taken;
        lock (_gate)
        {
            taken = _client?.Jobs.Current is null && _reservation is null;
            if (taken)
            {
                _reservation = job;
            }
        }
        if (!taken)
        {
            throw Busy(method);
        }
        RaiseBusyChanged();
        return new Reservation(this, job);
    }

    /// <summary>Stops the engine; the next call starts it again.</summary>
    public async Task StopAsync()
    {
        await _startGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopClientAsync().ConfigureAwait(false);
            SetStatus(EngineStatus.NotStarted);
        }
        finally
        {
            _startGate.Release();
        }
    }

    /// <summary>
    /// Which model the engine holds, as a <see cref="ModelChoiceList.ResidentKey"/> key; null when
    /// none, and when the engine is not running (a stopped engine holds nothing).
    /// </summary>
    public async Task<string?> ReadResidentModelAsync(CancellationToken cancellationToken)
    {
        if (Running() is null)
        {
            return null;
        }
        var value = await CallAsync<JsonElement>("model.resident", null, cancellationToken).ConfigureAwait(false);
        return ModelChoiceList.ResidentKey(value);
    }

    /// <summary>What the loaded external model uses; null when none is loaded or the engine is not running.</summary>
    public async Task<ExternalResourceReading?> ReadExternalResourcesAsync(CancellationToken cancellationToken)
    {
        if (Running() is null)
        {
            return null;
        }
        return await CallAsync<ExternalResourceReading>("external.telemetry", null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Downloads one catalogue model into the model-downloads folder, reporting the engine's progress.</summary>
    public async Task DownloadExternalModelAsync(string repositoryId, string revision, string localFolderName, Action<JsonElement> progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_paths.ModelDownloads);
        await EngineJobs.RunAsync(this, "external.catalog_download", new
        {
            model_id = repositoryId,
            revision,
            root = _paths.ModelDownloads,
            folder = localFolderName,
        }, progress, cancellationToken, null, "The model download failed.").ConfigureAwait(false);
    }

    /// <summary>
    /// Switches the engine between the training environment and the verified CPU inference
    /// environment; the engine restarts on the next call with the chosen interpreter.
    /// </summary>
    public async Task SelectInferenceProfileAsync(bool cpu, CancellationToken cancellationToken)
    {
        if (cpu)
        {
            // Refuses an environment that is missing or no longer matches its lock.
            await CpuInferenceProvisioner.VerifiedPythonAsync(_paths, EngineRoot(), cancellationToken).ConfigureAwait(false);
        }
        _settings.Update(settings => settings with { UseCpuInferenceProfile = cpu });
        UsesCpuInferenceProfile = cpu;
        await StopAsync().ConfigureAwait(false);
    }

    /// <summary>Installs the CPU inference environment the user approved and switches the engine to it.</summary>
    public async Task<CpuInferenceManifest> SetupCpuInferenceAsync(string approvedHash, Action<string>? progress, CancellationToken cancellationToken)
    {
        var manifest = await CpuInferenceProvisioner.InstallAsync(_paths, EngineRoot(), approvedHash, progress, cancellationToken).ConfigureAwait(false);
        await SelectInferenceProfileAsync(true, cancellationToken).ConfigureAwait(false);
        return manifest;
    }

    /// <summary>Installs the GPU inference runtime the user approved and switches the engine to the training interpreter it serves.</summary>
    public async Task<GpuInferenceManifest> SetupGpuInferenceAsync(string approvedHash, Action<string>? progress, CancellationToken cancellationToken)
    {
        var manifest = await GpuInferenceProvisioner.InstallAsync(_paths, EngineRoot(), approvedHash, progress, cancellationToken).ConfigureAwait(false);
        await SelectInferenceProfileAsync(false, cancellationToken).ConfigureAwait(false);
        return manifest;
    }

    /// <summary>
    /// Whether the GPU inference runtime is installed for the current lock, with a CUDA-capable
    /// training interpreter, so switching to it needs no install.
    /// </summary>
    public bool GpuAdapterReady() => GpuRuntime() is not null;

    /// <summary>The provisioned training environment's interpreter; null when it is not set up.</summary>
    public string? TrainingPython() =>
        EngineLocator.FindPython(_paths, _options?.EngineRoot) is { IsManaged: true } python ? python.ExecutablePath : null;

    private GpuInferenceManifest? GpuRuntime()
    {
        try
        {
            var root = _options?.EngineRoot ?? EngineLocator.FindEngineRoot();
            if (root is null || TrainingPython() is not { } python)
            {
                return null;
            }
            var preview = GpuInferenceProvisioner.Preview(_paths, root);
            var marker = Path.Combine(preview.EnvironmentPath, "inference-ready.json");
            var manifest = File.Exists(marker) ? TorbetecJson.FromJson<GpuInferenceManifest>(File.ReadAllText(marker)) : null;
            return manifest is { SchemaVersion: 1, CudaAvailable: true } &&
                   manifest.RequirementsHash == preview.RequirementsHash &&
                   string.Equals(manifest.PythonExecutable, python, StringComparison.OrdinalIgnoreCase)
                ? manifest
                : null;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private string EngineRoot() =>
        _options?.EngineRoot ?? EngineLocator.FindEngineRoot()
        ?? throw new EngineStartException("The engine folder (torbetec_engine) was not found beside the app.", null);

    private EngineClient? Running()
    {
        var client = _client;
        return client is { ExitMessage: null, State: not EngineState.Stopped } ? client : null;
    }

    private async Task<EngineClient> ClientAsync(CancellationToken cancellationToken)
    {
        if (Running() is { } running)
        {
            return running;
        }

        await _startGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Running() is { } started)
            {
                return started;
            }
            // The engine died: its client is released before a new process starts.
            await StopClientAsync().ConfigureAwait(false);

            string python;
            PythonSource? source;
            var root = EngineRoot();
            var environment = new Dictionary<string, string>(PrivateRuntime.Variables(_paths));
            if (_options?.EnvironmentVariables is not null)
            {
                foreach (var (name, value) in _options.EnvironmentVariables)
                {
                    environment[name] = value;
                }
            }
            if (UsesCpuInferenceProfile)
            {
                python = await CpuInferenceProvisioner.VerifiedPythonAsync(_paths, root, cancellationToken).ConfigureAwait(false);
                source = PythonSource.ProvisionedEnvironment;
            }
            else if (_options is not null)
            {
                python = _options.PythonExecutable;
                source = null;
            }
            else
            {
                var found = EngineLocator.FindPython(_paths, root)
                    ?? throw new EngineStartException("No Python was found for the engine. Set up the environment first.", null);
                python = found.ExecutablePath;
                source = found.Source;
                // The GPU inference packages live beside the training environment, not in it.
                if (found.IsManaged && GpuRuntime() is { } gpu)
                {
                    environment["PYTHONPATH"] = gpu.Target;
                }
            }

            var options = (_options ?? new EngineOptions { PythonExecutable = python, EngineRoot = root }) with
            {
                PythonExecutable = python,
                EngineRoot = root,
                EnvironmentVariables = environment,
                LogDirectory = _options?.LogDirectory ?? _paths.Logs,
            };
            _pythonSource = source;
            SetStatus(new EngineStatus { State = EngineState.Starting, PythonPath = python, PythonSource = source });

            EngineClient client;
            try
            {
                client = await EngineClient.StartAsync(options, _log, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                SetStatus(new EngineStatus
                {
                    State = EngineState.Stopped,
                    Message = e is OperationCanceledException ? null : e.Message,
                    PythonPath = python,
                    PythonSource = source,
                });
                throw;
            }

            client.EventReceived += OnEvent;
            client.StateChanged += OnStateChanged;
            client.Exited += OnExited;
            client.Jobs.Changed += OnJobsChanged;
            lock (_gate)
            {
                _client = client;
            }

            string? pythonVersion = null;
            var torch = false;
            try
            {
                var info = await client.CallAsync("env.info", cancellationToken: cancellationToken).ConfigureAwait(false);
                pythonVersion = info.TryGetProperty("python", out var p) && p.TryGetProperty("version", out var v) ? v.GetString() : null;
                torch = info.TryGetProperty("torch_present", out var t) && t.ValueKind == JsonValueKind.True;
            }
            catch (Exception e) when (e is EngineCallException or TimeoutException)
            {
                _log.LogWarning("The engine did not describe its environment: {Message}", e.Message);
            }
            SetStatus(StatusOf(client) with { PythonVersion = pythonVersion, TorchPresent = torch });
            return client;
        }
        finally
        {
            _startGate.Release();
        }
    }

    // Called with the start gate held.
    private async Task StopClientAsync()
    {
        EngineClient? client;
        lock (_gate)
        {
            client = _client;
            _client = null;
        }
        if (client is null)
        {
            return;
        }
        var hadJob = client.Jobs.Current is not null;
        client.StateChanged -= OnStateChanged;
        client.Exited -= OnExited;
        client.Jobs.Changed -= OnJobsChanged;
        // Events keep flowing while it shuts down, so a job the shutdown cancels still reports it.
        await client.DisposeAsync().ConfigureAwait(false);
        client.EventReceived -= OnEvent;
        if (hadJob)
        {
            RaiseBusyChanged();
        }
    }

    private EngineStatus StatusOf(EngineClient client) => Status with
    {
        State = client.State,
        Message = client.ExitMessage,
        PythonPath = client.Options.PythonExecutable,
        PythonSource = _pythonSource,
        EngineVersion = client.EngineVersion,
        ProcessId = client.State is EngineState.Exited or EngineState.Stopped ? null : client.ProcessId,
        RoundTrip = client.RoundTrip,
    };

    private void OnStateChanged(object? sender, EngineState state)
    {
        if (sender is EngineClient client && ReferenceEquals(client, _client))
        {
            SetStatus(StatusOf(client));
        }
    }

    private void OnExited(object? sender, string message)
    {
        if (sender is not EngineClient client || !ReferenceEquals(client, _client))
        {
            return;
        }
        var status = StatusOf(client) with { State = EngineState.Exited, Message = message };
        SetStatus(status);
        UiThread.Post(() => EngineExited?.Invoke(this, status));
    }

    private void OnJobsChanged(object? sender, EngineJob? job) => RaiseBusyChanged();

    private void OnEvent(object? sender, EngineEvent engineEvent)
    {
        // job.started and the terminal events name the job's method in their params.
        if (engineEvent.Method is "job.started" or "job.completed" or "job.failed" or "job.cancelled" &&
            engineEvent.Params.TryGetProperty("method", out var method) &&
            method.GetString() is { } name && NativeModelMethods.Contains(name))
        {
            var use = new NativeModelUse(engineEvent.Method == "job.started", name, engineEvent.JobId);
            UiThread.Post(() => NativeModelUsed?.Invoke(this, use));
        }
        UiThread.Post(() => EngineEventReceived?.Invoke(this, engineEvent));
    }

    private void SetStatus(EngineStatus status)
    {
        lock (_gate)
        {
            if (status == Status)
            {
                return;
            }
            Status = status;
        }
        UiThread.Post(() => StatusChanged?.Invoke(this, status));
    }

    private void RaiseBusyChanged() => UiThread.Post(() => BusyChanged?.Invoke(this, CurrentJob));

    private EngineCallException Busy(string method)
    {
        return new EngineCallException(method, new EngineError("busy", $"The engine is busy: {CurrentJob?.Label ?? "another job"} is under way."));
    }

    private sealed class Reservation(EngineService engine, EngineJob job) : IDisposable
    {
        public void Dispose()
        {
            lock (engine._gate)
            {
                if (!ReferenceEquals(engine._reservation, job))
                {
                    return;
                }
                engine._reservation = null;
            }
            engine.RaiseBusyChanged();
        }
    }
}
