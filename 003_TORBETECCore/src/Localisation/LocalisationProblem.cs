/*
 * Pairs a key with a message; ToString renders "Key: Message".
 */
namespace TORBETEC.Core.Localisation;

public sealed record LocalisationProblem(string Key, string Message)
{
    public override string ToString() => $"{Key}: {Message}";
}
