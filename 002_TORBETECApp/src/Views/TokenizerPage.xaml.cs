/*
 * Lets the user choose text files or folders, previews them through DataService, and then either
 * trains a tokenizer on them or downloads GPT-2. It follows that job through engine events, which
 * a JobEventScope narrows to this page's job, and then reloads the saved tokenizers and encodes
 * playground text with the selected one. _selectedPaths drives the preview, training and draft
 * capture, while _tokenizers drives the hints, empty states and the continue button. The
 * constructor restores the draft before Loaded fires. OnLoaded then merges paths handed over by
 * navigation, previews them and lists the tokenizers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TORBETEC.Core.Data;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using TORBETEC.App.Services;
using TORBETEC.App.Localisation;
using System.Text.Json;
using TORBETEC.Core.Json;
using Microsoft.Extensions.DependencyInjection;
using WinRT.Interop;
using TORBETEC.Engine.Client;
using TORBETEC.Core.Localisation;

namespace TORBETEC.App.Views;

/// <summary>Second course step: examples &gt; tokenizer &gt; dataset &gt; run training.</summary>
public sealed partial class TokenizerPage : Page
{
    private readonly DataService _data;
    private readonly EngineService _engine;

    /// <summary>Disables this page's controls while the engine is busy, and says why.</summary>
    private readonly BusyGuard _busy;

    /// <summary>Saves what the user typed here, so a lost page gets it back.</summary>
    private readonly PageDraftBinding _draft;

    /// <summary>The pause between two keystrokes in the playground.</summary>
    private CancellationTokenSource? _encodeDebounce;

    /// <summary>
    /// Id of the job this page started, set only when the event scope accepts the binding and
    /// cleared by SetJobRunning(false). While it is set, OnTrainTokenizer refuses to start another
    /// job.
    /// </summary>
    private string? _runningJobId;

    /// <summary>Remembered between openings, because the page object does not survive one.</summary>
    private string? _restoredTokenizerId;

    /// <summary>True once this page has loaded. The first load also previews any files
    /// restored from the draft.</summary>
    private bool _loadedOnce;

    /// <summary>
    /// Looked up on every use rather than cached, so text formatted later follows whatever language
    /// is current at that moment.
    /// </summary>
    private StringCatalogue _strings => LanguageService.Current.Strings;

    /// <summary>What to say when the file list is empty: the source files.</summary>
    private static readonly EmptyStateAdvice NoTrainingText = new(
        "Tokenizer.Empty.FilesTitle", "Tokenizer.Empty.FilesMessage", "Data.Files.AddFiles");

    /// <summary>What to say when the tokenizer list is empty and GPT-2 can be fetched.</summary>
    private static readonly EmptyStateAdvice Gpt2DownloadAvailable = new(
        "Data.Tokenizer.Gpt2MissingTitle", "Data.Tokenizer.Gpt2MissingMessage", "Data.Tokenizer.DownloadGpt2");
    /// <summary>
    /// _files holds only what the last preview returned, while _selectedPaths is what the user
    /// chose and what training receives. The two lists are separate and need not match in count.
    /// </summary>
    private readonly ObservableCollection<SourceFilePreview> _files = [];
    private readonly ObservableCollection<TokenizerInfo> _tokenizers = [];
    private readonly ObservableCollection<TokenChip> _chips = [];
    /// <summary>
    /// Every place that adds a path skips entries already present, comparing without regard to
    /// case.
    /// </summary>
    private readonly List<string> _selectedPaths = [];

    /// <summary>Filters this page's events down to training alone.</summary>
    private readonly JobEventScope _tokenizerEvents = new("tokenizer.train");

    public TokenizerPage()
    {
        // InitializeComponent can raise control events before _data and _engine are assigned,
        // which is why UpdateTokenizerHint reaches the engine through a null-conditional call.
        InitializeComponent();
        PageSession.Keep(this);
        Course.Attach("tokenizer");
        _data = App.Services.GetRequiredService<DataService>();
        _engine = App.Services.GetRequiredService<EngineService>();
        FileList.ItemsSource = _files;
        TokenizerList.ItemsSource = _tokenizers;
        TokenRepeater.ItemsSource = _chips;
        // Any add or clear on either list re-picks the empty-state advice.
        _files.CollectionChanged += (_, _) => UpdateEmptyStates();
        _tokenizers.CollectionChanged += (_, _) => UpdateEmptyStates();
        // The listed controls are the ones the guard governs, and UpdateControls is handed to it
        // as the routine that sets their enabled state. CancelJobButton is registered separately
        // through StopWith.
        _busy = new BusyGuard(_engine, "tokenizer", UpdateControls).Watch(
            AddFilesButton, AddFolderButton, ClearFilesButton,
            TokenizerNameBox, TokenizerKindBox, VocabSizeBox,
            TrainTokenizerButton, DownloadGpt2Button, ContinueToDatasetButton,
            PlaygroundBox, FilesEmpty.Action, TokenizerEmpty.Action)
            .StopWith(_ => CancelJobButton, CancelJobButton);
        _engine.EngineEventReceived += OnEngineEvent;
        _engine.BusyChanged += OnBusyChanged;
        // A page that is not kept detaches from the engine here. It also cancels a pending
        // keystroke pause, so no late encode runs against the discarded page.
        Unloaded += (_, _) =>
        {
            // A kept page stays wired, so a job still running keeps reporting for it.
            if (PageSession.IsKept(this)) return;
            _engine.EngineEventReceived -= OnEngineEvent;
            _engine.BusyChanged -= OnBusyChanged;
            _encodeDebounce?.Cancel();
        };
        // Called once here so the GPT-2-specific sections are shown or hidden before the page
        // first appears.
        UpdateTokenizerHint();
        UpdateEmptyStates();
        // Besides the four controls, the draft stores the selected paths as JSON and the selected
        // tokenizer id. The id falls back to the remembered one, so an id restored before the list
        // loaded survives the next save, and it becomes an empty string when neither exists.
        _draft = App.Services.GetRequiredService<DraftRecoveryService>().Bind(
            "tokenizer",
            [TokenizerNameBox, TokenizerKindBox, VocabSizeBox, PlaygroundBox],
            captureExtras: () => new Dictionary<string, string>
            {
                ["selected_paths"] = JsonSerializer.Serialize(_selectedPaths, TorbetecJson.File),
                ["selected_tokenizer_id"] = (TokenizerList.SelectedItem as TokenizerInfo)?.TokenizerId ?? _restoredTokenizerId ?? string.Empty
            },
            restoreExtras: extras =>
            {
                // Blank entries are dropped and case-insensitive duplicates collapsed, so
                // ["a.txt", "A.TXT", ""] restores as just "a.txt".
                if (extras.TryGetValue("selected_paths", out var raw) &&
                    JsonSerializer.Deserialize<string[]>(raw, TorbetecJson.File) is { } paths)
                {
                    foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p))
                        .Distinct(StringComparer.OrdinalIgnoreCase)) _selectedPaths.Add(path);
                }
                // Only remembered here, because the tokenizer list has not loaded yet.
                // RefreshTokenizersAsync later uses it as its last-choice selection.
                if (extras.TryGetValue("selected_tokenizer_id", out var tokenizerId)) _restoredTokenizerId = tokenizerId;
            });
        _draft.Restore();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Loaded can fire again for a kept page. _loadedOnce makes draft-restored paths preview only
    /// on the first load, while later loads preview only when navigation delivered new paths. The
    /// tokenizer list reloads on every load.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyBusy();
        // A path handed over before this page existed arrives here, where the window exists.
        var arrived = false;
        var incoming = App.Services.GetRequiredService<NavigationService>().TakeTokenizerSourceRequest();
        // Incoming paths already selected are skipped, and arrived records whether at least one
        // was new.
        if (incoming is { Count: > 0 })
        {
            foreach (var path in incoming)
            {
                if (!_selectedPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    _selectedPaths.Add(path);
                    arrived = true;
                }
            }
        }
        // With two restored paths and nothing incoming, the first load previews them and a second
        // load does not.
        if (arrived || (!_loadedOnce && _selectedPaths.Count > 0)) await RefreshPreviewAsync();
        _loadedOnce = true;
        await RefreshTokenizersAsync();
        // Applied again after the awaits, because engine state may have changed while they ran and
        // the reloaded lists feed the button states.
        ApplyBusy();
    }

    /// <summary>Picks the section that has nothing in it and says what to do about it.</summary>
    private void UpdateEmptyStates()
    {
        // GPT-2 needs no corpus to measure, so files and tokens can sit empty side by side.
        if (SelectedKind() == TokenizerKind.Gpt2)
        {
            FilesEmpty.Show(null);
            TokenizerEmpty.Show(_tokenizers.Count == 0 ? Gpt2DownloadAvailable : null);
            return;
        }

        // Based on _selectedPaths rather than _files, so a selection whose preview failed still
        // counts as having files. The third progress flag is always false here.
        var hasFiles = _selectedPaths.Count > 0;
        FilesEmpty.Show(hasFiles ? null : NoTrainingText);
        TokenizerEmpty.Show(DataStepAdvice.For(DataStep.Tokenizer,
            new DataProgress(hasFiles, _tokenizers.Count > 0, false)));
    }

    /// <summary>Reflects engine-wide busy changes on this page's controls.</summary>
    private void OnBusyChanged(object? sender, TORBETEC.Engine.Client.EngineJob? job) => ApplyBusy();

    private void ApplyBusy()
    {
        // The indeterminate bar runs only when the guard reports the engine job as this page's and
        // the job is tokenizer training. The notice opens when the engine is busy for another
        // page.
        var mine = _busy.IsMine && _busy.Job?.Method == "tokenizer.train";
        JobProgress.IsIndeterminate = mine;
        BusyNotice.Message = _busy.ElsewhereNotice() ?? string.Empty;
        BusyNotice.IsOpen = _busy.IsElsewhere;
        _busy.Refresh();
    }

    /// <summary>
    /// Sets the baseline enabled state. The vocabulary size, download and continue buttons are left
    /// to UpdateTokenizerHint, which also checks whether the engine is busy.
    /// </summary>
    private void UpdateControls()
    {
        AddFilesButton.IsEnabled = true;
        AddFolderButton.IsEnabled = true;
        ClearFilesButton.IsEnabled = _selectedPaths.Count > 0;
        TokenizerNameBox.IsEnabled = true;
        TokenizerKindBox.IsEnabled = true;
        TrainTokenizerButton.IsEnabled = true;
        PlaygroundBox.IsEnabled = true;
        FilesEmpty.Action.IsEnabled = true;
        TokenizerEmpty.Action.IsEnabled = true;
        UpdateTokenizerHint();
    }

    private async void OnAddFiles(object sender, RoutedEventArgs e)
    {
        // A cancelled picker yields nothing, and the method returns without previewing.
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".txt", ".text", ".jsonl", ".ndjson" } };
        InitializeWithWindow(picker);
        var files = await picker.PickMultipleFilesAsync();
        if (files is null || files.Count == 0) return;
        foreach (var path in files.Select(file => file.Path))
            if (!_selectedPaths.Contains(path, StringComparer.OrdinalIgnoreCase)) _selectedPaths.Add(path);
        await RefreshPreviewAsync();
    }

    private async void OnAddFolder(object sender, RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FolderPicker { FileTypeFilter = { "*" } };
        InitializeWithWindow(picker);
        var folder = await picker.PickSingleFolderAsync();
        if (folder is null) return;
        // A folder is kept as one path and sent as-is to the preview and training calls.
        if (!_selectedPaths.Contains(folder.Path, StringComparer.OrdinalIgnoreCase)) _selectedPaths.Add(folder.Path);
        await RefreshPreviewAsync();
    }

    /// <summary>
    /// Desktop WinUI pickers must be bound to a window handle before they are shown. This binds
    /// them to the main window.
    /// </summary>
    private static void InitializeWithWindow(object picker) =>
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));

    /// <summary>
    /// RefreshPreviewAsync returns early on an empty selection, so the preview rows and status are
    /// cleared directly here. The draft is saved and ApplyBusy updates the clear button.
    /// </summary>
    private void OnClearFiles(object sender, RoutedEventArgs e)
    {
        _selectedPaths.Clear();
        _files.Clear();
        FilesStatus.Text = string.Empty;
        _draft.Schedule();
        ApplyBusy();
    }

    private async Task RefreshPreviewAsync()
    {
        // Scheduled before the empty check, so an empty selection is saved too.
        _draft.Schedule();
        if (_selectedPaths.Count == 0) return;
        try
        {
            // A null preview leaves the list empty. If the call throws, the old rows stay and the
            // status shows the error instead.
            var preview = await _data.PreviewAsync(_selectedPaths, 200);
            _files.Clear();
            foreach (var file in preview?.Files ?? Array.Empty<SourceFilePreview>()) _files.Add(file);
            // For 3,500,000 bytes in total, FormatBytes gives 3,500,000 / 1,048,576 ≈ 3.34, shown
            // as "3.34 MB".
            var totalBytes = _files.Sum(file => file.Bytes);
            FilesStatus.Text = _strings.Format("Data.Files.Summary", _files.Count, FormatBytes(totalBytes));
            ApplyBusy();
        }
        catch (Exception ex) when (ex is EngineCallException or EngineGoneException)
        {
            FilesStatus.Text = DescribeFailure(ex);
            UpdateEmptyStates();
        }
    }

    /// <summary>
    /// This can run during InitializeComponent, before the named controls exist, hence the null
    /// checks here and in UpdateTokenizerHint.
    /// </summary>
    private void OnTokenizerKindChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateTokenizerHint();
        if (TokenizerEmpty is not null) UpdateEmptyStates();   // the empty state names the tokenizer the selector now chose
    }

    private void UpdateTokenizerHint()
    {
        // GPT-2 hides the source files, name, vocabulary size and train button, and shows the
        // download button instead. The download is enabled only when no GPT-2 tokenizer is listed.
        // The vocabulary size is editable only for BPE, so Char shows it disabled.
        var kind = SelectedKind();
        var gpt2 = kind == TokenizerKind.Gpt2;
        var gpt2Available = _tokenizers.Any(tokenizer => tokenizer.Kind == TokenizerKind.Gpt2);
        if (SourceFilesCard is not null) SourceFilesCard.Visibility = gpt2 ? Visibility.Collapsed : Visibility.Visible;
        if (TokenizerNameBox is not null) TokenizerNameBox.Visibility = gpt2 ? Visibility.Collapsed : Visibility.Visible;
        if (VocabSizeBox is not null)
        {
            VocabSizeBox.Visibility = gpt2 ? Visibility.Collapsed : Visibility.Visible;
            VocabSizeBox.IsEnabled = _engine?.IsBusy != true && kind == TokenizerKind.Bpe;
        }
        if (TrainTokenizerButton is not null) TrainTokenizerButton.Visibility = gpt2 ? Visibility.Collapsed : Visibility.Visible;
        if (DownloadGpt2Button is not null)
        {
            DownloadGpt2Button.Visibility = gpt2 ? Visibility.Visible : Visibility.Collapsed;
            DownloadGpt2Button.IsEnabled = _engine?.IsBusy != true && !gpt2Available;
        }
        if (ContinueToDatasetButton is not null) ContinueToDatasetButton.IsEnabled = _engine?.IsBusy != true && _tokenizers.Count > 0;
        if (TokenizerHint is not null)
        {
            TokenizerHint.Text = kind switch
            {
                TokenizerKind.Char => _strings["Data.Tokenizer.HintChar"],
                TokenizerKind.Gpt2 when gpt2Available => _strings["Data.Tokenizer.HintGpt2Saved"],
                TokenizerKind.Gpt2 => _strings["Data.Tokenizer.HintGpt2"],
                _ => _strings["Data.Tokenizer.HintBpe"]
            };
        }
    }

    /// <summary>
    /// The item's Tag must parse as a TokenizerKind name, such as "Gpt2". No selection, no string
    /// tag or an unparsable tag all fall back to BPE.
    /// </summary>
    private TokenizerKind SelectedKind()
    {
        if (TokenizerKindBox?.SelectedItem is ComboBoxItem { Tag: string tag } && Enum.TryParse<TokenizerKind>(tag, out var kind)) return kind;
        return TokenizerKind.Bpe;
    }

    private void OnContinueToDataset(object sender, RoutedEventArgs e) => App.Services.GetRequiredService<NavigationService>().Navigate("data");

    /// <summary>
    /// Handles both training and the GPT-2 download. The busy check is repeated after the
    /// confirmation dialog, because the engine may have become busy while the dialog was open. The
    /// dialog defaults to Cancel.
    /// </summary>
    private async void OnTrainTokenizer(object sender, RoutedEventArgs e)
    {
        var kind = SelectedKind();
        if (_engine.IsBusy || _runningJobId is not null)
        {
            JobStatus.Text = _strings["Data.Tokenizer.AlreadyRunning"];
            return;
        }
        if (kind == TokenizerKind.Gpt2)
        {
            if (_tokenizers.Any(tokenizer => tokenizer.Kind == TokenizerKind.Gpt2))
            {
                JobStatus.Text = _strings["Data.Tokenizer.HintGpt2Saved"];
                return;
            }
            var confirmation = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = _strings["Data.Tokenizer.Gpt2ConfirmTitle"],
                Content = _strings["Data.Tokenizer.Gpt2ConfirmBody"],
                PrimaryButtonText = _strings["Data.Tokenizer.DownloadGpt2"],
                CloseButtonText = _strings["Common.Cancel"],
                DefaultButton = ContentDialogButton.Close
            };
            var answer = await confirmation.ShowAsync();
            if (answer != ContentDialogResult.Primary) return;
            if (_engine.IsBusy)
            {
                JobStatus.Text = _strings["Data.Tokenizer.AlreadyRunning"];
                return;
            }
        }
        else if (_selectedPaths.Count == 0)
        {
            JobStatus.Text = _strings["Data.Files.AddFirst"];
            return;
        }
        // Passing true leaves _runningJobId as it is, which is still null at this point.
        SetJobRunning(true, _strings[kind == TokenizerKind.Gpt2 ? "Data.Tokenizer.DownloadingGpt2" : "Data.Tokenizer.Training"]);
        // The scope starts collecting before the call returns. If Bind declines the id,
        // _runningJobId stays null. On any exception the token is abandoned and the failure text
        // replaces the running status.
        var token = _tokenizerEvents.Begin();          // keyed by job id, so an early event is still taken
        try
        {
            var (jobId, _) = kind == TokenizerKind.Gpt2
                ? await _data.DownloadGpt2TokenizerAsync()
                : await _data.StartTokenizerTrainingAsync(
                TokenizerNameBox.Text, kind, (int)VocabSizeBox.Value, _selectedPaths);
            if (_tokenizerEvents.Bind(token, jobId)) _runningJobId = jobId;
        }
        catch (Exception ex)
        {
            _tokenizerEvents.Abandon(token);
            SetJobRunning(false, DescribeFailure(ex));
        }
    }

    private async void OnCancelJob(object sender, RoutedEventArgs e)
    {
        // Disabled at once so a second click cannot send another cancel. The id comes from this
        // page's job first, then the scope's, then the guard's. ApplyBusy in the finally block
        // restores the control states.
        CancelJobButton.IsEnabled = false;
        JobStatus.Text = _strings["Data.Cancelling"];
        try { await _engine.CancelJobAsync(_runningJobId ?? _tokenizerEvents.JobId ?? _busy.Job?.JobId); }
        catch (Exception ex) when (ex is EngineCallException or EngineGoneException) { JobStatus.Text = DescribeFailure(ex); }
        finally { ApplyBusy(); }
    }

    private void SetJobRunning(bool running, string status)
    {
        // Stopping clears the job id and resets the progress bar, while starting keeps both.
        _runningJobId = running ? _runningJobId : null;
        JobStatus.Text = status;
        if (!running) JobProgress.Value = 0;
        ApplyBusy();
    }

    private async void OnTokenizerSelected(object sender, SelectionChangedEventArgs e)
    {
        // Remembered so the draft and the next list refresh keep this selection. The playground is
        // then encoded again for the new tokenizer.
        _restoredTokenizerId = (TokenizerList.SelectedItem as TokenizerInfo)?.TokenizerId;
        _draft.Schedule();
        await RefreshPlaygroundAsync();
    }

    /// <summary>
    /// Each keystroke cancels the previous pause and starts a 250 ms delay on the thread pool. Only
    /// a delay that finishes queues the encode back on the UI thread, so typing "abc" quickly
    /// encodes once, after the last key.
    /// </summary>
    private void OnPlaygroundTextChanged(object sender, TextChangedEventArgs e)
    {
        _encodeDebounce?.Cancel();
        _encodeDebounce = new CancellationTokenSource();
        var token = _encodeDebounce.Token;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(250, token); _ = DispatcherQueue.TryEnqueue(async () => await RefreshPlaygroundAsync()); }
            catch (OperationCanceledException) { }
        }, CancellationToken.None);
    }

    private async Task RefreshPlaygroundAsync()
    {
        // With no tokenizer selected, the chips are cleared and the prompt is shown.
        if (TokenizerList.SelectedItem is not TokenizerInfo selected)
        {
            PlaygroundStats.Text = _strings["Data.Playground.SelectPrompt"];
            _chips.Clear();
            return;
        }
        if (string.IsNullOrEmpty(PlaygroundBox.Text))
        {
            _chips.Clear(); PlaygroundStats.Text = string.Empty; return;
        }
        try
        {
            // A null result keeps the previous chips. On failure, the old chips also stay and only
            // the stats line shows the error.
            var encoded = await _data.EncodeAsync(selected.Directory, PlaygroundBox.Text, 400);
            if (encoded is null) return;
            _chips.Clear(); foreach (var chip in TokenChips.From(encoded)) _chips.Add(chip);
            PlaygroundStats.Text = TokenChips.Describe(encoded);
        }
        catch (Exception ex) when (ex is EngineCallException or EngineGoneException)
        {
            PlaygroundStats.Text = DescribeFailure(ex);
        }
    }

    private async void OnEngineEvent(object? sender, TORBETEC.Engine.Client.Protocol.EngineEvent engineEvent)
    {
        // Events that the scope does not attribute to this page's job stop here, as do methods not
        // named in the switch below.
        if (!_tokenizerEvents.Accept(engineEvent)) return;
        switch (engineEvent.Method)
        {
            case "job.progress":
                JobStatus.Text = DescribeProgress(engineEvent);
                break;
            case "log" when engineEvent.Params.TryGetProperty("message", out var message):
                // The GPT-2 download's progress note travels as a log event. Label the
                // phase once, so the note reads as what it is instead of a stray line.
                JobStatus.Text = SelectedKind() == TokenizerKind.Gpt2
                    ? _strings["Data.Tokenizer.DownloadingGpt2"]
                    : message.GetString() ?? string.Empty;
                break;
            // The id is read first so the refreshed list selects the new tokenizer. SetJobRunning
            // runs before that refresh.
            case "job.completed":
                var savedId = CompletedTokenizerId(engineEvent);
                SetJobRunning(false, DescribeCompletion(engineEvent));
                await RefreshTokenizersAsync(savedId);
                // Lets onboarding see the new tokenizer without a manual refresh.
                await App.Services.GetRequiredService<OnboardingService>().RefreshAsync();
                break;
            case "job.cancelled":
                SetJobRunning(false, _strings["Data.Cancelled"]);
                await RefreshTokenizersAsync();
                break;
            case "job.failed":
                // Uses the event's message when present and the bare "Failed." otherwise.
                var failed = engineEvent.Params.TryGetProperty("message", out var text) ? "Failed: " + text.GetString() : "Failed.";
                SetJobRunning(false, failed);
                break;
        }
    }

    /// <summary>
    /// With stage "count", tokens 12000 and characters 50000, the WithTokens text gets "count",
    /// "12,000" and "50,000", with separators set by the current culture. When tokens is zero, the
    /// documents count is used instead. A missing stage reads as "working".
    /// </summary>
    private string DescribeProgress(TORBETEC.Engine.Client.Protocol.EngineEvent engineEvent)
    {
        var element = engineEvent.Params;
        var stage = element.TryGetProperty("stage", out var stageElement) ? stageElement.GetString() ?? "working" : "working";
        var characters = ReadLong(element, "characters");
        var tokens = ReadLong(element, "tokens");
        var documents = ReadLong(element, "documents");
        return tokens > 0
            ? _strings.Format("Data.Progress.WithTokens", stage, tokens.ToString("N0"), characters.ToString("N0"))
            : _strings.Format("Data.Progress.WithoutTokens", stage, characters.ToString("N0"), documents.ToString("N0"));
    }

    private string DescribeCompletion(TORBETEC.Engine.Client.Protocol.EngineEvent engineEvent)
    {
        // Needs result.tokenizer.vocab_size. A kind of "gpt2" picks the download wording, any
        // other kind the trained-vocabulary wording, and without the size the plain done text is
        // used.
        if (engineEvent.Params.TryGetProperty("result", out var result) &&
            result.TryGetProperty("tokenizer", out var tokenizer) &&
            tokenizer.TryGetProperty("vocab_size", out var vocab))
        {
            return _strings.Format(
                tokenizer.TryGetProperty("kind", out var kind) && kind.GetString() == "gpt2" ? "Data.Tokenizer.DownloadedGpt2" : "Data.TrainedVocab",
                vocab.GetInt32().ToString("N0"));
        }
        return _strings["Data.Done"];
    }

    /// <summary>
    /// Returns null unless result.tokenizer.tokenizer_id exists in the event.
    /// </summary>
    private static string? CompletedTokenizerId(TORBETEC.Engine.Client.Protocol.EngineEvent engineEvent) =>
        engineEvent.Params.TryGetProperty("result", out var result) &&
        result.TryGetProperty("tokenizer", out var tokenizer) &&
        tokenizer.TryGetProperty("tokenizer_id", out var id)
            ? id.GetString()
            : null;

    /// <summary>
    /// The selection is decided before the list is cleared: first the preferred id, then the
    /// current item, then the remembered id. If none of them matches, the first tokenizer is
    /// chosen. On failure the existing list stays untouched.
    /// </summary>
    private async Task RefreshTokenizersAsync(string? preferredTokenizerId = null)
    {
        try
        {
            var listing = await _data.ListTokenizersAsync();
            var selected = preferredTokenizerId
                ?? (TokenizerList.SelectedItem as TokenizerInfo)?.TokenizerId
                ?? _restoredTokenizerId;
            _tokenizers.Clear();
            foreach (var tokenizer in listing.Tokenizers) _tokenizers.Add(tokenizer);
            if (selected is not null) TokenizerList.SelectedItem = _tokenizers.FirstOrDefault(item => item.TokenizerId == selected);
            if (TokenizerList.SelectedItem is null && _tokenizers.Count > 0) TokenizerList.SelectedIndex = 0;
            UpdateEmptyStates();
            UpdateTokenizerHint();
        }
        catch (Exception ex) when (ex is EngineCallException or EngineGoneException or EngineStartException)
        {
            JobStatus.Text = DescribeFailure(ex);
        }
    }

    /// <summary>
    /// Only JSON numbers are read, so a missing or non-numeric field counts as 0.
    /// </summary>
    private static long ReadLong(System.Text.Json.JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.Number
            ? value.GetInt64()
            : 0;

    /// <summary>
    /// Only engine failures get a dedicated message. Any other exception shows its own message.
    /// </summary>
    private static string DescribeFailure(Exception exception) => exception switch
    {
        EngineCallException engine => engine.Error.Message,
        EngineGoneException => "The engine is not running. Open Settings to start it.",
        EngineStartException start => start.Message,
        _ => exception.Message
    };

    /// <summary>
    /// The thresholds are powers of 1024, so 1536 gives "1.5 KB" and 1023 gives "1023 B".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
        >= 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.##} MB",
        >= 1024 => $"{bytes / 1024.0:0.##} KB",
        _ => $"{bytes} B"
    };
}
