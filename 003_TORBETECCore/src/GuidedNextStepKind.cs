/*
 * Three kinds of next step: onboarding, continuing to read, or chat.
 */
namespace TORBETEC.Core;

public enum GuidedNextStepKind
{
    Onboarding,
    ContinueReading,
    Chat,
}
