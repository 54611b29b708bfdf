namespace TORBETEC.Core.Sampling;

/// <summary>
/// A named combination of the sliders, applied in one step so no one has to
/// read the sampling paper to pick a reasonable decoding configuration.
/// </summary>
public sealed record DecodingPreset
{
    public required string Name { get; init; }
    public required double Temperature { get; init; }
    public required int? TopK { get; init; }
    public required double? TopP { get; init; }
    public required double? MinP { get; init; }
    /// <summary>Low temperature and a narrow top-k filter.</summary>
    public static DecodingPreset Predictable { get; } = new()
    {
        Name = "Predictable", Temperature = 0.3, TopK = 10, TopP = null, MinP = null
    };

    /// <summary>Temperature 0.8 and top-k 40, nothing else.</summary>
    public static DecodingPreset Balanced { get; } = new()
    {
        Name = "Balanced", Temperature = 0.8, TopK = 40, TopP = null, MinP = null
    };

    /// <summary>Higher temperature with top-p and min-p filters instead of
    /// top-k.</summary>
    public static DecodingPreset Creative { get; } = new()
    {
        Name = "Creative", Temperature = 1.1, TopK = null, TopP = 0.95, MinP = 0.05
    };

    /// <summary>
    /// The order matters: Matching returns the first preset that matches.
    /// </summary>
    public static IReadOnlyList<DecodingPreset> All { get; } =
        [Predictable, Balanced, Creative];

    /// <summary>Which preset the settings currently match, or null when they
    /// match none of them.</summary>
    public static DecodingPreset? Matching(SamplingOptions options) =>
        All.FirstOrDefault(preset => preset.Matches(options));

    /// <summary>The preset's values over the given settings, keeping their seed
    /// and greedy switch: a preset is a decoding opinion, not a request to
    /// replay one answer.</summary>
    public SamplingOptions ApplyTo(SamplingOptions options) => options with
    {
        Temperature = Temperature,
        TopK = TopK,
        TopP = TopP,
        MinP = MinP
    };

    public bool Matches(SamplingOptions options)
    {
        // The seed is not part of a decoding opinion at all (ApplyTo above
        // makes the same call), so it is not compared.
        // A preset's filter, when it has one, must be exactly what the
        // settings hold, value by value.
        return Near(Temperature, options.Temperature) && SameCount(TopK, options.TopK)
            && SameFraction(TopP, options.TopP) && SameFraction(MinP, options.MinP);
    }

    /// <summary>
    /// Absorbs double round-off, so 0.8 read back as 0.8000000001 still matches, while 0.81 does
    /// not.
    /// </summary>
    private const double Tolerance = 0.000001;

    private static bool Near(double left, double right) => Math.Abs(left - right) < Tolerance;

    private static bool SameCount(int? left, int? right)
    {
        // Null, zero and negative all mean no filter and match each other; Balanced's TopK 40
        // matches only 40.
        var leftOpen = left is > 0;
        return leftOpen == right is > 0 && (!leftOpen || left == right);
    }

    private static bool SameFraction(double? left, double? right)
    {
        // When leftOpen is true, the first clause has already shown that right is positive, so
        // both values are present.
        var leftOpen = left is > 0;
        return leftOpen == right is > 0
            && (!leftOpen || Near(left!.Value, right!.Value));
    }
}
