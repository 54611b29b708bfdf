/*
 * A panel for trying one checkpoint's next-token step: it fetches the checkpoint list once when
 * first loaded, then sends the prompt, temperature and top-k to the sampling service and lists the
 * returned candidates. Options on the Playground block can set the starting prompt, top-k and
 * caption. Each candidate is marked kept when its token id also appears in the filtered result.
 * Moving a knob asks again only after candidates have been shown once. Engine failures appear in
 * the Problem info bar, as informational while loading and as an error while asking.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Learn;
using TORBETEC.Core.Sampling;
using TORBETEC.Engine.Client;

namespace TORBETEC.App.Views.Playgrounds;

/// <summary>
/// Drive one checkpoint's next-token step by hand: type a prefix, pick the decoding
/// knobs, see which tokens would survive and which would not.
/// </summary>
public sealed partial class NextTokenPlayground : UserControl, IPlaygroundPanel
{
    private readonly SampleService _sampling;
    private bool _ready;

    public NextTokenPlayground(Playground block, SampleService sampling)
    {
        InitializeComponent();
        _sampling = sampling;

        // Falls back to a default prompt when the block has no "prompt" option.
        PromptBox.Text = block.Option("prompt") ?? "The quick brown";
        // A "topk" option that does not parse as a number is ignored, so the box keeps its markup
        // value.
        if (block.Option("topk") is { } topk && double.TryParse(topk, out var initialTopK))
        {
            TopKBox.Value = initialTopK;
        }

        if (block.Option("caption") is { } caption)
        {
            CaptionText.Text = caption;
            CaptionText.Visibility = Visibility.Visible;
        }

        Loaded += OnLoaded;
        // The markup is built: control events may now fire freely.
        _ready = true;
    }

    /// <inheritdoc />
    public event EventHandler<string>? PageRequested;

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing means the checkpoint list is fetched only on the first Loaded, even if the
        // control is loaded again later.
        Loaded -= OnLoaded;
        try
        {
            var checkpoints = await _sampling.ListCheckpointsAsync();
            // With no checkpoints, the missing pane is shown, and its button raises a request for
            // the "runs" page.
            if (checkpoints.Count == 0)
            {
                Show(missing: true);
                return;
            }
            CheckpointBox.ItemsSource = checkpoints;
            CheckpointBox.SelectedIndex = 0;
            Show(missing: false);
        }
        catch (Exception ex) when (ex is EngineCallException or EngineGoneException or EngineStartException)
        {
            // Show is never reached on this path, so the busy indicator has to be stopped here.
            Busy.IsActive = false;
            Problem.Severity = InfoBarSeverity.Informational;
            Problem.Title = LanguageService.Get("Playground.EngineUnavailable");
            Problem.Message = LanguageService.Get("Playground.EngineUnavailableBody", Describe(ex));
            Problem.IsOpen = true;
        }
    }

    /// <summary>Settle between the two panes.</summary>
    private void Show(bool missing)
    {
        Busy.IsActive = false;
        MissingPanel.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;
        ReadyPanel.Visibility = missing ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnGoToRuns(object sender, RoutedEventArgs e) => PageRequested?.Invoke(this, "runs");

    /// <summary>
    /// The knobs in effect, read fresh.
    /// </summary>
    private SamplingOptions CurrentOptions() => new()
    {
        Temperature = TemperatureSlider.Value,
        TopK = (int)TopKBox.Value is > 0 and var topK ? topK : null,
    };

    /// <summary>
    /// Moving a knob asks again once candidates are showing.
    /// These events fire while the markup is still being built, hence the guard.
    /// </summary>
    private void OnOptionsChanged(object sender, RangeBaseValueChangedEventArgs e) => Refresh();

    private void OnNumberChanged(NumberBox sender, NumberBoxValueChangedEventArgs args) => Refresh();

    private void Refresh()
    {
        // Refresh asks again only when construction has finished, the service has a loaded
        // checkpoint, and candidates are already showing, meaning Ask has succeeded at least once.
        if (_ready && _sampling.Loaded is not null && CandidateList.ItemsSource is not null)
        {
            // This call is not awaited; AskAsync catches engine exceptions itself, and its finally
            // block restores the button and busy indicator.
            _ = AskAsync();
        }
    }

    private async void OnAsk(object sender, RoutedEventArgs e) => await AskAsync();

    private async Task AskAsync()
    {
        // Does nothing until the checkpoint list has loaded and an item is selected.
        if (CheckpointBox.SelectedItem is not CheckpointInfo checkpoint)
        {
            return;
        }
        AskButton.IsEnabled = false;
        Busy.IsActive = true;
        try
        {
            // CurrentOptions truncates top-k to an int and sends null when the result is zero or
            // less: 5.9 becomes 5, and 0.7 becomes 0, so null is sent.
            var result = await _sampling.NextTokensAsync(
                checkpoint, PromptBox.Text, CurrentOptions(), topN: 10);
            // A null result leaves the previous candidates and any open problem as they were.
            if (result is null)
            {
                return;
            }
            EntropyText.Text = result.EntropyLabel;
            // Which candidates survive the filters.
            var kept = result.Filtered.Select(candidate => candidate.TokenId).ToHashSet();
            CandidateList.ItemsSource =
                result.Candidates.Select(candidate => candidate with { IsKept = kept.Contains(candidate.TokenId) }).ToList();
            // A successful answer clears an error left by an earlier failed ask.
            Problem.IsOpen = false;
        }
        catch (Exception ex) when (ex is EngineCallException or EngineGoneException or EngineStartException)
        {
            Problem.Severity = InfoBarSeverity.Error;
            Problem.Title = LanguageService.Get("Playground.NextToken.CouldNotAsk");
            Problem.Message = Describe(ex);
            Problem.IsOpen = true;
        }
        finally
        {
            AskButton.IsEnabled = true;
            Busy.IsActive = false;
        }
    }

    /// <summary>
    /// An engine that has gone away is reported with a localised message rather than the
    /// exception's own text.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        EngineCallException call => call.Message,
        EngineGoneException => LanguageService.Get("Playground.EngineStopped"),
        EngineStartException start => start.Message,
        _ => ex.Message,
    };
}
