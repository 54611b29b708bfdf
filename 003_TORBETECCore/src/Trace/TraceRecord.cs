using System.Text.Json.Serialization;

namespace TORBETEC.Core.Trace;

/// <summary>
/// A short look at an important vector: how big it is and which numbers drive it.
/// </summary>
/// <remarks>
/// <para>
/// The model keeps every vector in its full form. <see cref="Values"/> holds only the first
/// few numbers, so a reader can see something without scrolling through dozens or
/// hundreds of them.
/// </para>
/// </remarks>
public sealed record TraceVector
{
    /// <summary>How many numbers the vector really has.</summary>
    public int Dimensions { get; init; }

    /// <summary>How many numbers are shown below.</summary>
    public int Shown { get; init; }

    /// <summary>The numbers that are shown, from the start of the vector.</summary>
    public IReadOnlyList<double> Values { get; init; } = Array.Empty<double>();

    /// <summary>
    /// How big the vector is overall (its length), where <c>0</c> means every number is zero.
    /// </summary>
    public double Norm { get; init; }

    /// <summary>The average of every number in the vector, not just the ones shown.</summary>
    public double Mean { get; init; }

    /// <summary>The smallest number in the vector.</summary>
    public double Min { get; init; }

    /// <summary>The biggest number in the vector.</summary>
    public double Max { get; init; }

    /// <summary>True when every number is shown, which happens for short vectors.</summary>
    [JsonIgnore]
    public bool IsComplete => Shown >= Dimensions;

    /// <summary>
    /// A human label such as <c>"64 numbers, showing the first 5, length 2.774"</c>.
    /// </summary>
    [JsonIgnore]
    public string Label =>
        IsComplete
            ? $"{Dimensions} numbers, length {Norm:0.###}"
            : $"{Dimensions} numbers, showing the first {Shown}, length {Norm:0.###}";
}

/// <summary>
/// One token position before any blocks run: what it is, and what numbers describe it.
/// </summary>
public sealed record TraceTokenDetail
{
    /// <summary>Where the token sits in the finished text, counting from zero.</summary>
    public int Position { get; init; }

    /// <summary>The token's integer id in the vocabulary.</summary>
    public int TokenId { get; init; }

    /// <summary>The word or word piece the token stands for.</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>The meaning embedding for this token.</summary>
    public TraceVector TokenEmbedding { get; init; } = new();

    /// <summary>The position signal for this place in the text.</summary>
    public TraceVector PositionEmbedding { get; init; } = new();

    /// <summary>
    /// The token meaning added to the position signal - the first hidden vector for the
    /// position.
    /// </summary>
    public TraceVector Combined { get; init; } = new();
}

/// <summary>
/// One token position in one block: what it was on the way in, what it became, and how
/// much each part of the block pushed it. Everything here answers "what did it do".
/// </summary>
public sealed record TraceLayerDetail
{
    /// <summary>Which block this is, numbered from zero.</summary>
    public int Layer { get; init; }

    /// <summary>The token position this detail is about.</summary>
    public int Position { get; init; }

    /// <summary>The token id sitting at that position.</summary>
    public int TokenId { get; init; }

    /// <summary>The position's representation just before this block ran.</summary>
    public TraceVector Before { get; init; }

    /// <summary>The position's representation once the block finished.</summary>
    public TraceVector After { get; init; }

    /// <summary>The change the block made: <see cref="After"/> minus <see cref="Before"/>.</summary>
    public TraceVector Difference { get; init; }

    /// <summary>The part of <see cref="Difference"/> that attention contributed to this position.</summary>
    public TraceVector AttentionContribution { get; init; }

    /// <summary>The part of <see cref="Difference"/> that the MLP contributed to this position.</summary>
    public TraceVector MlpContribution { get; init; }

    /// <summary>
    /// How large the change was compared with the size of the vector before: the length of
    /// <see cref="Difference"/> divided by the length of <see cref="Before"/>.
    /// </summary>
    /// <remarks>
    /// A vector near zero before the block makes this ratio noisy.
    /// </remarks>
    public double RelativeChange { get; init; }

    /// <summary>
    /// A short reading of <see cref="RelativeChange"/> for the interface to quote, so it does
    /// not have to repeat the arithmetic.
    /// </summary>
    [JsonIgnore]
    public string ChangeLabel =>
        $"this block changed the numbers by {RelativeChange * 100:0.#}%";
}

/// <summary>
/// One attention head at one position: where its weight went.
/// </summary>
public sealed record TraceAttention
{
    /// <summary>Which block this head belongs to, numbered from zero.</summary>
    public int Layer { get; init; }

    /// <summary>Which head inside the block, numbered from zero.</summary>
    public int Head { get; init; }

    /// <summary>How many heads the block has, so a reader can tell head 0 of 4 from head 0 of 16.</summary>
    public int HeadCount { get; init; }

    /// <summary>The token position doing the attending.</summary>
    public int Position { get; init; }

    /// <summary>The token id sitting at that position.</summary>
    public int TokenId { get; init; }

    /// <summary>The word or word piece sitting at that position.</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>Where this position sent its weight, biggest first.</summary>
    public IReadOnlyList<TraceAttentionWeight> AttendsTo { get; init; } =
        Array.Empty<TraceAttentionWeight>();

    /// <summary>
    /// How many positions this position was allowed to look at; every later position is
    /// masked out.
    /// </summary>
    public int ForbiddenFrom { get; init; }

    /// <summary>How many tokens the text has, so a reader can tell a short text from a clamped one.</summary>
    public int TokenCount { get; init; }

    /// <summary>
    /// The allowed position this one attended to most, or <see langword="null"/> when there
    /// is nothing to attend to.
    /// </summary>
    public TraceAttentionWeight? Strongest { get; init; }

    /// <summary>
    /// How many positions the weight is really spread over: the inverse of the row's total
    /// squared weight - 1 over the sum of squares. It is 1 when every last bit of weight is on
    /// one position and equals <see cref="ForbiddenFrom"/> when the weight is spread evenly
    /// across every allowed position.
    /// </summary>
    /// <remarks>
    /// This is <c>effective_positions = 1 / sum(weight ^ 2)</c>. It lives
    /// on the head rather than on one weight because the number describes the spread of the
    /// whole row; stamping it onto each shown weight would repeat one
    /// fact under several entries and invite a reader to compare numbers that are all
    /// saying the same thing.
    /// </remarks>
    public double EffectivePositions { get; init; }

    /// <summary>
    /// A short reading such as <c>"strongest on "the" at 0.62, spread over about 1.4 of 3
    /// available position(s)"</c>, kept here so the interface does not have to compose it.
    /// </summary>
    [JsonIgnore]
    public string Summary =>
        Strongest is null
            ? "nothing to attend to yet"
            : $"strongest on \"{Strongest.Visible}\" at {Strongest.WeightLabel}, "
              + $"spread over about {EffectivePositions:0.#} of {ForbiddenFrom} available position(s)";
}
