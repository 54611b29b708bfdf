namespace TORBETEC.Core.Sft;

/// <summary>
/// What <see cref="SftEditorSession.Save"/> did, and therefore what the host does next. Kept as
/// a value rather than an exception so a host that cannot throw a neat exception - a
/// web Panel, say - can turn the same outcome into its own error channel.
/// </summary>
public sealed record SftSaveResult(SftSaveStatus Status, string? Message = null)
{
    /// <summary>
    /// Only Saved counts as Ok. NeedsPath and Conflict are not errors but are not Ok either, so
    /// WriteToAsync skips its bookkeeping for them.
    /// </summary>
    public bool Ok => Status == SftSaveStatus.Saved;
}
