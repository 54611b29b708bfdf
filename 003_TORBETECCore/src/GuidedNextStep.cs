namespace TORBETEC.Core;

/// <summary>The provenance of a guided-next-step suggestion.</summary>
public enum GuidedNextStepKind
{
    /// <summary>The onboarding spine still has a step to show.</summary>
    Onboarding,
    /// <summary>The spine is finished but a chapter is still open to read.</summary>
    ContinueReading,
    /// <summary>Nothing left but to try the model.</summary>
    Chat
}

/// <summary>
/// Where the person should go next, as one value. <paramref name="PageTag"/> is a route
/// name the shell already navigates to; <paramref name="StepId"/> and <paramref name="ChapterId"/> are
/// set only when the destination needs to land on something specific (the spine can be asking about a
/// step mid-page; a continue-reading suggestion always carries its chapter).
/// </summary>
/// <param name="Kind">Provenance, so the card can explain itself differently per case.</param>
/// <param name="PageTag">Which page to open, in the same form <c>MainWindow</c> navigates by.</param>
/// <param name="StepId">The onboarding step this points at, or null when it is not from the spine.</param>
/// <param name="ChapterId">The chapter it points at, or null when it is not continuing reading.</param>
public sealed record GuidedNextStep(
    GuidedNextStepKind Kind,
    string PageTag,
    string? StepId = null,
    string? ChapterId = null);
