/*
 * Checks that OnboardingService works out the course steps from local state: which Learn articles
 * are marked read and what the data page draft holds. RefreshAsync returns a plan and raises
 * PlanChanged with that same instance. The plan marks each step done or not, and Next names the
 * step to do next.
 */
using TORBETEC.App.Services;
using TORBETEC.Core;
using TORBETEC.Core.Settings;

namespace TORBETEC.App.Tests;

public class OnboardingServiceTests
{
    [Fact]
    public async Task ReadsTheCourseStepsFromWhatExists()
    {
        await using var host = new AppHost();
        var onboarding = host.Get<OnboardingService>();
        var learn = host.Get<LearnService>();
        // On a fresh host nothing is read, so read is the next step.
        Assert.Equal("read", (await onboarding.RefreshAsync()).Next!.Id);

        learn.MarkRead(learn.Catalogue.Ready[0].Id, true);
        host.Get<PageDraftStore>().Write(DataDraft("[\"corpus.txt\"]"));
        OnboardingPlan? raised = null;
        onboarding.PlanChanged += (_, plan) => raised = plan;
        var plan = await onboarding.RefreshAsync();

        Assert.Same(plan, raised);
        Assert.Equal(["read", "source"], plan.Steps.Where(s => s.Done).Select(s => s.Id));
        // No environment is provisioned, so the engine is never asked what exists.
        Assert.Equal("setup", plan.Next!.Id);
        Assert.Equal(EngineStatus.NotStarted, host.Get<EngineService>().Status);
    }

    [Theory]
    [InlineData("[]")]
    [InlineData(null)]
    public async Task AnEmptyOrUnreadableDataDraftIsNoSourceText(string? selected)
    {
        await using var host = new AppHost();
        // The null case writes malformed JSON straight to the draft file's path instead of going
        // through PageDraftStore.
        if (selected is not null) host.Get<PageDraftStore>().Write(DataDraft(selected));
        else
        {
            var path = Path.Combine(host.Root, "drafts", "pages", "data.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "{ not json");
        }

        var plan = await host.Get<OnboardingService>().RefreshAsync();

        Assert.False(plan.Steps.Single(s => s.Id == "source").Done);
    }

    /// <summary>
    /// Builds a data page draft whose extra:selected_paths entry holds the given JSON array text. A
    /// non-empty array marks the source step done.
    /// </summary>
    private static PageDraftDocument DataDraft(string selectedPaths) => new()
    {
        Page = "data",
        Values = new Dictionary<string, PageDraftValue> { ["extra:selected_paths"] = new("extra", selectedPaths) },
    };
}
