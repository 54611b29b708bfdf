using System.Text.Json.Serialization;

namespace TORBETEC.Core.Data;

/// <summary>
/// What a tokenization produced, as far as the tokenizer itself will say.
/// </summary>
/// <remarks>
/// This is deliberately thin. Tokenizing is the one place in the pipeline where we must not
/// reinterpret text: the ids we write have to be exactly what the bundled SentencePiece model
/// encodes, or training would consistently mis-tokenize and we would only find out from the
/// loss curve. So the tokenizer we ship delegates straight to SentencePiece's own encoder, and
/// those included-characters are the authoritative count, the same count everything downstream
/// reports: <see cref="Characters"/> is "characters tokenized", which is characters included.
/// Skipped ones were never tokenized at all. What the tokenizer rewrites is counted in
/// <see cref="ReplacedCharacters"/>, and what it refuses is counted in
/// <see cref="SkippedRecords"/>.
/// </remarks>
public sealed record DatasetSource
{
    /// <summary>How many input files we read (the paths we were given, after expanding folders).</summary>
    public int FileCount { get; init; }

    /// <summary>
    /// Characters tokenized: <b>characters included</b>, the one authoritative count. It is
    /// <em>not</em> the number of characters in the files: records the tokenizer refused are
    /// not included, and they are counted in <see cref="SkippedRecords"/>. A tokenized dataset
    /// has no character count of its own; the raw corpus keeps one (its manifest), and that is
    /// where "what did the dataset contain" gets answered.
    /// </summary>
    /// <remarks>
    /// Persisted for <em>provenance</em>, not read back: the manifest has to record how the
    /// count was made, including what was cut off, because some of it is never written to the
    /// shards at all.
    /// </remarks>
    public long Characters { get; init; }

    /// <summary>Records (lines, or whole files when <c>--one-doc-per-file</c>) that actually contributed tokens.</summary>
    public long Documents { get; init; }

    /// <summary>
    /// Characters that could not be encoded and were written as the tokenizer's <c>&lt;unk&gt;</c>
    /// token. This is the number a bad tokenizer moves when nothing else looks wrong, so it is
    /// the one we warn on.
    /// </summary>
    public long ReplacedCharacters { get; init; }

    /// <summary>
    /// Records we dropped outright because the tokenizer refused them, most often a line it
    /// could not decode. Reported, because text vanishing from a corpus is exactly the kind of
    /// silent change this project will not make.
    /// </summary>
    /// <remarks>
    /// Svelak distinguishes those refusals with separate Rust error variants
    /// (<c>InvalidUtf8</c>, <c>SentencePieceRejectedContent</c>) so a caller can act on the
    /// cause. Here SentencePiece's C# encoder collapses every refusal into one "this sentence
    /// could not be encoded" answer, so there is nothing more specific to map to. If the
    /// bundled model is ever replaced by one with a real pipeline, this should become the
    /// variant split.
    /// </remarks>
    public long SkippedRecords { get; init; }

    /// <summary>
    /// True when anything was changed or lost on the way, which is the condition the CLI turns
    /// into a warning.
    /// </summary>
    [JsonIgnore]
    public bool HadProblems => ReplacedCharacters > 0 || SkippedRecords > 0;
}
