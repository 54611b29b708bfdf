namespace TORBETEC.Core.Models;

/// <summary>
/// Where a trainable model's parameters live, and not where most people expect first.
/// </summary>
public sealed record ParameterBreakdown
{
    /// <summary>
    /// Total is derived from these five on every read, so a with-copy that changes one area stays
    /// consistent.
    /// </summary>
    public long TokenEmbedding { get; init; }
    public long PositionEmbedding { get; init; }
    public long Blocks { get; init; }
    public long FinalLayerNorm { get; init; }
    public long OutputHead { get; init; }
    /// <summary>
    /// An empty breakdown totals zero, and each share guards that case so it reads 0 instead of
    /// NaN.
    /// </summary>
    public long Total => TokenEmbedding + PositionEmbedding + Blocks + FinalLayerNorm + OutputHead;

    /// <summary>The two vocabulary-sized tables as a share of the whole. The number this page leads with.</summary>
    public double VocabularyFraction => Total <= 0 ? 0d
        : (double)(TokenEmbedding + OutputHead) / Total;

    public double BlockFraction => Total <= 0 ? 0d : (double)Blocks / Total;

    /// <summary>
    /// Which situation a model described by this breakdown describes. English, not a number, because a
    /// user sizing a model should be reading "the vocabulary is most of this model" rather than
    /// interpreting 0.31.
    /// </summary>
    public string Verdict
    {
        get
        {
            // Thresholds are tested highest first and are inclusive, so exactly 0.5 gets the
            // more-than-half verdict. Example: 30M token plus 10M head out of 100M gives 0.4, the
            // one-third verdict.
            var v = VocabularyFraction;
            if (v >= 0.5)
            {
                return "More than half of this model is its vocabulary. The layers that do the work are the "
                     + "minority, and most embedding rows will barely be trained.";
            }
            if (v >= 0.3)
            {
                return "A third of this model is its vocabulary. Workable, but a smaller vocabulary would buy more "
                     + "transformer for the same size.";
            }
            if (v >= 0.05)
            {
                return "The vocabulary is a small share of the model, which is what you want.";
            }
            // Also reached when the total is zero.
            return "The vocabulary is almost free at this size. Longer sequences are the cost instead.";
        }
    }

    /// <summary>Rows for the display, with empty areas dropped. A model with no positional table should say that, not show 0%.</summary>
    public IReadOnlyList<ParameterArea> Areas => new[]
        {
            new ParameterArea("Token embedding", TokenEmbedding, Total),
            new ParameterArea("Position embedding", PositionEmbedding, Total),
            new ParameterArea("Transformer blocks", Blocks, Total),
            new ParameterArea("Final layer norm", FinalLayerNorm, Total),
            new ParameterArea("Output head", OutputHead, Total),
        }
        .Where(area => area.Count > 0)
        .OrderByDescending(area => area.Count)
        .ToList();
}
