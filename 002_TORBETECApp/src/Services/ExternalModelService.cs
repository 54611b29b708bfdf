/*
 * Wraps engine calls for user-selected local models: listing devices, loading, unloading, querying
 * status, generating text or chat, and listing and downloading catalogue entries. Load, unload,
 * generate and download share a single-slot gate, so a second request fails at once instead of
 * waiting. Loaded caches the engine's session JSON. It is cleared when a load starts, on unload,
 * when the engine leaves the Ready, Unresponsive and Starting states, and when a native run takes
 * over the model. StatusAsync refreshes it from the engine. Long jobs go through JobAsync, which
 * forwards progress JSON to the caller's callback.
 */
using System.Text.Json;
using TORBETEC.App.Localisation;
using TORBETEC.Bootstrap.Gpu;
using TORBETEC.Core;
using TORBETEC.Core.Models;
using TORBETEC.Engine.Client;

namespace TORBETEC.App.Services;

/// <summary>The Rust device reply together with a freshly measured host-memory budget.</summary>
public sealed record ExternalDeviceReply(
    bool BackendAvailable,
    string BackendVersion,
    InferenceDevice[] Devices);

/// <summary>
/// Engine-backed lifecycle for user-selected local models. The C# layer resolves already
/// downloaded files, supplies the memory reported by Windows, and proxies one REPL owned
/// by Rust.
/// </summary>
public sealed class ExternalModelService
{
    private readonly EngineService engine;
    private readonly AppPaths paths;
    /// <summary>
    /// Capacity one, and every guarded method acquires it with a zero timeout, so overlapping
    /// operations throw rather than queue.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ExternalModelService(EngineService engine, AppPaths paths)
    {
        this.engine = engine;
        this.paths = paths;
        engine.StatusChanged += (_, status) =>
        {
            // Starting keeps the remembered session; any other state outside these three drops it,
            // which raises LoadedChanged if a model was held.
            if (status.State is not (EngineState.Ready or EngineState.Unresponsive or EngineState.Starting))
                Loaded = null;
        };
        // A training start may inherit a user-loaded model. The native trainer replaces it
        // without asking C# to release it, so retract the remembered session and reload UI
        // then. A failure to read the new resident path preserves the old label rather than
        // hiding a model that might still occupy memory.
        engine.NativeModelUsed += OnNativeModelUsed;
    }

    /// <summary>
    /// When a native run starts, the session is dropped at once. When it finishes, the engine is
    /// asked which model is resident, and Loaded is cleared only if that is no longer this external
    /// source.
    /// </summary>
    private async void OnNativeModelUsed(object? sender, EngineService.NativeModelUse use)
    {
        // Captured before the await so that the final comparison can tell whether a load or unload
        // replaced the session in the meantime.
        var held = LoadedKey;
        if (held == null) return;

        if (use.Started)
        {
            Loaded = null;
            return;
        }

        string current;
        try
        {
            // Waits at most two seconds. On a timeout or any of the listed engine failures, the
            // handler returns with Loaded untouched.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            current = await engine.ReadResidentModelAsync(timeout.Token);
        }
        catch (Exception e) when (e is OperationCanceledException or InvalidOperationException
            or IOException or TimeoutException or EngineCallException or EngineGoneException
            or EngineProtocolException)
        {
            return;
        }

        // The resident model is named as "external:" plus the key. For example, with key abc,
        // Loaded survives only if the engine reports external:abc and the key is still abc after
        // the await.
        if (LoadedKey == held && current != "external:" + held) Loaded = null;
    }

    /// <summary>The session the engine reports for the loaded external model.</summary>
    public JsonElement? Loaded
    {
        get => _loaded;
        // Compares the derived key before and after the change, so replacing the session with JSON
        // of the same identity raises nothing. The event is posted to the UI thread, not raised
        // inline.
        private set
        {
            var before = LoadedKey;
            _loaded = value;
            if (LoadedKey != before) UiThread.Post(() => LoadedChanged?.Invoke(this, EventArgs.Empty));
        }
    }
    private JsonElement? _loaded;

    /// <summary>Raised on the UI thread only when the loaded model identity changes.</summary>
    public event EventHandler? LoadedChanged;

    /// <summary>Stable generation token for the UI's retained transcript and sampling controls.</summary>
    public string? LoadedKey => ExternalModelChoice.LoadedKeyOf(_loaded);

    /// <summary>The engine's devices; fails when the backend is unavailable.</summary>
    public async Task<ExternalDeviceReply> DevicesAsync(CancellationToken ct)
    {
        // Unlike DeviceReplyAsync, an unavailable backend is treated as an error here.
        var reply = await DeviceReplyAsync(ct);
        if (!reply.BackendAvailable)
            throw new InvalidOperationException(LanguageService.Get("External.Error.AdapterUnavailable"));
        return reply;
    }

    /// <summary>
    /// Like <see cref="DevicesAsync"/> but preserves the native contract's distinction
    /// between "device path unavailable" (a valid state: CPU-only builds, broken driver)
    /// and a transport failure. This is what the operational probe uses.
    /// </summary>
    public async Task<ExternalDeviceReply> DeviceReplyAsync(CancellationToken ct)
    {
        // A null reply throws. Otherwise only non-GPU devices get host memory measured now. For
        // example, a CPU entry takes the current total and available RAM in place of the engine's
        // figures.
        var reply = await engine.CallAsync<ExternalDeviceReply>("external.devices", null, ct)
            ?? throw new InvalidOperationException(LanguageService.Get("External.Error.NoDeviceInfo"));
        // GPUs keep the memory the engine reports; non-GPU devices take the host memory
        // measured now.
        var ram = SystemMemoryProbe.Read();
        return reply with
        {
            Devices = reply.Devices.Select(d => d.IsGpu
                ? d
                : d with { TotalBytes = ram.Total, AvailableBytes = ram.Available }).ToArray()
        };
    }

    /// <summary>
    /// Load a reviewed source after re-verifying its exact inventory, memory fit and selected device.
    /// A different device defines the accelerator maximum, so context and dtype are re-planned too.
    /// </summary>
    public async Task<JsonElement> LoadAsync(
        ExternalModelLink source,
        InferenceMemoryPlan approvedPlan,
        bool acknowledgeUnknown,
        Action<JsonElement>? progress,
        CancellationToken ct,
        string? ownerTag = null)
    {
        // Checks run in this order: gate, engine ownership, and whether the approved plan still
        // names this source id and fingerprint. Next, the files on disk are re-inspected on a
        // worker thread, then the device must still exist, and finally the plan is rebuilt.
        if (!await _gate.WaitAsync(0, ct))
            throw new InvalidOperationException("An external model operation is already active.");
        try
        {
            if (engine.IsBusyForOther(ownerTag)) throw new InvalidOperationException("Finish the active engine operation first.");
            if (approvedPlan.SourceId != source.Id || approvedPlan.SourceFingerprint != source.Fingerprint ||
                !await Task.Run(() => ExternalModelInspector.Matches(source, ct), ct))
                throw new InvalidDataException(LanguageService.Get("Models.External.SourceChanged"));
            var device = (await DevicesAsync(ct)).Devices.SingleOrDefault(d => d.Id == approvedPlan.DeviceId) ??
                         throw new InvalidOperationException(LanguageService.Get("External.Error.DeviceUnavailable"));
            var ram = SystemMemoryProbe.Read();
            // Rebuilt from the approved context size and the RAM free right now. It must pick the
            // same dtype. A fit of "insufficient" always fails, and "unknown" passes only when the
            // caller acknowledged it.
            var plan = InferenceMemoryPlan.Create(source, device, approvedPlan.ContextTokens, ram.Available);
            if (plan.Dtype != approvedPlan.Dtype ||
                plan.Fit == "insufficient" ||
                plan.Fit == "unknown" && !acknowledgeUnknown)
                throw new InvalidOperationException("Resources changed; review the execution plan again.");
            // Cleared before the job runs, so a failed or cancelled load leaves no stale session
            // behind.
            Loaded = null;
            var result = await JobAsync("external.load", new
            {
                source = new { source.Id, source.Folder, source.Files, source.Fingerprint },
                device_id = plan.DeviceId, dtype = plan.Dtype, context_tokens = plan.ContextTokens,
                approved = true
            }, progress, ct, ownerTag);
            // The engine must echo the requested source id before the result is accepted as the
            // loaded session.
            if (result.GetProperty("source_id").GetString() != source.Id)
                throw new InvalidDataException("Loaded source identity does not match.");
            Loaded = result;
            // The completion is recorded only after the identity check has passed.
            new ExternalLinkStore(paths).RecordOperation(source.Id, "load", "completed");
            return result;
        }
        finally { _gate.Release(); }
    }

    public async Task UnloadAsync(CancellationToken ct = default, string? ownerTag = null)
    {
        if (!await _gate.WaitAsync(0, ct))
            throw new InvalidOperationException("An external model operation is active.");
        try
        {
            if (engine.IsBusyForOther(ownerTag)) throw new InvalidOperationException("Finish the active engine operation first.");
            // Uses the cached session, or asks the engine when none is cached. With no session at
            // all the unload call is skipped, but Loaded is still cleared.
            var session = Loaded ?? await StatusAsync(ct);
            if (session is { } value)
                await engine.CallAsync<JsonElement>(
                    "external.unload", new { session_id = value.GetProperty("session_id").GetString() }, ct, ownerTag);
            Loaded = null;
        }
        finally { _gate.Release(); }
    }

    public async Task<JsonElement?> StatusAsync(CancellationToken ct = default)
    {
        var result = await engine.CallAsync<JsonElement>("external.status", null, ct);
        // Any non-object reply, such as null, clears Loaded; an object replaces it, which may
        // raise LoadedChanged.
        Loaded = result.ValueKind == JsonValueKind.Object ? result : null;
        return Loaded;
    }

    public async Task<JsonElement> GenerateAsync(
        ExternalModelLink source,
        string prompt,
        object? messages,
        object? options,
        Action<JsonElement> progress,
        CancellationToken ct,
        int alternatives = 12,
        string? ownerTag = null)
    {
        // Before generating, the stored link must still carry the caller's fingerprint. The
        // engine's live session must also match both the source id and the fingerprint. Passing
        // messages requires the session's chat capability.
        if (!await _gate.WaitAsync(0, ct))
            throw new InvalidOperationException("An external model operation is active.");
        try
        {
            if (engine.IsBusyForOther(ownerTag)) throw new InvalidOperationException("Finish the current engine operation first.");
            var current = new ExternalLinkStore(paths).List().SingleOrDefault(m => m.Id == source.Id);
            if (current == null || current.Fingerprint != source.Fingerprint)
                throw new InvalidDataException("The model link changed; select and load it again.");
            var loaded = await StatusAsync(ct);
            if (loaded is not { } value ||
                value.GetProperty("source_id").GetString() != source.Id ||
                !value.TryGetProperty("source_fingerprint", out var fingerprint) ||
                fingerprint.GetString() != source.Fingerprint)
                throw new InvalidOperationException("Load this model from Models before generating.");
            if (messages != null && !value.GetProperty("capabilities").GetProperty("chat").GetBoolean())
                throw new InvalidOperationException("No supported chat template; use Sample.");

            var store = new ExternalLinkStore(paths);
            // "requested" is written before the job. Exactly one outcome follows: completed,
            // cancelled (either thrown or reported through stop_reason) or failed.
            store.RecordOperation(source.Id, "generate", "requested");
            try
            {
                // A non-null messages value selects the chat method; otherwise the prompt is sent
                // as plain generation. Alternatives, 12 by default, are passed through unchanged.
                var method = messages == null ? "external.generate" : "external.chat";
                var result = await JobAsync(method, new
                {
                    session_id = value.GetProperty("session_id").GetString(), prompt, messages,
                    options, alternatives
                }, progress, ct, ownerTag);
                store.RecordOperation(source.Id, "generate",
                    result.GetProperty("stop_reason").GetString() == "cancelled" ? "cancelled" : "completed");
                return result;
            }
            catch (OperationCanceledException)
            {
                store.RecordOperation(source.Id, "generate", "cancelled");
                throw;
            }
            catch
            {
                // Any other exception is logged as failed and rethrown unchanged.
                store.RecordOperation(source.Id, "generate", "failed");
                throw;
            }
        }
        finally { _gate.Release(); }
    }

    // ------------------------------------------------------------ catalogue

    public string DownloadRoot => paths.ModelDownloads;

    public async Task<ExternalCatalogListing> CatalogAsync(CancellationToken ct)
    {
        // Creates the folder so the engine can list an empty root. A null reply becomes an empty
        // listing. This call does not take the gate.
        Directory.CreateDirectory(DownloadRoot);
        return await engine.CallAsync<ExternalCatalogListing>(
            "external.catalog_list", new { root = DownloadRoot }, ct)
               ?? new ExternalCatalogListing();
    }

    public async Task<ExternalModelLink> DownloadAsync(
        ExternalCatalogModel entry, bool licenceAccepted,
        Action<JsonElement>? progress, CancellationToken ct, string? ownerTag = null)
    {
        // Checked before the gate, so a refused licence never blocks other operations.
        if (!licenceAccepted) throw new InvalidOperationException("Accept the licence first.");
        if (!await _gate.WaitAsync(0, ct))
            throw new InvalidOperationException("An external model operation is already active.");
        try
        {
            if (engine.IsBusyForOther(ownerTag)) throw new InvalidOperationException("Finish the active engine operation first.");
            Directory.CreateDirectory(DownloadRoot);
            var result = await JobAsync("external.catalog_download", new
            {
                model_id = entry.ModelId, root = DownloadRoot, licence_accepted = true
            }, progress, ct, ownerTag);
            // Linking runs while the gate is still held. A missing folder property is passed on as
            // an empty string.
            return await LinkDownloadAsync(
                entry, result.GetProperty("folder").GetString() ?? "", ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>The fraction (0..1) a catalogue download's progress reports, from its byte counts.</summary>
    public bool TryProgress(JsonElement progress, out double fraction)
    {
        // For example, 250 downloaded of 1000 gives 0.25, and counts past the total clamp to 1. A
        // missing or non-integer field, or a total of zero or less, returns false with fraction 0.
        fraction = 0;
        if (progress.ValueKind != JsonValueKind.Object ||
            !progress.TryGetProperty("downloaded_bytes", out var done) || !done.TryGetInt64(out var bytes) ||
            !progress.TryGetProperty("total_bytes", out var total) || !total.TryGetInt64(out var all) || all <= 0)
            return false;
        fraction = Math.Clamp((double)bytes / all, 0, 1);
        return true;
    }

    /// <summary>Manifest verification and hashing are blocking CPU work; keep them off the UI.</summary>
    public Task<ExternalModelLink> LinkDownloadAsync(
        ExternalCatalogModel entry, string folder, CancellationToken ct)
        => Task.Run(() => ExternalCatalogLinker.Link(
            new ExternalLinkStore(paths), entry, DownloadRoot, folder, ct), ct);

    // ---------------------------------------------------------- job plumbing

    private Task<JsonElement> JobAsync(
        string method, object parameters, Action<JsonElement>? progress,
        CancellationToken ct, string? ownerTag = null)
        => EngineJobs.RunAsync(engine, method, parameters, progress, ct, ownerTag, "External operation failed.");
}
