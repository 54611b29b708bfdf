using TORBETEC.App.Localisation;
using TORBETEC.Core.Learn;
using TORBETEC.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TORBETEC.App.Views.Playgrounds;

/// <summary>
/// A live parameter calculator. The user picks vocabulary, embedding width, block count
/// and block size, and the model shows where every weight goes and whether the count is enough
/// for what they have — recomputed on every change, with any validation problem shown above the total.
/// </summary>
public sealed partial class ParametersPlayground : UserControl
{
    /// <summary>
    /// Stays false until every option is applied, so value changes fired while the control is built
    /// and filled don't recompute early.
    /// </summary>
    bool _ready;

    /// <summary>
    /// A calculator over one page's <c>parameters</c> playground. Each option the page sets
    /// replaces the matching starting value; options it leaves out keep the calculator's own.
    /// </summary>
    public ParametersPlayground(Playground block)
    {
        InitializeComponent();

        Apply(block, "vocab", VocabBox);
        Apply(block, "embd", EmbdBox);
        Apply(block, "layers", LayerBox);
        Apply(block, "block", BlockBox);
        if (block.Option("tied") is { } tied)
            TieBox.IsChecked = !(tied == "false" || tied == "0" || tied == "no");
        if (block.Option("caption") is { } caption)
        {
            CaptionText.Text = caption;
            CaptionText.Visibility = Visibility.Visible;
        }

        _ready = true;
        Recompute();
    }

    static void Apply(Playground block, string option, NumberBox box)
    {
        // An option that doesn't parse as a number leaves the box at its XAML default.
        if (block.Option(option) is { } text && double.TryParse(text, out var value))
            box.Value = value;
    }

    void OnChanged(NumberBox sender, NumberBoxValueChangedEventArgs args) => Recompute();
    void OnToggled(object sender, RoutedEventArgs e) => Recompute();

    void Recompute()
    {
        if (!_ready) return;

        var config = new ModelConfig
        {
            VocabSize = Read(VocabBox, 8_000),
            NEmbd = Read(EmbdBox, 384),
            NLayer = Read(LayerBox, 6),
            BlockSize = Read(BlockBox, 512),
            TieWeights = TieBox.IsChecked == true,
            NHead = 1,
        };

        var valid = config.Validate();
        if (!valid.IsValid)
        {
            Problem.Message = string.Join(" ", System.Linq.Enumerable.Select(valid.Errors, error => error.Message));
            Problem.IsOpen = true;
            return;
        }

        Problem.IsOpen = false;
        var parameters = config.Breakdown;
        // From one million up a short form is appended, e.g. 12,345,678 gets "(12.3M)".
        TotalText.Text = LanguageService.Get("Playground.Parameters.Parameters", parameters.Total.ToString("N0"))
                       + (parameters.Total >= 1_000_000 ? $"  ({parameters.Total / 1e6:0.#}M)" : string.Empty);
        AreaList.ItemsSource = parameters.Areas;
        VerdictText.Text = parameters.Verdict;
    }

    /// <summary>
    /// A cleared NumberBox reads NaN, so the fallback mirrors the XAML default; fractions truncate,
    /// e.g. 6.7 becomes 6.
    /// </summary>
    static int Read(NumberBox box, int fallback) => double.IsNaN(box.Value) ? fallback : (int)box.Value;
}
