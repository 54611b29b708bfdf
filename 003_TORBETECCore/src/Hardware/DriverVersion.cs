namespace TORBETEC.Core.Hardware;

using System.Globalization;

/// <summary>
/// The version numbers NVIDIA attaches to its drivers. These look like "591.74" or "570",
/// and they are not decimals: in 527.41, 527 is the branch and 41 is the revision, so 527.41
/// is newer than 527.9 but older than 527.100.
/// </summary>
public readonly record struct DriverVersion(int Major, int Minor) : IComparable<DriverVersion>
{
    /// <summary>
    /// Equal to a parsed "0" or "0.0", so such text also reads as not known.
    /// </summary>
    public static readonly DriverVersion Unknown = new(0, 0);

    /// <summary>False for <see cref="Unknown"/>, which is what we fall back to when parsing fails.</summary>
    public bool IsKnown => Major > 0 || Minor > 0;

    /// <summary>
    /// Parses "591.74.01", "570", or "576.02". Anything after the second component is detail we
    /// do not compare on. Returns false rather than throwing because this runs against hardware
    /// output and a parse error must not fail installation.
    /// </summary>
    public static bool TryParse(string? text, out DriverVersion version)
    {
        // Set before any check so that every false return leaves the result at Unknown.
        version = Unknown;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Empty entries are dropped, so a trailing dot as in "570." still parses.
        var parts = text.Trim().Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return false;
        }

        if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var major))
        {
            return false;
        }

        // A lone component leaves the revision at 0: "570" compares equal to 570.00.
        var minor = 0;
        if (parts.Length > 1 && !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out minor))
        {
            return false;
        }

        version = new DriverVersion(major, minor);
        return true;
    }

    public static DriverVersion Parse(string text) =>
        TryParse(text, out var version) ? version : throw new FormatException($"'{text}' is not a driver version.");

    /// <summary>
    /// Components compare as integers, never as decimals: 527.41 is newer than 527.9 because 41
    /// &gt; 9.
    /// </summary>
    public int CompareTo(DriverVersion other)
    {
        var byMajor = Major.CompareTo(other.Major);
        return byMajor != 0 ? byMajor : Minor.CompareTo(other.Minor);
    }

    public static bool operator <(DriverVersion left, DriverVersion right) => left.CompareTo(right) < 0;

    public static bool operator >(DriverVersion left, DriverVersion right) => left.CompareTo(right) > 0;

    public static bool operator <=(DriverVersion left, DriverVersion right) => left.CompareTo(right) <= 0;

    public static bool operator >=(DriverVersion left, DriverVersion right) => left.CompareTo(right) >= 0;

    /// <summary>
    /// The revision is padded to two digits: (570, 0) prints "570.00", (576, 2) prints "576.02",
    /// and (527, 100) prints "527.100".
    /// </summary>
    public override string ToString() => IsKnown
        ? string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor:00}")
        : "unknown";
}
