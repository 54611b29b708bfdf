/*
 * Holds the DPO training options with their defaults; Validate returns one message per broken
 * rule, empty when all pass, and Summary renders one line that leaves out zero weights and the
 * default sigmoid loss.
 */
using System.Text.Json.Serialization;

namespace TORBETEC.Core.Runs;

public sealed record DpoSettings
{
	public double Beta { get; init; } = 0.1D;

	public string Loss { get; init; } = "sigmoid";

	public double ChosenWeight { get; init; }

	public double LabelSmoothing { get; init; }

	public IReadOnlyList<string> Validate()
	{
		List<string> problems = new();
		double beta = Beta;
		if (beta <= 0 || beta > 10)
			problems.Add("Beta must be above 0 and at most 10.");
		if (Loss != "sigmoid" && Loss != "hinge")
			problems.Add("The loss must be sigmoid or hinge.");
		if (ChosenWeight < 0)
			problems.Add("The weight on the preferred answer cannot be negative.");
		// Label smoothing must be in [0, 0.5).
		if (LabelSmoothing < 0 || LabelSmoothing >= 0.5)
			problems.Add("Label smoothing must be at least 0 and below 0.5.");
		return problems;
	}

	/// <summary>
	/// Left out of JSON because it is built from the other properties; beta 0.1 with hinge loss
	/// gives "beta 0.1, hinge loss."
	/// </summary>
	[JsonIgnore]
	public string Summary =>
		$"beta {Beta:0.##}" +
		(Loss == "hinge" ? ", hinge loss" : string.Empty) +
		(ChosenWeight > 0
			? $", {ChosenWeight:0.##} weight on the preferred answer"
			: string.Empty) +
		(LabelSmoothing > 0
			? $", {LabelSmoothing:0.##} label smoothing"
			: string.Empty) +
		".";
}
