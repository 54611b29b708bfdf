using System.Globalization;
using TORBETEC.Core.Localisation;

namespace TORBETEC.Core.Sampling;

/// <summary>
/// One line summarising the decoding settings a sample was produced with. These travel with the text wherever it is saved or
/// put on the clipboard, and the panel shows the same line: a sample is not reproducible from its words alone.
/// </summary>
public static class SamplingDescription
{
    public static string Format(SamplingOptions options, StringCatalogue strings)
    {
        // A greedy sample is described by this word alone, with no temperature, cut-offs or seed.
        if (options.IsGreedy)
        {
            return strings["Sample.Options.Greedy"];
        }

        // The invariant culture's NumberFormat is read-only, so the separator can only be changed
        // on a clone.
        var format = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        // Only German gets a decimal comma. Every other language gets a point.
        format.NumberDecimalSeparator = strings.Language == "de" ? "," : ".";

        // This shows at most two decimals and no trailing zeros, so 0.7 gives "0.7" and 0.875
        // gives "0.88".
        static string N(double value, NumberFormatInfo format) => value.ToString("0.##", format);

        var parts = new List<string>
        {
            strings.Format("Sample.Options.Temperature", N(options.Temperature, format)),
        };

        if (options.TopK is > 0)
        {
            parts.Add(strings.Format("Sample.Options.TopK", options.TopK));
        }

        // A top-p of 1 or more cuts nothing and is left out. It is shown as a percentage, so 0.9
        // appears as "90".
        if (options.TopP is > 0.0 and < 1.0)
        {
            parts.Add(strings.Format("Sample.Options.TopP", N(options.TopP.Value * 100.0, format)));
        }

        if (options.MinP is > 0.0)
        {
            parts.Add(strings.Format("Sample.Options.MinP", N(options.MinP.Value * 100.0, format)));
        }

        parts.Add(options.Seed is { } fixedSeed
            ? strings.Format("Sample.Options.Seed", fixedSeed)
            : strings["Sample.Options.Random"]);

        return string.Join(" · ", parts);
    }
}
