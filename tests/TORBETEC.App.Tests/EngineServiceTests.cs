/*
 * Checks that the first EngineJobs.RunAsync call starts the engine, that the three-step demo job
 * reports progress at least once, and that its result is a JSON object.
 */
using System.Text.Json;
using TORBETEC.App.Services;

namespace TORBETEC.App.Tests;

public class EngineServiceTests
{
    [Fact]
    public async Task StartsTheEngineOnFirstUseAndRunsAJob()
    {
        await using var host = new AppHost();
        var engine = host.Get<EngineService>();

        var progress = 0;
        var result = await EngineJobs.RunAsync(engine, "job.demo", new { steps = 3, step_seconds = 0.01 },
            _ => progress++, CancellationToken.None, "settings", "demo failed");

        Assert.Equal(TORBETEC.Engine.Client.EngineState.Ready, engine.Status.State);
        Assert.Equal(JsonValueKind.Object, result.ValueKind);
        Assert.True(progress > 0);
    }
}
