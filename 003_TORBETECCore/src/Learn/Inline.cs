namespace TORBETEC.Core.Learn;

/// <summary>
/// One run of inline content - plain text, emphasis, or a word coloured by
/// the role it plays.
/// </summary>
public abstract record Inline;

public sealed record TextRun(string Text) : Inline;

/// <summary>
/// Role is kept as plain text, as written.
/// </summary>
public sealed record ColoredRun(string Text, string Role) : Inline;

/// <summary>
/// Strong tells strong emphasis from ordinary emphasis.
/// </summary>
public sealed record EmphasisRun(string Text, bool Strong) : Inline;
