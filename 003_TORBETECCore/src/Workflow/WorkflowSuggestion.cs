/*
 * Names a page, a message key and an optional field to point the user at.
 */
namespace TORBETEC.Core.Workflow;

public sealed record WorkflowSuggestion(string Page, string MessageKey, string? Field = null);
