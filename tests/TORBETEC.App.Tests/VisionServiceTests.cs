/*
 * Drives VisionService and VisionRunCoordinator end to end. The tests provision the Python
 * environment and runtimes, make shapes material, then plan and train on it. They also generate
 * from the trained model, download a catalogue model, caption a picture, and refuse changed plans
 * or incomplete requests. Lock files are written into the engine folder only when absent and
 * deleted on Dispose, so existing locks are left alone. Tests that train, generate or caption call
 * ReadyAsync first.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using TORBETEC.App.Services;
using TORBETEC.Bootstrap.Provisioning;
using TORBETEC.Core.Vision;
using TORBETEC.Engine.Client;

namespace TORBETEC.App.Tests;

public sealed class VisionServiceTests : IDisposable
{
    /// <summary>
    /// Found once for the class; the null-forgiving operator assumes an engine folder is found.
    /// </summary>
    private static readonly string EngineRoot = EngineLocator.FindEngineRoot()!;
    /// <summary>
    /// The lock files this instance created, so Dispose removes only those.
    /// </summary>
    private readonly List<string> _written = [];

    [Fact]
    public async Task CreatesShapesMaterialAndTrainsOnIt()
    {
        await using var host = new AppHost();
        var vision = await ReadyAsync(host);

        var run = await TrainAsync(vision);

        Assert.True(File.Exists(Path.Combine(run, "summary.json")));
        // Two training steps leave one checkpoint, step-2.pt, and one recording with the same
        // stem.
        Assert.Equal(Path.Combine(run, "step-2.pt"), Assert.Single(vision.ShapesCheckpoints()));
        Assert.Equal("step-2.json", Path.GetFileName(Assert.Single(vision.TrainingRecordings())));
    }

    [Fact]
    public async Task GeneratesAPictureFromACaptionWithAModelTrainedHere()
    {
        await using var host = new AppHost();
        var vision = await ReadyAsync(host);
        var checkpoint = Path.Combine(await TrainAsync(vision), "step-2.pt");
        // No catalogue model: the request names the trained checkpoint and the own-model size.
        var request = new VisionRunRequest(null!, checkpoint, "shapes", vision.Devices()[0], "red circle top left", 3, 1, 0,
            VisionRunCoordinator.OwnModelSize);

        // The confirm callback always agrees, so the run goes ahead.
        var files = await host.Get<VisionRunCoordinator>().RunAsync([request], _ => Task.FromResult(true), null,
            CancellationToken.None);

        using var recording = JsonDocument.Parse(File.ReadAllText(Assert.Single(files!)));
        // The caption is split into one token per word.
        Assert.Equal(["red", "circle", "top", "left"], recording.RootElement.GetProperty("tokens").EnumerateArray()
            .Select(t => t.GetString()));
        Assert.StartsWith("data:image/png;base64,", recording.RootElement.GetProperty("final_image").GetString());
        Assert.Equal(files![0], Assert.Single(vision.Recordings()));
    }

    [Fact]
    public async Task DownloadsACatalogueModelInstallsItsRuntimeAndPaintsAPrompt()
    {
        await using var host = new AppHost();
        var vision = await ReadyAsync(host);
        // The generation lock must exist before the generation runtime install below.
        Lock(VisionRuntimeLock.FileName(VisionRuntimeProfile.Generation), "diffusers==0.35.1");
        await vision.RefreshCatalogAsync(CancellationToken.None);
        // The catalogue holds a single model, which is downloaded before its runtime is installed.
        await vision.DownloadModelAsync(Assert.Single(vision.Catalog), true, true, null, _ => { }, CancellationToken.None);
        await vision.InstallRuntimeAsync(null, CancellationToken.None, VisionRuntimeProfile.Generation);
        var model = Assert.Single(vision.Catalog);
        // The last argument, 64, is the picture size checked in the PNG header below.
        var request = new VisionRunRequest(model, "", model.Name, vision.Devices()[0], "red circle top left", 3, 20, 7.5, 64);

        var files = await host.Get<VisionRunCoordinator>().RunAsync([request], _ => Task.FromResult(true), null,
            CancellationToken.None);

        Assert.True(model.Downloaded && vision.IsReady(model));
        using var recording = JsonDocument.Parse(File.ReadAllText(Assert.Single(files!)));
        // Strips the data URL prefix before decoding the base64 PNG.
        var png = Convert.FromBase64String(recording.RootElement.GetProperty("final_image").GetString()!
            ["data:image/png;base64,".Length..]);
        // The PNG header's width and height: the size asked for.
        Assert.Equal([0, 0, 0, 64, 0, 0, 0, 64], png[16..24]);
        Assert.Equal(["red", "circle", "top", "left"], recording.RootElement.GetProperty("known_tokens").EnumerateArray()
            .Select(t => t.GetString()));
    }

    [Fact]
    public async Task CaptionsAPickedPictureFromItsShapesAndColours()
    {
        await using var host = new AppHost();
        var vision = await ReadyAsync(host);
        var material = await vision.CreateShapesAsync(1, CancellationToken.None);
        var picture = Path.Combine(host.Root, "picked.png");
        // Takes the first picture from the zip's 128 folder to caption.
        using (var zip = ZipFile.OpenRead(material)) zip.GetEntry("128/s00000.png")!.ExtractToFile(picture);
        var scene = (await vision.InspectShapesAsync(material, CancellationToken.None)).GetProperty("scenes")[0];

        var caption = await vision.CaptionAsync(picture, "en", CancellationToken.None);

        // The first scene holds one shape, which the captioner names as the material does.
        Assert.Equal(scene.GetProperty("captions").GetProperty("en")[0].GetString(), caption);
    }

    [Fact]
    public async Task RefusesATrainingPlanChangedAfterItWasPlanned()
    {
        await using var host = new AppHost();
        var vision = await ReadyAsync(host);
        var material = await vision.CreateShapesAsync(4, CancellationToken.None);
        var plan = JsonNode.Parse((await PlanAsync(vision, material)).GetRawText())!;
        // Changing the step count after planning must make the run refuse the plan.
        plan["steps"] = 5000;

        var refused = await Assert.ThrowsAsync<VisionWorkerException>(() => vision.RunShapesAsync(
            JsonSerializer.SerializeToElement(plan), new Progress<string>(), CancellationToken.None));

        Assert.Equal("VISION_PLAN_CHANGED", refused.Code);
        // The refused run writes no checkpoint.
        Assert.Empty(vision.ShapesCheckpoints());
    }

    [Theory]
    [InlineData("", 1, "x.pt")]
    [InlineData("red circle", -1, "x.pt")]
    [InlineData("red circle", 1, "")]
    public async Task RefusesAnIncompleteRunRequestBeforePlanning(string prompt, int seed, string checkpoint)
    {
        await using var host = new AppHost();
        var request = new VisionRunRequest(null!, checkpoint, "shapes", host.Get<VisionService>().Devices()[0], prompt,
            seed, 1, 0, VisionRunCoordinator.OwnModelSize);

        // Each case has one fault: an empty prompt, a negative seed or no checkpoint. The confirm
        // callback throws, so reaching it would fail the test with a different exception.
        await Assert.ThrowsAsync<ArgumentException>(() => host.Get<VisionRunCoordinator>().RunAsync([request],
            _ => throw new InvalidOperationException("asked to confirm"), null, CancellationToken.None));
    }

    /// <summary>
    /// Where a user stands before the Shapes page lets them work: the first-run environment
    /// provisioned through SetupService, then the training runtime installed through VisionService,
    /// both by the uv stand-in from locks the engine folder holds (the stand-in engine ships none).
    /// </summary>
    private async Task<VisionService> ReadyAsync(AppHost host)
    {
        // Puts uv where the app's paths expect it before provisioning.
        AppHost.SeedUv(host.Get<TORBETEC.Core.AppPaths>());
        Lock("requirements.lock", "torch==2.9.0+cu128");
        Lock(VisionRuntimeLock.FileName(VisionRuntimeProfile.Training), "safetensors==0.6.2");
        var provisioned = await host.Get<SetupService>().ProvisionAsync(false, true);
        Assert.True(provisioned.Success, provisioned.Error + "\n" + provisioned.Detail);
        var vision = host.Get<VisionService>();
        // The base environment alone does not count as having the training runtime.
        Assert.False(vision.HasTrainingRuntime);

        await vision.InstallRuntimeAsync(null, CancellationToken.None);

        Assert.True(vision.HasPython && vision.HasTrainingRuntime);
        return vision;
    }

    /// <summary>
    /// One fixed CPU plan, shared by TrainAsync and the plan refusal test.
    /// </summary>
    private static Task<JsonElement> PlanAsync(VisionService vision, string material) =>
        vision.PlanShapesTrainingAsync(material, 64, "all", "cpu", 1, 2, 2, 0.1, 2, "red circle", CancellationToken.None);

    /// <summary>Eight scenes, two steps; the run folder.</summary>
    private static async Task<string> TrainAsync(VisionService vision)
    {
        // Creating material also records it as ShapesMaterial.
        var material = await vision.CreateShapesAsync(8, CancellationToken.None);
        Assert.Equal(material, vision.ShapesMaterial);
        return await vision.RunShapesAsync(await PlanAsync(vision, material), new Progress<string>(), CancellationToken.None);
    }

    private void Lock(string name, string pin)
    {
        var path = Path.Combine(EngineRoot, name);
        if (File.Exists(path)) return;
        // Writes a one-package lock in the pin-and-sha256-hash layout, with the hash on a
        // backslash-continued line.
        File.WriteAllText(path, pin + " \\\n    --hash=sha256:" + new string('0', 64) + "\n");
        _written.Add(path);
    }

    public void Dispose()
    {
        foreach (var path in _written) File.Delete(path);
    }
}
