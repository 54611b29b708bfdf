/*
 * Holds one multiple-choice question, its options, the index of the right option and an
 * explanation; IsRight compares a chosen index with that answer index.
 */
using TORBETEC.Core.Localisation;

namespace TORBETEC.Core.Learn;

/// <summary>One multiple-choice question with explanation.</summary>
public sealed record CheckQuestion(
    string Question,
    IReadOnlyList<string> Options,
    int Answer,
    string Why)
{
    public bool IsRight(int choice) => choice == Answer;
}
