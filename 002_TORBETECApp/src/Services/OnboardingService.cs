using Microsoft.Extensions.Logging;
using TORBETEC.Bootstrap.Provisioning;
using TORBETEC.Core;
using TORBETEC.Core.Settings;
using TORBETEC.Core.Workflow;
using TORBETEC.Engine.Client;

namespace TORBETEC.App.Services;

/// <summary>
/// Where the person is on the course, read from what exists: chapters marked read, the
/// environment, the chosen source text, tokenizers, datasets and models. Never from clicks.
/// </summary>
public sealed class OnboardingService(LearnService learn, SetupService setup, PageDraftStore drafts,
    DataService data, LibraryService library, AppLog log)
{
    /// <summary>Until the first refresh nothing is known to exist, so every step is open.</summary>
    public OnboardingPlan Plan { get; private set; } =
        OnboardingPlan.For(new OnboardingState(false, false, false, 0, 0, false, false));

    /// <summary>Raised on the caller's thread (the UI thread) after each refresh.</summary>
    public event EventHandler<OnboardingPlan>? PlanChanged;

    public async Task<OnboardingPlan> RefreshAsync()
    {
        var hasRead = learn.Progress.ReadChapters.Count > 0;
        var state = await Task.Run(() => ReadStateAsync(hasRead));
        Plan = OnboardingPlan.For(state);
        PlanChanged?.Invoke(this, Plan);
        return Plan;
    }

    private async Task<OnboardingState> ReadStateAsync(bool hasRead)
    {
        var ready = false;
        try { ready = setup.Inspect().State == EnvironmentState.Ready; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            log.Write(LogLevel.Warning, "The environment could not be inspected for onboarding: " + exception.Message);
        }
        // The source-text step reads the data page's saved file selection.
        var hasSource = false;
        try
        {
            hasSource = drafts.Read("data")?.Values.TryGetValue("extra:selected_paths", out var paths) == true
                && new WorkflowFieldState(paths.Kind, paths.Value).IsPresent;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            log.Write(LogLevel.Warning, "The data page draft could not be read for onboarding: " + exception.Message);
        }
        int tokenizers = 0, datasets = 0;
        bool hasModel = false, answering = false;
        // Tokenizers, datasets and models are listed by the engine, which runs only in a ready
        // environment; without one, none of them can exist yet.
        if (ready)
        {
            try
            {
                tokenizers = (await data.ListTokenizersAsync()).Tokenizers.Count;
                datasets = (await data.ListDatasetsAsync()).Datasets.Count;
                var models = await library.RefreshAsync();
                hasModel = models.Count > 0;
                answering = models.Answering.Count > 0;
            }
            catch (Exception exception) when (exception is EngineCallException or EngineGoneException or EngineStartException or EngineProtocolException)
            {
                log.Write(LogLevel.Warning, "What exists could not be listed for onboarding: " + exception.Message);
            }
        }
        return new OnboardingState(hasRead, ready, hasSource, datasets, tokenizers, hasModel, answering);
    }
}
