using TORBETEC.Core.Trace;

namespace TORBETEC.App.Views;

/// <summary>One candidate rendered as model probability with any filtering state shown.</summary>
public sealed record CandidateRow(TraceCandidate Candidate)
{
    /// <summary>
    /// A null token text becomes an empty string so the bound text is never null.
    /// </summary>
    public string Name => Candidate.Visible ?? "";
    /// <summary>
    /// ModelProbability 0.237 gives 23.7; anything outside 0 to 1 is clamped to the 0 to 100 range.
    /// </summary>
    public double Percent => Math.Clamp(Candidate.ModelProbability * 100, 0, 100);
    public string ModelLabel => Candidate.ModelLabel;
    public string SamplingLabel => Candidate.SamplingLabel;

    /// <summary>Dim candidates the decode rule removed, so the model → filter → pick funnel stays legible.</summary>
    public double Opacity => Candidate.SurvivesFilter ? 1 : 0.45;
}
