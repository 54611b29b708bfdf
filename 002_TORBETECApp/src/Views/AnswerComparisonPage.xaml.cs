/*
 * Drives a side-by-side answer comparison between two models. The user picks model A and model B,
 * reviews each one, sets sampling options, runs both through the comparison service, and can save
 * the result or reopen a saved one from the store. A review belongs to a model key and records its
 * fingerprint, and a run is only allowed while both reviews match the current selections. `_run`,
 * `_loadingModels` and the engine's busy state together decide which controls are enabled.
 * `_changingSelection` marks selection changes made by code, so the handlers don't discard
 * reviews. Form fields and the two model keys are kept as a recoverable draft.
 */
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Localisation;
using TORBETEC.Core.Models;
using TORBETEC.Core.Sampling;
using TORBETEC.Engine.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Text.Json;
using System.Globalization;

namespace TORBETEC.App.Views;

public sealed partial class AnswerComparisonPage : Page
{
    private readonly AnswerComparisonService _comparison;
    private readonly AnswerComparisonStore _store;
    private readonly AppPaths _paths;
    private readonly EngineService _engine;
    private readonly NavigationService _navigation;
    private readonly LanguageService _language;
    /// <summary>
    /// Shared item source for both model boxes; it stays empty until `LoadModelsAsync` finishes, so
    /// `CanStart` reports the model problem until then.
    /// </summary>
    private IReadOnlyList<AnswerComparisonChoice> _models = [];
    /// <summary>
    /// Approved review for side A; `CanStart` needs its `Choice.Key` to equal the key selected in
    /// `ModelABox`, and a user selection change on side A clears it.
    /// </summary>
    private ReviewedComparisonModel? _reviewA;
    private ReviewedComparisonModel? _reviewB;
    /// <summary>
    /// Document shown in the results panel, set by a finished run or by opening a saved file, and
    /// replaced by the stored copy after saving.
    /// </summary>
    private AnswerComparisonDocument? _current;
    /// <summary>
    /// Non-null only while `OnStart` awaits a run; it doubles as the busy marker and the
    /// cancellation handle.
    /// </summary>
    private CancellationTokenSource? _run;
    /// <summary>
    /// Set once the current document has been saved or was opened from the store, which keeps Save
    /// disabled for it.
    /// </summary>
    private string? _savedId;
    /// <summary>
    /// Handlers and `RefreshControls` return early while this is false, so events raised during
    /// construction do nothing.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Counts as busy and stops `OnLoaded` from starting a second model load while one is still
    /// awaiting.
    /// </summary>
    private bool _loadingModels;
    /// <summary>
    /// While true, the model selection handlers ignore changes, so code that sets `ItemsSource` or
    /// `SelectedItem` keeps the existing reviews.
    /// </summary>
    private bool _changingSelection;
    private readonly PageDraftBinding _draft;
    /// <summary>
    /// Model keys restored from the draft; used only as the last fallback when choosing initial
    /// selections.
    /// </summary>
    private string? _draftModelAKey;
    private string? _draftModelBKey;
    private StringCatalogue Strings => LanguageService.Current.Strings;

    public AnswerComparisonPage()
    {
        InitializeComponent();
        // The `Unloaded` handler below checks this keep state to decide whether to detach from the
        // engine's busy event.
        PageSession.Keep(this);
        _comparison = App.Services.GetRequiredService<AnswerComparisonService>();
        _store = App.Services.GetRequiredService<AnswerComparisonStore>();
        _paths = App.Services.GetRequiredService<AppPaths>();
        _engine = App.Services.GetRequiredService<EngineService>();
        _navigation = App.Services.GetRequiredService<NavigationService>();
        _language = App.Services.GetRequiredService<LanguageService>();
        NumberBoxFormatting.UseCompactDecimal(TemperatureBox, 2);
        NumberBoxFormatting.UseCompactDecimal(TopPBox, 2);
        _engine.BusyChanged += OnBusyChanged;
        _language.LanguageChanged += OnLanguageChanged;
        // Only `BusyChanged` is detached here, and only when the page is no longer kept by the
        // session.
        Unloaded += (_, _) =>
        {
            if (!PageSession.IsKept(this))
                _engine.BusyChanged -= OnBusyChanged;
        };
        Loaded += OnLoaded;
        // Set before the mode index so the `SelectionChanged` raised by setting it passes the
        // `_ready` guard.
        _ready = true;
        ModeBox.SelectedIndex = 0;
        // Extras store an empty string when a side has no selection. Restore turns empty back into
        // null so the fallback chain in `LoadModelsAsync` skips it.
        _draft = App.Services.GetRequiredService<DraftRecoveryService>().Bind(
            "answer-comparison",
            [ModeBox, SystemBox, InputBox, TemperatureBox, TopKBox, TopPBox, MaxTokensBox, SeedBox],
            captureExtras: () => new Dictionary<string, string>
            {
                ["model_a"] = Selected(ModelABox)?.Key ?? "",
                ["model_b"] = Selected(ModelBBox)?.Key ?? ""
            },
            restoreExtras: extras =>
            {
                _draftModelAKey = extras.GetValueOrDefault("model_a") is { Length: > 0 } a ? a : null;
                _draftModelBKey = extras.GetValueOrDefault("model_b") is { Length: > 0 } b ? b : null;
            });
        // `ApplyMode` runs after restore because the restored draft may have changed the mode box.
        _draft.Restore();
        ApplyMode();
        RefreshControls();
    }
    /// <summary>
    /// Reloads models on each load, keeping current selections. `RefreshSaved` runs even when the
    /// load was skipped or failed.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_loadingModels)
            await LoadModelsAsync();
        RefreshSaved();
        RefreshControls();
    }
    private void OnBusyChanged(object? sender, EngineJob? job)
    {
        if (!_ready) return;
        RefreshControls();
    }

    /// <summary>
    /// The initial key for each side comes from the first non-null of: a navigation request, which
    /// `Take` consumes, then the box's current selection, then the draft key.
    /// </summary>
    private async Task LoadModelsAsync()
    {
        _loadingModels = true;
        RefreshControls();
        try
        {
            var requestedA = _navigation.TakeAnswerComparisonSourceKey();
            var requestedB = _navigation.TakeAnswerComparisonSecondarySourceKey();
            var selectedA = requestedA ?? Selected(ModelABox)?.Key ?? _draftModelAKey;
            var selectedB = requestedB ?? Selected(ModelBBox)?.Key ?? _draftModelBKey;
            _models = await _comparison.ListModelsAsync();
            _changingSelection = true;
            try
            {
                ModelABox.ItemsSource = _models;
                ModelBBox.ItemsSource = _models;
                // A falls back to the first model. B takes its requested key only if it differs
                // from A, otherwise the first model that differs from A. For example, with models
                // [x, y] and both requests set to x, A = x and B = y. With a single model, B stays
                // null.
                ModelABox.SelectedItem = _models.FirstOrDefault(model =>
                    model.Key == selectedA) ?? _models.FirstOrDefault();
                ModelBBox.SelectedItem = _models.FirstOrDefault(model =>
                    model.Key == selectedB && model.Key != Selected(ModelABox)?.Key)
                    ?? _models.FirstOrDefault(model => model.Key != Selected(ModelABox)?.Key);
            }
            finally { _changingSelection = false; }
            // Existing reviews survive only if their model is still selected and its fingerprint
            // is unchanged; see `KeepReviewAsync`.
            _reviewA = await KeepReviewAsync(_reviewA, Selected(ModelABox));
            _reviewB = await KeepReviewAsync(_reviewB, Selected(ModelBBox));
            RefreshReviewText();
            // A navigation-supplied selection is a fresh change, so the draft is scheduled to
            // record it.
            if (requestedA is not null) _draft.Schedule();
        }
        catch (Exception error)
        {
            // Exceptions from listing or re-checking reviews land here, and the finally block
            // still clears the loading flag.
            ShowError("Comparison.Error.Models", error);
        }
        finally
        {
            _loadingModels = false;
            RefreshControls();
        }
    }

    private void OnModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        ApplyMode();
        RefreshControls();
    }

    private void ApplyMode()
    {
        // The system prompt only applies in chat mode, so its panel is hidden otherwise.
        SystemPanel.Visibility = Mode == "chat" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnModelAChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only user-driven changes get past here; a new model needs a new review, so the old one
        // and its text are dropped.
        if (_changingSelection || !_ready) return;
        _reviewA = null;
        PlanAText.Text = string.Empty;
        _draft.Schedule();
        RefreshControls();
    }

    private void OnModelBChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_changingSelection || !_ready) return;
        _reviewB = null;
        PlanBText.Text = string.Empty;
        _draft.Schedule();
        RefreshControls();
    }

    private void OnInputChanged(object sender, TextChangedEventArgs e)
    {
        if (_ready) RefreshControls();
    }

    private async void OnReviewA(object sender, RoutedEventArgs e) => await ReviewAsync(true);
    private async void OnReviewB(object sender, RoutedEventArgs e) => await ReviewAsync(false);
    /// <summary>
    /// Reviews the selected model of one side. External-memory models go through the approval
    /// dialog, and the approved plan and device are stored. Native checkpoints get a quick
    /// fingerprint and a confirmation dialog. Returning early without assigning leaves the earlier
    /// review unchanged.
    /// </summary>
    private async Task ReviewAsync(bool first)
    {
        // No review is allowed while a comparison runs or the engine is busy with any job.
        if (_run is not null || _engine.IsBusy) return;
        if (Selected(first ? ModelABox : ModelBBox) is not { } boundChoice) return;
        try
        {
            ExternalMemoryApproval? approval = null;
            if (boundChoice.External is { } external)
            {
                var outcome = await new ExternalMemoryDialog(XamlRoot, Strings, external, ExternalDeviceTarget.Automatic)
                    .ShowAsync(false, null, CancellationToken.None, approved: value => approval = value);
                // `approval` is set only through the dialog's `approved` callback, so null means
                // the user did not approve.
                if (approval is null) return;
                var externalReview = new ReviewedComparisonModel(
                    boundChoice, external.Fingerprint, approval.Plan, approval.AcknowledgeUnknown, approval.DeviceName);
                if (first)
                {
                    _reviewA = externalReview;
                    PlanAText.Text = Strings.Format("Comparison.Reviewed", Strings.Format("Comparison.Reviewed.External", approval.DeviceName, approval.Plan.Dtype, approval.Plan.ContextTokens.ToString("N0")));
                }
                else
                {
                    _reviewB = externalReview;
                    PlanBText.Text = Strings.Format("Comparison.Reviewed", Strings.Format("Comparison.Reviewed.External", approval.DeviceName, approval.Plan.Dtype, approval.Plan.ContextTokens.ToString("N0")));
                }
                return;
            }
            var checkpoint = boundChoice.Checkpoint;
            // The fingerprint is computed off the UI thread before the dialog opens. The review
            // therefore records the file state seen at review time, which `KeepReviewAsync` later
            // compares against.
            var fingerprint = await Task.Run(() => CheckpointQuickFingerprint.Create(checkpoint));
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = Strings["Comparison.Review.Native.Title"],
                Content = new TextBlock
                {
                    Text = Strings.Format("Comparison.Review.Native.Body", checkpoint.SelectionLabel, checkpoint.SizeLabel),
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    MaxWidth = 560
                },
                PrimaryButtonText = Strings["Comparison.UsePlan"],
                CloseButtonText = Strings["Common.Cancel"],
                DefaultButton = ContentDialogButton.Primary
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            var review = new ReviewedComparisonModel(boundChoice, fingerprint, null, false, "");
            if (first)
            {
                _reviewA = review;
                PlanAText.Text = Strings.Format("Comparison.Reviewed", Strings.Format("Comparison.Reviewed.Native", checkpoint.SizeLabel));
            }
            else
            {
                _reviewB = review;
                PlanBText.Text = Strings.Format("Comparison.Reviewed", Strings.Format("Comparison.Reviewed.Native", checkpoint.SizeLabel));
            }
        }
        catch (Exception error)
        {
            ShowError("Comparison.Error.Review", error);
        }
        finally
        {
            RefreshControls();
        }
    }
    /// <summary>
    /// Returns the review rebound to the fresh choice object when the key matches and the
    /// fingerprint still agrees, otherwise null. External models compare against the fingerprint
    /// the choice already carries. Native checkpoints are fingerprinted again. An I/O or access
    /// error drops the review; any other exception reaches the caller.
    /// </summary>
    private async Task<ReviewedComparisonModel?> KeepReviewAsync(ReviewedComparisonModel? review, AnswerComparisonChoice? choice)
    {
        if (review is null || choice is null || review.Choice.Key != choice.Key) return null;
        if (choice.External is { } external)
            return review.Fingerprint == external.Fingerprint ? review with { Choice = choice } : null;
        try
        {
            var current = await Task.Run(() => CheckpointQuickFingerprint.Create(choice.Checkpoint));
            return review.Fingerprint == current ? review with { Choice = choice } : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void OnLanguageChanged(object? sender, string language)
    {
        // Selections are captured by key so they can be found again after the sources are reset.
        var selectedA = Selected(ModelABox)?.Key;
        var selectedB = Selected(ModelBBox)?.Key;
        _changingSelection = true;
        try
        {
            // Clearing and reassigning the sources makes both boxes rebind their items after a
            // language switch, while `_changingSelection` keeps the reviews.
            ModelABox.ItemsSource = null;
            ModelBBox.ItemsSource = null;
            ModelABox.ItemsSource = _models;
            ModelBBox.ItemsSource = _models;
            ModelABox.SelectedItem = _models.FirstOrDefault(model => model.Key == selectedA);
            ModelBBox.SelectedItem = _models.FirstOrDefault(model => model.Key == selectedB);
        }
        finally { _changingSelection = false; }
        // Review text, saved labels and any shown result are rebuilt so every visible string uses
        // the new language.
        RefreshReviewText();
        RefreshSaved();
        if (_current is not null) Show(_current);
        RefreshControls();
    }

    private void RefreshReviewText()
    {
        PlanAText.Text = ReviewText(_reviewA);
        PlanBText.Text = ReviewText(_reviewB);
    }

    /// <summary>
    /// Rebuilds the review label from stored data. An external review is recognised by having a
    /// plan. A blank device name shows as unknown.
    /// </summary>
    private string ReviewText(ReviewedComparisonModel? review)
    {
        if (review is null) return string.Empty;
        var reviewed = review.ExternalPlan is { } external
            ? Strings.Format("Comparison.Reviewed.External", Known(review.DeviceName), external.Dtype, external.ContextTokens.ToString("N0"))
            : Strings.Format("Comparison.Reviewed.Native", review.Choice.Checkpoint.SizeLabel);
        return Strings.Format("Comparison.Reviewed", reviewed);
    }

    private async void OnStart(object sender, RoutedEventArgs e)
    {
        // Checks again at click time because the button state may be stale; the two null checks
        // also narrow the reviews for the call below.
        if (!CanStart(out _) || _reviewA is null || _reviewB is null || !TryOptions(out var options)) return;
        Notice.IsOpen = false;
        // The previous result and saved marker are cleared first, so a cancelled or failed run
        // leaves nothing to save.
        _current = null;
        _savedId = null;
        ResultsPanel.Visibility = Visibility.Collapsed;
        StatusText.Text = string.Empty;
        using var run = new CancellationTokenSource();
        // Publishing the token source makes `RefreshControls` treat the page as busy and enable
        // Cancel; the `using` disposes it when the method ends.
        _run = run;
        RefreshControls();
        try
        {
            _current = await _comparison.RunAsync(
                _reviewA, _reviewB, Mode,
                InputBox.Text, SystemBox.Text, options,
                ReportProgress, run.Token);
            Show(_current);
        }
        catch (OperationCanceledException)
        {
            // `_current` is still null here, so a cancelled run shows only the partial status.
            StatusText.Text = Strings["Comparison.Status.Partial"];
        }
        catch (Exception error)
        {
            ShowError("Comparison.Error.Title", error);
        }
        finally
        {
            // Cleared before the final refresh; late progress callbacks then see null and are
            // dropped.
            _run = null;
            RefreshControls();
        }
    }

    /// <summary>
    /// Progress may be reported off the UI thread, so it is posted back, and ignored once the run
    /// has ended. Any phase other than "loading" is shown as generating.
    /// </summary>
    private void ReportProgress(AnswerComparisonProgress value)
    {
        UiThread.Post(() =>
        {
            if (_run is null) return;
            StatusText.Text = value.Phase == "loading"
                ? Strings.Format("Comparison.Progress.Loading", value.Side, value.Detail)
                : Strings.Format("Comparison.Progress.Generating", value.Side, value.Detail);
        });
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        if (_run is null) return;
        // Cancel only signals the token; the run stops when `RunAsync` throws
        // `OperationCanceledException` in `OnStart`.
        _run.Cancel();
        CancelButton.IsEnabled = false;
        StatusText.Text = Strings["Comparison.Progress.CancelRequested"];
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Saving needs an idle page, a document with at least one result, and a document not
        // already saved or opened from the store.
        if (_run is not null || _current is not { Results.Count: > 0 } document || _savedId is not null) return;
        try
        {
            var saved = _store.Save(document);
            _current = saved;
            _savedId = saved.Id;
            // The location shown is built here from the app root plus
            // `library/comparisons/{id}.json`, not returned by the store.
            var location = Path.Combine(_paths.Root, "library", "comparisons", saved.Id + ".json");
            StatusText.Text = Strings.Format("Comparison.SavedAt", location);
            RefreshSaved();
        }
        catch (Exception error)
        {
            ShowError("Comparison.Error.Save", error);
        }
        finally
        {
            RefreshControls();
        }
    }

    private void OnSavedChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_ready) RefreshControls();
    }

    private void OnOpenSaved(object sender, RoutedEventArgs e)
    {
        // Opening is blocked only during a run; the opened document gets `_savedId` so it cannot
        // be saved again.
        if (_run is not null || SavedBox.SelectedItem is not SavedItem selected) return;
        try
        {
            _current = _store.Read(selected.Summary.Id);
            _savedId = _current.Id;
            Show(_current);
        }
        catch (Exception error)
        {
            ShowError("Comparison.Error.Save", error);
        }
        finally
        {
            RefreshControls();
        }
    }

    /// <summary>
    /// Relists saved comparisons, keeping the previous selection by id or else picking the first.
    /// The label shows local creation time in short "g" form, both model names and a short status.
    /// An empty list hides the box and the open button and shows the empty text.
    /// </summary>
    private void RefreshSaved()
    {
        try
        {
            var selected = (SavedBox.SelectedItem as SavedItem)?.Summary.Id;
            var items = _store.List().Select(summary => new SavedItem(
                summary,
                $"{summary.CreatedUtc.ToLocalTime():g} · {summary.ModelA} / {summary.ModelB} · {ShortStatus(summary.Status)}")).ToArray();
            SavedBox.ItemsSource = items;
            SavedBox.SelectedItem = items.FirstOrDefault(item => item.Summary.Id == selected) ?? items.FirstOrDefault();
            NoSavedText.Visibility = items.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            SavedBox.Visibility = items.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            OpenSavedButton.Visibility = items.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (Exception error)
        {
            ShowError("Comparison.Error.Save", error);
        }
    }

    /// <summary>
    /// Each side shows the first result tagged "A" or "B"; a side with no result gets the empty
    /// placeholder.
    /// </summary>
    private void Show(AnswerComparisonDocument document)
    {
        ResultsPanel.Visibility = Visibility.Visible;
        ShowSide("A", document.Results.FirstOrDefault(result => result.Side == "A"),
            new ResultSurface(ResultATitle, ResultAAnswer, ResultANotice, ResultAMeasurements, ResultAMeasurementText, ResultATechnical, ResultATechnicalText));
        ShowSide("B", document.Results.FirstOrDefault(result => result.Side == "B"),
            new ResultSurface(ResultBTitle, ResultBAnswer, ResultBNotice, ResultBMeasurements, ResultBMeasurementText, ResultBTechnical, ResultBTechnicalText));
        StatusText.Text = Status(document.Status);
    }

    private sealed record ResultSurface(
        TextBlock Title,
        TextBlock Answer,
        InfoBar Notice,
        Expander Measurements,
        TextBlock MeasurementText,
        Expander Technical,
        TextBlock TechnicalText);

    /// <summary>
    /// Fills one side's controls from a result. Measurements appear only when a backend is named.
    /// Token counts use current-culture grouping, and seconds always use two decimals with an
    /// invariant-culture point. The technical block joins the rendered input, template, options,
    /// runtime, stop reason, source check and identity, in that order.
    /// </summary>
    private void ShowSide(string side, AnswerComparisonResult? result, ResultSurface surface)
    {
        if (result is null)
        {
            surface.Title.Text = side;
            surface.Answer.Text = Strings["Comparison.Result.Empty"];
            surface.Notice.IsOpen = false;
            surface.Measurements.Visibility = Visibility.Collapsed;
            surface.MeasurementText.Text = string.Empty;
            surface.Technical.Visibility = Visibility.Collapsed;
            surface.TechnicalText.Text = string.Empty;
            return;
        }
        surface.Title.Text = side + " · " + result.Model.Name;
        surface.Answer.Text = string.IsNullOrEmpty(result.Answer)
            ? Strings["Comparison.Result.Empty"]
            : result.Answer;
        ShowResultNotice(result, surface.Notice);
        var measured = !string.IsNullOrWhiteSpace(result.Backend);
        surface.Measurements.Visibility = measured ? Visibility.Visible : Visibility.Collapsed;
        surface.MeasurementText.Text = measured
            ? Strings.Format(
                "Comparison.Result.MeasurementValues",
                result.PromptTokens.ToString("N0"),
                result.GeneratedTokens.ToString("N0"),
                result.LoadSeconds.ToString("0.00", CultureInfo.InvariantCulture),
                result.GenerationSeconds.ToString("0.00", CultureInfo.InvariantCulture)) + "\n\n" +
              Strings["Comparison.TokenizerNotice"]
            : string.Empty;
        var template = string.IsNullOrWhiteSpace(result.Template)
            ? Strings["Comparison.Result.NoTemplate"]
            : result.Template;
        var identity = Strings.Format(
            "Comparison.Result.Identity",
            result.Model.SourcePath,
            result.Model.SourceFingerprint,
            Known(result.Model.TokenizerIdentity),
            Known(result.Backend),
            result.BackendVersion);
        var options = SamplingDescription.Format(result.Options, Strings) +
            $" · {Strings["Sample.Rail.NewTokens"]}: {result.Options.MaxNewTokens:N0}";
        var runtime = Strings.Format(
            "Comparison.Result.Runtime",
            Known(result.Device),
            Known(result.WeightDtype),
            Known(result.ComputeDtype),
            Known(result.CacheDtype),
            result.ContextLimit.ToString("N0"));
        var finish = Strings.Format(
            "Comparison.Result.Stop",
            GenerationDisplay.StopDescription(Strings, result.StopReason));
        var sourceCheck = Strings.Format(
            "Comparison.Result.SourceCheck",
            SourceCheck(result.Model.FileCheck));
        surface.Technical.Visibility = Visibility.Visible;
        surface.TechnicalText.Text =
            $"{Strings["Comparison.Result.Rendered"]}\n{result.RenderedInput}\n\n" +
            $"{Strings["Comparison.Result.Template"]}\n{template}\n\n" +
            $"{Strings["Comparison.Result.Options"]}\n{options}\n\n" +
            $"{runtime}\n{finish}\n{sourceCheck}\n\n" +
            $"{identity}";
    }

    /// <summary>
    /// Gathers warnings for one result, dropping exact duplicates. An error suppresses the
    /// incomplete-source warning, and a stop message replaces the partial warning. Severity ranks
    /// error, then warning, then informational. Example: no error, file check "changed_during_run",
    /// partial, and no important stop message gives two messages, the warning title and Warning
    /// severity.
    /// </summary>
    private void ShowResultNotice(AnswerComparisonResult result, InfoBar notice)
    {
        var messages = new List<string>();
        if (!string.IsNullOrWhiteSpace(result.Error)) Add(messages, Strings.Format("Comparison.Result.Error", result.Error));
        if (result.Model.FileCheck == "changed_during_run") Add(messages, Strings["Comparison.Result.SourceChangedWarning"]);
        else if (result.Model.FileCheck != "quick_check_matched" && string.IsNullOrWhiteSpace(result.Error)) Add(messages, Strings["Comparison.Result.SourceIncompleteWarning"]);
        if (GenerationDisplay.ImportantStopMessage(Strings, result.StopReason) is { } stopMessage) Add(messages, stopMessage);
        else if (result.Partial) Add(messages, Strings["Comparison.Result.PartialWarning"]);
        notice.IsOpen = messages.Count != 0;
        if (!notice.IsOpen) return;
        notice.Title = string.IsNullOrWhiteSpace(result.Error) ? Strings["Comparison.Result.WarningTitle"] : Strings["Comparison.Result.ErrorTitle"];
        notice.Message = string.Join(" ", messages);
        notice.Severity = !string.IsNullOrWhiteSpace(result.Error) ? InfoBarSeverity.Error
            : result.Model.FileCheck == "changed_during_run" || result.StopReason == "length" ? InfoBarSeverity.Warning
            : InfoBarSeverity.Informational;
        static void Add(List<string> values, string value)
        {
            if (!values.Contains(value, StringComparer.Ordinal)) values.Add(value);
        }
    }

    private void RefreshControls()
    {
        // Busy covers this page's run, any engine job and the model load; every input is locked
        // while busy.
        if (!_ready) return; var busy = _run is not null || _engine.IsBusy || _loadingModels;
        var left = Selected(ModelABox); var right = Selected(ModelBBox);
        ModeBox.IsEnabled = !busy; ModelABox.IsEnabled = !busy; ModelBBox.IsEnabled = !busy;
        ReviewAButton.IsEnabled = !busy && left is not null; ReviewBButton.IsEnabled = !busy && right is not null;
        InputBox.IsEnabled = !busy; SystemBox.IsEnabled = !busy;
        TemperatureBox.IsEnabled = !busy; TopKBox.IsEnabled = !busy; TopPBox.IsEnabled = !busy;
        MaxTokensBox.IsEnabled = !busy; SeedBox.IsEnabled = !busy;
        StartButton.IsEnabled = !busy && CanStart(out _); CancelButton.IsEnabled = _run is not null;
        SaveButton.IsEnabled = !busy && _current is { Results.Count: > 0 } && _savedId is null;
        OpenSavedButton.IsEnabled = !busy && SavedBox.SelectedItem is SavedItem;
        Progress.Visibility = _run is not null ? Visibility.Visible : Visibility.Collapsed;
        // The busy notice appears only when the current engine job belongs to another owner tag.
        BusyNotice.Message = _engine.CurrentJob is { OwnerTag: not "answer-comparison" }
            ? Strings["Comparison.BusyElsewhere"] : string.Empty;
        BusyNotice.IsOpen = BusyNotice.Message.Length > 0;
        // The validation text is refreshed even while busy, showing the first problem `CanStart`
        // finds.
        CanStart(out var problem); ValidationText.Text = problem ?? string.Empty;
    }
    /// <summary>
    /// Checks in order and reports only the first problem found: model count, distinct models,
    /// matching reviews, chat support, non-blank input, then valid settings. A missing review has a
    /// null key, which never equals the selected key, so it reports the review problem.
    /// </summary>
    private bool CanStart(out string? problem)
    {
        problem = null; var left = Selected(ModelABox); var right = Selected(ModelBBox);
        if (_models.Count < 2 || left is null || right is null) problem = Strings["Comparison.Validation.Models"];
        else if (left.Key == right.Key) problem = Strings["Comparison.Validation.Different"];
        else if (_reviewA?.Choice.Key != left.Key || _reviewB?.Choice.Key != right.Key) problem = Strings["Comparison.Validation.Review"];
        else if (Mode == "chat" && (!left.SupportsChat || !right.SupportsChat)) problem = Strings["Comparison.Validation.Chat"];
        else if (string.IsNullOrWhiteSpace(InputBox.Text)) problem = Strings["Comparison.Validation.Input"];
        else if (!TryOptions(out _)) problem = Strings["Comparison.Validation.Settings"];
        return problem is null;
    }

    /// <summary>
    /// Reads the sampling boxes into options. Max tokens must be a whole number from 1 to 8192,
    /// temperature 0 to 5, top-k a whole number from 0 to 100000, top-p 0 to 1, and seed a whole
    /// number from 0 up. A top-k, top-p or seed of 0 becomes null. For example, top-k 0 and seed 42
    /// give TopK null and Seed 42.
    /// </summary>
    private bool TryOptions(out SamplingOptions options)
    {
        options = new();
        // NaN needs its own test because relational patterns such as `is < 0 or > 5` are false for
        // NaN.
        if (double.IsNaN(TemperatureBox.Value) || !Whole(MaxTokensBox.Value, 1, 8192, out var tokens) ||
            TemperatureBox.Value is < 0 or > 5 || !Whole(TopKBox.Value, 0, 100000, out var topK) || double.IsNaN(TopPBox.Value) ||
            TopPBox.Value is < 0 or > 1 || !Whole(SeedBox.Value, 0, int.MaxValue, out var seed)) return false;
        options = new SamplingOptions
        {
            MaxNewTokens = tokens,
            Temperature = ExternalInputNumbers.EditableDecimal(TemperatureBox.Value, 2),
            TopK = topK <= 0 ? null : topK,
            TopP = TopPBox.Value <= 0 ? null : ExternalInputNumbers.EditableDecimal(TopPBox.Value, 2),
            Seed = seed <= 0 ? null : seed
        };
        // The options' own validation must also report no problems.
        return options.Validate().Count == 0;
    }

    /// <summary>
    /// Accepts only finite whole values within the bounds, for example 12 but not 12.5 or 8193 when
    /// the maximum is 8192. The bounds keep the checked cast inside the `int` range.
    /// </summary>
    private static bool Whole(double value, int minimum, int maximum, out int result)
    {
        result = 0; if (!double.IsFinite(value) || value != Math.Truncate(value) || value < minimum || value > maximum) return false;
        result = checked((int)value); return true;
    }

    /// <summary>
    /// Any index other than 1, including no selection, means continuation.
    /// </summary>
    private string Mode => ModeBox.SelectedIndex == 1 ? "chat" : "continuation";
    private sealed record SavedItem(AnswerComparisonSummary Summary, string Label)
    {
        /// <summary>
        /// The saved-comparisons box displays items through `ToString`, so this returns the
        /// prepared label.
        /// </summary>
        public override string ToString() => Label;
    }

    private static AnswerComparisonChoice? Selected(ComboBox box) =>
        box.SelectedItem as AnswerComparisonChoice;
    /// <summary>
    /// Shows blank or missing values as the localized unknown text.
    /// </summary>
    private string Known(string? value) =>
        string.IsNullOrWhiteSpace(value) ? Strings["Comparison.Unknown"] : value;
    /// <summary>
    /// Any status other than "completed" or "partial" is shown as failed.
    /// </summary>
    private string Status(string value) => value switch
    {
        "completed" => Strings["Comparison.Status.Completed"],
        "partial" => Strings["Comparison.Status.Partial"],
        _ => Strings["Comparison.Status.Failed"]
    };
    private string ShortStatus(string value) => value switch
    {
        "completed" => Strings["Comparison.Status.Short.Completed"],
        "partial" => Strings["Comparison.Status.Short.Partial"],
        _ => Strings["Comparison.Status.Short.Failed"]
    };
    private string SourceCheck(string value) => value switch
    {
        "quick_check_matched" => Strings["Comparison.Source.Matched"],
        "changed_during_run" => Strings["Comparison.Source.Changed"],
        _ => Strings["Comparison.Source.Incomplete"]
    };
    private void ShowError(string titleKey, Exception error)
    {
        // Uses the page-level notice and shows the exception message as it is.
        Notice.Title = Strings[titleKey]; Notice.Message = error.Message;
        Notice.Severity = InfoBarSeverity.Error; Notice.IsOpen = true;
    }
    /// <summary>
    /// Back always goes to the "models" page.
    /// </summary>
    private void OnBack(object sender, RoutedEventArgs e) => _navigation.Navigate("models");
}
