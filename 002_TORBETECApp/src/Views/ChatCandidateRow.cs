/*
 * Wraps a sampling candidate for the debug list, picking raw or display text and building a
 * localised reading when a sampling probability exists.
 */
using TORBETEC.App.Localisation;
using TORBETEC.Core.Sampling;

namespace TORBETEC.App.Views;

/// <summary>How one candidate is shown in the debug list — and which figures it carries.</summary>
public sealed record ChatCandidateRow(TokenCandidate Candidate, bool Raw)
{
	public string Reading
	{
		get
		{
			var strings = LanguageService.Current.Strings;
			// Without a sampling probability, the candidate's own reading is shown unchanged.
			if (Candidate.SamplingProbability is not { } sampling)
				return Candidate.Reading;
			// Percentages use two decimals, so 0.1234 becomes 12.34; a null filter result shows
			// the unknown-state text.
			return $"{strings.Format("Recording.Values", Candidate.TokenId, (Candidate.Probability * 100).ToString("0.00"), (sampling * 100).ToString("0.00"))}\n" +
					$"{strings.Format("Recording.Filter", Candidate.SurvivesFilter is { } b ? strings[b ? "Recording.Yes" : "Recording.No"] : strings["Recording.State.Unknown"])}";
		}
	}

	public string Label => Raw ? Candidate.RawDisplay : Candidate.Display;
	public double Probability => Candidate.Probability;
	public string ProbabilityLabel => Candidate.ProbabilityLabel;
}
