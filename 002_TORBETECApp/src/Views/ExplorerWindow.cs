/*
 * Hosts a local web page in a WebView2 and acts as the bridge between that page's JSON messages
 * and the engine, trace, vision, wiki, learning and navigation services. The page is served from
 * the Explorer asset folder under a virtual host, and navigation, new windows, permissions,
 * downloads and off-host requests are all refused. OnMessage parses each request and answers
 * cancel, wiki and plan requests straight away. It runs every other action one at a time behind
 * the _handling flag and replies with the same id, carrying either a payload or an error string.
 * Selections the page makes by index are checked against an identity the page echoes back, so a
 * list refreshed between calls fails with a STALE_ code instead of acting on the wrong item. Long
 * generation jobs go through RunGenerationJobAsync, which matches engine events to the started job
 * and forwards progress to the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Models;
using TORBETEC.Core.Trace;
using TORBETEC.Core.Vision;
using TORBETEC.Core.Wiki;
using TORBETEC.Engine.Client.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;

namespace TORBETEC.App.Views;

public sealed partial class ExplorerWindow : Window
{
    /// <summary>
    /// Base of the virtual host that is mapped to the Explorer folder in OnLoaded; index.html is
    /// loaded from here, and IsLocal accepts only https URLs on exactly this host and default port.
    /// </summary>
    private const string Origin = "https://explorer.modelbuilder.invalid/";
    /// <summary>
    /// Used only by Send, so every anonymous object posted to the page gets snake_case property
    /// names, for example partialBytes becomes partial_bytes; JsonElement values inside a message
    /// are written unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };
    private readonly WebView2 _web = new();
    private readonly Grid _root = new();
    private readonly WindowCaption _caption;
    /// <summary>
    /// Cancelled once in the Closed handler; every engine call, dialog wait and file write takes
    /// its token, and Send and the catch blocks check it so nothing is posted to a closed window.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    private readonly EngineService _engine = App.Services.GetRequiredService<EngineService>();
    private readonly TraceService _trace = App.Services.GetRequiredService<TraceService>();
    private readonly ThemeService _theme = App.Services.GetRequiredService<ThemeService>();
    private readonly LanguageService _language = App.Services.GetRequiredService<LanguageService>();
    /// <summary>
    /// The three lists below form one index space the page selects from: local checkpoints first,
    /// then linked external models, then catalog models. With 3 checkpoints and 2 externals, index
    /// 4 is the second external and index 5 the first catalog model. Only CheckpointsAsync refills
    /// all three.
    /// </summary>
    private IReadOnlyList<CheckpointInfo> _checkpoints = [];
    private readonly ExternalModelService _external = App.Services.GetRequiredService<ExternalModelService>();
    private IReadOnlyList<ExternalModelLink> _externals = [];
    private IReadOnlyList<ExternalCatalogModel> _catalog = [];
    /// <summary>
    /// Filled by VisionRecordings and indexed by VisionSelect; the page's id is a position in this
    /// list.
    /// </summary>
    private IReadOnlyList<(string Path, string Kind)> _visionList = [];
    /// <summary>
    /// Filled together with _visionDevices by VisionModelsAsync; VisionChoiceAt and
    /// VisionRecordAsync index into these lists and check the echoed identities.
    /// </summary>
    private IReadOnlyList<VisionChoice> _visionModels = [];
    private IReadOnlyList<VisionDevice> _visionDevices = [];
    /// <summary>
    /// Trace snapshot shown for a local checkpoint; detail, sampling and learning requests naming
    /// any other snapshot id fail with STALE_RECORDING.
    /// </summary>
    private TraceSnapshot? _selected;
    /// <summary>
    /// True while a queued action from OnMessage is running; a second queued action arriving
    /// meanwhile is answered with BUSY instead of waiting.
    /// </summary>
    private bool _handling;
    /// <summary>
    /// Set by the page's ready action. Before that, pushed settings and vision-open messages are
    /// skipped, because Ready returns the same state when the page asks for it.
    /// </summary>
    private bool _ready;
    private string? _concept;
    /// <summary>
    /// Together with _generationCancelRequested and _generationJob, tracks the one job
    /// RunGenerationJobAsync runs. A cancel that arrives before the engine has returned a job id
    /// only sets the flag, and the job is cancelled as soon as its id is known.
    /// </summary>
    private bool _generationActive;
    private bool _generationCancelRequested;
    private string? _generationJob;
    /// <summary>
    /// Exactly one of these two recording ids is set at a time: GenerationRecordAsync sets the
    /// local one and RecordExternalAsync the external one, so local detail calls and external view,
    /// kv, heads and what-if calls each accept only their own kind.
    /// </summary>
    private string? _generationRecording;
    private string? _externalRecording;
    /// <summary>
    /// Snapshot captured from an external model. While set, Ready and TraceAsync prefer it over
    /// _selected and LearningAsync refuses; a local capture or SelectCurrent clears it.
    /// </summary>
    private JsonElement? _externalSnapshot;
    private JsonElement? _visionRecording;
    /// <summary>
    /// Free bytes reported with the external catalog, null when the catalog could not be read; it
    /// is passed on to the download confirmation dialog.
    /// </summary>
    private long? _catalogFree;
    /// <summary>
    /// Linked token source of the catalog or vision download now running, or null; both cancel
    /// actions trigger it, and the downloading method clears and disposes it when it ends.
    /// </summary>
    private CancellationTokenSource? _downloadCancel;
    /// <summary>
    /// Source key in the "id|fingerprint" form plus the device picked in the memory dialog;
    /// CheckpointsAsync reports that device only for the external entry whose key matches and which
    /// the engine reports as loaded.
    /// </summary>
    private (string Source, string Device)? _loadedDevice;
    private CancellationTokenSource? _visionCancel;
    /// <summary>
    /// One row of the vision model list: either a catalog model (Model set, CheckpointPath null) or
    /// a training checkpoint file (Model null, CheckpointPath set). Identity is the string the page
    /// must echo back when selecting it.
    /// </summary>
    private sealed record VisionChoice(
        string Identity,
        string Label,
        VisionCatalogModel? Model,
        string? CheckpointPath);
    /// <summary>
    /// Null when no external snapshot is held; GetProperty throws if the held snapshot lacks
    /// snapshot_id.
    /// </summary>
    private string? ExternalSnapshotId => _externalSnapshot?.GetProperty("snapshot_id").GetString();
    /// <summary>
    /// Reads a string property from the external service's loaded-model JSON. It returns null when
    /// nothing is loaded, the property is absent, or the property is not a string.
    /// </summary>
    private string? LoadedText(string name)
        => _external.Loaded is JsonElement value && value.TryGetProperty(name, out var item)
            && item.ValueKind == JsonValueKind.String ? item.GetString() : null;
    /// <summary>
    /// Passed as output_root on every external brain call, so recordings are written and read back
    /// under the same folder.
    /// </summary>
    private string StoreRoot => App.Services.GetRequiredService<AppPaths>().BrainRecordings;

    /// <summary>
    /// Keeps the concept so Ready can hand it to a page that has not started yet; if the page is
    /// already ready, it is pushed at once as a settings message.
    /// </summary>
    public void SelectConcept(string concept)
    {
        SelectBrain();
        _concept = concept;
        if (_ready) Send(new { version = 1, type = "settings", payload = new { concept } });
    }

    /// <summary>
    /// Loading may throw for paths outside Vision storage or bad sizes; if the page is not ready
    /// yet, Ready delivers the recording in its visionRecording field instead.
    /// </summary>
    public void SelectVisionRecording(string path)
    {
        LoadVisionRecording(path);
        if (_ready) Send(new { version = 1, type = "vision-open", payload = _visionRecording!.Value });
    }
    /// <summary>
    /// Accepts only files that VisionService owns, with a size of 1 to 64,000,000 bytes. The root
    /// element is cloned because the parsed document is disposed when the method returns, and the
    /// window title switches to the vision view.
    /// </summary>
    private JsonElement LoadVisionRecording(string path)
    {
        if (!App.Services.GetRequiredService<VisionService>().OwnsRecording(path))
            throw new InvalidOperationException("The recording is outside Vision storage.");
        var file = new FileInfo(path);
        if (!file.Exists || file.Length is < 1 or > 64_000_000)
            throw new InvalidDataException("The Vision recording is missing or too large.");
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        _visionRecording = document.RootElement.Clone();
        ShowViewTitle(true);
        return _visionRecording.Value;
    }
    /// <summary>
    /// The title bar is the custom caption, so both the window title and the caption text are set
    /// to keep them the same.
    /// </summary>
    private void ShowViewTitle(bool vision)
    {
        Title = vision ? "MELSARIX LLM Studio · Vision Explorer" : "MELSARIX LLM Studio · Explorer";
        _caption.Caption = Title;
    }

    /// <summary>
    /// Row 0 holds the caption, sized to its content, and row 1 gives the WebView all remaining
    /// space. Content is extended into the title bar with the caption as its drag region, and theme
    /// and language events from the app-wide services are followed until the window closes.
    /// </summary>
    public ExplorerWindow()
    {
        Title = "MELSARIX LLM Studio · Explorer";
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "App.ico"));
        // Initial size in raw pixels; OnLoaded resizes again once the display scale is known.
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1440, 900));
        Content = _root;
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _caption = new WindowCaption { Caption = Title };
        _root.Children.Add(_caption);
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(_caption);
        SystemBackdrop = new MicaBackdrop();
        Grid.SetRow(_web, 1);
        _root.Children.Add(_web);
        _root.RequestedTheme = _theme.ResolvedTheme;
        AppWindow.TitleBar.PreferredTheme = _theme.ResolvedTheme == ElementTheme.Dark
            ? TitleBarTheme.Dark
            : TitleBarTheme.Light;
        // Starts from the trace service's current snapshot, so a recording made elsewhere is shown
        // when the page first calls ready.
        _selected = _trace.Current;
        _theme.ResolvedThemeChanged += OnTheme;
        _language.LanguageChanged += OnLanguage;
        // WebView setup waits for Loaded because it needs Content.XamlRoot for the scale factor;
        // the handler removes itself on its first run so setup happens once.
        _web.Loaded += OnLoaded;
        // On close, pending engine calls are cancelled, the handlers on the shared services are
        // removed so they stop calling into this window, and the WebView is closed.
        Closed += (_, _) =>
        {
            _closed.Cancel();
            _theme.ResolvedThemeChanged -= OnTheme;
            _language.LanguageChanged -= OnLanguage;
            _web.Close();
        };
    }

    /// <summary>
    /// Because this is async void, every failure is caught here: one HResult gets a runtime-missing
    /// panel under the caption, and any other error replaces the whole window content with its
    /// message.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        _web.Loaded -= OnLoaded;
        try
        {
            // Preserve the physical window size on monitors with different scale factors.
            if (Content.XamlRoot is { } scaleRoot)
            {
                // Scales the 1440 x 900 design size by the monitor's rasterisation scale and
                // clamps it to the work area; at scale 1.5 that gives 2160 x 1350, which a 1920 x
                // 1040 work area clamps to 1920 x 1040.
                var work = DisplayArea.GetFromWindowId(
                    AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
                AppWindow.Resize(new Windows.Graphics.SizeInt32(
                    Math.Min(work.Width, (int)Math.Round(1440 * scaleRoot.RasterizationScale)),
                    Math.Min(work.Height, (int)Math.Round(900 * scaleRoot.RasterizationScale))));
            }
            var root = Path.Combine(AppContext.BaseDirectory, "Explorer");
            // The message EXPLORER_ASSETS_MISSING reaches the general catch below and is shown as
            // text.
            if (!File.Exists(Path.Combine(root, "index.html")))
                throw new InvalidOperationException("EXPLORER_ASSETS_MISSING");
            var paths = App.Services.GetRequiredService<AppPaths>();
            // The WebView2 user data folder is placed under the app's cache directory rather than
            // next to the executable.
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(
                null, Path.Combine(paths.Cache, "webview2"), null);
            await _web.EnsureCoreWebView2Async(environment);
            // The window can close while the WebView is being created; nothing more is set up in
            // that case.
            if (_closed.IsCancellationRequested) return;
            var core = _web.CoreWebView2;
            // Host objects, context menus, developer tools and the status bar are disabled, so the
            // page can talk to the app only through web messages.
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Serves files from the Explorer folder under the virtual host, with cross-origin
            // access to those files denied.
            core.SetVirtualHostNameToFolderMapping(
                "explorer.modelbuilder.invalid", root,
                CoreWebView2HostResourceAccessKind.DenyCors);
            // Top-level navigation is allowed only to local URLs, new windows are swallowed, every
            // permission prompt is denied and every download is cancelled.
            core.NavigationStarting += (_, e) => e.Cancel = !IsLocal(e.Uri);
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.PermissionRequested += (_, e) =>
                e.State = CoreWebView2PermissionState.Deny;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            // The "*" filter on all contexts sends every request through the handler below, so
            // anything not on the virtual host gets an empty 403 response.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                if (!IsLocal(e.Request.Uri))
                    e.Response = core.Environment.CreateWebResourceResponse(
                        null, 403, "Forbidden", "");
            };
            // Attached before the page is navigated to, so the page's first message reaches
            // OnMessage.
            core.WebMessageReceived += OnMessage;
            _web.Source = new Uri(Origin + "index.html");
        }
        catch (Exception error) when (error.HResult == unchecked((int)0x80070002))
        {
            // For this HResult the WebView is hidden and a localised explanation with a download
            // link is placed in row 1, leaving the caption and title bar in place.
            if (_closed.IsCancellationRequested) return;
            _web.Visibility = Visibility.Collapsed;
            var panel = new StackPanel { Spacing = 16, Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock
            {
                Text = _language["Explorer.WebView2Missing"],
                TextWrapping = TextWrapping.Wrap,
            });
            panel.Children.Add(new HyperlinkButton
            {
                Content = _language["Explorer.WebView2Download"],
                NavigateUri = new Uri("https://developer.microsoft.com/microsoft-edge/webview2/#download-section"),
            });
            Grid.SetRow(panel, 1);
            _root.Children.Add(panel);
        }
        catch (Exception error)
        {
            // Clears the caption as well and shows only the error text, for example
            // EXPLORER_ASSETS_MISSING.
            if (_closed.IsCancellationRequested) return;
            _root.Children.Clear();
            _root.Children.Add(new TextBlock
            {
                Text = error.Message,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(24),
            });
        }
    }

    /// <summary>
    /// Requires an absolute https URL on exactly the virtual host with the default port, so the
    /// same host on port 8443, or over http, is rejected. Navigation, resource requests and
    /// incoming messages all rely on this check.
    /// </summary>
    private static bool IsLocal(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme == "https" && uri.Host == "explorer.modelbuilder.invalid"
        && uri.IsDefaultPort;

    /// <summary>
    /// Silently drops the message once the window is closing or when the WebView core was never
    /// created, for example after OnLoaded failed.
    /// </summary>
    private void Send(object value)
    {
        if (!_closed.IsCancellationRequested && _web.CoreWebView2 is not null)
            _web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(value, Json));
    }

    /// <summary>
    /// Theme is sent as "dark" or "light" from the resolved theme, together with the current
    /// language tag.
    /// </summary>
    private object Settings() => new
    {
        theme = _theme.ResolvedTheme == ElementTheme.Dark ? "dark" : "light",
        language = _language.Tag,
    };

    /// <summary>
    /// Updates the XAML theme and title bar colours at once; the page only gets the new settings
    /// once it has called ready.
    /// </summary>
    private void OnTheme(object? sender, EventArgs e)
    {
        _root.RequestedTheme = _theme.ResolvedTheme;
        AppWindow.TitleBar.PreferredTheme = _theme.ResolvedTheme == ElementTheme.Dark
            ? TitleBarTheme.Dark
            : TitleBarTheme.Light;
        if (_ready) Send(new { version = 1, type = "settings", payload = Settings() });
    }
    /// <summary>
    /// The event argument is not used; Settings reads the current tag from the language service.
    /// </summary>
    private void OnLanguage(object? sender, string language)
    {
        if (_ready) Send(new { version = 1, type = "settings", payload = Settings() });
    }

    /// <summary>
    /// Expects {version: 1, id, action, payload}. Messages from a non-local source, over 2,000,000
    /// characters, with another version, or with an empty or over-40-character id are dropped
    /// without a reply. Once the id is read, any failure is answered as {version, id, error}.
    /// </summary>
    private async void OnMessage(
        CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (!IsLocal(args.Source) || _closed.IsCancellationRequested) return;
        string? id = null;
        try
        {
            var raw = args.WebMessageAsJson;
            // Length is checked on the raw JSON text before parsing, so an oversized message is
            // never parsed.
            if (raw.Length > 2_000_000) return;
            using var document = JsonDocument.Parse(raw);
            var message = document.RootElement;
            if (message.GetProperty("version").GetInt32() != 1) return;
            id = message.GetProperty("id").GetString();
            if (string.IsNullOrEmpty(id) || id.Length > 40) return;
            var action = message.GetProperty("action").GetString();
            // The four actions handled before the _handling check can run while a long queued
            // action is in progress; a cancel in particular must reach a generation or download
            // that holds the flag.
            if (action == "brain-generation-cancel")
            {
                if (raw.Length > 32 * 1024) throw new InvalidOperationException("INVALID_REQUEST");
                // If a job is active but the engine has not yet returned its id, only the flag is
                // set, and RunGenerationJobAsync cancels the job right after it starts.
                _generationCancelRequested = _generationActive;
                if (_generationActive && _generationJob is { } jobId)
                    await _engine.CancelJobAsync(jobId);
                var download = _downloadCancel;
                download?.Cancel();
                // Reports true when a generation was active or a download source existed at the
                // time of the request.
                Send(new { version = 1, id, payload = new { cancelled = _generationActive || download is not null } });
                return;
            }
            if (message.GetProperty("action").GetString() == "vision-cancel")
            {
                if (raw.Length > 32 * 1024) throw new InvalidOperationException("INVALID_REQUEST");
                var visionCancel = _visionCancel;
                var download = _downloadCancel;
                // Cancels both a running vision run and any running download; the reply reports
                // whether either existed.
                visionCancel?.Cancel();
                download?.Cancel();
                Send(new { version = 1, id, payload = new { cancelled = visionCancel is not null || download is not null } });
                return;
            }
            if (message.GetProperty("action").GetString() == "wiki")
            {
                if (raw.Length > 32 * 1024) throw new InvalidOperationException("INVALID_REQUEST");
                // Wiki lookups only read the wiki service, so they are answered at once without
                // the busy flag.
                Send(new { version = 1, id,
                    payload = WikiTerms(message.GetProperty("payload")) });
                return;
            }
            if (message.GetProperty("action").GetString() == "brain-generation-plan")
            {
                if (raw.Length > 32 * 1024) throw new InvalidOperationException("INVALID_REQUEST");
                // A plan request runs outside the busy flag, so it can arrive and finish while a
                // queued action is still awaiting; the reply carries the id of this message.
                var correlation = id;
                Send(new { version = 1, id = correlation,
                    payload = (object)await GenerationPlanAsync(message.GetProperty("payload")) });
                return;
            }
            // Every other action is run one at a time; a request arriving during another gets BUSY
            // rather than queuing.
            if (_handling)
            {
                Send(new { version = 1, id, error = "BUSY" });
                return;
            }
            _handling = true;
            try
            {
                var action2 = message.GetProperty("action").GetString();
                // Only a comparison export may carry more than 32 KiB.
                if (action2 != "comparison-export" && raw.Length > 32 * 1024)
                    throw new InvalidOperationException("INVALID_REQUEST");
                var payload = message.GetProperty("payload");
                // Unknown actions throw INVALID_REQUEST. Handlers such as capture or
                // select-current may return null, which is sent as a null payload.
                object? result = action2 switch
                {
                    "about" => OpenAbout(),
                    "ready" => Ready(),
                    "checkpoints" => await CheckpointsAsync(),
                    "external-download" => await ExternalDownloadAsync(payload),
                    "external-load" => await ExternalLoadAsync(payload),
                    "capture" => await LiveCaptureAsync(payload),
                    "brain-capture" => await GenerationCaptureAsync(payload),
                    "chapter" => OpenChapter(payload),
                    "brain-head" => await BrainHeadAsync(payload),
                    "brain-generation" => await GenerationRecordAsync(payload),
                    "brain-generation-view" => await GenerationViewAsync(payload),
                    "brain-generation-kv" => await GenerationKvAsync(payload),
                    "brain-generation-heads" => await GenerationHeadsAsync(payload),
                    "brain-generation-what-if" => await GenerationWhatIfAsync(payload),
                    "brain-generation-detail" => await GenerationDetailAsync(payload),
                    "brain-input-detail" => await GenerationInputDetailAsync(payload),
                    "select-current" => SelectCurrent(),
                    "detail" or "sampling" => await TraceAsync(action2, payload),
                    "learning" => await LearningAsync(payload),
                    "view" => View(payload),
                    "vision-recordings" => VisionRecordings(),
                    "vision-select" => VisionSelect(payload),
                    "vision-models" => await VisionModelsAsync(),
                    "vision-download" => await VisionDownloadRequestAsync(payload),
                    "vision-record" => await VisionRecordRequestAsync(payload),
                    "comparison-export" => await ExportCsvAsync(payload),
                    "wiki-open" => OpenWikiTopic(payload),
                    _ => throw new InvalidOperationException("INVALID_REQUEST"),
                };

                Send(new { version = 1, id, payload = result });
            }
            finally { _handling = false; }
        }
        catch (Exception error)
        {
            // Error codes are sent as the exception message, for example BUSY or STALE_RECORDING;
            // other exceptions send their own message text. A message dropped before its id was
            // read gets no reply.
            if (id is not null)
                Send(new { version = 1, id, error = error.Message });
        }
    }

    /// <summary>
    /// Moves the main window to its About page and brings it to the front; the Explorer window
    /// stays open.
    /// </summary>
    private static object OpenAbout()
    {
        App.Services.GetRequiredService<NavigationService>().Navigate("about");
        App.MainWindow.Activate();
        return true;
    }

    /// <summary>
    /// Marks the page ready and returns the state it needs to start: settings, the external
    /// snapshot if one is held (otherwise the local one), the pending concept and any Vision
    /// recording.
    /// </summary>
    private object Ready()
    {
        _ready = true;
        return new
        {
            settings = Settings(),
            snapshot = (object?)_externalSnapshot ?? _selected,
            concept = _concept,
            visionRecording = _visionRecording,
        };
    }

    /// <summary>
    /// Rebuilds all three model lists and returns them as one array with consecutive ids. The
    /// engine's loaded source is queried only when at least one external link exists, and catalog
    /// read failures leave the catalog part empty instead of failing the request.
    /// </summary>
    private async Task<object> CheckpointsAsync()
    {
        EnsureIdle();
        _checkpoints = await _trace.ListCheckpointsAsync(_closed.Token);
        _externals = new ExternalLinkStore(App.Services.GetRequiredService<AppPaths>()).List()
            .Where(m => m.SupportedArchitecture).ToArray();
        var loadedSource = _externals.Count > 0 ? await LoadedSourceAsync() : null;
        await ReadCatalogAsync();
        var language = LanguageService.Current.Strings.Language;
        // Only the dataset directory's name is shown, with the full path kept in datasetDir; a
        // non-finite validation loss is sent as null.
        return _checkpoints.Select((c, index) => (object)new
        {
            id = index,
            label = c.SelectionLabel,
            directory = c.Directory,
            step = c.Step,
            kind = c.Kind,
            best = c.IsBest,
            run = c.RunId,
            dataset = string.IsNullOrEmpty(c.DatasetDir) ? "" : new DirectoryInfo(c.DatasetDir).Name,
            datasetDir = c.DatasetDir,
            valLoss = c.ValLoss is double loss && double.IsFinite(loss) ? loss : (double?)null,
        }).Concat(_externals.Select((m, index) =>
        {
            // Same "id|fingerprint" form that LoadedSourceAsync builds from the engine status, so
            // equal keys mean this link is the model now loaded.
            var key = m.Id + "|" + m.Fingerprint;
            var loaded = loadedSource == key;
            return (object)new
            {
                // External ids continue after the local checkpoints, so ExternalAt subtracts the
                // checkpoint count to recover the list position.
                id = _checkpoints.Count + index,
                label = m.Name + " · " + m.ArchitectureLabel,
                identity = "external:" + m.Id,
                type = "external",
                external = true,
                chat = m.HasChatTemplate,
                loaded,
                device = loaded ? LoadedText("device") : null,
                dtype = loaded ? LoadedText("compute_dtype") : null,
                chosenDevice = loaded && _loadedDevice?.Source == key ? _loadedDevice?.Device : null,
            };
        })).Concat(_catalog.Select((m, index) => (object)new
        {
            // Catalog ids follow both earlier lists; CatalogAt subtracts both counts. Catalog
            // entries are never marked loaded.
            id = _checkpoints.Count + _externals.Count + index,
            label = m.Name + " · " + m.FamilyLabel,
            identity = "catalog:" + m.ModelId,
            type = "catalog",
            external = true,
            catalog = true,
            chat = m.ChatTemplate,
            loaded = false,
            downloaded = m.Downloaded,
            partialBytes = m.PartialBytes,
            size = m.SizeBytes,
            licence = m.Licence,
            summary = m.SummaryFor(language),
            goodFirstModel = m.GoodFirstModel,
        })).ToArray();
    }

    /// <summary>
    /// Busy check first, then the catalog index and identity are checked before any dialog opens.
    /// </summary>
    private Task<object> ExternalDownloadAsync(JsonElement payload)
    {
        EnsureIdle();
        return DownloadCatalogAsync(CatalogAt(payload));
    }

    /// <summary>
    /// The memory dialog does the loading; its approval callback records the chosen device name,
    /// and the device is remembered only when the dialog returns a value.
    /// </summary>
    private async Task<object> ExternalLoadAsync(JsonElement payload)
    {
        EnsureIdle();
        var link = ExternalAt(payload);
        string? chosenDevice = null;
        var loaded = await new ExternalMemoryDialog(
            Content.XamlRoot, LanguageService.Current.Strings, link, ExternalDeviceTarget.Automatic)
            .ShowAsync(true, null, _closed.Token, "trace",
                approval => chosenDevice = approval.DeviceName);
        if (loaded.HasValue)
            _loadedDevice = (link.Id + "|" + link.Fingerprint, chosenDevice!);
        return new { loaded = loaded.HasValue };
    }

    /// <summary>
    /// Index may point at a local checkpoint or an external link but not a catalog entry; text may
    /// be empty but not over 8192 characters. An external capture needs matching files on disk and
    /// a loaded session, and it replaces the held external snapshot.
    /// </summary>
    private async Task<object?> LiveCaptureAsync(JsonElement payload)
    {
        EnsureIdle();
        var index = payload.GetProperty("checkpoint").GetInt32();
        var text = payload.GetProperty("text").GetString() ?? "";
        if (index < 0 || index >= _checkpoints.Count + _externals.Count || text.Length > 8 * 1024)
            throw new InvalidOperationException("INVALID_REQUEST");
        if (index >= _checkpoints.Count)
        {
            var session = await SessionForAsync(ExternalAt(payload), true)
                ?? throw new InvalidOperationException("EXTERNAL_NOT_LOADED");
            _externalSnapshot = await _engine.CallAsync<JsonElement>("external.explorer_capture",
                new { session_id = session, text }, _closed.Token, "trace");
            return _externalSnapshot;
        }
        // The expected_checkpoint check is optional here and compares directories
        // case-insensitively; a mismatch means the page's list is out of date.
        if (payload.TryGetProperty("expected_checkpoint", out var expected)
            && !string.Equals(expected.GetString(), _checkpoints[index].Directory,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("STALE_CHECKPOINT_SELECTION");
        _externalSnapshot = null;
        _selected = await _trace.RecordAsync(_checkpoints[index], text, _closed.Token);
        return _selected;
    }

    /// <summary>
    /// Records text A and then text B on the same local checkpoint. The first is kept for
    /// comparison, so BrainHeadAsync later finds it as the trace baseline and the second as
    /// _selected. The combined brain view for the requested head is built from both snapshot ids.
    /// </summary>
    private async Task<object> GenerationCaptureAsync(JsonElement payload)
    {
        EnsureIdle();
        var index = payload.GetProperty("checkpoint").GetInt32();
        var textA = payload.GetProperty("text_a").GetString() ?? "";
        var textB = payload.GetProperty("text_b").GetString() ?? "";
        var head = payload.GetProperty("head").GetInt32();
        // Both texts must be non-blank and at most 8192 characters, and the head must not be
        // negative; only local checkpoints are accepted.
        if (index < 0 || index >= _checkpoints.Count || head < 0
            || textA.Length > 8 * 1024 || textB.Length > 8 * 1024
            || string.IsNullOrWhiteSpace(textA) || string.IsNullOrWhiteSpace(textB))
            throw new InvalidOperationException("INVALID_REQUEST");
        if (!string.Equals(payload.GetProperty("expected_checkpoint").GetString(),
                _checkpoints[index].Directory, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("STALE_CHECKPOINT_SELECTION");
        // The old baseline is cleared first so that a failure part-way through leaves no pairing
        // from an earlier comparison.
        await _trace.ClearBaselineAsync(_closed.Token);
        _externalSnapshot = null;
        _selected = await _trace.RecordAsync(_checkpoints[index], textA, _closed.Token);
        var first = _selected ?? throw new InvalidOperationException("RECORDING_FAILED");
        _trace.KeepForComparison();
        _selected = await _trace.RecordAsync(_checkpoints[index], textB, _closed.Token);
        if (_selected is null) throw new InvalidOperationException("RECORDING_FAILED");
        var view = await _engine.CallAsync<JsonElement>("trace.brain",
            new { snapshot_ids = new[] { first.SnapshotId, _selected.SnapshotId }, head },
            _closed.Token);
        return new { view, texts = new[] { textA, textB }, title = _checkpoints[index].SelectionLabel };
    }

    /// <summary>
    /// Checks that the chapter exists, remembers it, sets the optional concept anchor, then
    /// navigates the main window to learn, reloads it and brings it to the front.
    /// </summary>
    private static object OpenChapter(JsonElement payload)
    {
        var learn = App.Services.GetRequiredService<LearnService>();
        var id = payload.GetProperty("id").GetString();
        if (learn.Find(id) is null) throw new InvalidOperationException("INVALID_REQUEST");
        learn.Remember(id);
        learn.PendingAnchor = payload.TryGetProperty("concept", out var concept)
            ? concept.GetString() : null;
        App.Services.GetRequiredService<NavigationService>().Navigate("learn");
        App.Services.GetRequiredService<NavigationService>().Reload();
        App.MainWindow.Activate();
        return true;
    }

    /// <summary>
    /// Needs exactly two ids, in the order baseline then current selection, as left by
    /// GenerationCaptureAsync; any other pair is treated as stale.
    /// </summary>
    private async Task<object> BrainHeadAsync(JsonElement payload)
    {
        EnsureIdle();
        var ids = payload.GetProperty("snapshot_ids").EnumerateArray()
            .Select(x => x.GetString()).ToArray();
        if (ids.Length != 2 || _trace.Baseline?.SnapshotId != ids[0] || _selected?.SnapshotId != ids[1])
            throw new InvalidOperationException("STALE_RECORDING");
        return await _engine.CallAsync<JsonElement>("trace.brain",
            new { snapshot_ids = ids, head = payload.GetProperty("head").GetInt32() },
            _closed.Token);
    }

    /// <summary>
    /// Local checkpoints start a generation job with the options passed through unchanged; external
    /// indexes go to RecordExternalAsync. Both texts must be non-blank and at most 8192 characters.
    /// </summary>
    private async Task<object> GenerationRecordAsync(JsonElement payload)
    {
        EnsureIdle();
        var index = payload.GetProperty("checkpoint").GetInt32();
        var textA = payload.GetProperty("text_a").GetString() ?? "";
        var textB = payload.GetProperty("text_b").GetString() ?? "";
        if (index < 0 || index >= _checkpoints.Count + _externals.Count
            || textA.Length > 8 * 1024 || textB.Length > 8 * 1024
            || string.IsNullOrWhiteSpace(textA) || string.IsNullOrWhiteSpace(textB))
            throw new InvalidOperationException("INVALID_REQUEST");
        if (index >= _checkpoints.Count)
            return await RecordExternalAsync(ExternalAt(payload), payload, textA, textB);
        var checkpoint = _checkpoints[index];
        if (!string.Equals(payload.GetProperty("expected_checkpoint").GetString(),
                checkpoint.Directory, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("STALE_CHECKPOINT_SELECTION");
        var recording = await RecordGenerationAsync(new
        {
            ckpt_dir = checkpoint.Directory,
            tok_dir = checkpoint.TokenizerDir,
            texts = new[] { textA, textB },
            options = payload.GetProperty("options").Clone(),
        });
        // Switches detail requests to this local recording and disables the external-only view,
        // kv, heads and what-if calls.
        _generationRecording = recording.GetProperty("recording_id").GetString();
        _externalRecording = null;
        return new { view = recording, title = checkpoint.SelectionLabel };
    }

    /// <summary>
    /// Works only on the current external recording; heads from 0 to 1024 are accepted, and
    /// anything else is reported as a stale recording.
    /// </summary>
    private async Task<object> GenerationViewAsync(JsonElement payload)
    {
        EnsureIdle();
        var recording = payload.GetProperty("recording_id").GetString();
        var head = payload.GetProperty("head").GetInt32();
        if (string.IsNullOrEmpty(_externalRecording) || recording != _externalRecording
            || head < 0 || head > 1024)
            throw new InvalidOperationException("STALE_RECORDING");
        var view = await _engine.CallAsync<JsonElement>("external.brain_view", new
        {
            output_root = StoreRoot, recording_id = recording, head,
        }, _closed.Token);
        return new { view };
    }

    /// <summary>
    /// Range limits: side 0 or 1, layer 0 to 4096, key-value head 0 to 1024, position 0 to 4096; a
    /// stale recording id is checked before the ranges.
    /// </summary>
    private async Task<object> GenerationKvAsync(JsonElement payload)
    {
        EnsureIdle();
        var recording = payload.GetProperty("recording_id").GetString();
        var side = payload.GetProperty("side").GetInt32();
        var layer = payload.GetProperty("layer").GetInt32();
        var kvHead = payload.GetProperty("kv_head").GetInt32();
        var position = payload.GetProperty("position").GetInt32();
        if (string.IsNullOrEmpty(_externalRecording) || recording != _externalRecording)
            throw new InvalidOperationException("STALE_RECORDING");
        if (side is < 0 or > 1 || layer is < 0 or > 4096
            || kvHead is < 0 or > 1024 || position is < 0 or > 4096)
            throw new InvalidOperationException("INVALID_REQUEST");
        return await _engine.CallAsync<JsonElement>("external.brain_kv", new
        {
            output_root = StoreRoot, recording_id = recording,
            side, layer, kv_head = kvHead, position,
        }, _closed.Token);
    }

    /// <summary>
    /// Same checks as the key-value call, without the head index.
    /// </summary>
    private async Task<object> GenerationHeadsAsync(JsonElement payload)
    {
        EnsureIdle();
        var recording = payload.GetProperty("recording_id").GetString();
        var side = payload.GetProperty("side").GetInt32();
        var layer = payload.GetProperty("layer").GetInt32();
        var position = payload.GetProperty("position").GetInt32();
        if (string.IsNullOrEmpty(_externalRecording) || recording != _externalRecording)
            throw new InvalidOperationException("STALE_RECORDING");
        if (side is < 0 or > 1 || layer is < 0 or > 4096 || position is < 0 or > 4096)
            throw new InvalidOperationException("INVALID_REQUEST");
        return await _engine.CallAsync<JsonElement>("external.brain_heads", new
        {
            output_root = StoreRoot, recording_id = recording, side, layer, position,
        }, _closed.Token);
    }

    /// <summary>
    /// Temperature must be finite and within 0 to 5, and the round within 0 to 4096. top_k and
    /// top_p are optional, and any non-number value for them is sent as null.
    /// </summary>
    private async Task<object> GenerationWhatIfAsync(JsonElement payload)
    {
        EnsureIdle();
        var recording = payload.GetProperty("recording_id").GetString();
        var side = payload.GetProperty("side").GetInt32();
        var round = payload.GetProperty("round").GetInt32();
        var temperature = payload.GetProperty("temperature").GetDouble();
        if (string.IsNullOrEmpty(_externalRecording) || recording != _externalRecording)
            throw new InvalidOperationException("STALE_RECORDING");
        if (side is < 0 or > 1 || round is < 0 or > 4096
            || !double.IsFinite(temperature) || temperature is < 0.0 or > 5.0)
            throw new InvalidOperationException("INVALID_REQUEST");
        int? topK = payload.TryGetProperty("top_k", out var k) && k.ValueKind == JsonValueKind.Number
            ? k.GetInt32() : null;
        double? topP = payload.TryGetProperty("top_p", out var p) && p.ValueKind == JsonValueKind.Number
            ? p.GetDouble() : null;
        return await _engine.CallAsync<JsonElement>("external.brain_what_if", new
        {
            output_root = StoreRoot, recording_id = recording,
            side, round, temperature, top_k = topK, top_p = topP,
        }, _closed.Token);
    }

    /// <summary>
    /// Only the id of the current local generation recording is checked; side, round, layer, head
    /// and position are passed to the engine without range checks.
    /// </summary>
    private async Task<object> GenerationDetailAsync(JsonElement payload)
    {
        EnsureIdle();
        var recording = payload.GetProperty("recording_id").GetString();
        if (string.IsNullOrEmpty(_generationRecording) || recording != _generationRecording)
            throw new InvalidOperationException("STALE_RECORDING");
        return await _engine.CallAsync<JsonElement>("trace.generation_detail", new
        {
            recording_id = recording,
            side = payload.GetProperty("side").GetInt32(),
            round = payload.GetProperty("round").GetInt32(),
            layer = payload.GetProperty("layer").GetInt32(),
            head = payload.GetProperty("head").GetInt32(),
            position = payload.GetProperty("position").GetInt32(),
        }, _closed.Token);
    }

    /// <summary>
    /// The snapshot must be either the trace baseline or the current selection. Detail is capped at
    /// 32 entries, and sampling uses fixed options (temperature 1, top_k 0, top_p 1) capped at 12
    /// results.
    /// </summary>
    private async Task<object> GenerationInputDetailAsync(JsonElement payload)
    {
        EnsureIdle();
        var snapshotId = payload.GetProperty("snapshot_id").GetString();
        var snapshot = (_trace.Baseline?.SnapshotId == snapshotId ? _trace.Baseline
            : _selected?.SnapshotId == snapshotId ? _selected : null)
            ?? throw new InvalidOperationException("STALE_RECORDING");
        var detail = await _engine.CallAsync<JsonElement>("trace.explorer", new
        {
            snapshot_id = snapshotId,
            layer = payload.GetProperty("layer").GetInt32(),
            head = payload.GetProperty("head").GetInt32(),
            limit = 32,
        }, _closed.Token);
        var sample = await _engine.CallAsync<JsonElement>("trace.sample", new
        {
            snapshot_id = snapshotId,
            options = new { temperature = 1, top_k = 0, top_p = 1 },
            limit = 12,
        }, _closed.Token);
        return new { snapshot, detail, sample };
    }

    /// <summary>
    /// Drops any external snapshot and shows the trace service's current snapshot, which may be
    /// null.
    /// </summary>
    private object? SelectCurrent()
    {
        _externalSnapshot = null;
        _selected = _trace.Current;
        return _selected;
    }

    /// <summary>
    /// While an external snapshot is held, only its id is accepted and the external engine methods
    /// are used; otherwise the id must match _selected and the trace methods are used. Sampling
    /// results are capped at 12.
    /// </summary>
    private async Task<object> TraceAsync(string action, JsonElement payload)
    {
        EnsureIdle();
        var snapshotId = payload.GetProperty("snapshot_id").GetString() ?? "";
        if (ExternalSnapshotId is { } external)
        {
            if (external != snapshotId) throw new InvalidOperationException("STALE_RECORDING");
            return action == "detail"
                ? await _engine.CallAsync<JsonElement>("external.explorer_detail", new
                {
                    snapshot_id = snapshotId,
                    layer = payload.GetProperty("layer").GetInt32(),
                    head = payload.GetProperty("head").GetInt32(),
                }, _closed.Token)
                : await _engine.CallAsync<JsonElement>("external.explorer_sample", new
                {
                    snapshot_id = snapshotId,
                    options = payload.GetProperty("options"),
                    limit = 12,
                }, _closed.Token);
        }
        if (_selected is null || _selected.SnapshotId != snapshotId)
            throw new InvalidOperationException("STALE_RECORDING");
        return action == "detail"
            ? await _engine.CallAsync<JsonElement>("trace.explorer", new
            {
                snapshot_id = snapshotId,
                layer = payload.GetProperty("layer").GetInt32(),
                head = payload.GetProperty("head").GetInt32(),
            }, _closed.Token)
            : await _engine.CallAsync<JsonElement>("trace.sample", new
            {
                snapshot_id = snapshotId,
                options = payload.GetProperty("options"),
                limit = 12,
            }, _closed.Token);
    }

    /// <summary>
    /// Only the embeddings and ablation experiments are accepted, and only on a local snapshot that
    /// is still selected.
    /// </summary>
    private async Task<object> LearningAsync(JsonElement payload)
    {
        EnsureIdle();
        var snapshotId = payload.GetProperty("snapshot_id").GetString();
        if (_externalSnapshot.HasValue)
            throw new InvalidOperationException("EXTERNAL_NOT_SUPPORTED");
        if (_selected is null || _selected.SnapshotId != snapshotId)
            throw new InvalidOperationException("STALE_RECORDING");
        var experiment = payload.GetProperty("experiment").GetString();
        if (experiment is not ("embeddings" or "ablation"))
            throw new InvalidOperationException("INVALID_REQUEST");
        return await _engine.CallAsync<JsonElement>("trace.learning", new
        {
            snapshot_id = snapshotId,
            experiment,
            position = payload.GetProperty("position").GetInt32(),
            layer = payload.GetProperty("layer").GetInt32(),
            head = payload.GetProperty("head").GetInt32(),
        }, _closed.Token);
    }

    /// <summary>
    /// Accepts the brain, 2d and vision views; leaving vision forgets the loaded Vision recording
    /// and the title follows the view.
    /// </summary>
    private object View(JsonElement payload)
    {
        var name = payload.GetProperty("name").GetString();
        if (name is not ("brain" or "2d" or "vision"))
            throw new InvalidOperationException("INVALID_REQUEST");
        if (name != "vision") _visionRecording = null;
        ShowViewTitle(name == "vision");
        return true;
    }

    /// <summary>
    /// Generation recordings are listed before training recordings, and only the first 100 entries
    /// in total are kept; each id is that entry's position, and the modified time is sent as a
    /// round-trip UTC string.
    /// </summary>
    private object VisionRecordings()
    {
        var vision = App.Services.GetRequiredService<VisionService>();
        _visionList = vision.Recordings().Select(p => (Path: p, Kind: "generation"))
            .Concat(vision.TrainingRecordings().Select(p => (Path: p, Kind: "training")))
            .Take(100).ToArray();
        return _visionList.Select((entry, i) => new
        {
            id = i,
            kind = entry.Kind,
            name = Path.GetFileNameWithoutExtension(entry.Path),
            folder = Path.GetFileName(Path.GetDirectoryName(entry.Path)),
            modified = File.GetLastWriteTimeUtc(entry.Path).ToString("o"),
        }).ToArray();
    }

    /// <summary>
    /// Besides the index, the file name without extension must match, so a list that changed since
    /// VisionRecordings reports STALE_RECORDING.
    /// </summary>
    private object VisionSelect(JsonElement payload)
    {
        var id = payload.GetProperty("id").GetInt32();
        var list = _visionList;
        if (id < 0 || id >= list.Count)
            throw new InvalidOperationException("INVALID_REQUEST");
        if (payload.GetProperty("name").GetString() != Path.GetFileNameWithoutExtension(list[id].Path))
            throw new InvalidOperationException("STALE_RECORDING");
        return LoadVisionRecording(list[id].Path);
    }

    private Task<object> VisionDownloadRequestAsync(JsonElement payload)
    {
        EnsureIdle();
        return VisionDownloadAsync(VisionChoiceAt(payload));
    }

    private Task<object> VisionRecordRequestAsync(JsonElement payload)
    {
        EnsureIdle();
        return VisionRecordAsync(payload);
    }

    /// <summary>
    /// Runs without the engine busy check. CSV text must be 1 to 1,000,000 characters; the
    /// destination is either the clipboard, flushed so the text stays after the app exits, or a
    /// file picked by the user.
    /// </summary>
    private async Task<object> ExportCsvAsync(JsonElement payload)
    {
        var csv = payload.GetProperty("csv").GetString() ?? "";
        var destination = payload.GetProperty("destination").GetString();
        if (csv.Length is 0 or > 1_000_000)
            throw new InvalidOperationException("INVALID_REQUEST");
        if (destination == "clipboard")
        {
            var package = new DataPackage();
            package.SetText(csv);
            Clipboard.SetContent(package);
            Clipboard.Flush();
            return new { exported = true };
        }
        if (destination != "file") throw new InvalidOperationException("INVALID_REQUEST");
        var picker = new FileSavePicker();
        picker.FileTypeChoices.Add("CSV", new List<string> { ".csv" });
        picker.SuggestedFileName = "checkpoint-comparison";
        // A picker in a desktop WinUI window must be tied to the window handle before it can be
        // shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        if (file is null) return new { exported = false };
        // Writes to a hidden temporary file in the same folder, for example ".a.csv.<guid>.tmp"
        // for "a.csv", and then moves it over the target, so the chosen file is only replaced by a
        // complete write.
        var temporary = Path.Combine(Path.GetDirectoryName(file.Path)!,
            $".{Path.GetFileName(file.Path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // UTF8Encoding(true) writes a byte order mark at the start of the CSV.
            await File.WriteAllTextAsync(temporary, csv, new UTF8Encoding(true), _closed.Token);
            _closed.Token.ThrowIfCancellationRequested();
            File.Move(temporary, file.Path, true);
        }
        finally
        {
            // Removes the temporary file if the write, the cancellation check or the move failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return new { exported = true };
    }

    /// <summary>
    /// The id must have a valid topic format and exist in the wiki; the main window is brought
    /// forward only if navigation reports success.
    /// </summary>
    private static object OpenWikiTopic(JsonElement payload)
    {
        var id = payload.GetProperty("id").GetString();
        if (!WikiRepository.IsTopicId(id)
            || App.Services.GetRequiredService<WikiService>().Repository.Find(id) is null)
            throw new InvalidOperationException("INVALID_REQUEST");
        var opened = App.Services.GetRequiredService<NavigationService>().OpenWikiTopic(id);
        if (opened) App.MainWindow.Activate();
        return new { opened };
    }

    /// <summary>
    /// Refreshing the catalogue can fail without failing the request: the error is logged,
    /// catalogRead is false and the models already known are listed. Cancellation still propagates.
    /// Catalog entries come first, followed by at most 100 training checkpoints.
    /// </summary>
    private async Task<object> VisionModelsAsync()
    {
        var vision = App.Services.GetRequiredService<VisionService>();
        var catalogRead = true;
        try { await vision.RefreshCatalogAsync(_closed.Token); }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            catalogRead = false;
            App.Services.GetRequiredService<AppLog>().Write(
                Microsoft.Extensions.Logging.LogLevel.Error,
                "Vision catalogue: " + error);
        }
        var language = LanguageService.Current.Strings.Language;
        _visionModels = [
            ..vision.Catalog.Select(m => new VisionChoice(
                "catalog:" + m.ModelId, m.Name, m, null)),
            ..vision.TrainingCheckpoints().Take(100).Select(path =>
            {
                // The label is "folder/file", for example "run1/best", which the list shows as
                // "run1 · best".
                var label = Path.GetFileName(Path.GetDirectoryName(path))
                    + "/" + Path.GetFileNameWithoutExtension(path);
                return new VisionChoice(
                    "checkpoint:" + label, label.Replace("/", " · "), null, path);
            }),
        ];
        _visionDevices = vision.Devices();
        return new
        {
            catalogRead,
            runtimeReady = vision.HasGenerationRuntime,
            models = _visionModels.Select((choice, i) =>
            {
                var m = choice.Model;
                // Training checkpoints are always marked ready with a native size of 32, matching
                // the fixed size VisionRecordAsync uses for them.
                return m is null ? (object)new
                {
                    id = i,
                    identity = choice.Identity,
                    type = "checkpoint",
                    name = choice.Label,
                    ready = true,
                    native = 32,
                } : new
                {
                    id = i,
                    identity = choice.Identity,
                    type = "catalog",
                    name = m.Name,
                    ready = vision.IsReady(m),
                    downloaded = m.Downloaded,
                    size = m.SizeBytes,
                    partialBytes = m.PartialBytes,
                    native = m.NativeSize,
                    safety = m.SafetyChecker,
                    baseModel = m.BaseModel,
                    vram = m.Measurement?.VramBytes,
                    summary = m.SummaryFor(language),
                    goodFirstModel = m.GoodFirstModel,
                };
            }).ToArray(),
            devices = _visionDevices.Select((device, i) => new
            {
                id = i,
                identity = device.Id,
                name = device.IsGpu ? device.Name : null,
                gpu = device.IsGpu,
                free = device.FreeBytes,
            }).ToArray(),
        };
    }
    /// <summary>
    /// Checks the index against the list from the last VisionModelsAsync and the echoed identity
    /// against that row, so a refreshed list reports STALE_MODEL_SELECTION.
    /// </summary>
    private VisionChoice VisionChoiceAt(JsonElement payload)
    {
        var choices = _visionModels;
        var id = payload.GetProperty("model").GetInt32();
        if (id < 0 || id >= choices.Count)
            throw new InvalidOperationException("INVALID_REQUEST");
        if (payload.GetProperty("identity").GetString() != choices[id].Identity)
            throw new InvalidOperationException("STALE_MODEL_SELECTION");
        return choices[id];
    }
    /// <summary>
    /// Only catalog models can be downloaded. A declined dialog returns started false; progress
    /// values are queued onto the window's dispatcher and sent as generation-progress messages. A
    /// user cancel returns cancelled, but closing the window lets the exception propagate.
    /// </summary>
    private async Task<object> VisionDownloadAsync(VisionChoice choice)
    {
        var vision = App.Services.GetRequiredService<VisionService>();
        var model = choice.Model ?? throw new InvalidOperationException("INVALID_REQUEST");
        var consent = await new VisionCatalogDialog(
            Content.XamlRoot, LanguageService.Current.Strings).ConfirmAsync(
            model, vision.ModelsRoot, vision.CatalogFreeBytes,
            !vision.HasGenerationRuntime);
        if (consent is null) return new { started = false };
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(_closed.Token);
        _downloadCancel = cancel;
        try
        {
            await vision.DownloadModelAsync(
                model, consent.Licence, consent.SafetyNotice, null,
                value => DispatcherQueue.TryEnqueue(() => Send(new
                {
                    version = 1, type = "generation-progress",
                    payload = new
                    {
                        phase = "vision-download", target = choice.Identity,
                        value,
                    }
                })), cancel.Token);
            return new { started = true, identity = choice.Identity };
        }
        catch (OperationCanceledException) when (!_closed.IsCancellationRequested)
        {
            return new { started = false, cancelled = true };
        }
        finally { _downloadCancel = null; cancel.Dispose(); }
    }
    /// <summary>
    /// A device is needed only for catalog models and is checked by index and identity like the
    /// model. The prompt is trimmed and must be 1 to 1000 characters, the seed must not be
    /// negative, and steps, size and guidance are passed on without range checks here.
    /// </summary>
    private async Task<object> VisionRecordAsync(JsonElement payload)
    {
        var choice = VisionChoiceAt(payload);
        VisionDevice? device = null;
        if (choice.Model is not null)
        {
            var devices = _visionDevices;
            var id = payload.GetProperty("device").GetInt32();
            if (id < 0 || id >= devices.Count)
                throw new InvalidOperationException("INVALID_REQUEST");
            if (payload.GetProperty("device_identity").GetString() != devices[id].Id)
                throw new InvalidOperationException("STALE_DEVICE_SELECTION");
            device = devices[id];
        }
        var prompt = payload.GetProperty("prompt").GetString()?.Trim() ?? "";
        var seed = payload.GetProperty("seed").GetInt32();
        var steps = payload.GetProperty("steps").GetInt32();
        var size = payload.GetProperty("size").GetInt32();
        var guidance = payload.GetProperty("guidance").GetDouble();
        if (prompt.Length is < 1 or > 1000 || seed < 0)
            throw new InvalidOperationException("INVALID_REQUEST");
        // Imported checkpoints always run with 64 steps at size 32.
        var run = new VisionRunRequest(
            choice.Model, choice.CheckpointPath, choice.Label, device,
            prompt, seed,
            choice.Model is null ? 64 : steps,
            guidance,
            choice.Model is null ? 32 : size);
        // The vision-cancel action triggers this source; it is linked to window close, and both
        // are disposed of in the finally block.
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(_closed.Token);
        _visionCancel = cancel;
        try
        {
            var runs = App.Services.GetRequiredService<VisionRunCoordinator>();
            // The coordinator asks for confirmation through the run dialog and reports steps as
            // generation-progress messages; a null result means the user declined, otherwise the
            // first recorded path is loaded and returned.
            var planned = await runs.RunAsync(
                [run],
                async value => await new VisionRunDialog(
                    Content.XamlRoot, LanguageService.Current.Strings).ConfirmAsync(value),
                (step, total, currentRun) => Send(new
                {
                    version = 1, type = "generation-progress",
                    payload = new { phase = "vision-step", step, total, run = currentRun },
                }), cancel.Token);
            if (planned is null) return new { confirmed = false };
            return new { confirmed = true, recording = LoadVisionRecording(planned[0]) };
        }
        catch (OperationCanceledException) when (!_closed.IsCancellationRequested)
        {
            return new { confirmed = true, cancelled = true };
        }
        catch (VisionWorkerException error)
        {
            // The worker's diagnostic is only written to the log; the page gets
            // VISION_SAFETY_REJECTED for that code and VISION_FAILED for any other.
            App.Services.GetRequiredService<AppLog>()
                .Write(Microsoft.Extensions.Logging.LogLevel.Warning, "Vision recording: " + error.Diagnostic);
            throw new InvalidOperationException(error.Code == "VISION_SAFETY_REJECTED"
                ? "VISION_SAFETY_REJECTED" : "VISION_FAILED");
        }
        finally { _visionCancel = null; cancel.Dispose(); }
    }

    /// <summary>
    /// Takes 1 to 64 ids and rejects the whole request if any id is not a string in topic id
    /// format. Ids with no topic are skipped, and the answer names the language of the repository
    /// actually used.
    /// </summary>
    private static object WikiTerms(JsonElement payload)
    {
        var language = payload.GetProperty("language").GetString();
        var ids = payload.GetProperty("ids");
        if (!WikiRepository.IsLanguageTag(language)
            || ids.ValueKind != JsonValueKind.Array
            || ids.GetArrayLength() is < 1 or > 64)
            throw new InvalidOperationException("INVALID_REQUEST");
        var repository = App.Services.GetRequiredService<WikiService>().ForLanguage(language);
        var terms = new List<object>();
        foreach (var item in ids.EnumerateArray())
        {
            var id = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
            if (!WikiRepository.IsTopicId(id)) throw new InvalidOperationException("INVALID_REQUEST");
            if (repository.Find(id) is { } topic)
                terms.Add(new
                {
                    id = topic.Id, title = topic.Title,
                    summary = topic.Summary, definition = topic.Definition,
                });
        }
        return new { language = repository.Language, terms };
    }

    /// <summary>
    /// Runs outside the busy flag and the engine idle check, and empty texts are allowed. An
    /// external model that is not loaded returns {external: true, loaded: false} instead of an
    /// error, and its files are not re-checked here.
    /// </summary>
    private async Task<JsonElement> GenerationPlanAsync(JsonElement payload)
    {
        var index = payload.GetProperty("checkpoint").GetInt32();
        var textA = payload.GetProperty("text_a").GetString() ?? "";
        var textB = payload.GetProperty("text_b").GetString() ?? "";
        var checkpoints = _checkpoints;
        if (index < 0 || index >= checkpoints.Count + _externals.Count
            || textA.Length > 8 * 1024 || textB.Length > 8 * 1024)
            throw new InvalidOperationException("INVALID_REQUEST");
        if (index >= checkpoints.Count)
        {
            var link = ExternalAt(payload);
            var mode = payload.TryGetProperty("mode", out var requested)
                ? requested.GetString() : "text";
            if (mode is not ("text" or "chat")) throw new InvalidOperationException("INVALID_REQUEST");
            var source = await SessionForAsync(link, false);
            if (source is null)
                return JsonSerializer.SerializeToElement(
                    new { external = true, loaded = false });
            return await _engine.CallAsync<JsonElement>("external.brain_plan",
                new { session_id = source, texts = new[] { textA, textB }, mode, output_root = StoreRoot },
                _closed.Token);
        }
        var checkpoint = checkpoints[index];
        if (!string.Equals(payload.GetProperty("expected_checkpoint").GetString(),
                checkpoint.Directory, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("STALE_CHECKPOINT_SELECTION");
        return await _engine.CallAsync<JsonElement>("trace.generation_plan",
            new { ckpt_dir = checkpoint.Directory, tok_dir = checkpoint.TokenizerDir,
                texts = new[] { textA, textB } }, _closed.Token);
    }

    /// <summary>
    /// Local generation recordings are limited to 300 seconds; external recordings pass no limit.
    /// </summary>
    private Task<JsonElement> RecordGenerationAsync(object parameters)
        => RunGenerationJobAsync(
            "trace.generation", parameters, TimeSpan.FromSeconds(300));

    /// <summary>
    /// With 3 local checkpoints, index 4 maps to external position 1; the page must then send
    /// "external:" plus that link's id, compared case-sensitively.
    /// </summary>
    private ExternalModelLink ExternalAt(JsonElement payload)
    {
        var links = _externals;
        var index = payload.GetProperty("checkpoint").GetInt32() - _checkpoints.Count;
        if (index < 0 || index >= links.Count)
            throw new InvalidOperationException("INVALID_REQUEST");
        var value = links[index];
        if (!string.Equals(payload.GetProperty("expected_checkpoint").GetString(),
                "external:" + value.Id, StringComparison.Ordinal))
            throw new InvalidOperationException("STALE_CHECKPOINT_SELECTION");
        return value;
    }

    /// <summary>
    /// Keeps only catalog models that have no external link yet. Any failure other than
    /// cancellation empties the catalog and clears the free-space value.
    /// </summary>
    private async Task ReadCatalogAsync()
    {
        try
        {
            var catalog = await _external.CatalogAsync(_closed.Token);
            _catalog = catalog.Models.Where(model => ExternalCatalogLinker.LinkFor(
                _externals, model, _external.DownloadRoot) is null).ToArray();
            _catalogFree = catalog.FreeBytes;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _catalog = [];
            _catalogFree = null;
        }
    }

    /// <summary>
    /// Subtracts both the checkpoint and external counts and expects "catalog:" plus the model id,
    /// compared case-sensitively.
    /// </summary>
    private ExternalCatalogModel CatalogAt(JsonElement payload)
    {
        var models = _catalog;
        var index = payload.GetProperty("checkpoint").GetInt32() - _checkpoints.Count - _externals.Count;
        if (index < 0 || index >= models.Count)
            throw new InvalidOperationException("INVALID_REQUEST");
        var value = models[index];
        if (!string.Equals(payload.GetProperty("expected_checkpoint").GetString(),
            "catalog:" + value.ModelId, StringComparison.Ordinal))
            throw new InvalidOperationException("STALE_CHECKPOINT_SELECTION");
        return value;
    }

    /// <summary>
    /// A declined dialog returns started false. Progress is queued onto the dispatcher and sent
    /// unchanged, and on success the page gets the new link's identity so it can select it after
    /// refreshing the list.
    /// </summary>
    private async Task<object> DownloadCatalogAsync(ExternalCatalogModel entry)
    {
        var confirmed = await new ExternalCatalogDialog(
            Content.XamlRoot, LanguageService.Current.Strings).ConfirmAsync(
            entry, _external.DownloadRoot, _catalogFree);
        if (!confirmed) return new { started = false };
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(_closed.Token);
        _downloadCancel = cancel;
        try
        {
            var link = await _external.DownloadAsync(entry, true, progress =>
                DispatcherQueue.TryEnqueue(() => Send(new
                {
                    version = 1, type = "generation-progress", payload = progress,
                })), cancel.Token, "trace");
            return new { started = true, checkpoint = "external:" + link.Id };
        }
        catch (OperationCanceledException) when (!_closed.IsCancellationRequested)
        {
            return new { started = false, cancelled = true };
        }
        finally
        {
            _downloadCancel = null;
            cancel.Dispose();
        }
    }

    /// <summary>
    /// Returns the engine's loaded model as "id|fingerprint", or null when the engine is not
    /// running, the status call fails or either field is missing.
    /// </summary>
    private async Task<string?> LoadedSourceAsync()
    {
        if (!_engine.Status.IsRunning) return null;
        JsonElement? status;
        try { status = await _external.StatusAsync(_closed.Token); }
        catch (Exception error) when (error is not OperationCanceledException) { return null; }
        return status is { } value
            && value.TryGetProperty("source_id", out var id)
            && value.TryGetProperty("source_fingerprint", out var fingerprint)
            ? id.GetString() + "|" + fingerprint.GetString()
            : null;
    }

    /// <summary>
    /// With verifyFiles the link is re-inspected on the thread pool, and a mismatch throws
    /// EXTERNAL_SOURCE_CHANGED. A session id is returned only when the engine's loaded source is
    /// this exact link.
    /// </summary>
    private async Task<string?> SessionForAsync(ExternalModelLink link, bool verifyFiles)
    {
        if (verifyFiles && !await Task.Run(
            () => ExternalModelInspector.Matches(link, _closed.Token), _closed.Token))
            throw new InvalidOperationException("EXTERNAL_SOURCE_CHANGED");
        return await LoadedSourceAsync() != link.Id + "|" + link.Fingerprint
            ? null
            : _external.Loaded is { } value ? value.GetProperty("session_id").GetString() : null;
    }

    /// <summary>
    /// Needs a loaded session with matching files. The mode defaults to text and must be text or
    /// chat; verify_steps, when present, must be a JSON boolean. After the job ends, the head 0
    /// view is fetched for the page.
    /// </summary>
    private async Task<object> RecordExternalAsync(
        ExternalModelLink link, JsonElement payload, string textA, string textB)
    {
        var session = await SessionForAsync(link, true)
            ?? throw new InvalidOperationException("EXTERNAL_NOT_LOADED");
        var mode = payload.TryGetProperty("mode", out var requested)
            ? requested.GetString() : "text";
        if (mode is not ("text" or "chat")) throw new InvalidOperationException("INVALID_REQUEST");
        var verifySteps = true;
        if (payload.TryGetProperty("verify_steps", out var requestedVerification))
            verifySteps = requestedVerification.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw new InvalidOperationException("INVALID_REQUEST"),
            };
        var value = await RunGenerationJobAsync("external.brain_record", new
        {
            session_id = session,
            texts = new[] { textA, textB },
            mode,
            options = payload.GetProperty("options").Clone(),
            verify_steps = verifySteps,
            output_root = StoreRoot,
        }, null);
        var recording = value.GetProperty("recording_id").GetString();
        var view = await _engine.CallAsync<JsonElement>("external.brain_view", new
        {
            output_root = StoreRoot, recording_id = recording, head = 0,
        }, _closed.Token);
        // From here on only external view, kv, heads and what-if calls accept this recording, and
        // local detail calls are rejected.
        _generationRecording = null;
        _externalRecording = recording;
        return new { view, title = link.Name + " · " + link.ArchitectureLabel };
    }

    /// <summary>
    /// Subscribes to engine events before starting the job, because completion may be reported
    /// before StartJobAsync returns the job id. Such events are buffered in pending and replayed
    /// under the same lock once the id is set. On any failure the known job is cancelled, and the
    /// flags are reset however the method ends.
    /// </summary>
    private async Task<JsonElement> RunGenerationJobAsync(
        string jobMethod, object parameters, TimeSpan? limit)
    {
        // Continuations run asynchronously, so completing the task inside an engine event handler,
        // possibly under the lock, does not run the awaiting code inline.
        var completion = new TaskCompletionSource<JsonElement>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var pending = new List<EngineEvent>();
        // Called only under the lock once the job id is known; it completes the task with a clone
        // of the result, fails it with the engine's message (or GENERATION_FAILED), or cancels it.
        void Handle(EngineEvent value)
        {
            if (value.JobId != _generationJob) return;
            if (value.Method == "job.completed" && value.Params.TryGetProperty("result", out var result))
                completion.TrySetResult(result.Clone());
            else if (value.Method == "job.failed")
                completion.TrySetException(new InvalidOperationException(
                    value.Params.TryGetProperty("message", out var message)
                        ? message.GetString() : "GENERATION_FAILED"));
            else if (value.Method == "job.cancelled") completion.TrySetCanceled();
        }
        void Events(object? sender, EngineEvent value)
        {
            // Progress is forwarded through the dispatcher only for the active job; progress that
            // arrives before the id is known is not buffered.
            if (value.Method == "job.progress")
            {
                var active = _generationJob;
                if (active is not null && value.JobId == active)
                    DispatcherQueue.TryEnqueue(() => Send(new
                    { version = 1, type = "generation-progress", payload = value.Params }));
                return;
            }
            // Only terminal events whose parameters name this job method are kept; before the id
            // is known they are queued, afterwards Handle filters them by job id.
            if (value.Params.TryGetProperty("method", out var method)
                && method.GetString() == jobMethod
                && value.Method is "job.completed" or "job.failed" or "job.cancelled")
            {
                lock (pending)
                {
                    if (_generationJob is null) pending.Add(value);
                    else Handle(value);
                }
            }
        }
        _generationActive = true;
        _generationCancelRequested = false;
        _generationJob = null;
        _engine.EngineEventReceived += Events;
        try
        {
            // Starting is not tied to the window token; closing is handled by WaitAsync and the
            // catch block, which cancel the job once its id is known.
            var started = await _engine.StartJobAsync(
                jobMethod, parameters, CancellationToken.None, "trace");
            lock (pending)
            {
                _generationJob = started;
                foreach (var value in pending) Handle(value);
                pending.Clear();
            }
            // Applies a cancel that arrived while the job was still starting.
            if (_generationCancelRequested && !completion.Task.IsCompleted)
                await _engine.CancelJobAsync(_generationJob);
            // With a limit, WaitAsync throws TimeoutException when it runs out, and the catch
            // block then cancels the engine job.
            return limit is null
                ? await completion.Task.WaitAsync(_closed.Token)
                : await completion.Task.WaitAsync(limit.Value, _closed.Token);
        }
        catch
        {
            // Errors from the cancel call are ignored so that the original exception is the one
            // rethrown.
            var active = _generationJob;
            if (active is not null && !completion.Task.IsCompleted)
                try { await _engine.CancelJobAsync(active); } catch { }
            throw;
        }
        finally
        {
            // Unsubscribes and clears the job state so a later cancel request no longer reports an
            // active generation.
            _engine.EngineEventReceived -= Events;
            _generationActive = false;
            _generationJob = null;
        }
    }

    /// <summary>
    /// Fails with BUSY while the engine reports another operation in progress; most engine-backed
    /// actions call this first.
    /// </summary>
    private void EnsureIdle()
    {
        if (_engine.IsBusy) throw new InvalidOperationException("BUSY");
    }
}
