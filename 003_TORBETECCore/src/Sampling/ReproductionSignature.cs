using System.Globalization;

namespace TORBETEC.Core.Sampling;

/// <summary>
/// What an answer was drawn with, as one line.
///
/// Only what the request carried, because only that is true of the reply. By
/// the time a reply comes back, the model may no longer be the one named, or
/// the filters may have been retuned; a signature quoted after the fact would
/// be the current settings presented as though they were the recorded ones.
/// </summary>
public static class ReproductionSignature
{
    /// <summary>Middle dot, the repository's own list separator.</summary>
    public const string Separator = " · ";

    public const string Unseeded = "unseeded";
    public const string Greedy = "greedy";
    public const string NotRecorded = "settings not recorded";

    /// <summary>NotRecorded when the request carried no settings.</summary>
    public static string For(SamplingOptions? options)
    {
        if (options is null) return NotRecorded;
        // Greedy replaces the whole line: temperature, filters and seed are not shown.
        if (options.IsGreedy) return Greedy;

        var parts = new List<string>
        {
            "T " + options.Temperature.ToString("0.00", CultureInfo.InvariantCulture)
        };
        // A zero or negative filter reads as off and is left out, the same rule DecodingPreset
        // uses to compare filters.
        if (options.TopK is > 0 and var k)
            parts.Add("k " + k.ToString(CultureInfo.InvariantCulture));
        if (options.TopP is > 0 and var p)
            parts.Add("p " + Fraction(p));
        if (options.MinP is > 0 and var minP)
            parts.Add("min-p " + Fraction(minP));
        // The seed always comes last. T 0.8, k 40 and seed 7 give "T 0.80 · k 40 · seed 7".
        parts.Add(options.Seed is { } seed
            ? "seed " + seed.ToString(CultureInfo.InvariantCulture)
            : Unseeded);

        return string.Join(Separator, parts);
    }

    /// <summary>
    /// Up to four decimals with trailing zeros dropped: 0.95 gives "0.95" and 0.123456 gives
    /// "0.1235".
    /// </summary>
    private static string Fraction(double value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);
}
