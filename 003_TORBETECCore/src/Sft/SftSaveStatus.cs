namespace TORBETEC.Core.Sft;

public enum SftSaveStatus
{
    Saved,
    /// <summary>The document has no file yet; the caller must ask where to save it.</summary>
    NeedsPath,
    /// <summary>The file changed on disk since it was read.</summary>
    Conflict,
    Failed,
}
