namespace TORBETEC.Core.Models;

/// <summary>Canonicalization for user-entered external-run parameters.</summary>
public static class ExternalInputNumbers
{
    /// <summary>
    /// Maximum fractional precision of editable decimal values.
    /// </summary>
    public const int MaximumEditableFractionDigits = 6;

    /// <summary>
    /// Rounds presentation drift (for example a saved <c>1000000.0099999998</c>) while
    /// preserving non-finite values.
    /// </summary>
    public static double EditableDecimal(double value, int maximumFractionDigits = MaximumEditableFractionDigits)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maximumFractionDigits);
        // Math.Round accepts at most 15 fractional digits.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maximumFractionDigits, 15);
        if (!double.IsFinite(value)) return value;
        // Midpoints round away from zero: 0.125 at two digits gives 0.13.
        var rounded = Math.Round(value, maximumFractionDigits, MidpointRounding.AwayFromZero);
        // Negative zero, e.g. from -0.0000001, becomes 0 so it does not show as "-0".
        return rounded == 0 ? 0 : rounded;
    }

    /// <summary>Two decimal places.</summary>
    public static double Temperature(double value) => EditableDecimal(value, 2);
}
