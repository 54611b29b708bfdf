using System;
using TORBETEC.Core.Learn;

namespace TORBETEC.Core;

/// <summary>
/// Where the person should go next, as data. The onboarding spine wins while it still has a step
/// to show, because someone with an unfinished pipeline and a finished chapter still has work to do
/// before there is anything worth asking a question of. Once the spine is complete, the app hands them
/// a chapter they have not read, and finally the model rather than offering a dead end.
/// </summary>
public static class GuidedNextStepPolicy
{
    /// <summary>Decide where the person should go next.</summary>
    /// <exception cref="ArgumentNullException">Any input is null.</exception>
    public static GuidedNextStep Select(OnboardingPlan plan, Learn.ReadingProgress reading,
        Learn.ChapterCatalogue catalogue)
    {
        // All three inputs are checked before any is read, so a null catalogue throws even when
        // the spine would have answered.
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(reading);
        ArgumentNullException.ThrowIfNull(catalogue);

        // The spine's own ordering decides anything it still has an opinion about, so the front page
        // points at the page of the first unfinished step.
        var pending = plan.Next;
        // Next is also null for a plan with no steps, so an empty plan counts as finished and
        // falls through to reading.
        if (pending is not null)
            return new GuidedNextStep(GuidedNextStepKind.Onboarding, pending.PageTag, StepId: pending.Id);

        // The spine is finished, so hand them a chapter they have not opened rather than a dead end.
        var chapter = reading.NextUnread(catalogue);
        // When NextUnread returns null, the suggestion goes to chat.
        if (chapter is not null)
            return new GuidedNextStep(GuidedNextStepKind.ContinueReading, "learn", ChapterId: chapter.Id);

        // This is the last fallback and carries neither StepId nor ChapterId.
        return new GuidedNextStep(GuidedNextStepKind.Chat, "chat");
    }
}
