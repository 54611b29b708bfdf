/*
 * Adds a flag that is true only when both preference figures are present.
 */
using System.Text.Json.Serialization;

namespace TORBETEC.Core.Runs;

public sealed partial record PreferenceMetrics
{
	/// <summary>
	/// This is derived from other members, so it is left out of JSON.
	/// </summary>
	[JsonIgnore]
	public bool HasPreferenceData => PreferenceAccuracy.HasValue && RewardMargin.HasValue;
}
