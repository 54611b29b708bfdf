namespace TORBETEC.Core;

/// <summary>
/// What exists on disk, as the onboarding plan reads it. It is computed from files, never from
/// clicks; HasAnsweringModel is true only for a run whose adapter folder holds weights.
/// </summary>
public sealed record OnboardingState(
    bool HasRead,
    bool EnvironmentReady,
    bool HasSourceText,
    int Datasets,
    int Tokenizers,
    bool HasModel,
    bool HasAnsweringModel);
