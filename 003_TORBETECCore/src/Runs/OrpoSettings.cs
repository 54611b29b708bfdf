/*
 * Holds the ORPO preference weight, default 0.1, which Validate accepts above 0 up to 10 and
 * Summary prints as lambda.
 */
using System.Text.Json.Serialization;

namespace TORBETEC.Core.Runs;

public sealed record OrpoSettings
{
	public double PreferenceWeight { get; init; } = 0.1D;

	public IReadOnlyList<string> Validate()
	=> PreferenceWeight is > 0 and <= 10
		? Array.Empty<string>()
		: new[] { "The ORPO preference weight must be above 0 and at most 10." };

	[JsonIgnore]
	public string Summary => $"lambda {PreferenceWeight:0.##}.";
}
