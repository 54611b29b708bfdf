namespace TORBETEC.Core.Trace;

/// <summary>Formatting for the monospaced tabular views of operator output.
/// Anything that is meant to be read as a table - a repeated adjacent
/// layout, a token grid - is padded by these rules rather than eyeballed.</summary>
public static class MonoColumns
{
    /// <summary>Cells are padded with a no-break space rather than with ASCII
    /// spaces, so trimming does not discard the alignment.</summary>
    public const char Padding = '\u00A0'; // NO-BREAK SPACE

    /// <summary>Placed between two padded cells.</summary>
    public const string Separator = "  ";

    /// <summary>
    /// A width at or below the value's length returns the value unchanged, since padding never
    /// truncates.
    /// </summary>
    public static string PadRight(string value, int width) => value.PadRight(width, Padding);
    public static string PadLeft(string value, int width) => value.PadLeft(width, Padding);
}

/// <summary>One axis of a logged probability vector: <c>0.000</c> with no
/// grouping, cells right-aligned into one shared column.</summary>
public static class VectorGrid
{
    /// <summary>The format of one cell, with three decimals and the invariant culture.</summary>
    public const string Mask = "0.000";

    public static string Format(IReadOnlyList<double> values)
    {
        // The widest cell sets the shared width. For [0.5, 12.25] the cells are "0.500" and
        // "12.250", so the width is 6 and the first cell gets one no-break space.
        var width = ColumnWidth(values);
        return string.Join(MonoColumns.Separator,
            values.Select(value => MonoColumns.PadLeft(Cell(value), width)));
    }

    /// <summary>
    /// The invariant culture keeps "." as the decimal separator whatever the current locale.
    /// </summary>
    public static string Cell(double value) => value.ToString(Mask, System.Globalization.CultureInfo.InvariantCulture);

    public static int ColumnWidth(IReadOnlyList<double> values)
        => values.Count == 0 ? 0 : values.Max(value => Cell(value).Length);
}

/// <summary>Labels and values lining up under one another: the label ends in a
/// common padded column and the value follows it. A row whose value is empty
/// is left out.</summary>
public static class LabelledLines
{
    public static string Format(IReadOnlyList<(string Label, string Value)> rows)
    {
        // Empty values are dropped before measuring, so their labels do not widen the column.
        var filled = rows.Where(row => !string.IsNullOrEmpty(row.Value)).ToList();
        if (filled.Count == 0) return string.Empty;
        // With labels "id" and "layer" the width is 5 + 2 = 7, so "id" gets five padding
        // characters and "layer" two.
        var width = filled.Max(row => row.Label.Length) + Gap;
        return string.Join(Environment.NewLine,
            filled.Select(row => MonoColumns.PadRight(row.Label, width) + row.Value));
    }

    /// <summary>
    /// The cast is needed because an array argument binds to this params overload first, which
    /// would call itself forever.
    /// </summary>
    public static string Format(params (string Label, string Value)[] rows) => Format((IReadOnlyList<(string, string)>)rows);

    /// <summary>The gap after the widest label; shorter labels are padded to
    /// the same column.</summary>
    private const int Gap = 2;
}
