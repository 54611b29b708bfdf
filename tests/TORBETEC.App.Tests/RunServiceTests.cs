using TORBETEC.App.Services;

namespace TORBETEC.App.Tests;

public class RunServiceTests
{
    [Fact]
    public async Task PretrainsAndListsTheRunsCheckpoints()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var runs = host.Get<RunService>();

        var listing = await runs.ListCheckpointsAsync(ws.Config.RunId);

        Assert.Equal([4, 2], listing!.Checkpoints.Select(c => c.Step));
        Assert.True(ws.Checkpoint.CanResume);
        Assert.Equal(ws.RunFolder, runs.PretrainRun!.OutputDirectory);
        Assert.True(File.Exists(Path.Combine(ws.RunFolder, "metrics.jsonl")));
    }
}
