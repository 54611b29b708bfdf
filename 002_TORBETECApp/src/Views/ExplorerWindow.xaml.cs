/*
 * Hosts a local HTML explorer page in a locked-down WebView2 and acts as its only back end. The
 * page posts versioned JSON commands, OnMessage checks each one and passes it to the trace
 * service, the engine, Vision storage or a dialog, and the reply carries the same id. Messages the
 * host starts itself (settings, models-changed, generation-progress, vision-open, shapes-open)
 * carry no id and push state changes to the page. Fields keep the current snapshot, the external
 * recording, the lists the page indexes into, and replay envelopes, and later commands must name
 * the matching identity or they are refused as stale. The host pushes settings only after the page
 * has sent "ready".
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Runs;
using TORBETEC.Core.Trace;
using TORBETEC.Core.Vision;
using TORBETEC.Core.Wiki;
using TORBETEC.App.Services;
using TORBETEC.Core.Localisation;
using TORBETEC.App.Localisation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using Microsoft.Web.WebView2.Core;
using Windows.Storage;
using Windows.ApplicationModel.DataTransfer;

namespace TORBETEC.App.Views;

/// <summary>A top-level, standard WinUI window for inspecting one brain trace.</summary>
public sealed class ExplorerWindow : Window
{
    /// <summary>
    /// Base address the explorer page is served from through the virtual host mapping set up in
    /// OnLoaded; IsLocal accepts only this host over https on the default port.
    /// </summary>
    private const string Origin = "https://explorer.modelbuilder.invalid/";
    /// <summary>
    /// Inclusive upper bounds for indexes the page supplies: layers and layer_start, query heads,
    /// token positions, generation rounds and example-list offsets. Each one is checked against the
    /// range from zero to its bound before it is sent to the engine.
    /// </summary>
    private const int MaxRecordedLayer = 999;
    private const int MaxQueryHead = 1024;
    private const int MaxRecordedPosition = 4096;
    private const int MaxRound = 4096;
    private const int MaxExampleOffset = 65536;
    /// <summary>
    /// Snake-case naming turns member names into JSON keys, so an anonymous member such as
    /// selectedView reaches the page as selected_view. Records such as TraceSnapshot are also
    /// serialised with lower snake-case keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    /// <summary>
    /// Concept the page should focus. It is reported in the "ready" reply and cleared whenever
    /// another view or a replay is selected.
    /// </summary>
    private string? _concept;
    /// <summary>
    /// Cloned root of the last vision or shapes recording loaded by LoadVisionRecording. It is
    /// cleared when the window switches to a view other than vision or shapes.
    /// </summary>
    private JsonElement? _visionRecording;
    private readonly WindowCaption _caption;
    private readonly WebView2 _web = new();
    private readonly Grid _root = new();
    /// <summary>
    /// Cancelled by the Closed handler. Engine calls take its token, and Send checks it so nothing
    /// is posted to a closed WebView.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    /// <summary>
    /// The services are resolved from the application container during field initialisation, before
    /// the constructor body runs, so the constructor can subscribe to their events at once.
    /// </summary>
    private readonly EngineService _engine = App.Services.GetRequiredService<EngineService>();
    private readonly TraceService _trace = App.Services.GetRequiredService<TraceService>();
    private readonly ThemeService _theme = App.Services.GetRequiredService<ThemeService>();
    private readonly LanguageService _language = App.Services.GetRequiredService<LanguageService>();
    private readonly ReadingLevelService _reading = App.Services.GetRequiredService<ReadingLevelService>();
    /// <summary>
    /// The "checkpoints" reply defines one index space from three lists in a fixed order: local
    /// checkpoints, then supported external links, then catalogue entries. ExternalAt and CatalogAt
    /// decode a page index by subtracting the lengths of the lists before it.
    /// </summary>
    private IReadOnlyList<CheckpointInfo> _checkpoints = Array.Empty<CheckpointInfo>();
    private readonly ExternalModelService _external =
        App.Services.GetRequiredService<ExternalModelService>();
    private IReadOnlyList<TORBETEC.Core.Models.ExternalModelLink> _externals =
        Array.Empty<TORBETEC.Core.Models.ExternalModelLink>();
    private IReadOnlyList<TORBETEC.Core.Models.ExternalCatalogModel> _catalog =
        Array.Empty<TORBETEC.Core.Models.ExternalCatalogModel>();
    /// <summary>
    /// View the page opens with. It is returned as initial_view in the "ready" reply and decides
    /// whether TrainingForReady hands over a training envelope.
    /// </summary>
    private string _initialView = "training";
    /// <summary>
    /// Current local trace snapshot. detail, sampling and learning requests must name its
    /// SnapshotId, and it is replaced by capture, brain-capture and select-current.
    /// </summary>
    private TraceSnapshot? _selected;
    /// <summary>
    /// Single-command gate set by OnMessage around the main dispatch, so a second gated command
    /// gets BUSY instead of overtaking an asynchronous one.
    /// </summary>
    private bool _handling;
    /// <summary>
    /// Set once the page sends "ready". Until then the Select* methods only store state, and the
    /// ready reply delivers it.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True only while RunGenerationJobAsync is running a job. brain-generation-cancel reads it to
    /// decide whether there is anything to cancel.
    /// </summary>
    private bool _generationActive;
    /// <summary>
    /// Records a cancel that arrived before the engine returned a job ID, so RunGenerationJobAsync
    /// can cancel the job as soon as the ID is known.
    /// </summary>
    private bool _generationCancelRequested;
    /// <summary>
    /// _generationJob is the running engine job ID. _generationRecording identifies the last local
    /// generation recording, and _externalRecording the last external one; setting either one
    /// clears the other.
    /// </summary>
    private string? _generationJob, _generationRecording, _externalRecording;
    /// <summary>
    /// Snapshot returned by an external capture. While it is set, detail and sampling go to the
    /// external engine methods and learning is refused.
    /// </summary>
    private JsonElement? _externalSnapshot;
    /// <summary>
    /// Free space reported with the external catalogue listing, passed to the download confirmation
    /// dialog; null when the catalogue could not be read.
    /// </summary>
    private long? _catalogFree;
    /// <summary>
    /// Cancellation source of the running catalogue or vision download, so both cancel commands can
    /// stop it; reset to null in the download method's finally block.
    /// </summary>
    private CancellationTokenSource? _downloadCancel;
    /// <summary>
    /// Device the user approved in the load dialog, tied to the "id|fingerprint" key of the model
    /// that was loaded, so the device name is reported only for that same model.
    /// </summary>
    private (string LoadedKey, string? Device)? _loadedDevice;
    /// <summary>
    /// Paths last sent for shapes-recordings. shapes-select indexes into this list, so it must be
    /// listed before it can be selected.
    /// </summary>
    private IReadOnlyList<string> _shapesList = Array.Empty<string>();
    /// <summary>
    /// Vision paths with their kind ("generation" or "training"), last sent for vision-recordings
    /// and indexed by vision-select.
    /// </summary>
    private IReadOnlyList<(string Path, string Kind)> _visionList = Array.Empty<(string, string)>();
    /// <summary>
    /// Vision model choices and devices last sent by VisionModelsAsync. VisionChoiceAt and
    /// VisionRecordAsync check page indexes and identities against these lists.
    /// </summary>
    private IReadOnlyList<VisionChoice> _visionModels = Array.Empty<VisionChoice>();
    private IReadOnlyList<VisionDevice> _visionDevices = Array.Empty<VisionDevice>();
    /// <summary>
    /// Cancellation source of a running vision recording, used by the vision-cancel command.
    /// </summary>
    private CancellationTokenSource? _visionCancel;
    /// <summary>
    /// _replayEnvelope is the current brain replay that the lab actions extend, _pendingReplay is a
    /// file or capture opened but not yet accepted, and _trainingEnvelope is an accepted training
    /// replay.
    /// </summary>
    private JsonElement? _replayEnvelope, _pendingReplay, _trainingEnvelope;

    /// <summary>True only for the lower-case 128-bit recording ID expected by OpenText.</summary>
    internal static bool IsRecordingId(string? id) => id is { Length: 32 } &&
        id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>Immutable ID for the current external snapshot view, if any.</summary>
    private string? ExternalSnapshotId => _externalSnapshot?.GetProperty("snapshot_id").GetString();

    /// <summary>A non-empty String from the current runtime's status DTO.</summary>
    private string? LoadedText(string name)
    {
        // Returns null when no model status is loaded, when the property is missing, or when it is
        // not a JSON string, so callers can send the result straight to the page.
        if (_external.Loaded is { } value &&
            value.TryGetProperty(name, out var property) &&
            property.ValueKind == JsonValueKind.String)
        {
            return property.GetString();
        }
        return null;
    }

    /// <summary>The current profile's brain recordings.</summary>
    private string StoreRoot => App.Services.GetRequiredService<TORBETEC.Core.AppPaths>().BrainRecordings;

    /// <summary>Opens the window and focuses one concept.</summary>
    public void SelectConcept(string concept)
    {
        // SelectBrain clears _concept, so the concept must be assigned after it. When the page is
        // ready it receives two settings messages, first the brain view and then the concept.
        SelectBrain();
        _concept = concept;
        if (_ready) Send(new { version = 1, action = "settings", payload = new { concept } });
    }

    /// <summary>Opens the brain explorer.</summary>
    public void SelectBrain()
    {
        // Selecting the brain view drops any concept and vision recording, so the ready reply does
        // not reopen them.
        _concept = null;
        _initialView = "brain";
        _visionRecording = null;
        // The bool overload maps false to the "brain" title.
        ShowViewTitle(false);
        if (_ready) Send(new { version = 1, action = "settings", payload = new { selectedView = "brain" } });
    }

    /// <summary>Opens the training explorer.</summary>
    public void SelectTraining()
    {
        _concept = null;
        _initialView = "training";
        _visionRecording = null;
        ShowViewTitle("training");
        if (_ready) Send(new { version = 1, action = "settings", payload = new { selectedView = "training" } });
    }

    /// <summary>Opens one verified vision recording.</summary>
    public void SelectVisionRecording(string path)
    {
        // LoadVisionRecording throws before anything is sent if the path is outside Vision storage
        // or the file is missing or too large. If the page is not ready yet, the recording reaches
        // it later in the ready reply.
        LoadVisionRecording(path);
        if (_ready) Send(new { version = 1, action = "vision-open", payload = _visionRecording!.Value });
    }

    /// <summary>Opens one verified exact-palette row-generation recording.</summary>
    public void SelectShapesRecording(string path)
    {
        // Loads the same way as a vision recording, but tells the page to open the shapes view
        // instead.
        LoadVisionRecording(path);
        if (_ready) Send(new { version = 1, action = "shapes-open", payload = _visionRecording!.Value });
    }
    /// <summary>
    /// A recording is a shapes recording only when its "kind" equals "palette-row-generation"
    /// exactly, compared with ordinal, case-sensitive rules.
    /// </summary>
    private static bool IsShapesKind(JsonElement recording) =>
        recording.TryGetProperty("kind", out var kind) &&
        string.Equals(kind.GetString(), "palette-row-generation", StringComparison.Ordinal);

    /// <summary>
    /// Checks that Vision storage owns the path and that the file holds between 1 and 64,000,000
    /// bytes, parses it, stores a clone and sets the title from its kind. The parsed value is
    /// returned to the caller as well.
    /// </summary>
    private JsonElement LoadVisionRecording(string path)
    {
        if (!App.Services.GetRequiredService<VisionService>().OwnsRecording(path))
            throw new InvalidOperationException("The recording is outside Vision storage.");
        var info = new FileInfo(path);
        if (!info.Exists || info.Length is < 1 or > 64_000_000)
            throw new InvalidDataException("The Vision recording is missing or too large.");
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        // The clone keeps the element usable after the using declaration disposes the JsonDocument
        // at the end of the method.
        _visionRecording = document.RootElement.Clone();
        ShowViewTitle(IsShapesKind(_visionRecording.Value) ? "shapes" : "vision");
        return _visionRecording.Value;
    }
    /// <summary>
    /// Maps the old bool form to a view name: true becomes "vision", false becomes "brain".
    /// </summary>
    private void ShowViewTitle(bool vision) => ShowViewTitle(vision ? "vision" : "brain");
    private void ShowViewTitle(string view)
    {
        // Views other than vision and shapes, including training and 2d, share the general title.
        Title = view switch
        {
            "vision" => "MELSARIX LLM Studio · Vision Explorer",
            "shapes" => "MELSARIX LLM Studio · Shapes Explorer",
            _ => "MELSARIX LLM Studio · Explorer"
        };
        // The custom caption bar replaces the system title bar, so it has to mirror Title by hand.
        _caption.Caption = Title;
    }
    /// <summary>
    /// One selectable vision model. A catalogue entry sets Model, and a training checkpoint leaves
    /// Model null and sets CheckpointPath; VisionRecordAsync tells the two apart by Model.
    /// </summary>
    private sealed record VisionChoice(string Identity, string Label,
        TORBETEC.Core.Models.VisionCatalogModel? Model, string? CheckpointPath);

    /// <summary>Creates the secure WebView and its diagnostic/open-ended-examples API.</summary>
    public ExplorerWindow()
    {
        // Builds a two-row grid with the caption bar on top and the WebView filling the rest.
        // WebView2 set-up waits for the Loaded event.
        Title = "MELSARIX LLM Studio · Explorer";
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "App.ico"));
        // This first size is in raw pixels. OnLoaded resizes again once the display scale is
        // known.
        AppWindow.Resize(new(1440, 900));
        Content = _root;
        _root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        _caption = new() { Caption = Title };
        _root.Children.Add(_caption);
        // Extending content into the title bar and naming the caption as the title bar keeps
        // dragging and window buttons working over the custom caption.
        ExtendsContentIntoTitleBar = true; SetTitleBar(_caption);
        SystemBackdrop = new MicaBackdrop();
        Grid.SetRow(_web, 1); _root.Children.Add(_web);
        // The grid and the title bar follow the resolved theme now, and OnTheme keeps them in step
        // later.
        _root.RequestedTheme = _theme.ResolvedTheme;
        AppWindow.TitleBar.PreferredTheme = _theme.ResolvedTheme == ElementTheme.Dark
            ? TitleBarTheme.Dark : TitleBarTheme.Light;
        // Starts from whatever trace snapshot the shared trace service already holds, so the ready
        // reply can show it at once.
        _selected = _trace.Current;
        _theme.ResolvedThemeChanged += OnTheme;
        _language.LanguageChanged += OnLanguage;
        _reading.LevelChanged += OnReadingLevel;
        _web.Loaded += OnLoaded;
        _external.LoadedChanged += OnExternalLoaded;
        // Cancelling _closed first makes later Send calls and pending awaits stop. The window then
        // unsubscribes from the long-lived services, which would otherwise keep calling into a
        // closed window, and closes the WebView.
        Closed += (_, _) => { _closed.Cancel(); _external.LoadedChanged -= OnExternalLoaded; _theme.ResolvedThemeChanged -= OnTheme; _language.LanguageChanged -= OnLanguage; _reading.LevelChanged -= OnReadingLevel; _web.Close(); };
    }

    /// <summary>
    /// Pushes the loaded external model to the page. When nothing is loaded or the loaded key
    /// matches no listed external link, every field is null.
    /// </summary>
    private void OnExternalLoaded(object? sender, EventArgs e)
    {
        var key = _external.LoadedKey;
        // Keys are built as link Id + "|" + Fingerprint, the same form LoadedSourceAsync returns,
        // so a model whose files changed fingerprint no longer matches.
        var link = key is null ? null : _externals.FirstOrDefault(m => m.Id + "|" + m.Fingerprint == key);
        Send(new
        {
            version = 1, action = "models-changed",
            payload = new
            {
                directory = link is null ? null : "external:" + link.Id,
                loaded_device = link is null ? null : LoadedText("device"),
                loaded_dtype = link is null ? null : LoadedText("compute_dtype"),
                loaded_device_name = link is not null && _loadedDevice?.LoadedKey == key
                    ? _loadedDevice.Value.Device : null
            }
        });
    }

    /// <summary>Creates the locked-down WebView and loads the local explorer page.</summary>
    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        // Unsubscribes first, so a second Loaded event, for example after the element is
        // re-parented, does not create the WebView again.
        _web.Loaded -= OnLoaded;
        try
        {
            if (_root.XamlRoot is { } host)
            {
                var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
                // Scales the design size by the display scale and clamps it to the work area; at
                // scale 1.5 the request is 2160×1350, reduced if the screen's work area is
                // smaller.
                AppWindow.Resize(new(Math.Min(area.WorkArea.Width, (int)Math.Round(1440 * host.RasterizationScale)),
                    Math.Min(area.WorkArea.Height, (int)Math.Round(900 * host.RasterizationScale))));
            }
            var local = Path.Combine(AppContext.BaseDirectory, "Explorer");
            // Without the bundled page there is nothing to show; this code becomes the visible
            // text through the general catch below.
            if (!File.Exists(Path.Combine(local, "index.html"))) throw new InvalidOperationException("EXPLORER_ASSETS_MISSING");
            var paths = App.Services.GetRequiredService<TORBETEC.Core.AppPaths>();
            // The WebView2 user-data folder is kept under the app's cache folder.
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(null,
                Path.Combine(paths.Cache, "webview2"), null);
            await _web.EnsureCoreWebView2Async(environment);
            // The window may have closed during the awaits, and then the core must not be
            // configured or navigated.
            if (_closed.IsCancellationRequested) return;
            var core = _web.CoreWebView2;
            // Host objects, the default context menu, developer tools and the status bar are all
            // turned off.
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Serves the Explorer asset folder under the virtual host in Origin, with cross-origin
            // access to it denied.
            core.SetVirtualHostNameToFolderMapping("explorer.modelbuilder.invalid", local,
                CoreWebView2HostResourceAccessKind.DenyCors);
            // Navigation is limited to the local origin, new windows and downloads are refused,
            // and every permission request is denied.
            core.NavigationStarting += (_, e) => e.Cancel = !IsLocal(e.Uri);
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            // Every request of every resource type passes the filter, and anything not on the
            // local origin gets an empty 403 response, so the page cannot fetch remote content.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                if (!IsLocal(e.Request.Uri))
                    e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
            };
            // Page messages are handled only after the core has been locked down and before the
            // page is loaded.
            core.WebMessageReceived += OnMessage;
            _web.Source = new(Origin + "index.html");
        }
        catch (Exception exception) when (exception.HResult == unchecked((int)0x80070002))
        {
            // No usable WebView2 Runtime was found on this machine.
            if (_closed.IsCancellationRequested) return;
            // Hides the WebView and shows a localised explanation with a download link in the same
            // grid row.
            _web.Visibility = Visibility.Collapsed;
            var message = new StackPanel { Spacing = 16, Margin = new(24) };
            message.Children.Add(new TextBlock { Text = _language["Explorer.WebView2Missing"], TextWrapping = TextWrapping.Wrap });
            message.Children.Add(new HyperlinkButton
            {
                Content = _language["Explorer.WebView2Download"],
                NavigateUri = new Uri("https://developer.microsoft.com/microsoft-edge/webview2/#download-section")
            });
            Grid.SetRow(message, 1); _root.Children.Add(message);
        }
        catch (Exception exception)
        {
            if (_closed.IsCancellationRequested) return;
            // Any other start-up failure replaces the whole window content, caption included, with
            // the exception text.
            _root.Children.Clear();
            _root.Children.Add(new TextBlock { Text = exception.Message, TextWrapping = TextWrapping.Wrap, Margin = new(24) });
        }
    }

    private static bool IsLocal(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme == "https"
        && uri.Host == "explorer.modelbuilder.invalid"
        && uri.IsDefaultPort;

    /// <summary>Sends one non-blocking, origin-stamped host message to the page.</summary>
    private void Send(object value)
    {
        // Dropped silently after close or before the core exists. PostWebMessageAsJson delivers it
        // as a parsed JSON object on the page.
        if (!_closed.IsCancellationRequested && _web.CoreWebView2 is not null)
            _web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(value, Json));
    }

    /// <summary>
    /// Settings payload for the page: dark or light theme, the current language tag, and "plain" or
    /// "standard" reading level.
    /// </summary>
    private object Settings() => new { theme = _theme.ResolvedTheme == ElementTheme.Dark ? "dark" : "light", locale = _language.Tag, reading_level = _reading.IsPlain ? "plain" : "standard" };
    private void OnReadingLevel(object? sender, TORBETEC.Core.Localisation.ReadingLevel level)
    { if (_ready) Send(new { version = 1, action = "settings", payload = Settings() }); }

    /// <summary>Applies a live, committed WinUI theme.</summary>
    private void OnTheme(object? sender, EventArgs e)
    {
        // Applies the theme to the native chrome as well as to the page, which gets it through the
        // settings message.
        _root.RequestedTheme = _theme.ResolvedTheme;
        AppWindow.TitleBar.PreferredTheme = _theme.ResolvedTheme == ElementTheme.Dark
            ? TitleBarTheme.Dark : TitleBarTheme.Light;
        if (_ready) Send(new { version = 1, action = "settings", payload = Settings() });
    }

    /// <summary>Applies a committed localisation language.</summary>
    private void OnLanguage(object? sender, string language)
    {
        // A language change is pushed as a full settings payload so the page relabels itself in
        // the new locale.
        if (_ready) Send(new { version = 1, action = "settings", payload = Settings() });
    }

    /// <summary>Reports external model loading progress to the page.</summary>
    private void SendLoadProgress(string text) =>
        DispatcherQueue.TryEnqueue(() =>
            Send(new { version = 1, action = "generation-progress", payload = new { kind = "external-load", text } }));

    /// <summary>Handles custom-schema brain-selection and diagnostic commands.</summary>
    private async void OnMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Messages from anywhere but the local origin, or arriving after close, are ignored
        // without a reply.
        if (!IsLocal(args.Source) || _closed.IsCancellationRequested) return;
        string? id = null;
        try
        {
            var message = args.WebMessageAsJson;
            // A message over 2,000,000 characters is dropped before parsing. Each action then
            // applies its own tighter limit.
            if (message.Length > 2_000_000) return;
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            // A missing version, id or action property makes GetProperty throw, and while id is
            // still null the catch sends no reply, so malformed messages get no answer.
            if (root.GetProperty("version").GetInt32() != 1) return;
            id = root.GetProperty("id").GetString();
            // Requests with an empty id or one longer than 40 characters get no reply, because the
            // reply could not be matched to them.
            if (string.IsNullOrEmpty(id) || id.Length > 40) return;
            var action = root.GetProperty("action").GetString();
            // The cancel, wiki and plan actions are handled before the busy gate, so a cancel can
            // reach a generation that is holding the gate.
            if (action == "brain-generation-cancel")
            {
                if (message.Length > 32_768) throw new InvalidOperationException("INVALID_REQUEST");
                // If the job ID is not known yet, this flag makes RunGenerationJobAsync cancel the
                // job right after StartJobAsync returns. When no generation is active the flag is
                // reset to false.
                _generationCancelRequested = _generationActive;
                if (_generationActive && _generationJob is { } jobId)
                    await _engine.CancelJobAsync(jobId);
                var download = _downloadCancel;
                download?.Cancel();
                // requested is true when a generation was active or a download was running;
                // otherwise the page learns there was nothing to cancel.
                Send(new { version = 1, id, payload = new { requested = _generationActive || download is not null } });
                return;
            }
            if (action == "vision-cancel")
            {
                if (message.Length > 32_768) throw new InvalidOperationException("INVALID_REQUEST");
                // Copies both sources to locals first, because the running download or recording
                // sets the fields to null in its finally block.
                var visionCancel = _visionCancel; var download = _downloadCancel;
                visionCancel?.Cancel(); download?.Cancel();
                Send(new { version = 1, id, payload = new { requested = visionCancel is not null || download is not null } });
                return;
            }
            if (action == "wiki")
            {
                if (message.Length > 32_768) throw new InvalidOperationException("INVALID_REQUEST");
                // A read-only dictionary lookup that does not change window state, so it does not
                // need the busy gate.
                Send(new { version = 1, id, payload = WikiTerms(root.GetProperty("payload")) });
                return;
            }
            if (action == "brain-generation-plan")
            {
                // Plans only read state, so this action is not gated; GenerationPlanAsync reads
                // the checkpoint and external lists as they stand.
                if (message.Length > 32_768) throw new InvalidOperationException("INVALID_REQUEST");
                Send(new
                {
                    version = 1,
                    id,
                    payload = await GenerationPlanAsync(root.GetProperty("payload"))
                });
                return;
            }
            // One command channel: a new command must not overtake an asynchronous LLM record.
            if (_handling) { Send(new { version = 1, id, error = "BUSY" }); return; }
            _handling = true;
            try
            {
            // comparison-export alone may use the 2,000,000-character message limit, since its CSV
            // may be up to 1,000,000 characters; every other gated action is limited to 32,768.
            if (action != "comparison-export" && message.Length > 32_768)
                throw new InvalidOperationException("INVALID_REQUEST");
            var payload = root.GetProperty("payload");
            object? result = null;
            switch (action)
            {
                case "ready":
                {
                    // Marks the page ready so later Select* and service events are pushed, and
                    // returns everything stored before this point.
                    _ready = true;
                    result = new
                    {
                        settings = Settings(),
                        snapshot = _externalSnapshot is { } externalSnapshot ? (object)externalSnapshot : _selected,
                        concept = _concept,
                        vision_recording = _visionRecording,
                        initial_view = _initialView,
                        training_recording = TrainingForReady()
                    };
                    break;
                }
                case "checkpoints":
                {
                    // EnsureIdle refuses the command with BUSY while the engine reports itself
                    // busy.
                    EnsureIdle();
                    _checkpoints = await _trace.ListCheckpointsAsync(_closed.Token);
                    // Only links whose architecture is supported are listed, so a link's position
                    // in _externals is also its page index minus the local checkpoint count.
                    _externals = new TORBETEC.Core.Models.ExternalLinkStore(App.Services.GetRequiredService<TORBETEC.Core.AppPaths>())
                        .List().Where(m => m.SupportedArchitecture).ToArray();
                    // The engine status is asked for only when there is an external link it could
                    // match.
                    var loadedSource = _externals.Count > 0 ? await LoadedSourceAsync() : null;
                    // Runs after _externals is refreshed, because the catalogue filter drops
                    // entries already linked in that list.
                    await ReadCatalogAsync();
                    var language = TORBETEC.App.Localisation.LanguageService.Current.Strings.Language;
                    // Ids run across the three lists: with 3 checkpoints, 2 external links and 4
                    // catalogue models, ids 0–2 are local, 3–4 external and 5–8 catalogue.
                    result = _checkpoints.Select((c, index) => (object)new
                        {
                            id = index,
                            label = c.SelectionLabel,
                            directory = c.Directory,
                            step = c.Step,
                            kind = c.Kind,
                            is_best = c.IsBest,
                            run_id = c.RunId,
                            dataset = string.IsNullOrEmpty(c.DatasetDir) ? "" : new DirectoryInfo(c.DatasetDir).Name,
                            dataset_dir = c.DatasetDir,
                            val_loss = c.ValLoss is { } v && double.IsFinite(v) ? v : (double?)null
                        }).Concat(_externals.Select((m, index) => (object)new
                        {
                            id = _checkpoints.Count + index,
                            label = m.Name + " · " + m.ArchitectureLabel,
                            directory = "external:" + m.Id,
                            kind = "external",
                            external = true,
                            has_chat_template = m.HasChatTemplate,
                            loaded = loadedSource == m.Id + "|" + m.Fingerprint,
                            loaded_device = loadedSource == m.Id + "|" + m.Fingerprint ? LoadedText("device") : null,
                            loaded_dtype = loadedSource == m.Id + "|" + m.Fingerprint ? LoadedText("compute_dtype") : null,
                            loaded_device_name = loadedSource == m.Id + "|" + m.Fingerprint
                                && _loadedDevice?.LoadedKey == (m.Id + "|" + m.Fingerprint)
                                ? _loadedDevice.Value.Device : null
                        }))
                        .Concat(_catalog.Select((m, index) => (object)new
                        {
                            id = _checkpoints.Count + _externals.Count + index,
                            label = m.Name + " · " + m.FamilyLabel,
                            directory = "catalog:" + m.ModelId,
                            kind = "catalog",
                            external = true,
                            catalog = true,
                            has_chat_template = m.ChatTemplate,
                            loaded = false,
                            downloaded = m.Downloaded,
                            partial_bytes = m.PartialBytes,
                            size_bytes = m.SizeBytes,
                            licence = m.Licence,
                            summary = m.SummaryFor(language),
                            good_first_model = m.GoodFirstModel
                        })).ToArray();
                    break;
                }
                case "external-download":
                {
                    EnsureIdle();
                    // CatalogAt checks the index and the expected identity before the confirmation
                    // dialog opens.
                    result = await DownloadCatalogAsync(CatalogAt(payload));
                    break;
                }
                case "external-load":
                {
                    EnsureIdle();
                    // ExternalAt rejects indexes outside the external range and stale
                    // expected_checkpoint values.
                    var link = ExternalAt(payload);
                    string? chosenDevice = null;
                    var loadStrings = TORBETEC.App.Localisation.LanguageService.Current.Strings;
                    // The memory dialog loads the model; its approval callback records the chosen
                    // device and posts a loading message before the load starts.
                    var loadJob = await new ExternalMemoryDialog(_root.XamlRoot, loadStrings, link,
                            ExternalDeviceTarget.Automatic)
                        .ShowAsync(true, SendLoadProgress, _closed.Token, "trace", approval =>
                        {
                            chosenDevice = approval.DeviceName;
                            SendLoadProgress(loadStrings["Models.External.Loading"]);
                        });
                    // A null job means the user declined or the load did not start, so the chosen
                    // device is not remembered.
                    if (loadJob is not null)
                        _loadedDevice = (link.Id + "|" + link.Fingerprint, chosenDevice);
                    result = new { loaded = loadJob is not null };
                    break;
                }
                case "capture":
                {
                    EnsureIdle();
                    // Capture accepts local and external indexes but not catalogue ones; texts
                    // over 8,192 characters are refused.
                    var checkpoint = root.GetProperty("payload").GetProperty("checkpoint").GetInt32();
                    var text = root.GetProperty("payload").GetProperty("text").GetString() ?? "";
                    if (checkpoint < 0 || checkpoint >= _checkpoints.Count + _externals.Count || text.Length > 8192)
                        throw new InvalidOperationException("INVALID_REQUEST");
                    // For external models the snapshot comes from the loaded session after its
                    // files have been checked again, and it replaces any local selection for
                    // detail and sampling.
                    if (checkpoint >= _checkpoints.Count)
                    {
                        var external = ExternalAt(root.GetProperty("payload"));
                        var session = await SessionForAsync(external, true)
                            ?? throw new InvalidOperationException("EXTERNAL_NOT_LOADED");
                        _externalSnapshot = await _engine.CallAsync<JsonElement>(
                            "external.explorer_capture",
                            new { session_id = session, text }, _closed.Token, "trace");
                        result = _externalSnapshot;
                        break;
                    }
                    // Here expected_checkpoint is optional. When it is present it must name the
                    // same directory, compared without regard to case, as the checkpoint at that
                    // index.
                    if (root.GetProperty("payload").TryGetProperty("expected_checkpoint", out var expect)
                        && !string.Equals(expect.GetString(), _checkpoints[checkpoint].Directory, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("STALE_CHECKPOINT_SELECTION");
                    // Clearing the external snapshot sends later detail and sampling requests to
                    // the local trace snapshot.
                    _externalSnapshot = null;
                    _selected = await _trace.RecordAsync(_checkpoints[checkpoint], text, _closed.Token);
                    result = _selected;
                    break;
                }
                case "brain-capture":
                {
                    EnsureIdle();
                    var checkpoint = payload.GetProperty("checkpoint").GetInt32();
                    var a = payload.GetProperty("text_a").GetString() ?? "";
                    var b = payload.GetProperty("text_b").GetString() ?? "";
                    var head = payload.GetProperty("head").GetInt32();
                    // The UI also refuses whitespace-only text, but the trust boundary enforces
                    // the same non-empty-prompt contract instead of recording an empty sentence.
                    if (checkpoint < 0 || checkpoint >= _checkpoints.Count || head < 0 ||
                        a.Length > 8192 || b.Length > 8192 || string.IsNullOrWhiteSpace(a) ||
                        string.IsNullOrWhiteSpace(b)) throw new InvalidOperationException("INVALID_REQUEST");
                    if (!string.Equals(payload.GetProperty("expected_checkpoint").GetString(),
                            _checkpoints[checkpoint].Directory, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("STALE_CHECKPOINT_SELECTION");
                    // Order matters: the old baseline is cleared, prompt A is recorded and kept as
                    // the comparison baseline, then prompt B becomes _selected. brain-head later
                    // expects exactly the pair [Baseline, _selected].
                    await _trace.ClearBaselineAsync(_closed.Token);
                    _externalSnapshot = null;
                    _selected = await _trace.RecordAsync(_checkpoints[checkpoint], a, _closed.Token);
                    if (_selected is null) throw new InvalidOperationException("RECORDING_FAILED");
                    var baseline = _selected;
                    _trace.KeepForComparison();
                    _selected = await _trace.RecordAsync(_checkpoints[checkpoint], b, _closed.Token);
                    if (_selected is null) throw new InvalidOperationException("RECORDING_FAILED");
                    // The engine compares the two snapshots for the requested head and returns the
                    // data the page draws.
                    var comparison = await _engine.CallAsync<JsonElement>("trace.brain",
                        new { snapshot_ids = new[] { baseline.SnapshotId, _selected.SnapshotId }, head }, _closed.Token);
                    result = new {
                        data = comparison, prompts = new[] { a, b }, checkpoint = _checkpoints[checkpoint].SelectionLabel };
                    break;
                }
                case "brain-head":
                {
                    EnsureIdle();
                    var payloadCompare = root.GetProperty("payload");
                    var snapshotIds = payloadCompare.GetProperty("snapshot_ids").EnumerateArray()
                        .Select(x => x.GetString()).ToArray();
                    // Both IDs must still be the current baseline and selection; any newer capture
                    // makes the request stale.
                    if (snapshotIds.Length != 2 || _trace.Baseline?.SnapshotId != snapshotIds[0]
                        || _selected?.SnapshotId != snapshotIds[1]) throw new InvalidOperationException("STALE_RECORDING");
                    result = await _engine.CallAsync<JsonElement>("trace.brain",
                        new { snapshot_ids = snapshotIds, head = payloadCompare.GetProperty("head").GetInt32() }, _closed.Token);
                    break;
                }
                case "brain-generation":
                {
                    EnsureIdle();
                    var payloadGeneration = root.GetProperty("payload");
                    var checkpoint = payloadGeneration.GetProperty("checkpoint").GetInt32();
                    var textA = payloadGeneration.GetProperty("text_a").GetString() ?? "";
                    var textB = payloadGeneration.GetProperty("text_b").GetString() ?? "";
                    // Both prompts must be non-blank and at most 8,192 characters; the index may
                    // point at a local checkpoint or an external link.
                    if (checkpoint < 0 || checkpoint >= _checkpoints.Count + _externals.Count
                        || textA.Length > 8192 || textB.Length > 8192 || string.IsNullOrWhiteSpace(textA)
                        || string.IsNullOrWhiteSpace(textB)) throw new InvalidOperationException("INVALID_REQUEST");
                    if (checkpoint >= _checkpoints.Count)
                    {
                        var externalLink = ExternalAt(root.GetProperty("payload"));
                        result = await RecordExternalAsync(
                            externalLink, payloadGeneration, textA, textB);
                        // The external result is also packed as the current brain replay, so it
                        // can be saved and extended by the labs.
                        RememberReplay(result);
                        break;
                    }
                    var selection = _checkpoints[checkpoint];
                    if (!string.Equals(payloadGeneration.GetProperty("expected_checkpoint").GetString(),
                            selection.Directory, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("STALE_CHECKPOINT_SELECTION");
                    // Local generation runs as a cancellable engine job limited to 300 seconds;
                    // the options element is cloned so it outlives the parsed message.
                    var generationResult = await RecordGenerationAsync(new
                    {
                        checkpoint_dir = selection.Directory,
                        tokenizer_dir = selection.TokenizerDir,
                        prompts = new[] { textA, textB },
                        options = payloadGeneration.GetProperty("options").Clone()
                    });
                    // Later brain-generation-detail requests must name this recording.
                    // External-only lab requests become stale because _externalRecording is
                    // cleared.
                    _generationRecording = generationResult.GetProperty("recording_id").GetString();
                    _externalRecording = null;
                    result = new
                    {
                        data = generationResult,
                        checkpoint = selection.SelectionLabel
                    };
                    RememberReplay(result);
                    break;
                }
                case "brain-generation-view":
                {
                    EnsureIdle();
                    var payloadView = root.GetProperty("payload");
                    var recordingId = payloadView.GetProperty("recording_id").GetString();
                    var head = payloadView.GetProperty("head").GetInt32();
                    // Every external brain-* request below must name the recording from the last
                    // external generation.
                    if (string.IsNullOrEmpty(_externalRecording) || recordingId != _externalRecording)
                        throw new InvalidOperationException("STALE_RECORDING");
                    if (head is < 0 or > MaxQueryHead) throw new InvalidOperationException("INVALID_REQUEST");
                    var externalView = await _engine.CallAsync<JsonElement>("external.brain_view",
                        new { store_root = StoreRoot, recording_id = recordingId, head }, _closed.Token);
                    result = new { data = externalView };
                    // When the replay envelope belongs to the same recording, the new head view is
                    // added to it so a saved replay includes that view.
                    if (_replayEnvelope is { } externalEnvelope
                            && BrainReplayFile.Id(externalEnvelope.GetProperty("recording").GetProperty("data")) == recordingId)
                        _replayEnvelope = BrainReplayFile.RememberView(externalEnvelope, externalView);
                    break;
                }
                case "brain-generation-kv":
                {
                    EnsureIdle();
                    var recordingId = payload.GetProperty("recording_id").GetString();
                    var side = payload.GetProperty("side").GetInt32();
                    var layer = payload.GetProperty("layer").GetInt32();
                    var kvHead = payload.GetProperty("kv_head").GetInt32();
                    var position = payload.GetProperty("position").GetInt32();
                    if (string.IsNullOrEmpty(_externalRecording) || recordingId != _externalRecording)
                        throw new InvalidOperationException("STALE_RECORDING");
                    // side picks one of the two prompts, so only 0 and 1 are accepted; the engine
                    // receives it as scene.
                    if (side is < 0 or > 1 || layer is < 0 or > MaxRecordedLayer
                        || kvHead is < 0 or > 1024 || position is < 0 or > MaxRecordedPosition)
                        throw new InvalidOperationException("INVALID_REQUEST");
                    result = await _engine.CallAsync<JsonElement>("external.brain_kv", new
                    {
                        store_root = StoreRoot, recording_id = recordingId, scene = side, layer, kv_head = kvHead,
                        position
                    }, _closed.Token);
                    break;
                }
                case "brain-generation-heads":
                {
                    EnsureIdle();
                    var recordingId = payload.GetProperty("recording_id").GetString();
                    var side = payload.GetProperty("side").GetInt32();
                    var layer = payload.GetProperty("layer").GetInt32();
                    var position = payload.GetProperty("position").GetInt32();
                    if (string.IsNullOrEmpty(_externalRecording) || recordingId != _externalRecording)
                        throw new InvalidOperationException("STALE_RECORDING");
                    if (side is < 0 or > 1 || layer is < 0 or > MaxRecordedLayer
                        || position is < 0 or > MaxRecordedPosition)
                        throw new InvalidOperationException("INVALID_REQUEST");
                    result = await _engine.CallAsync<JsonElement>("external.brain_heads", new
                    {
                        store_root = StoreRoot, recording_id = recordingId, scene = side, layer, position
                    }, _closed.Token);
                    break;
                }
                case "brain-generation-finder":
                {
                    EnsureIdle();
                    var recordingId = payload.GetProperty("recording_id").GetString();
                    var side = payload.GetProperty("side").GetInt32();
                    var round = payload.GetProperty("round").GetInt32();
                    var position = payload.GetProperty("position").GetInt32();
                    var layerStart = payload.GetProperty("layer_start").GetInt32();
                    if (string.IsNullOrEmpty(_externalRecording) || recordingId != _externalRecording)
                        throw new InvalidOperationException("STALE_RECORDING");
                    if (side is < 0 or > 1 || round is < 0 or > MaxRound || position is < 0 or > MaxRecordedPosition
                        || layerStart is < 0 or > MaxRecordedLayer)
                        throw new InvalidOperationException("INVALID_REQUEST");
                    // Results are paged eight at a time, starting from layer_start.
                    result = await _engine.CallAsync<JsonElement>("external.brain_finder", new
                    {
                        store_root = StoreRoot, recording_id = recordingId, scene = side, round, position,
                        layer_start = layerStart, page_size = 8
                    }, _closed.Token);
                    break;
                }
                case "brain-generation-examples":
                {
                    EnsureIdle();
                    var anchor = payload.GetProperty("anchor_recording").GetString();
                    var offset = payload.GetProperty("offset").GetInt32();
                    if (string.IsNullOrEmpty(_externalRecording) || anchor != _externalRecording)
                        throw new InvalidOperationException("STALE_RECORDING");
                    // offset is a paging position into the example list, bounded by
                    // MaxExampleOffset.
                    if (offset is < 0 or > MaxExampleOffset) throw new InvalidOperationException("INVALID_REQUEST");
                    result = await _engine.CallAsync<JsonElement>("external.brain_examples",
                        new { store_root = StoreRoot, anchor_recording = anchor, offset, page_size = 8 }, _closed.Token);
                    break;
                }
                case "brain-generation-example":
                {
                    EnsureIdle();
                    var anchor = payload.GetProperty("anchor_recording").GetString();
                    var recording = payload.GetProperty("recording_id").GetString();
                    var side = payload.GetProperty("side").GetInt32();
                    var round = payload.GetProperty("round").GetInt32();
                    var layer = payload.GetProperty("layer").GetInt32();
                    var head = payload.GetProperty("head").GetInt32();
                    // position is optional; a missing or null value stays null, and a null passes
                    // the range check below because relational patterns do not match null.
                    int? position = payload.TryGetProperty("position", out var p) && p.ValueKind != JsonValueKind.Null
                        ? p.GetInt32() : null;
                    if (string.IsNullOrEmpty(_externalRecording) || anchor != _externalRecording)
                        throw new InvalidOperationException("STALE_RECORDING");
                    // The example's own recording ID must be 32 lower-case hex digits even though
                    // the anchor has already been matched.
                    if (!IsRecordingId(recording) || side is < 0 or > 1 || round is < 0 or > MaxRound
                            || layer is < 0 or > MaxRecordedLayer || head is < 0 or > MaxQueryHead
                            || position is < 0 or > MaxRecordedPosition)
                        throw new InvalidOperationException("INVALID_REQUEST");
                    result = await _engine.CallAsync<JsonElement>("external.brain_example", new
                    {
                        store_root = StoreRoot, anchor_recording = anchor, recording_id = recording, scene = side, round,
                        layer, head, position
                    }, _closed.Token);
                    break;
                }
                case "brain-generation-intervention":
                {
                    EnsureIdle();
                    var recording = payload.GetProperty("recording_id").GetString();
                    var side = payload.GetProperty("side").GetInt32();
                    var round = payload.GetProperty("round").GetInt32();
                    var layer = payload.GetProperty("layer").GetInt32();
                    var head = payload.GetProperty("head").GetInt32();
                    if (string.IsNullOrEmpty(_externalRecording) || recording != _externalRecording)
                        throw new InvalidOperationException("STALE_RECORDING");
                    if (side is < 0 or > 1 || round is < 0 or > MaxRound || layer is < 0 or > MaxRecordedLayer
                            || head is < 0 or > MaxQueryHead)
                        throw new InvalidOperationException("INVALID_REQUEST");
                    // Interventions need the loaded external session with verified files, and they
                    // run as a cancellable job with no time limit.
                    var external = ExternalAt(payload);
                    var session = await SessionForAsync(external, true)
                        ?? throw new InvalidOperationException("EXTERNAL_NOT_LOADED");
                    result = await RunGenerationJobAsync("external.brain_intervention", new
                    {
                        session_id = session, store_root = StoreRoot, recording_id = recording, scene = side, round,
                        layer, head
                    }, null);
                    break;
                }
                case "brain-generation-what-if":
                {
                    EnsureIdle();
                    var recording = payload.GetProperty("recording_id").GetString();
                    var side = payload.GetProperty("side").GetInt32();
                    var round = payload.GetProperty("round").GetInt32();
                    var temperature = payload.GetProperty("temperature").GetDouble();
                    if (string.IsNullOrEmpty(_externalRecording) || recording != _externalRecording)
                        throw new InvalidOperationException("STALE_RECORDING");
                    // Temperature must be finite and between 0 and 5. top_k and top_p are optional
                    // and forwarded only when they are JSON numbers.
                    if (side is < 0 or > 1 || round is < 0 or > MaxRound || !double.IsFinite(temperature)
                            || temperature < 0 || temperature > 5)
                        throw new InvalidOperationException("INVALID_REQUEST");
                    int? topK = payload.TryGetProperty("top_k", out var k) && k.ValueKind == JsonValueKind.Number
                        ? k.GetInt32() : null;
                    double? topP = payload.TryGetProperty("top_p", out var p) && p.ValueKind == JsonValueKind.Number
                        ? p.GetDouble() : null;
                    result = await _engine.CallAsync<JsonElement>("external.brain_what_if", new
                    {
                        store_root = StoreRoot, recording_id = recording, scene = side, round, temperature,
                        top_k = topK, top_p = topP
                    }, _closed.Token);
                    break;
                }
                case "brain-generation-detail":
                {
                    EnsureIdle();
                    var recording = payload.GetProperty("recording_id").GetString();
                    // Detail lookups are tied to the last local generation recording, not to the
                    // external one.
                    if (string.IsNullOrEmpty(_generationRecording) || recording != _generationRecording)
                        throw new InvalidOperationException("STALE_RECORDING");
                    result = await _engine.CallAsync<JsonElement>("trace.generation_detail", new
                    {
                        recording_id = recording,
                        side = payload.GetProperty("side").GetInt32(),
                        round = payload.GetProperty("round").GetInt32(),
                        layer = payload.GetProperty("layer").GetInt32(),
                        head = payload.GetProperty("head").GetInt32(),
                        position = payload.GetProperty("position").GetInt32()
                    }, _closed.Token);
                    break;
                }
                case "brain-input-detail":
                {
                    EnsureIdle();
                    var snapshotId = payload.GetProperty("snapshot_id").GetString()!;
                    // The snapshot may be either side of the comparison pair: the baseline (prompt
                    // A) or the current selection (prompt B).
                    var current = _trace.Baseline?.SnapshotId == snapshotId ? _trace.Baseline
                        : _selected?.SnapshotId == snapshotId ? _selected : null;
                    if (current is null) throw new InvalidOperationException("STALE_RECORDING");
                    var detail = await _engine.CallAsync<JsonElement>("trace.explorer", new
                    {
                        snapshot_id = snapshotId,
                        layer = payload.GetProperty("layer").GetInt32(),
                        head = payload.GetProperty("head").GetInt32(),
                        max_rows = 32
                    }, _closed.Token);
                    // Sampling uses fixed options (temperature 1, top_k 0, top_p 1) and asks for
                    // 12 candidates, next to up to 32 detail rows.
                    var samples = await _engine.CallAsync<JsonElement>("trace.sample", new {
                        snapshot_id = snapshotId, options = new { temperature = 1, top_k = 0, top_p = 1 }, candidates = 12
                    }, _closed.Token);
                    result = new { snapshot = current, detail, sampling = samples };
                    break;
                }
                case "select-current":
                {
                    // Not gated by EnsureIdle, since it only re-reads the trace service and drops
                    // any external snapshot.
                    _externalSnapshot = null;
                    _selected = _trace.Current;
                    result = _selected;
                    break;
                }
                case "detail":
                case "sampling":
                {
                    EnsureIdle();
                    var snapshotId = root.GetProperty("payload").GetProperty("snapshot_id").GetString() ?? "";
                    // While an external snapshot is current, the request must name it and goes to
                    // the external methods; a local snapshot ID is treated as stale.
                    if (ExternalSnapshotId is { } externalId)
                    {
                        if (externalId != snapshotId) throw new InvalidOperationException("STALE_RECORDING");
                        result = action == "detail"
                            ? await _engine.CallAsync<JsonElement>("external.explorer_detail",
                                new { snapshot_id = snapshotId,
                                      layer = root.GetProperty("payload").GetProperty("layer").GetInt32(),
                                      head = root.GetProperty("payload").GetProperty("head").GetInt32() },
                                _closed.Token)
                            : await _engine.CallAsync<JsonElement>("external.explorer_sample",
                                new { snapshot_id = snapshotId,
                                      options = root.GetProperty("payload").GetProperty("options"),
                                      candidates = 12 }, _closed.Token);
                        break;
                    }
                    if (_selected is null || _selected.SnapshotId != snapshotId)
                        throw new InvalidOperationException("STALE_RECORDING");
                    result = action == "detail"
                        ? await _engine.CallAsync<JsonElement>("trace.explorer", new
                        {
                            snapshot_id = snapshotId,
                            layer = root.GetProperty("payload").GetProperty("layer").GetInt32(),
                            head = root.GetProperty("payload").GetProperty("head").GetInt32()
                        }, _closed.Token)
                        : await _engine.CallAsync<JsonElement>("trace.sample", new
                        {
                            snapshot_id = snapshotId,
                            options = root.GetProperty("payload").GetProperty("options"),
                            candidates = 12
                        }, _closed.Token);
                    break;
                }
                case "learning":
                {
                    EnsureIdle();
                    var learningSnapshotId = root.GetProperty("payload").GetProperty("snapshot_id").GetString();
                    // Learning experiments run only on local snapshots, and only "embeddings" or
                    // "ablation" are accepted.
                    if (_externalSnapshot is not null)
                        throw new InvalidOperationException("EXTERNAL_NOT_SUPPORTED");
                    if (_selected is null || _selected.SnapshotId != learningSnapshotId)
                        throw new InvalidOperationException("STALE_RECORDING");
                    var experiment = root.GetProperty("payload").GetProperty("experiment").GetString();
                    if (experiment is not ("embeddings" or "ablation"))
                        throw new InvalidOperationException("INVALID_REQUEST");
                    result = await _engine.CallAsync<JsonElement>("trace.learning", new
                    {
                        snapshot_id = learningSnapshotId,
                        experiment,
                        position = root.GetProperty("payload").GetProperty("position").GetInt32(),
                        layer = root.GetProperty("payload").GetProperty("layer").GetInt32(),
                        head = root.GetProperty("payload").GetProperty("head").GetInt32()
                    }, _closed.Token);
                    break;
                }
                case "vision-recordings":
                {
                    var vision = App.Services.GetRequiredService<VisionService>();
                    // Generation recordings are listed before training recordings, and the
                    // combined list is cut to 100; the list index is the id the page sends back.
                    _visionList = vision.Recordings().Select(p => (p, "generation"))
                        .Concat(vision.TrainingRecordings().Select(p => (p, "training"))).Take(100).ToArray();
                    result = _visionList.Select((entry, i) => new
                    {
                        id = i, kind = entry.Item2,
                        name = Path.GetFileNameWithoutExtension(entry.Item1),
                        folder = Path.GetFileName(Path.GetDirectoryName(entry.Item1)),
                        modified = File.GetLastWriteTimeUtc(entry.Item1).ToString("o")
                    }).ToArray();
                    break;
                }
                case "vision-select":
                {
                    var index = root.GetProperty("payload").GetProperty("id").GetInt32();
                    if (index < 0 || index >= _visionList.Count)
                        throw new InvalidOperationException("INVALID_REQUEST");
                    // The file name must still match at that index, so a list that changed between
                    // listing and selection is refused instead of opening another file.
                    if (root.GetProperty("payload").GetProperty("name").GetString()
                            != Path.GetFileNameWithoutExtension(_visionList[index].Path))
                        throw new InvalidOperationException("STALE_RECORDING");
                    result = LoadVisionRecording(_visionList[index].Path);
                    break;
                }
                case "shapes-recordings":
                {
                    var shapes = App.Services.GetRequiredService<VisionService>();
                    // Shapes recordings are capped at 200 and are selected back by index and name,
                    // like vision recordings.
                    _shapesList = shapes.ShapesRecordings().Take(200).ToArray();
                    result = _shapesList.Select((path, i) => new
                    {
                        id = i,
                        name = Path.GetFileNameWithoutExtension(path),
                        folder = Path.GetFileName(Path.GetDirectoryName(path)),
                        modified = File.GetLastWriteTimeUtc(path).ToString("o")
                    }).ToArray();
                    break;
                }
                case "shapes-select":
                {
                    var index = root.GetProperty("payload").GetProperty("id").GetInt32();
                    if (index < 0 || index >= _shapesList.Count)
                        throw new InvalidOperationException("INVALID_REQUEST");
                    if (root.GetProperty("payload").GetProperty("name").GetString()
                            != Path.GetFileNameWithoutExtension(_shapesList[index]))
                        throw new InvalidOperationException("STALE_RECORDING");
                    result = LoadVisionRecording(_shapesList[index]);
                    break;
                }
                case "vision-models":
                    // Not gated, so the page can refresh the catalogue while the engine is busy.
                    result = await VisionModelsAsync();
                    break;
                case "vision-download":
                    EnsureIdle();
                    result = await VisionDownloadAsync(VisionChoiceAt(root.GetProperty("payload")));
                    break;
                case "vision-record":
                    EnsureIdle();
                    result = await VisionRecordAsync(root.GetProperty("payload"));
                    break;
                case "view":
                {
                    var nextView = root.GetProperty("payload").GetProperty("name").GetString();
                    // Only the five known view names are accepted. Leaving vision or shapes
                    // forgets the loaded recording.
                    if (nextView is not ("training" or "brain" or "2d" or "vision" or "shapes"))
                        throw new InvalidOperationException("INVALID_REQUEST");
                    _initialView = nextView;
                    if (nextView is not ("vision" or "shapes")) _visionRecording = null;
                    ShowViewTitle(nextView); result = true;
                    break;
                }
                case "replay-open":
                    EnsureIdle(); result = await OpenReplayAsync();
                    break;
                case "training-prepare":
                    EnsureIdle();
                    // Asks the run service to plan a training capture and brings the main window
                    // to its runs page.
                    App.Services.GetRequiredService<RunService>().RequestTrainingCapture();
                    App.Services.GetRequiredService<NavigationService>().Navigate("runs");
                    App.MainWindow.Activate();
                    result = new { opened = true };
                    break;
                case "replay-accept":
                {
                    EnsureIdle();
                    // The accepted replay must be the pending one: its training ID, or for brain
                    // replays the ID of its recording data, must equal the recording_id the page
                    // confirms.
                    if (_pendingReplay is not { } envelope
                        || (TrainingReplayFile.IsTraining(envelope) ? TrainingReplayFile.Id(envelope)
                            : BrainReplayFile.Id(envelope.GetProperty("recording").GetProperty("data")))
                            != root.GetProperty("payload").GetProperty("recording_id").GetString())
                        throw new InvalidOperationException("STALE_RECORDING");
                    if (TrainingReplayFile.IsTraining(envelope))
                        _trainingEnvelope = envelope;
                    else
                        _replayEnvelope = envelope;
                    _pendingReplay = null;
                    // Accepting switches the window to the replay's view and drops any concept or
                    // vision recording, so a reloaded page opens the replay.
                    _initialView = TrainingReplayFile.IsTraining(envelope) ? "training" : "brain";
                    _visionRecording = null;
                    _concept = null;
                    ShowViewTitle(_initialView);
                    result = new { accepted = true };
                    break;
                }
                case "replay-local":
                    // Clears both the pending and the current brain replay, so later lab results
                    // are not added to a replay.
                    _pendingReplay = null; _replayEnvelope = null;
                    result = new { completed = true };
                    break;
                case "replay-discard":
                    _pendingReplay = null;
                    result = new { discarded = true };
                    break;
                case "replay-save":
                    EnsureIdle(); result = await SaveReplayAsync(root.GetProperty("payload"));
                    break;
                case "comparison-export":
                {
                    var csv = root.GetProperty("payload").GetProperty("csv").GetString() ?? "";
                    var destination = root.GetProperty("payload").GetProperty("destination").GetString();
                    // An empty CSV or one over 1,000,000 characters is refused before the
                    // clipboard or a file is touched.
                    if (csv.Length == 0 || csv.Length > 1_000_000)
                        throw new InvalidOperationException("INVALID_REQUEST");
                    if (destination == "clipboard")
                    {
                        var package = new DataPackage();
                        package.SetText(csv);
                        // Flush keeps the text on the clipboard after the application exits.
                        Clipboard.SetContent(package);
                        Clipboard.Flush();
                        result = new { completed = true };
                        break;
                    }
                    if (destination != "file") throw new InvalidOperationException("INVALID_REQUEST");
                    var picker = new Windows.Storage.Pickers.FileSavePicker
                    {
                        FileTypeChoices = { { "CSV", new List<string> { ".csv" } } },
                        SuggestedFileName = "checkpoint-comparison"
                    };
                    // Desktop WinUI pickers need this window's handle before they can be shown.
                    WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
                    var file = await picker.PickSaveFileAsync();
                    if (file is null)
                        result = new { completed = false };
                    else
                    {
                        // Write to a temporary sibling first so the selected file is only
                        // replaced by the complete CSV.
                        var directory = Path.GetDirectoryName(file.Path)!;
                        // The hidden temporary name has a random GUID, so concurrent or repeated
                        // exports never share a temporary file.
                        var partial = Path.Combine(directory,
                            $".{Path.GetFileName(file.Path)}.{Guid.NewGuid():N}.tmp");
                        try
                        {
                            // UTF8Encoding(true) writes a byte-order mark before the CSV text.
                            await File.WriteAllTextAsync(partial, csv,
                                new UTF8Encoding(true), _closed.Token);
                            _closed.Token.ThrowIfCancellationRequested();
                            File.Move(partial, file.Path, true);
                        }
                        finally
                        {
                            // Deletes the temporary file if writing or the move failed; after a
                            // successful move it no longer exists.
                            if (File.Exists(partial)) File.Delete(partial);
                        }
                        result = new { completed = true };
                    }
                    break;
                }
                case "about":
                    App.Services.GetRequiredService<NavigationService>().Navigate("about");
                    App.MainWindow.Activate(); result = true;
                    break;
                case "wiki-open":
                {
                    var topic = root.GetProperty("payload").GetProperty("id").GetString();
                    // The topic ID must be well formed and present in the repository before
                    // navigation is asked for.
                    if (!WikiRepository.IsTopicId(topic)
                        || App.Services.GetRequiredService<WikiService>().Repository.Find(topic!) is null)
                        throw new InvalidOperationException("INVALID_REQUEST");
                    var opened = App.Services.GetRequiredService<NavigationService>()
                        .OpenWikiTopic(topic!);
                    // The main window is brought forward only when navigation reports that the
                    // topic was opened.
                    if (opened) App.MainWindow.Activate();
                    result = new { opened };
                    break;
                }
                case "chapter":
                {
                    var learn = App.Services.GetRequiredService<LearnService>();
                    var chapter = root.GetProperty("payload").GetProperty("id").GetString()!;
                    // Unknown chapters are refused. The optional concept becomes the anchor the
                    // learn page jumps to after the reload.
                    if (learn.Find(chapter) is null) throw new InvalidOperationException("INVALID_REQUEST");
                    learn.Remember(chapter);
                    learn.PendingAnchor = root.GetProperty("payload").TryGetProperty("concept", out var anchor) ? anchor.GetString() : null;
                    App.Services.GetRequiredService<NavigationService>().Navigate("learn");
                    App.Services.GetRequiredService<NavigationService>().Reload();
                    App.MainWindow.Activate(); result = true;
                    break;
                }
                default:
                    throw new InvalidOperationException("INVALID_REQUEST");
            }
            // Replies to lab actions are recorded in the current brain replay, so a saved replay
            // can play them back.
            if (BrainReplayLabs.Supports(action) && _replayEnvelope is { } labsEnvelope)
                _replayEnvelope = BrainReplayLabs.Remember(labsEnvelope, action, payload,
                    JsonSerializer.SerializeToElement(result, Json));
            // The reply repeats the request id so the page can match it to the pending request.
            Send(new { version = 1, id, payload = result });
            }
            finally { _handling = false; }
        }
        catch (Exception exception)
        {
            // Errors are returned as the exception message; they are codes such as BUSY or
            // STALE_RECORDING where this code throws them.
            if (id is not null) Send(new { version = 1, id, error = exception.Message });
        }
    }
    /// <summary>
    /// Refreshes the vision catalogue and lists catalogue models followed by up to 100 training
    /// checkpoints, plus the available devices. The lists are stored for index checks in later
    /// requests.
    /// </summary>
    private async Task<object?> VisionModelsAsync()
    {
        var vision = App.Services.GetRequiredService<VisionService>();
        var catalogRead = true;
        // A failed catalogue refresh is logged and reported as catalog_read false, and the stored
        // catalogue is listed anyway; cancellation still propagates.
        try { await vision.RefreshCatalogAsync(_closed.Token); }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            catalogRead = false;
            App.Services.GetRequiredService<AppLog>()
                .Write(Microsoft.Extensions.Logging.LogLevel.Error, "Vision catalogue: " + error);
        }
        var language = LanguageService.Current.Strings.Language;
        _visionModels = vision.Catalog.Select(m => new VisionChoice(
            $"catalog:{m.ModelId}", m.Name, m, null))
            .Concat(vision.TrainingCheckpoints(false).Take(100).Select(path =>
            {
                // A checkpoint at runA/step100.pt gives the identity "checkpoint:runA/step100" and
                // the label "runA · step100".
                var label = Path.GetFileName(Path.GetDirectoryName(path))! + "/"
                    + Path.GetFileNameWithoutExtension(path);
                return new VisionChoice($"checkpoint:{label}", label.Replace("/", " · "), null, path);
            })).ToArray();
        _visionDevices = vision.Devices();
        return new
        {
            catalog_read = catalogRead,
            runtime = vision.HasGenerationRuntime,
            models = _visionModels.Select((choice, i) =>
            {
                // Checkpoint choices are always ready and report a native size of 32; catalogue
                // choices report readiness, download state and size from the model.
                if (choice.Model is not { } model) return (object)new
                {
                    id = i, identity = choice.Identity, kind = "checkpoint",
                    name = choice.Label, ready = true, native_size = 32
                };
                return (object)new
                {
                    id = i, identity = choice.Identity, kind = "catalog",
                    name = model.Name, ready = vision.IsReady(model),
                    downloaded = model.Downloaded, size_bytes = model.SizeBytes,
                    partial_bytes = model.PartialBytes, native_size = model.NativeSize,
                    safety_checker = model.SafetyChecker, base_model = model.BaseModel,
                    vram_bytes = model.Measurement?.VramBytes,
                    summary = model.SummaryFor(language), good_first_model = model.GoodFirstModel
                };
            }).ToArray(),
            devices = _visionDevices.Select((device, i) => new
            {
                id = i, identity = device.Id,
                name = device.IsGpu ? device.Name : null,
                is_gpu = device.IsGpu,
                free_bytes = device.FreeBytes
            }).ToArray()
        };
    }
    private VisionChoice VisionChoiceAt(JsonElement payload)
    {
        // The index must fall inside the last list sent, and the identity at that index must still
        // match, otherwise STALE_MODEL_SELECTION.
        if (payload.GetProperty("model").GetInt32() is var index
            && (index < 0 || index >= _visionModels.Count))
            throw new InvalidOperationException("INVALID_REQUEST");
        var choices = _visionModels;
        if (payload.GetProperty("identity").GetString() != choices[index].Identity)
            throw new InvalidOperationException("STALE_MODEL_SELECTION");
        return choices[index];
    }
    private async Task<object?> VisionDownloadAsync(VisionChoice choice)
    {
        var vision = App.Services.GetRequiredService<VisionService>();
        // Only catalogue choices can be downloaded; checkpoints are already on disk.
        if (choice.Model is not { } model) throw new InvalidOperationException("INVALID_REQUEST");
        var consent = await new VisionCatalogDialog(_root.XamlRoot, LanguageService.Current.Strings)
            .ConfirmAsync(model, vision.ModelsRoot, vision.CatalogFreeBytes,
                !vision.HasGenerationRuntime);
        // A declined consent dialog ends the command without starting a download.
        if (consent is null) return new { downloaded = false };
        // Linked to _closed, so closing the window or a cancel command stops the download.
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(_closed.Token);
        _downloadCancel = cancel;
        try
        {
            // Progress is posted through the dispatcher queue, so the download can report from any
            // thread.
            await vision.DownloadModelAsync(model, consent.Licence, consent.SafetyNotice, null, progress =>
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal,
                    () => Send(new { version = 1, action = "generation-progress", payload = new {
                        kind = "vision-download", model = choice.Identity, progress
                    } })), cancel.Token);
            return new { downloaded = true, identity = choice.Identity };
        }
        catch (OperationCanceledException) when (!_closed.IsCancellationRequested)
        {
            return new { downloaded = false, cancelled = true };
        }
        finally { _downloadCancel = null; cancel.Dispose(); }
    }
    private async Task<object?> VisionRecordAsync(JsonElement payload)
    {
        var choice = VisionChoiceAt(payload);
        VisionDevice? device = null;
        // Only catalogue models need a device, checked by index and identity like the model.
        if (choice.Model is not null)
        {
            var devices = _visionDevices;
            var index = payload.GetProperty("device").GetInt32();
            if (index < 0 || index >= devices.Count) throw new InvalidOperationException("INVALID_REQUEST");
            if (payload.GetProperty("device_identity").GetString() != devices[index].Id)
                throw new InvalidOperationException("STALE_DEVICE_SELECTION");
            device = devices[index];
        }
        var prompt = payload.GetProperty("prompt").GetString()?.Trim() ?? "";
        var seed = payload.GetProperty("seed").GetInt32();
        var steps = payload.GetProperty("steps").GetInt32();
        var size = payload.GetProperty("size").GetInt32();
        var guidance = payload.GetProperty("guidance").GetDouble();
        // The trimmed prompt must be 1–1,000 characters and the seed non-negative.
        if (prompt.Length is < 1 or > 1000 || seed < 0) throw new InvalidOperationException("INVALID_REQUEST");
        // Training checkpoints always run with 64 steps and size 32, whatever the page asks for;
        // catalogue models use the requested steps and size.
        var request = new VisionRunRequest(choice.Model, choice.CheckpointPath,
            choice.Label, device, prompt, seed,
            choice.Model is null ? 64 : steps, guidance,
            choice.Model is null ? 32 : size, null);
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(_closed.Token);
        _visionCancel = cancel;
        try
        {
            // The coordinator asks for confirmation through the run dialog and reports each step
            // to the page; a null result means the user declined.
            var files = await App.Services.GetRequiredService<VisionRunCoordinator>().RunAsync(
                new VisionCoordinatorRequest(request), runs =>
                new VisionRunDialog(_root.XamlRoot, LanguageService.Current.Strings).ConfirmAsync(runs),
                (step, total, run) => Send(new { version = 1, action = "generation-progress", payload = new {
                    kind = "vision-step", step, steps = total, run } }), cancel.Token);
            if (files is null) return new { confirmed = false };
            // The first produced file becomes the loaded vision recording, which also updates the
            // window title.
            var recording = LoadVisionRecording(files[0]);
            return new { confirmed = true, recording };
        }
        catch (OperationCanceledException) when (!_closed.IsCancellationRequested)
        {
            // A user cancel is reported as confirmed and cancelled, because the run had been
            // approved.
            return new { confirmed = true, cancelled = true };
        }
        catch (VisionWorkerException error)
        {
            App.Services.GetRequiredService<AppLog>().Write(
                Microsoft.Extensions.Logging.LogLevel.Warning, "Vision recording: " + error.Diagnostic);
            // Worker diagnostics go only to the log; the page receives VISION_SAFETY_REJECTED or
            // the general VISION_FAILED code.
            throw new InvalidOperationException(error.Code == "VISION_SAFETY_REJECTED"
                ? "VISION_SAFETY_REJECTED" : "VISION_FAILED");
        }
        finally { _visionCancel = null; cancel.Dispose(); }
    }
    /// <summary>
    /// Looks up 1–64 topic IDs for a valid language tag. A malformed ID fails the whole request,
    /// and unknown topics are left out.
    /// </summary>
    private static object WikiTerms(JsonElement payload)
    {
        var language = payload.GetProperty("language").GetString();
        var ids = payload.GetProperty("ids");
        if (!WikiRepository.IsLanguageTag(language) || ids.ValueKind != JsonValueKind.Array
            || ids.GetArrayLength() is < 1 or > 64) throw new InvalidOperationException("INVALID_REQUEST");
        var repository = App.Services.GetRequiredService<WikiService>().ForLanguage(language);
        var entries = new List<object>();
        foreach (var id in ids.EnumerateArray())
        {
            var value = id.ValueKind == JsonValueKind.String ? id.GetString() : null;
            if (!WikiRepository.IsTopicId(value)) throw new InvalidOperationException("INVALID_REQUEST");
            var topic = repository.Find(value!);
            if (topic is not null) entries.Add(new
            {
                id = topic.Id,
                title = topic.Title,
                summary = topic.Summary,
                plain = topic.Plain,
                definition = topic.Definition
            });
        }
        // Reports the repository's own language, which is the language the returned texts are in.
        return new { language = repository.Language, topics = entries };
    }

    /// <summary>
    /// Unlike the generation commands, planning accepts blank prompts; only the index and the
    /// 8,192-character limits are checked.
    /// </summary>
    private async Task<JsonElement> GenerationPlanAsync(JsonElement payload)
    {
        var checkpoint = payload.GetProperty("checkpoint").GetInt32();
        var textA = payload.GetProperty("text_a").GetString() ?? "";
        var textB = payload.GetProperty("text_b").GetString() ?? "";
        var checkpoints = _checkpoints;
        if (checkpoint < 0 || checkpoint >= checkpoints.Count + _externals.Count
                || textA.Length > 8192 || textB.Length > 8192)
            throw new InvalidOperationException("INVALID_REQUEST");
        if (checkpoint >= checkpoints.Count)
        {
            var external = ExternalAt(payload);
            // Mode defaults to "text"; any value other than text or chat is rejected.
            var mode = payload.TryGetProperty("mode", out var modeElement)
                ? modeElement.GetString() : "text";
            if (mode is not ("text" or "chat")) throw new InvalidOperationException("INVALID_REQUEST");
            // Planning does not check the model files again, and an unloaded model returns a
            // not-loaded answer instead of an error.
            var session = await SessionForAsync(external, false);
            if (session is null) return JsonSerializer.SerializeToElement(new
            { not_loaded = true, supported = false });
            return await _engine.CallAsync<JsonElement>("external.brain_plan", new
            {
                session_id = session, prompts = new[] { textA, textB }, mode,
                store_root = StoreRoot
            }, _closed.Token);
        }
        // Local plans still require expected_checkpoint to match the directory at that index,
        // compared without regard to case.
        var selection = checkpoints[checkpoint];
        if (!string.Equals(payload.GetProperty("expected_checkpoint").GetString(),
                selection.Directory, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("STALE_CHECKPOINT_SELECTION");
        return await _engine.CallAsync<JsonElement>("trace.generation_plan", new
        {
            checkpoint_dir = selection.Directory,
            tokenizer_dir = selection.TokenizerDir,
            prompts = new[] { textA, textB }
        }, _closed.Token);
    }

    private Task<JsonElement> RecordGenerationAsync(object parameters) =>
        RunGenerationJobAsync("trace.generation", parameters, TimeSpan.FromSeconds(300));

    private TORBETEC.Core.Models.ExternalModelLink ExternalAt(JsonElement payload)
    {
        var links = _externals;
        // With 3 local checkpoints, page index 4 gives offset 1, the second external link; the
        // expected value must be "external:" plus that link's Id, compared with ordinal rules.
        var offset = payload.GetProperty("checkpoint").GetInt32() - _checkpoints.Count;
        if (offset < 0 || offset >= links.Count) throw new InvalidOperationException("INVALID_REQUEST");
        var link = links[offset];
        if (!string.Equals(payload.GetProperty("expected_checkpoint").GetString(),
                "external:" + link.Id, StringComparison.Ordinal))
            throw new InvalidOperationException("STALE_CHECKPOINT_SELECTION");
        return link;
    }

    /// <summary>Read-only availability query; an unreachable repository is merely empty.</summary>
    private async Task ReadCatalogAsync()
    {
        // An unreachable catalogue leaves an empty list and unknown free space, so the checkpoints
        // command still succeeds.
        try
        {
            var listing = await _external.CatalogAsync(_closed.Token);
            // Catalogue models that already have an external link in the download root are left
            // out, so no model appears twice.
            _catalog = listing.Models
                .Where(m => TORBETEC.Core.Models.ExternalCatalogLinker.LinkFor(
                    _externals, m, _external.DownloadRoot) is null).ToArray();
            _catalogFree = listing.FreeBytes;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        { _catalog = Array.Empty<TORBETEC.Core.Models.ExternalCatalogModel>(); _catalogFree = null; }
    }

    private TORBETEC.Core.Models.ExternalCatalogModel CatalogAt(JsonElement payload)
    {
        var models = _catalog;
        // Catalogue offsets come after both earlier lists: with 3 local checkpoints and 2 external
        // links, page index 5 is the first catalogue entry.
        var offset = payload.GetProperty("checkpoint").GetInt32()
            - _checkpoints.Count - _externals.Count;
        if (offset < 0 || offset >= models.Count) throw new InvalidOperationException("INVALID_REQUEST");
        var entry = models[offset];
        // A stale/reordered delivery must never fetch or persist the wrong repository.
        if (!string.Equals(payload.GetProperty("expected_checkpoint").GetString(),
                "catalog:" + entry.ModelId, StringComparison.Ordinal))
            throw new InvalidOperationException("STALE_CHECKPOINT_SELECTION");
        return entry;
    }

    private async Task<object> DownloadCatalogAsync(TORBETEC.Core.Models.ExternalCatalogModel entry)
    {
        // The download starts only after the user confirms in the dialog, which receives the
        // download root and the last known free space.
        if (!await new ExternalCatalogDialog(_root.XamlRoot,
                LanguageService.Current.Strings).ConfirmAsync(entry, _external.DownloadRoot, _catalogFree))
            return new { downloaded = false };
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(_closed.Token);
        _downloadCancel = cancel;
        try
        {
            var saved = await _external.DownloadAsync(entry, true,
                progress =>
                {
                    DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal,
                        () => Send(new { version = 1, action = "generation-progress", payload = progress }));
                }, cancel.Token, "trace");
            // The saved link's Id is returned in the "external:" form the checkpoint list uses, so
            // the page can select it after re-listing.
            return new { downloaded = true, directory = "external:" + saved.Id };
        }
        catch (OperationCanceledException) when (!_closed.IsCancellationRequested)
        {
            return new { downloaded = false, cancelled = true };
        }
        finally { _downloadCancel = null; cancel.Dispose(); }
    }

    /// <summary>
    /// Returns the engine's loaded source as "id|fingerprint", or null when the engine is not
    /// running, reports no source, or the status call fails.
    /// </summary>
    private async Task<string?> LoadedSourceAsync()
    {
        if (!_engine.Status.IsRunning) return null;
        try
        {
            if (await _external.StatusAsync(_closed.Token) is { } value
                && value.TryGetProperty("source_id", out var id)
                && value.TryGetProperty("source_fingerprint", out var fingerprint))
                return id.GetString() + "|" + fingerprint.GetString();
        }
        catch (Exception error) when (error is not OperationCanceledException) { return null; }
        return null;
    }

    /// <summary>
    /// Returns the session ID only when the engine's loaded source matches this link's ID and
    /// fingerprint.
    /// </summary>
    private async Task<string?> SessionForAsync(
        TORBETEC.Core.Models.ExternalModelLink link, bool verifyFiles)
    {
        // Existing runtime handles remain inspectable, but new/casual use of an edited model
        // must not silently assume the lock still matches the files.
        if (verifyFiles && !await Task.Run(
                () => TORBETEC.Core.Models.ExternalModelInspector
                    .Matches(link, _closed.Token), _closed.Token))
            throw new InvalidOperationException("EXTERNAL_SOURCE_CHANGED");
        if (await LoadedSourceAsync() != link.Id + "|" + link.Fingerprint) return null;
        // The session is read from the cached loaded status, after the live status has been
        // checked against the link.
        return _external.Loaded is { } value ? value.GetProperty("session_id").GetString() : null;
    }

    private async Task<object> RecordExternalAsync(
        TORBETEC.Core.Models.ExternalModelLink link, JsonElement payload, string textA, string textB)
    {
        var session = await SessionForAsync(link, true)
            ?? throw new InvalidOperationException("EXTERNAL_NOT_LOADED");
        var mode = payload.TryGetProperty("mode", out var modeElement) ? modeElement.GetString() : "text";
        if (mode is not ("text" or "chat")) throw new InvalidOperationException("INVALID_REQUEST");
        // verify_steps defaults to true; a JSON value other than true or false is rejected instead
        // of converted.
        var verify = true;
        if (payload.TryGetProperty("verify_steps", out var verifyElement))
        {
            verify = verifyElement.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw new InvalidOperationException("INVALID_REQUEST")
            };
        }
        // Recording runs as a cancellable job without a time limit, storing its results under
        // StoreRoot.
        var result = await RunGenerationJobAsync("external.brain_record", new
        {
            session_id = session,
            prompts = new[] { textA, textB },
            mode,
            options = payload.GetProperty("options").Clone(),
            verify_steps = verify,
            store_root = StoreRoot
        }, null);
        var recording = result.GetProperty("recording_id").GetString()!;
        // The first view is fetched for head 0; later heads come through brain-generation-view.
        var data = await _engine.CallAsync<JsonElement>("external.brain_view",
            new { store_root = StoreRoot, recording_id = recording, head = 0 }, _closed.Token);
        _generationRecording = null;
        // Makes this recording the one the external lab commands must name, and retires the local
        // generation recording.
        _externalRecording = recording;
        return new { data, checkpoint = link.Name + " · " + link.ArchitectureLabel };
    }

    /// <summary>Pump engine events while a cancellable job runs, then wait for terminal completion.</summary>
    private async Task<JsonElement> RunGenerationJobAsync(string jobMethod, object parameters,
        TimeSpan? limit)
    {
        // Continuations run asynchronously, so the awaiting command does not resume inside the
        // engine's event callback while the pending lock is held.
        var completion = new TaskCompletionSource<JsonElement>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Terminal events can arrive before StartJobAsync returns the job ID; they are buffered
        // here and replayed once the ID is known.
        var pending = new List<TORBETEC.Engine.Client.Protocol.EngineEvent>();
        void Handle(TORBETEC.Engine.Client.Protocol.EngineEvent value)
        {
            // Events for other jobs are ignored; a completed event sets the cloned result, a
            // failed event sets an error with the engine's message, and a cancelled event cancels
            // the wait.
            if (value.JobId != _generationJob) return;
            if (value.Method == "job.completed")
            {
                if (value.Params.TryGetProperty("result", out var result))
                    completion.TrySetResult(result.Clone());
            }
            else if (value.Method == "job.failed")
            {
                completion.TrySetException(new InvalidOperationException(
                    value.Params.TryGetProperty("message", out var error)
                        ? error.GetString() : "GENERATION_FAILED"));
            }
            else if (value.Method == "job.cancelled") completion.TrySetCanceled();
        }
        void OnEvent(object? sender, TORBETEC.Engine.Client.Protocol.EngineEvent value)
        {
            // Progress is forwarded only once the job ID is known and matches; earlier progress
            // events are dropped.
            if (value.Method == "job.progress")
            {
                if (_generationJob is { } jobId && value.JobId == jobId)
                    DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal,
                        () => Send(new { version = 1, action = "generation-progress", payload = value.Params }));
                return;
            }
            // Only terminal events whose params name this job's method are kept, so events from
            // jobs with other methods never reach the buffer.
            if (!value.Params.TryGetProperty("method", out var method)
                || method.GetString() != jobMethod
                || value.Method is not ("job.completed" or "job.failed" or "job.cancelled")) return;
            // The lock makes buffering and the assignment of _generationJob happen in one order,
            // so no terminal event is lost between them.
            lock (pending)
            {
                if (_generationJob is null) pending.Add(value);
                else Handle(value);
            }
        }

        // Resets the flags before the job starts, so a cancel from an earlier job cannot carry
        // over.
        _generationActive = true;
        _generationCancelRequested = false;
        _generationJob = null;
        _engine.EngineEventReceived += OnEvent;
        try
        {
            // Starting is not tied to _closed, so the start call itself is not abandoned; closing
            // cancels only the wait below.
            var started = await _engine.StartJobAsync(jobMethod, parameters,
                CancellationToken.None, "trace");
            lock (pending)
            {
                _generationJob = started;
                foreach (var value in pending) Handle(value);
                pending.Clear();
            }
            // Applies a cancel that arrived while the job was starting, unless the job has already
            // finished.
            if (_generationCancelRequested && !completion.Task.IsCompleted)
                await _engine.CancelJobAsync(_generationJob);
            // With a limit, a job running past it (300 seconds for local generation) raises
            // TimeoutException, and the catch below cancels it.
            return limit is { } timeout ? await completion.Task.WaitAsync(timeout, _closed.Token)
                : await completion.Task.WaitAsync(_closed.Token);
        }
        catch
        {
            // On timeout, close or failure, an unfinished job is cancelled on a best-effort basis
            // before the original exception is rethrown.
            if (_generationJob is { } activeJob && !completion.Task.IsCompleted)
            {
                try { await _engine.CancelJobAsync(activeJob); }
                catch { }
            }
            throw;
        }
        finally
        {
            // Always unsubscribes and clears the job state, so a later cancel command sees no
            // active generation.
            _engine.EngineEventReceived -= OnEvent;
            _generationActive = false;
            _generationJob = null;
        }
    }

    /// <summary>
    /// Guards engine-bound commands; a busy engine gives the page the BUSY code.
    /// </summary>
    private void EnsureIdle()
    {
        if (_engine.IsBusy) throw new InvalidOperationException("BUSY");
    }

    private void RememberReplay(object recording)
    {
        // Packs the reply sent to the page into a brain replay envelope, which becomes the current
        // replay that lab actions and saving work on.
        _replayEnvelope = BrainReplayFile.Pack(JsonSerializer.SerializeToElement(recording, Json));
    }
    private async Task<object> OpenReplayAsync()
    {
        // Any earlier pending replay is dropped first, so cancelling the picker leaves nothing
        // pending.
        _pendingReplay = null;
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".json" } };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        if (file is null) return new { opened = false };
        // Files over 64 MiB are refused before they are read.
        if ((await file.GetBasicPropertiesAsync()).Size > 64UL * 1024 * 1024)
            throw new InvalidDataException("REPLAY_TOO_LARGE");
        var json = await File.ReadAllTextAsync(file.Path, Encoding.UTF8, _closed.Token);
        // A leading byte-order mark is trimmed only to decide the replay kind; the parser for that
        // kind receives the untrimmed text.
        using var document = JsonDocument.Parse(json.TrimStart('\uFEFF'));
        var envelope = TrainingReplayFile.IsTraining(document.RootElement)
            ? TrainingReplayFile.Parse(json)
            : BrainReplayFile.Parse(json);
        // The opened replay stays pending until the page accepts or discards it.
        _pendingReplay = envelope;
        return new { opened = true, bundle = envelope };
    }
    private async Task<object> SaveReplayAsync(JsonElement payload)
    {
        // Saves either the accepted training replay or the current brain replay cut to one head,
        // after checking that the page still names the same recording.
        var recordingId = payload.GetProperty("recording_id").GetString() ?? "";
        // isTraining is true when the payload has no head property, and that selects the training
        // envelope. When a head is given, the brain replay is cut to that head by
        // BrainReplayFile.SelectHead.
        var isTraining = !payload.TryGetProperty("head", out var headElement);
        JsonElement source;
        if (isTraining)
        {
            if (_trainingEnvelope is not { } training) throw new InvalidOperationException("NO_RECORDING");
            if (TrainingReplayFile.Id(training) != recordingId) throw new InvalidOperationException("STALE_RECORDING");
            source = training;
        }
        else
        {
            // A brain save needs a brain envelope; a training envelope held in _replayEnvelope
            // counts as having no recording.
            if (_replayEnvelope is not { } value || TrainingReplayFile.IsTraining(value))
                throw new InvalidOperationException("NO_RECORDING");
            source = BrainReplayFile.SelectHead(value, recordingId, headElement.GetInt32());
        }
        var json = source.GetRawText();
        // Saves are limited to 64 MiB of UTF-8, the same limit OpenReplayAsync applies.
        if (Encoding.UTF8.GetByteCount(json) > 64 * 1024 * 1024) throw new InvalidDataException("REPLAY_TOO_LARGE");
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            FileTypeChoices = { { isTraining ? "Training Explorer" : "Brain Explorer", new List<string> { ".json" } } },
            SuggestedFileName = isTraining ? "training-step" : "brain-recording"
        };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        if (file is null) return new { completed = false };
        // A partially written same-name JSON would be a plausible but broken replay, so publish
        // it only after the complete UTF-8 content has been written.
        var directory = Path.GetDirectoryName(file.Path)!;
        var partial = Path.Combine(directory, $".{Path.GetFileName(file.Path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // The replay is written without a byte-order mark.
            await File.WriteAllTextAsync(partial, json, new UTF8Encoding(false), _closed.Token);
            _closed.Token.ThrowIfCancellationRequested();
            File.Move(partial, file.Path, true);
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
        // labs_incomplete is true only when the saved envelope contains that flag as JSON true, so
        // the page can tell the user some lab results are missing.
        return new { completed = true, labs_incomplete =
            source.TryGetProperty("labs_incomplete", out var incomplete) && incomplete.ValueKind == JsonValueKind.True };
    }
    /// <summary>
    /// Loads the training capture of a finished run as a pending training replay, after checking
    /// that the file is the one that run was meant to produce.
    /// </summary>
    public void SelectTrainingRecording(TORBETEC.App.Services.ActiveRun run)
    {
        var capture = run.Config.TrainingCapture
            ?? throw new InvalidOperationException("No training recording was planned.");
        // The run must be finished and its RunId a GUID in "N" form, 32 hex digits with no
        // hyphens.
        if (!run.IsFinished || !Guid.TryParseExact(run.Config.RunId, "N", out _))
            throw new InvalidOperationException("Invalid training recording source.");
        var projectRun = Path.Combine(
            App.Services.GetRequiredService<TORBETEC.Core.AppPaths>().ProjectFolder(run.Config.RunId), "run");
        // The run's output folder must be the project's own "run" folder, compared as full paths
        // without regard to case.
        if (!string.Equals(Path.GetFullPath(projectRun), Path.GetFullPath(run.OutputDirectory),
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("TRAINING_CAPTURE_OUTSIDE_STORAGE");
        var expected = TrainingCaptureReview.ExpectedFile(projectRun, capture.Step);
        // If the run reported a recording path, it must be the expected file for the planned
        // capture step.
        if (run.Result?.TrainingRecording is { } reported && !string.Equals(
            Path.GetFullPath(reported), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("TRAINING_CAPTURE_IDENTITY_MISMATCH");
        var info = new FileInfo(expected);
        // The file must exist, hold 1 to 2,097,152 bytes, and not be a link.
        if (!info.Exists || info.Length is < 1 or > 2_097_152
            || info.LinkTarget is not null)
            throw new InvalidDataException("TRAINING_CAPTURE_MISSING_OR_TOO_LARGE");
        // The strict UTF-8 decoder throws on invalid bytes instead of replacing them.
        var raw = File.ReadAllText(expected, new UTF8Encoding(false, true));
        var envelope = TrainingReplayFile.Parse(raw);
        // The parsed envelope must also fit the run's configuration before it is offered to the
        // page.
        TrainingCaptureReview.VerifyRecording(envelope, run.Config);
        // The capture stays pending like an opened file, so the page must still accept it before
        // it becomes the remembered training replay.
        _pendingReplay = envelope;
        _initialView = "training"; _concept = null; _visionRecording = null;
        ShowViewTitle("training");
        if (_ready) Send(new { version = 1, action = "settings", payload = new { training_recording = envelope } });
    }
    /// <summary>
    /// Supplies a training replay to the ready reply only while the training view is selected.
    /// </summary>
    private JsonElement? TrainingForReady()
    {
        if (_initialView != "training") return null;
        // A deliberately opened envelope must survive query navigation within the same window.
        if (_pendingReplay is { } replay && TrainingReplayFile.IsTraining(replay)) return replay;
        // A remembered training replay is made pending again, so a reloaded page can show it and
        // accept it as before.
        return _trainingEnvelope is { } remembered ? _pendingReplay = remembered : null;
    }
}
