/*
 * Runs vision operations as one-shot Python worker processes and lays out vision storage under the
 * app root. Most public methods wrap WorkAsync with an operation name and an anonymous request
 * that is serialised to JSON. WorkAsync puts the chosen runtime overlay on the path, runs the
 * worker and returns the cloned result object from its last output line, which callers read as a
 * path, a caption or a typed summary. Catalogue listing and model downloads go through the engine
 * instead. Plan methods return an element that the matching run method sends back unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TORBETEC.Bootstrap.Gpu;
using TORBETEC.Bootstrap.Provisioning;
using TORBETEC.Core;
using TORBETEC.Core.Json;
using TORBETEC.Core.Models;
using TORBETEC.Core.Vision;
using TORBETEC.Engine.Client;

namespace TORBETEC.App.Services;

/// <summary>
/// Vision storage, runtimes and the vision worker. The worker runs once per operation in the
/// training environment's Python with a vision runtime overlay on its path; it writes one JSON
/// object per output line: <c>{"progress":…}</c> while working, then <c>{"result":…}</c>, or
/// <c>{"error":{"code","message"}}</c> and a failing exit code. The catalogue is the engine's
/// (<c>vision.catalog_list</c>, <c>vision.catalog_download</c>).
/// </summary>
public sealed class VisionService
{
    /// <summary>
    /// Python source for -c: it imports the engine's vision entry point and exits with what main
    /// returns, so the worker's status becomes the process exit code; main sees sys.argv as "-c",
    /// the operation name, then the request JSON.
    /// </summary>
    private const string WorkerEntry =
        "import sys; from torbetec_engine.methods.vision import main; sys.exit(main(sys.argv))";

    private readonly AppPaths _paths;
    private readonly EngineService _engine;

    public VisionService(AppPaths paths, EngineService engine)
    {
        _paths = paths;
        _engine = engine;
    }

    private string Root => Path.Combine(_paths.Root, "vision");
    private string ShapesRoot => Path.Combine(Root, "shapes");
    private string GenerationRecordings => Path.Combine(Root, "recordings");

    /// <summary>Downloaded catalogue models, one folder each.</summary>
    public string ModelsRoot => Path.Combine(Root, "models");

    /// <summary>Downloaded captioner checkpoints and caption data sets.</summary>
    public string CaptionsRoot => Path.Combine(Root, "captioners");

    public IReadOnlyList<VisionCatalogModel> Catalog { get; private set; } = [];
    public long? CatalogFreeBytes { get; private set; }

    /// <summary>The vision worker runs in the provisioned training environment.</summary>
    public bool HasPython => _engine.TrainingPython() is not null;
    public bool HasTrainingRuntime => RuntimeReady(VisionRuntimeProfile.Training);
    public bool HasGenerationRuntime => RuntimeReady(VisionRuntimeProfile.Generation);

    /// <summary>
    /// The folder name is the lower-cased enum name, so Generation installs into
    /// vision/runtime/generation and each profile keeps its own overlay.
    /// </summary>
    private string RuntimeFolder(VisionRuntimeProfile profile) =>
        Path.Combine(Root, "runtime", profile.ToString().ToLowerInvariant());

    /// <summary>
    /// False when the engine root cannot be found; otherwise VisionRuntimeLock.Ready judges the
    /// profile's folder.
    /// </summary>
    private bool RuntimeReady(VisionRuntimeProfile profile) =>
        EngineLocator.FindEngineRoot() is { } root && VisionRuntimeLock.Ready(root, RuntimeFolder(profile), profile);

    /// <summary>
    /// Creates the models folder first so the engine always lists an existing root. A null reply
    /// gives an empty catalogue and no free-space figure; an exception from the call leaves both
    /// properties as they were.
    /// </summary>
    public async Task RefreshCatalogAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(ModelsRoot);
        var listing = await _engine.CallAsync<VisionCatalogListing>("vision.catalog_list", new { root = ModelsRoot }, ct);
        Catalog = listing?.Models ?? [];
        CatalogFreeBytes = listing?.FreeBytes;
    }

    public bool IsReady(VisionCatalogModel model) => model.Downloaded && HasGenerationRuntime;

    /// <summary>The processor, then every NVIDIA adapter NVML reports.</summary>
    public IReadOnlyList<VisionDevice> Devices() =>
    [
        new VisionDevice("cpu", "CPU", false, null, null),
        .. NvmlProbe.Probe().Devices.Select(gpu => new VisionDevice("cuda:" + gpu.Index, gpu.Name, true,
            null, gpu.TotalMemoryBytes)),
    ];

    // Listings, newest first.

    /// <summary>Checkpoints of the image models trained here; <paramref name="latestOnly"/> keeps one per run.</summary>
    public IEnumerable<string> TrainingCheckpoints(bool latestOnly)
    {
        // Depth 1 reaches runs/<run>/step-*.pt. Newest sorts newest first and GroupBy keeps source
        // order inside each group, so First is each run's newest checkpoint: runs a (step-100,
        // step-200) and b (step-50), with b's file newest, give b/step-50 then a/step-200.
        var all = Newest(Path.Combine(ShapesRoot, "runs"), "step-*.pt", 1);
        return latestOnly ? all.GroupBy(Path.GetDirectoryName).Select(run => run.First()) : all;
    }

    public IEnumerable<string> ShapesCheckpoints() => TrainingCheckpoints(false);

    /// <summary>Generation recordings of the Vision screen.</summary>
    public IEnumerable<string> Recordings() => Newest(GenerationRecordings, "*.json", 0);

    /// <summary>The sample recordings training runs write at each checkpoint.</summary>
    public IEnumerable<string> TrainingRecordings() => Newest(Path.Combine(ShapesRoot, "runs"), "*.json", 2)
        .Where(path => Path.GetFileName(Path.GetDirectoryName(path)) == "samples");

    /// <summary>
    /// Depth 1 searches only the subfolders of shapes/recordings, so files lying directly in that
    /// folder are not listed.
    /// </summary>
    public IEnumerable<string> ShapesRecordings() => Newest(Path.Combine(ShapesRoot, "recordings"), "*.json", 1);

    /// <summary>True for a recording file inside vision storage.</summary>
    public bool OwnsRecording(string path)
    {
        // GetFullPath resolves parts such as "..", so a path that climbs out of vision storage
        // fails the prefix test; the appended separator stops a sibling folder whose name starts
        // with "vision" from matching, and case is ignored.
        var full = Path.GetFullPath(path);
        return full.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            && full.StartsWith(Path.GetFullPath(Root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The name is the UTC time as yyyyMMdd-HHmmss, a hyphen, the first six hex digits of a new
    /// GUID and .json, so two recordings started in the same second still differ.
    /// </summary>
    public string NewRecordingPath() => Path.Combine(GenerationRecordings,
        DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6] + ".json");

    private static IEnumerable<string> Newest(string folder, string pattern, int depth)
    {
        if (!Directory.Exists(folder)) return [];
        IEnumerable<string> folders = [folder];
        for (var level = 0; level < depth; level++)
            folders = folders.SelectMany(Directory.EnumerateDirectories);
        return folders.SelectMany(f => Directory.EnumerateFiles(f, pattern))
            .OrderByDescending(File.GetLastWriteTimeUtc).ToArray();
    }

    // Downloads and runtimes.

    public async Task DownloadModelAsync(VisionCatalogModel model, bool licence, bool safety, string? ownerTag,
        Action<JsonElement> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(ModelsRoot);
        await EngineJobs.RunAsync(_engine, "vision.catalog_download", new
        {
            model_id = model.ModelId,
            root = ModelsRoot,
            licence_accepted = licence,
            safety_notice = safety,
        }, progress, ct, ownerTag, "The model download failed.");
        // Relists after the download so Catalog carries the model's new Downloaded state, which
        // IsReady and the page read.
        await RefreshCatalogAsync(ct);
    }

    /// <summary>Installs a vision runtime overlay from the engine's lock and writes its receipt.</summary>
    public async Task InstallRuntimeAsync(IProgress<string>? progress, CancellationToken ct,
        VisionRuntimeProfile profile = VisionRuntimeProfile.Training)
    {
        var python = _engine.TrainingPython()
            ?? throw new InvalidOperationException("The training environment is needed first.");
        var root = EngineLocator.FindEngineRoot()
            ?? throw new InvalidOperationException("The engine folder (torbetec_engine) was not found beside the app.");
        var requirements = VisionRuntimeLock.Load(root, profile);
        var target = RuntimeFolder(profile);
        Directory.CreateDirectory(target);
        // Receipts are invalidated before installing and a new one is written only after uv
        // succeeds, so a failed or cancelled install leaves the folder without a receipt.
        VisionRuntimeLock.InvalidateReceipts(target);
        var uv = await UvTool.EnsureAsync(_paths, null, line => progress?.Report(line), ct);
        // uv installs the locked requirements into the target for the training Python, working in
        // the engine root with the private runtime's variables and a thirty-minute limit; failure
        // throws VisionWorkerException with the runner's diagnostic.
        var result = await ProcessRunner.RunAsync(uv.ExecutablePath,
            VisionRuntimeLock.InstallArguments(requirements, target, python), root, PrivateRuntime.Variables(_paths),
            line => progress?.Report(line), TimeSpan.FromMinutes(30), ct);
        if (!result.Ok) throw new VisionWorkerException(result.Diagnostic());
        await VisionRuntimeLock.WriteReceiptAsync(requirements, target, profile, ct);
    }

    // Catalogue and own-model generation (plans carry plan_sha256; the worker checks it).

    public Task<JsonElement> PlanGenerationAsync(VisionCatalogModel model, string deviceId, string prompt, int seed,
        int steps, int width, int height, int latentChannels, double guidance, string outPath, CancellationToken ct) =>
        WorkAsync("catalog-plan", new
        {
            model, folder = model.Folder, device = deviceId, prompt, seed, steps, width, height,
            latent_channels = latentChannels, guidance, recording = outPath,
        }, null, ct, VisionRuntimeProfile.Generation);

    /// <summary>
    /// Own checkpoints are planned at temperature 1.0 and the fixed
    /// VisionRunCoordinator.OwnModelSize on the default training overlay, while catalogue plans use
    /// the generation overlay.
    /// </summary>
    public Task<JsonElement> PlanOwnGenerationAsync(string checkpoint, string prompt, int seed, string outPath,
        CancellationToken ct) =>
        WorkAsync("generate-plan", new
        {
            checkpoint, prompt, seed, temperature = 1.0, size = VisionRunCoordinator.OwnModelSize, recording = outPath,
        }, null, ct);

    public async Task<string> GenerateAsync(JsonElement plan, IProgress<string> progress, CancellationToken ct) =>
        ResultPath((await WorkAsync("catalog-run", new { plan }, progress, ct, VisionRuntimeProfile.Generation)));

    public async Task<string> GenerateOwnAsync(JsonElement plan, CancellationToken ct) =>
        ResultPath(await WorkAsync("shapes-run", new { plan }, null, ct));

    // Shapes.

    /// <summary>The newest shapes material, or where the default one is created.</summary>
    public string ShapesMaterial
    {
        get
        {
            // The most recently written palette-shapes-*.zip wins; with none present the default
            // palette-shapes-512.zip path is returned even though that file may not exist yet.
            var folder = Path.Combine(ShapesRoot, "material");
            return Newest(folder, "palette-shapes-*.zip", 0).FirstOrDefault()
                ?? Path.Combine(folder, "palette-shapes-512.zip");
        }
    }

    public Task<JsonElement> InspectShapesAsync(string path, CancellationToken ct) =>
        WorkAsync("shapes-inspect", new { path }, null, ct);

    public async Task<string> CreateShapesAsync(int count, CancellationToken ct) =>
        ResultPath(await WorkAsync("shapes-create", new { root = ShapesRoot, count }, null, ct));

    /// <summary>The words the shapes model reads from a caption, as the worker splits them.</summary>
    public string ShapesTokens(string caption) =>
        string.Join(" · ", Regex.Matches(caption.ToLowerInvariant(), @"\w+").Select(match => match.Value));

    /// <summary>
    /// Maps the screen's arguments onto the worker's wire names such as batch_size, learning_rate,
    /// checkpoint_every and sample_prompt; resume stays null unless the caller passes one.
    /// </summary>
    public Task<JsonElement> PlanShapesTrainingAsync(string dataset, int size, string lesson, string deviceId, int seed,
        int steps, int batch, double rate, int interval, string prompt, CancellationToken ct, string? resume = null) =>
        WorkAsync("shapes-plan", new
        {
            root = ShapesRoot, dataset, size, lesson, device = deviceId, seed, steps, batch_size = batch,
            learning_rate = rate, checkpoint_every = interval, sample_prompt = prompt, resume,
        }, null, ct);

    public Task<JsonElement> PlanShapesGenerationAsync(string checkpoint, string caption, string deviceId, int seed,
        double temperature, CancellationToken ct, string? dataset = null, string? sceneId = null, int? imageSize = null) =>
        WorkAsync("generate-plan", new
        {
            root = ShapesRoot, checkpoint, prompt = caption, device = deviceId, seed, temperature, size = imageSize,
            dataset, scene = sceneId,
        }, null, ct);

    /// <summary>Runs a training or generation plan; the run folder or the recording.</summary>
    public async Task<string> RunShapesAsync(JsonElement plan, IProgress<string> progress, CancellationToken ct) =>
        ResultPath(await WorkAsync("shapes-run", new { plan }, progress, ct));

    // Captions.

    /// <summary>A caption computed from the picture's shapes and colours.</summary>
    public async Task<string> CaptionAsync(string imagePath, string language, CancellationToken ct) =>
        (await WorkAsync("caption", new { image = imagePath, language }, null, ct, VisionRuntimeProfile.Captions))
        .GetProperty("caption").GetString() ?? "";

    /// <summary>Trains the captioner arms on captioned pictures; each progress line carries one arm's validation loss.</summary>
    public async Task<CaptionRunSummary> TrainCaptionerAsync(IReadOnlyList<(string Path, string Caption)> images,
        int steps, int seed, IProgress<string> progress, CancellationToken ct) =>
        (await WorkAsync("caption-train", new
        {
            images = images.Select(image => new { path = image.Path, caption = image.Caption }).ToArray(), steps, seed,
        }, progress, ct, VisionRuntimeProfile.Captions)).Deserialize<CaptionRunSummary>(TorbetecJson.Wire)!;

    /// <summary>
    /// free_bytes is read from the raw result, and only a JSON number counts, so a missing or
    /// non-numeric value gives null.
    /// </summary>
    public async Task<(CaptionCatalogListing Listing, long? FreeBytes)> CaptionCatalogAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(CaptionsRoot);
        var result = await WorkAsync("caption-catalog", new { root = CaptionsRoot }, null, ct, VisionRuntimeProfile.Captions);
        return (result.Deserialize<CaptionCatalogListing>(TorbetecJson.Wire)!,
            result.TryGetProperty("free_bytes", out var free) && free.ValueKind == JsonValueKind.Number ? free.GetInt64() : null);
    }

    public async Task DownloadCaptionerAsync(CaptionCatalogEntry entry, IProgress<string> progress, CancellationToken ct) =>
        await WorkAsync("caption-download", new { root = CaptionsRoot, entry_id = entry.EntryId }, progress, ct,
            VisionRuntimeProfile.Captions);

    private static string ResultPath(JsonElement result) => result.GetProperty("path").GetString()!;

    /// <summary>Runs one worker operation; every output line goes to <paramref name="progress"/>.</summary>
    private async Task<JsonElement> WorkAsync(string operation, object request, IProgress<string>? progress,
        CancellationToken ct, VisionRuntimeProfile profile = VisionRuntimeProfile.Training)
    {
        var python = _engine.TrainingPython()
            ?? throw new InvalidOperationException("The training environment is needed first.");
        var root = EngineLocator.FindEngineRoot()
            ?? throw new InvalidOperationException("The engine folder (torbetec_engine) was not found beside the app.");
        // Copies the private runtime variables, then puts the profile's overlay ahead of the
        // engine root on PYTHONPATH so overlay packages are imported before any of the same name
        // under the root; PYTHONIOENCODING makes the worker write UTF-8.
        var environment = new Dictionary<string, string>(PrivateRuntime.Variables(_paths))
        {
            ["PYTHONPATH"] = RuntimeFolder(profile) + Path.PathSeparator + root,
            ["PYTHONIOENCODING"] = "utf-8",
        };
        // The request is serialised with the wire options, the engine root is the working
        // directory, every output line goes to progress, and null is passed where
        // InstallRuntimeAsync passes its time limit.
        var result = await ProcessRunner.RunAsync(python,
            ["-c", WorkerEntry, operation, JsonSerializer.Serialize(request, TorbetecJson.Wire)], root, environment,
            line => progress?.Report(line), null, ct);
        // Both streams go into the exception, so an error line written to standard output reaches
        // the log with the standard error text.
        if (!result.Ok) throw new VisionWorkerException(result.StandardOutput + "\n" + result.StandardError);
        // Only the last non-empty trimmed line is parsed; earlier progress lines reach the caller
        // only through the progress sink, and no output at all throws with the runner's
        // diagnostic.
        var last = result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault() ?? throw new VisionWorkerException(result.Diagnostic());
        using var document = JsonDocument.Parse(last);
        // Clone copies the element out of the document, which is disposed when the method returns;
        // a last line without result throws KeyNotFoundException.
        return document.RootElement.GetProperty("result").Clone();
    }
}

/// <summary>The one or two runs the Explorer's vision page records at once.</summary>
public sealed class VisionCoordinatorRequest(params VisionRunRequest[] requests)
    : System.Collections.ObjectModel.ReadOnlyCollection<VisionRunRequest>(requests);
