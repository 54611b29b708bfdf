namespace TORBETEC.Core.Data;

/// The tokenizer layouts the built-in engine reads.
public enum TokenizerKind
{
    /// <summary>
    /// Numbers follow declaration order from 0; System.Text.Json writes enums as these numbers by
    /// default.
    /// </summary>
    Bpe,
    Char,
    Gpt2,
}
