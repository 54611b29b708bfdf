namespace TORBETEC.Core.Data;

/// <summary>
/// What an empty state says: its title, its message, and the one action that clears it, if there is one.
/// </summary>
/// <param name="Title">The title's text key.</param>
/// <param name="Message">The message's text key.</param>
/// <param name="ActionLabel">The action offered, or <c>null</c> when none is.</param>
public sealed record EmptyStateAdvice(string Title, string Message, string? ActionLabel)
{
    /// <summary>Whether the advice offers an action.</summary>
    public bool HasAction => !string.IsNullOrWhiteSpace(ActionLabel);
}
