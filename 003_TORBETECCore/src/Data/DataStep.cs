namespace TORBETEC.Core.Data;

/// The order of the work: files before tokenizer, tokenizer before dataset.
public enum DataStep
{
    /// <summary>
    /// Declared in work order, so comparing two values compares their steps.
    /// </summary>
    Files,
    Tokenizer,
    Dataset,
}
