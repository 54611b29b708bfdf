namespace TORBETEC.Core.Models;

/// <summary>One row of a parameter breakdown, with its share of the whole.</summary>
public sealed record ParameterArea(string Name, long Count, long Total)
{
    public double Fraction => Total <= 0 ? 0d : (double)Count / Total;

    /// <summary>
    /// Anything under a tenth of a percent, including zero, shows as "&lt;0.1%" rather than
    /// rounding to 0.0%.
    /// </summary>
    public string FractionLabel => Fraction >= 0.001
        ? $"{Fraction * 100d:0.0}%"
        : "<0.1%";

    public string CountLabel => Count switch
    {
        >= 1_000_000_000 => $"{Count / 1_000_000_000d:0.##}B",
        >= 1_000_000 => $"{Count / 1_000_000d:0.##}M",
        >= 1_000 => $"{Count / 1_000d:0.#}K",
        _ => Count.ToString("N0"),
    };
}
