using TORBETEC.Core.Trace;
using TORBETEC.App.Localisation;
using Microsoft.UI.Xaml.Media;

namespace TORBETEC.App.Views;

/// <summary>
/// One block's measurements laid out for the tabular view
/// </summary>
/// <param name="Layer">the block measured</param>
/// <param name="Position">which token of the sequence</param>
/// <param name="Largest">the biggest change at <paramref name="Position"/>, used as the
/// scale every other cell is taken against</param>
public sealed record LayerRow(TraceLayerOverview Layer, int Position, double Largest)
{
    /// <summary>
    /// What the block is called in the table
    /// </summary>
    public string Name => $"block {Layer.Index}";

    /// <summary>
    /// How big this block's change is, as a share of the one the table is scaled to
    /// </summary>
    public double Percent
    {
        // A largest change of zero scales nothing, so every bar in the table stays empty.
        get
        {
            // Written as a negated comparison so that a Largest of zero, below zero or NaN all
            // give an empty bar, where dividing would give infinity or NaN.
            if (!(Largest > 0.0)) return 0.0;
            // Scaling by the largest change makes the biggest block read 100; with Largest 0.5 and
            // a change of -0.2 this gives 40. The absolute value lets a negative change fill a bar
            // too, and the clamp holds any value above Largest at 100.
            return Math.Clamp(Math.Abs(Layer.ChangeAt(Position)) / Largest * 100.0, 0.0, 100.0);
        }
    }

    /// <summary>
    /// The change at this position, reckoned as a short string
    /// </summary>
    public string ChangeLabel => (Layer.ChangeAt(Position) * 100.0).ToString("0.#") + "%";

    /// <summary>
    /// Whether the change is down at the start of the vector or at the end of it
    /// </summary>
    public string BusierHalf => Layer.BusierHalfAt(Position);
}

/// <summary>
/// One word's weight laid out for the tabular view
/// </summary>
/// <param name="Weight">the weight it was passed</param>
/// <param name="Allowed">whether the word is one the model was allowed to look at</param>
/// <param name="ForbiddenLabel">what to say when it was not</param>
public sealed record AttentionRow(TraceAttentionWeight Weight, bool Allowed, string ForbiddenLabel = "")
{
    /// <summary>
    /// A row for a word the model was forbidden to look at
    /// </summary>
    public static AttentionRow Forbidden(int position, string text, string label)
        => new(new TraceAttentionWeight { Position = position, Text = text }, false, label);

    /// <summary>
    /// What the model was looking at, with the word it was looking at alongside
    /// </summary>
    public string Name => $"{Weight.Position}: {Weight.Visible}";

    /// <summary>
    /// How much the model was looking at it, as a share of the whole distribution
    /// </summary>
    public double Percent => Allowed ? Math.Clamp(Weight.Weight * 100.0, 0.0, 100.0) : 0.0;

    /// <summary>
    /// How much the model was looking at it, or what was said of a place it
    /// was not permitted to look
    /// </summary>
    public string Detail => Allowed ? Weight.WeightLabel : ForbiddenLabel;

    /// <summary>
    /// How far the bar is filled in, so a place it was not permitted to look
    /// sits apart from one it just did not look at
    /// </summary>
    public double Opacity => Allowed ? 1.0 : 0.4;
}

/// <summary>
/// One of the things the trace numbers up, laid out for the tabular view
/// </summary>
/// <param name="Signal">the signal being shown</param>
public sealed record SignalRow(TraceSignal Signal)
{
    /// <summary>
    /// The signal's name, from its identifier
    /// </summary>
    public string Label => LanguageService.Get($"Trace.Fingerprint.Signal.{Signal.Kind}Title");
}

/// <summary>
/// Where the fingerprint's accents come from, and the cells' outlines
/// </summary>
public sealed class FingerprintPalette
{
    /// <summary>
    /// How finely a cell is banded
    /// </summary>
    private const int Steps = 20;

    /// <summary>
    /// The least an accent shows through, so the faintest cell is still a cell
    /// </summary>
    private const int MinimumAlpha = 20;

    /// <summary>
    /// The ceiling, short of a solid block of paint
    /// </summary>
    private const int MaximumAlpha = 245;

    /// <summary>
    /// The cell the reader has selected, so there is one thing that says "here"
    /// </summary>
    public Brush SelectedOutline { get; }

    /// <summary>
    /// The cell a checkpoint did not record
    /// </summary>
    public Brush MissingOutline { get; }

    /// <summary>
    /// The ramp the accents are taken through, fixed rather than asked again for every cell
    /// </summary>
    private readonly AccentRamp _ramp = new(Steps, MinimumAlpha, MaximumAlpha);

    /// <summary>
    /// The outline brushes are looked up once here and the same ones are handed to every cell.
    /// </summary>
    public FingerprintPalette()
    {
        // Both outlines come from theme resources, so they follow the theme the app is running
        // under rather than fixed colours.
        SelectedOutline = ThemeSwatch.For("TextFillColorPrimaryBrush");
        MissingOutline = ThemeSwatch.For("TextFillColorDisabledBrush");
    }

    /// <summary>
    /// The fill for a cell
    /// </summary>
    public Brush For(TraceFingerprintCell cell)
    {
        // A cell with no value takes the ramp's empty fill rather than its faintest band, so an
        // unrecorded cell cannot be mistaken for a small one.
        if (!cell.HasValue) return AccentRamp.Nothing;
        // The ramp holds Steps bands between MinimumAlpha and MaximumAlpha, so nearby intensities
        // share one brush.
        return _ramp.At(cell.Intensity);
    }
}

/// <summary>
/// One row of the fingerprint, laid out for it to draw
/// </summary>
/// <param name="Row">which block, and the largest value the row was scaled to</param>
/// <param name="Cells">the row's cells</param>
/// <param name="Scaling">how they were scaled, which is only said in the tooltip</param>
public sealed record FingerprintRowView(
    TraceFingerprintRow Row,
    IReadOnlyList<FingerprintCellView> Cells,
    TraceScaling Scaling)
{
    /// <summary>
    /// The row's label, which is its block number
    /// </summary>
    public string Label => Row.Label;

    /// <summary>
    /// What the row is, reckoned as a short string for its tooltip
    /// </summary>
    public string Tooltip
        => Scaling == TraceScaling.PerLayer
            ? $"block {Row.Layer}, its own scale: brightest = {Row.Peak:0.###}"
            : $"block {Row.Layer}, largest here = {Row.Peak:0.###}";
}
