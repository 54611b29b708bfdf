/*
 * Carries preference-training measurements that may be missing, and turns them into a short label
 * and a plain-language reading.
 */
using System.Text.Json.Serialization;

namespace TORBETEC.Core.Runs;

public sealed partial record PreferenceMetrics
{
	public double? PreferenceAccuracy { get; init; }

	public double? RewardMargin { get; init; }

	public double? ChosenReward { get; init; }

	public double? RejectedReward { get; init; }

	public long PairsSeen { get; init; }

	public double Beta { get; init; }

	/// <summary>
	/// With accuracy 0.8 and margin 0.123, Label reads "80% preferred, margin +0.123"; Reading
	/// tests its cases in order, so accuracy below 0.55 decides before any margin.
	/// </summary>
	[JsonIgnore]
	public string Label => HasPreferenceData
		? $"{(PreferenceAccuracy * 100):0}% preferred, margin {RewardMargin:+0.000;-0.000;0.000}"
		: "no preference data yet";

	// What to make of the numbers, in ordinary language.
	[JsonIgnore]
	public string Reading =>
		PreferenceAccuracy is not double accuracy || RewardMargin is not double margin
			? "Waiting for the first measurement."
			: accuracy < 0.55 ? "The model has no opinion yet."
			: margin < 0.05 ? "It prefers the right answers, but only just."
			: accuracy >= 0.9 && margin >= 0.5
				? "A strong preference. Watch that the answers are still fluent."
				: "Learning the preference.";
}
