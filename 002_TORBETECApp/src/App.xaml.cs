using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core;
using TORBETEC.Core.Models;
using TORBETEC.Core.Settings;

namespace TORBETEC.App;

/// <summary>Composition root: owns the window and the DI container.</summary>
public partial class App : Application
{
    private MainWindow? _window;

    public App()
    {
        InitializeComponent();
        // Services is built in the constructor, before OnLaunched and before any handler can run,
        // so every later GetRequiredService call sees a ready container.
        Services = ConfigureServices();

        UnhandledException += OnUnhandledException;
    }

    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Null until OnLaunched has run; reading it earlier throws on the cast result's use rather
    /// than here.
    /// </summary>
    public static MainWindow MainWindow => ((App)Current)._window!;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Ensure per-user data directories exist before anything reads settings.
        Services.GetRequiredService<AppPaths>().EnsureCreated();

        // register per-page drafts so unsaved input survives navigation
        var drafts = Services.GetRequiredService<DraftRecoveryService>();
        // The draft keys must be seeded before MainWindow is resolved, so the first page shown can
        // already restore its saved input.
        drafts.SeedPageDraft("data", "tokenizer",
            ["tokenizer_name_box", "tokenizer_kind_box", "vocab_size_box", "playground_box", "extra:selected_paths"]);

        _window = Services.GetRequiredService<MainWindow>();
        _window.Activate();
    }

    private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        // Record unhandled exceptions at critical level.
        try { Services.GetRequiredService<AppLog>().Log(LogLevel.Critical, default, e.Message, e.Exception, (state, _) => state); }
        catch { /* logging must never throw */ }
    }

    internal static ServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        // TORBETEC_DATA_ROOT overrides the per-user data root (testability and the
        // installer GUI ITs). An installer-test marker next to the executable
        // redirects data into a local test-data folder: an IT harness must never
        // write into the tester's real %AppData%\TORBETEC.
        var dataRoot = Environment.GetEnvironmentVariable("TORBETEC_DATA_ROOT");
        // An environment value that is empty or only whitespace counts as unset, so the marker
        // file is checked only then; a set TORBETEC_DATA_ROOT always wins over the marker.
        if (string.IsNullOrWhiteSpace(dataRoot)
            && File.Exists(Path.Combine(AppContext.BaseDirectory, "installer-test.marker")))
            dataRoot = Path.Combine(AppContext.BaseDirectory, "test-data");
        // A null root here means no override, leaving AppPaths to pick its own default.
        var paths = AppPaths.WithOverride(dataRoot);
        services.AddSingleton(paths);
        services.AddSingleton(AppSettingsStore.ForPaths(paths));
        services.AddSingleton(new PageDraftStore(paths));
        services.AddSingleton(new EditorDraftStore(paths));   // SFT/DPO .ledit (0.2.0)
        services.AddSingleton<AppLog>();
        services.AddSingleton<LanguageService>();
        services.AddSingleton<ThemeService>();
        services.AddSingleton<ReadingLevelService>();
        services.AddSingleton<WorkflowMatrixService>();
        services.AddSingleton<DraftRecoveryService>();
        services.AddSingleton<NavigationService>();
        services.AddSingleton<EngineService>();
        services.AddSingleton<ExternalModelService>();
        services.AddSingleton<AnswerComparisonStore>();
        services.AddSingleton<AnswerComparisonService>();
        services.AddSingleton<SetupService>();
        services.AddSingleton<LearnService>();
        services.AddSingleton<WikiService>();
        services.AddSingleton<WikiModeService>();
        services.AddSingleton<Views.Playgrounds.PlaygroundHost>();

        // Data / Run / SFT editors
        services.AddSingleton<DataService>();
        services.AddSingleton<RunService>();
        services.AddSingleton<SftEditorService>();
        services.AddSingleton<DpoEditorService>();
        services.AddSingleton<SampleService>();

        // Trace, Explorer, Vision
        services.AddSingleton<TraceService>();
        services.AddSingleton<ExplorerWindowService>();
        services.AddSingleton<VisionService>();
        services.AddSingleton<VisionRunCoordinator>();

        // GPU status, session chat
        services.AddSingleton<GpuStatusService>();
        services.AddSingleton<ChatService>();

        // Library, onboarding and guide
        services.AddSingleton<LibraryService>();
        services.AddSingleton<OnboardingService>();
        services.AddSingleton<ToerkenGuideService>();

        // MainWindow is a singleton like the services, so resolving it again returns the same
        // window that was activated.
        services.AddSingleton<MainWindow>();
        // The container is never disposed here; singletons live for the whole process.
        return services.BuildServiceProvider();
    }
}
