/*
 * Drives external models through the engine: listing devices, loading, unloading, generating, and
 * listing and downloading catalogue models. Load, unload, generate and download share one
 * non-waiting gate, so only one of them runs at a time and a second caller fails at once instead
 * of queuing; each also refuses while the engine is busy for another owner. Before loading or
 * generating it rechecks that the source, plan and live session still match, and Loaded caches the
 * engine's latest session status between calls.
 */
using System.Text.Json;
using TORBETEC.Bootstrap.Gpu;
using TORBETEC.Core;
using TORBETEC.Core.Models;

namespace TORBETEC.App.Services;

public sealed class ExternalModelService(EngineService engine, AppPaths paths)
{
    /// <summary>
    /// Capacity one; callers use WaitAsync(0), which returns false at once when held, so contention
    /// becomes an exception rather than a wait.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Last session status from a load or status query, null when nothing is known to be loaded;
    /// StatusAsync overwrites it on every call.
    /// </summary>
    public JsonElement? Loaded { get; private set; }

    public async Task<ExternalDeviceReply> DevicesAsync(CancellationToken ct)
    {
        ExternalDeviceReply reply = await engine.CallAsync<ExternalDeviceReply>("external.devices", null, ct)
            ?? throw new InvalidOperationException(Localisation.LanguageService.Get("External.Error.NoDeviceInfo"));
        if (!reply.BackendAvailable)
        {
            throw new InvalidOperationException(Localisation.LanguageService.Get("External.Error.AdapterUnavailable"));
        }
        SystemMemory memory = SystemMemoryProbe.Read();
        // GPU entries keep the engine's memory figures; every other device gets the total and
        // available memory read on this machine.
        reply = reply with
        {
            Devices = [.. reply.Devices.Select(device => device.IsGpu
                ? device
                : device with { TotalBytes = memory.Total, AvailableBytes = memory.Available })]
        };
        return reply;
    }

    public async Task<JsonElement> LoadAsync(
        ExternalModelLink source, InferenceMemoryPlan approvedPlan, bool acknowledgeUnknown,
        Action<JsonElement>? progress, CancellationToken ct, string? ownerTag = null)
    {
        // The release in finally is reached only after this wait has succeeded.
        if (!await _gate.WaitAsync(0, ct)) throw new InvalidOperationException("An external model operation is already active.");
        try
        {
            if (engine.IsBusyForOther(ownerTag)) throw new InvalidOperationException("Finish the active engine operation first.");
            // The plan must have been made for this exact source id and fingerprint; only when
            // both match are the files reinspected, off the calling thread.
            bool unchanged = approvedPlan.SourceId == source.Id && approvedPlan.SourceFingerprint == source.Fingerprint;
            if (unchanged)
            {
                unchanged = await Task.Run(() => ExternalModelInspector.Matches(source, ct), ct);
            }
            if (!unchanged) throw new InvalidDataException(Localisation.LanguageService.Get("Models.External.SourceChanged"));
            // Devices are queried again rather than taken from the plan, so a device that has gone
            // fails here; SingleOrDefault also throws if two devices share the id.
            InferenceDevice device = (await DevicesAsync(ct)).Devices
                .SingleOrDefault(d => d.Id == approvedPlan.DeviceId)
                ?? throw new InvalidOperationException(Localisation.LanguageService.Get("External.Error.DeviceUnavailable"));
            // The plan is rebuilt with current free memory. If memory has dropped so the new plan
            // reads insufficient, or it picks a different dtype, the load stops; an unknown fit
            // passes only when the caller acknowledged it.
            InferenceMemoryPlan plan = InferenceMemoryPlan.Create(source, device, approvedPlan.ContextTokens,
                SystemMemoryProbe.Read().Available);
            if (plan.Dtype != approvedPlan.Dtype || plan.Fit == "insufficient" || (plan.Fit == "unknown" && !acknowledgeUnknown))
            {
                throw new InvalidOperationException("Resources changed; review the execution plan again.");
            }
            // Cleared before the job so a failed or cancelled load does not leave the previous
            // session cached.
            Loaded = null;
            JsonElement result = await JobAsync("external.load", new
                {
                    source = new
                    {
                        id = source.Id,
                        folder = source.Folder,
                        files = source.Files,
                        fingerprint = source.Fingerprint
                    },
                    device_id = plan.DeviceId,
                    dtype = plan.Dtype,
                    context_tokens = plan.ContextTokens,
                    local_files_only = true
                }, progress, ct, ownerTag);
            // A mismatched id throws before Loaded is set or the operation is recorded.
            if (result.GetProperty("source_id").GetString() != source.Id)
            {
                throw new InvalidDataException("Loaded source identity does not match.");
            }
            Loaded = result;
            new ExternalLinkStore(paths).RecordOperation(source.Id, "load", "completed");
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task UnloadAsync(CancellationToken ct, string? ownerTag = null)
    {
        if (!await _gate.WaitAsync(0, ct)) throw new InvalidOperationException("An external model operation is active.");
        try
        {
            if (engine.IsBusyForOther(ownerTag)) throw new InvalidOperationException("Finish the active engine operation first.");
            // Uses the cached session if present, else asks the engine; with nothing loaded no
            // unload call is made, and Loaded ends null either way.
            JsonElement? status = Loaded ?? await StatusAsync(ct);
            if (status is { } loaded)
            {
                await engine.CallAsync<JsonElement>("external.unload", new
                {
                    session_id = loaded.GetProperty("session_id").GetString()
                }, ct, ownerTag);
            }
            Loaded = null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<JsonElement?> StatusAsync(CancellationToken ct)
    {
        JsonElement status = await engine.CallAsync<JsonElement>("external.status", null, ct);
        Loaded = status.ValueKind == JsonValueKind.Object ? status : null;
        return Loaded;
    }

    public async Task<JsonElement> GenerateAsync(
        ExternalModelLink source, string? prompt, object? messages, object options, Action<JsonElement>? progress,
        CancellationToken ct, int alternatives = 12, string? ownerTag = null)
    {
        if (!await _gate.WaitAsync(0, ct)) throw new InvalidOperationException("An external model operation is active.");
        try
        {
            if (engine.IsBusyForOther(ownerTag)) throw new InvalidOperationException("Finish the current engine operation first.");
            // The stored link is reread so a link removed or refingerprinted since selection is
            // rejected before any engine call.
            ExternalModelLink? current = new ExternalLinkStore(paths).List().SingleOrDefault(m => m.Id == source.Id);
            if (current is null || current.Fingerprint != source.Fingerprint)
            {
                throw new InvalidDataException("The model link changed; select and load it again.");
            }
            // Refreshes Loaded. The live session must match this source id and fingerprint; a
            // missing source_fingerprint field counts as a mismatch.
            JsonElement? status = await StatusAsync(ct);
            if (status is not { } loaded || loaded.GetProperty("source_id").GetString() != source.Id
                || !loaded.TryGetProperty("source_fingerprint", out JsonElement sourceFingerprint)
                || sourceFingerprint.GetString() != source.Fingerprint)
            {
                throw new InvalidOperationException("Load this model from Models before generating.");
            }
            // Passing messages selects chat, which needs the loaded model's chat capability;
            // prompt-only calls skip this check.
            if (messages is not null && !loaded.GetProperty("capabilities").GetProperty("chat").GetBoolean())
            {
                throw new InvalidOperationException("No supported chat template; use Sample.");
            }
            ExternalLinkStore store = new(paths);
            // Logged before the job so every attempt leaves a record; the handlers below log its
            // outcome and rethrow.
            store.RecordOperation(source.Id, "generate", "requested");
            try
            {
                string method = messages is null ? "external.generate" : "external.chat";
                JsonElement result = await JobAsync(method, new
                    {
                        session_id = loaded.GetProperty("session_id").GetString(),
                        prompt,
                        messages,
                        options,
                        alternatives
                    }, progress, ct, ownerTag);
                // A job that returns with stop_reason cancelled is logged as cancelled even though
                // nothing was thrown.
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
                store.RecordOperation(source.Id, "generate", "failed");
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public string DownloadRoot => paths.ModelDownloads;

    public async Task<ExternalCatalogListing> CatalogAsync(CancellationToken ct)
    {
        // The root is created before the engine is asked; a null reply becomes an empty listing.
        Directory.CreateDirectory(DownloadRoot);
        return await engine.CallAsync<ExternalCatalogListing>("external.catalog_list", new { root = DownloadRoot }, ct)
            ?? new ExternalCatalogListing();
    }

    public async Task<ExternalModelLink> DownloadAsync(
        ExternalCatalogModel entry, bool licenceAccepted, Action<JsonElement>? progress, CancellationToken ct, string? ownerTag = null)
    {
        // Checked before the gate, so a declined licence never blocks other operations.
        if (!licenceAccepted) throw new InvalidOperationException("Accept the licence first.");
        if (!await _gate.WaitAsync(0, ct)) throw new InvalidOperationException("An external model operation is already active.");
        try
        {
            if (engine.IsBusyForOther(ownerTag)) throw new InvalidOperationException("Finish the active engine operation first.");
            Directory.CreateDirectory(DownloadRoot);
            JsonElement download = await JobAsync("external.catalog_download", new
                {
                    model_id = entry.ModelId,
                    root = DownloadRoot,
                    resume = true
                }, progress, ct, ownerTag);
            // A missing folder string becomes empty and is handed to the linker as is.
            string folder = download.GetProperty("folder").GetString() ?? "";
            return await LinkDownloadAsync(entry, folder, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Takes no gate and makes no engine-busy check; the linking runs on a pool thread.
    /// </summary>
    public Task<ExternalModelLink> LinkDownloadAsync(ExternalCatalogModel entry, string folder, CancellationToken ct)
    {
        return Task.Run(() => ExternalCatalogLinker.Link(
            new ExternalLinkStore(paths), entry, DownloadRoot, folder, ct), ct);
    }

    private Task<JsonElement> JobAsync(string method, object? parameters, Action<JsonElement>? progress,
        CancellationToken ct, string? ownerTag = null)
    {
        return EngineJobs.RunAsync(engine, method, parameters, progress, ct, ownerTag, "External operation failed.");
    }
}
