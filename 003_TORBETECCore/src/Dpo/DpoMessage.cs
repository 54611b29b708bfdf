/*
 * Immutable pair of a role name and its message content.
 */
namespace TORBETEC.Core.Dpo;

public sealed record DpoMessage(string Role, string Content);
