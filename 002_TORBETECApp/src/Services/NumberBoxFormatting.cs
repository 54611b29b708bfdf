using System.Globalization;
using TORBETEC.Core.Models;
using Microsoft.UI.Xaml.Controls;
using Windows.Globalization.NumberFormatting;

namespace TORBETEC.App.Services;

// WinUI NumberBox normally formats decimals with a fixed fraction-digit count and no way to
// express "these digits only when they are real". For external numeric inputs, showing binary
// floating-point noise as-is - 0.1 becoming "0.10000000000000001" - is what this avoids:
// UseCompactDecimal gives such a NumberBox a formatter that round-trips every value through
// ExternalInputNumbers.EditableDecimal first and shows at most the given number of fraction digits.
internal static class NumberBoxFormatting
{
    /// <summary>
    /// Replaces any formatter already on the box.
    /// </summary>
    public static void UseCompactDecimal(NumberBox box, int maximumFractionDigits)
    {
        box.NumberFormatter = new CompactNumberFormatter(maximumFractionDigits);
    }
}

// Formats and parses with the current culture; fraction digits are shown only where they are
// present, up to the caller's maximumFractionDigits.
internal sealed class CompactNumberFormatter : INumberFormatter2, INumberParser
{
    private readonly int _maximumFractionDigits;
    private readonly string _format;

    public CompactNumberFormatter(int maximumFractionDigits)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maximumFractionDigits);
        // Capped at 15; the format string is built with one '#' per allowed digit.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maximumFractionDigits, 15);

        _maximumFractionDigits = maximumFractionDigits;
        // Example: 3 gives "0.###", so 0.5 shows as "0.5" and 2 as "2" with no trailing zeros.
        _format = maximumFractionDigits == 0 ? "0" : "0." + new string('#', maximumFractionDigits);
    }

    public string FormatInt(long value) => value.ToString("0", CultureInfo.CurrentCulture);

    public string FormatUInt(ulong value) => value.ToString("0", CultureInfo.CurrentCulture);

    public string FormatDouble(double value)
    {
        if (!double.IsFinite(value))
        {
            // "NaN"/"Infinity" are not valid user-editable NumberBox text.
            return string.Empty;
        }

        // Normalised through EditableDecimal first, so noise past the allowed digits never reaches
        // the format.
        return ExternalInputNumbers.EditableDecimal(value, _maximumFractionDigits)
            .ToString(_format, CultureInfo.CurrentCulture);
    }

    public long? ParseInt(string text) =>
        long.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite
            | NumberStyles.AllowTrailingWhite | NumberStyles.AllowThousands,
            CultureInfo.CurrentCulture, out var result)
            ? result
            : null;

    public ulong? ParseUInt(string text) =>
        ulong.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite
            | NumberStyles.AllowTrailingWhite | NumberStyles.AllowThousands,
            CultureInfo.CurrentCulture, out var result)
            ? result
            : null;

    public double? ParseDouble(string text)
    {
        // Exponent and thousands separators are accepted, but infinities and NaN are rejected as
        // unparseable.
        if (!double.TryParse(text,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
            | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
            CultureInfo.CurrentCulture, out var result)
            || !double.IsFinite(result))
        {
            return null;
        }

        // Parsed values pass through the same normalisation as displayed ones, so typing and
        // showing agree.
        return ExternalInputNumbers.EditableDecimal(result, _maximumFractionDigits);
    }
}
