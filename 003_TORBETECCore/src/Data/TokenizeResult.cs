namespace TORBETEC.Core.Data;

/// <summary>
/// What one tokenization run hands back. Dataset defaults to null!, so whoever builds this must set
/// it. Unlike DatasetInfo, CharactersPerToken is stored here rather than computed.
/// </summary>
public sealed record TokenizeResult
{
    /// <summary>The manifest as it was written, i.e. as the app's dataset-info command reads it.</summary>
    public DatasetInfo Dataset { get; init; } = null!;

    /// <summary>Where the files went.</summary>
    public string Directory { get; init; } = "";

    /// <summary>
    /// Characters of included text per token (<c>characters included ÷ tokens</c>).
    /// Context, not a contract, and not Svelak's <c>GB_PER_MILLION_TOKENS</c> which
    /// also divides by 2³⁰ bytes. Characters are codepoints rather than bytes; at a
    /// couple of characters per token that is a good estimate, not a
    /// different number. Ratios in this ecosystem use bytes per token, and the shell
    /// says so where it shows ratios; this one is labelled for what it is.
    /// </summary>
    public double CharactersPerToken { get; init; }

    /// <summary>The plain-language warning, when there was something worth one; null otherwise (cause-first, as the CLI's warnings use it).</summary>
    public string? Warning { get; init; }
}
