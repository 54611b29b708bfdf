/*
 * Lets the user pick a tokenizer and see how the typed text splits into tokens. On first load it
 * fetches the tokenizer list once and orders it by vocabulary size; an empty list shows the
 * missing panel, and engine failures open an error bar. Every change of selection or text restarts
 * EncodeAsync. Each new run cancels the previous one through the shared _pending source, waits 200
 * ms, encodes the text and refills the chip collection that the repeater shows. Unloading cancels
 * any pending encode.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using TORBETEC.App.Localisation;
using TORBETEC.App.Services;
using TORBETEC.Core.Data;
using TORBETEC.Core.Learn;
using TORBETEC.Engine.Client;

namespace TORBETEC.App.Views.Playgrounds;

/// <summary>
/// Encodes text with a chosen tokenizer and shows the tokens it becomes.
/// </summary>
public sealed partial class TokenizerPlayground : UserControl, IPlaygroundPanel
{
    /// <summary>
    /// The user asked to continue reading these docs somewhere else.
    /// </summary>
    public event EventHandler<string>? PageRequested;

    private readonly DataService _data;
    private readonly ObservableCollection<TokenChip> _chips = new();
    /// <summary>
    /// Holds the token source of the newest encode, so only the latest edit can fill the chips.
    /// </summary>
    private CancellationTokenSource? _pending;

    public TokenizerPlayground(Playground block, DataService data)
    {
        InitializeComponent();
        _data = data;
        TokenRepeater.ItemsSource = _chips;

        InputBox.Text = block.Option("text") ?? "The quick brown fox jumps over the lazy dog.";
        if (block.Option("caption") is { } caption)
        {
            CaptionText.Text = caption;
            CaptionText.Visibility = Visibility.Visible;
        }

        Loaded += OnLoaded;
        Unloaded += (_, _) => _pending?.Cancel();
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Unsubscribing means the listing is fetched only on the first load, even if the control
        // is loaded again later.
        Loaded -= OnLoaded;
        try
        {
            TokenizerListing listing = await _data.ListTokenizersAsync();
            if (listing.Tokenizers.Count == 0)
            {
                Show(missing: true);
                return;
            }

            TokenizerBox.ItemsSource = listing.Tokenizers.OrderBy(t => t.VocabSize).ToList();
            // Selecting index 0 picks the smallest vocabulary and raises OnTokenizerChanged, which
            // starts the first encode.
            TokenizerBox.SelectedIndex = 0;
            Show(missing: false);
        }
        catch (Exception ex) when (ex is EngineCallException or EngineGoneException or EngineStartException)
        {
            Busy.IsActive = false;
            Problem.Severity = InfoBarSeverity.Error;
            Problem.Title = LanguageService.Get("Playground.EngineUnavailable");
            Problem.Message = LanguageService.Get("Playground.EngineUnavailableBody", Describe(ex));
            Problem.IsOpen = true;
        }
    }

    private void Show(bool missing)
    {
        Busy.IsActive = false;
        MissingPanel.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;
        ReadyPanel.Visibility = missing ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnGoToTokenizer(object sender, RoutedEventArgs e)
        => PageRequested?.Invoke(this, "tokenizer");

    private void OnTokenizerChanged(object sender, SelectionChangedEventArgs e)
        => EncodeAsync();

    private void OnTextChanged(object sender, TextChangedEventArgs e)
        => EncodeAsync();

    private async Task EncodeAsync()
    {
        // With no tokenizer selected or with empty text, pending work is cancelled and the display
        // is emptied instead of encoding.
        if (TokenizerBox.SelectedItem is not TokenizerInfo tokenizer || InputBox.Text.Length == 0)
        {
            _pending?.Cancel();
            _chips.Clear();
            StatsText.Text = string.Empty;
            return;
        }

        _pending?.Cancel();
        // Keeping a local reference means later checks use this run's own source, since _pending
        // may already belong to a newer run.
        CancellationTokenSource cancel = _pending = new();

        try
        {
            // Settles the keystrokes: only the text as it stands when typing
            // pauses is worth encoding.
            await Task.Delay(200, cancel.Token);

            EncodedSample? sample = await _data.EncodeAsync(tokenizer.Directory, InputBox.Text, 200, cancel.Token);
            // Checking cancellation again drops a result that arrives after a newer edit has
            // begun, so stale chips never replace fresher ones.
            if (sample is null || cancel.IsCancellationRequested) return;

            _chips.Clear();
            foreach (TokenChip chip in TokenChips.From(sample)) _chips.Add(chip);

            StatsText.Text = TokenChips.Describe(sample);
            Problem.IsOpen = false;
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer edit; nothing to show.
        }
        catch (Exception ex) when (ex is EngineCallException or EngineGoneException or EngineStartException)
        {
            // Errors during encoding go to the stats line rather than the info bar, and chips from
            // the last successful encode stay in place.
            StatsText.Text = Describe(ex);
        }
    }

    /// <summary>
    /// A stopped engine gets a localised message, while every other exception shows its own
    /// message.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        EngineCallException call => call.Message,
        EngineGoneException => LanguageService.Get("Playground.EngineStopped"),
        EngineStartException start => start.Message,
        _ => ex.Message,
    };
}
