using System.Text.Json.Serialization;

namespace TORBETEC.Core.Data;

/// <summary>Everything we record about one tokenized dataset, for humans and for the app.</summary>
/// <remarks>
/// This is not decoration. The point of a dataset is to be <em>understood later</em>:
/// which corpus it came from, how much of it there is, what the tokenizer did to it, and what
/// it looks like inside. If a user cannot answer that, they cannot tell whether its scaling
/// ratio means anything.
///
/// Svelak note (<c>DatasetMetadata</c>): that typed Rust record has never been written by
/// the Python pipeline, and Python only materialises the pinned
/// <c>schemas/dataset_metadata.v1.schema.json</c>. In TORBETEC, <c>DatasetInfo</c> is both the
/// internal record and the shipped wire shape: property names are verbatim snake_case
/// (<c>schema_version</c>, <c>dataset_id</c>, <c>tokenizer_id</c>, <c>created_utc</c>,
/// <c>total_tokens</c>, ...), top-level <c>additionalProperties: false</c> (derived
/// columns such as disk_bytes and chars_per_token stay computed, never stored), and the
/// <c>schema_version = 1</c> gate lives in <c>DatasetInspector</c>, which refuses the
/// directory rather than guessing. There is no checked-in schema file yet; if the Desktop
/// apps ever need one, it belongs in this project's schemas/<c>UPPER</c> location.
/// </remarks>
public sealed record DatasetInfo
{
    /// <summary>Key of the training split in <see cref="Splits"/>.</summary>
    public const string TrainSplit = "train";

    /// <summary>Key of the validation split in <see cref="Splits"/>.</summary>
    public const string ValidationSplit = "val";

    /// <summary>Schema version the real TORBETEC writes into every manifest, verified on the Python side.</summary>
    public int SchemaVersion { get; init; }

    /// <summary>Directory basename, which is how the UI identifies the dataset and how train jobs refer to it.</summary>
    public string DatasetId { get; init; } = "";

    /// <summary>Human-chosen name, kept verbatim (may contain spaces and paths).</summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// Which tokenizer produced the ids. TORBETEC's packer gates tokenizer identity before it reads
    /// a single id; a dataset tokenized with one model and labelled with another would train
    /// perfectly and mean nothing. Always CanonicalId.
    /// </summary>
    public string TokenizerId { get; init; } = "";

    /// <summary>One of <c>uint16</c> / <c>uint32</c>. Always the same on every platform.</summary>
    public string Dtype { get; init; } = "uint16";

    /// <summary>When tokenization finished, UTC, ISO-8601 (TORBETEC's <c>created_utc</c>).</summary>
    public string CreatedUtc { get; init; } = "";

    /// <summary>Tokens across all splits. This is the N in the scaling ratio experiment+N.</summary>
    public long TotalTokens { get; init; }

    /// <summary>
    /// What the tokenizer reported for this run. It defaults to an empty record, so
    /// CharactersPerToken can read Source.Characters even when no source was set. Those characters
    /// are the ones included, not the raw file size.
    /// </summary>
    public DatasetSource Source { get; init; } = new();

    /// <summary>One entry per split. Only "train" is guaranteed; "val" is genuinely optional.</summary>
    public IReadOnlyDictionary<string, SplitInfo> Splits { get; init; } = new Dictionary<string, SplitInfo>();

    /// <summary>The directory holding the shards and the manifest. Not part of the manifest itself.</summary>
    public string Directory { get; init; } = "";

    // ---------- Conveniences the shell reads off ----------

    /// <summary>The name when one was given, otherwise the dataset id.</summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? DatasetId : Name;

    /// <summary>The train split, if there is one.</summary>
    [JsonIgnore]
    public SplitInfo? Train => Splits.TryGetValue(TrainSplit, out var train) ? train : null;

    /// <summary>The validation split, if there is one. Optional: a dataset can legitimately have none.</summary>
    [JsonIgnore]
    public SplitInfo? Validation => Splits.TryGetValue(ValidationSplit, out var val) ? val : null;

    /// <summary>True when a non-empty validation split exists.</summary>
    [JsonIgnore]
    public bool HasValidation => Validation is { IsEmpty: false };

    /// <summary>Approximate on-disk size of the token data, in bytes. Equals TORBETEC's HF sizing heuristic basis.</summary>
    [JsonIgnore]
    public long DiskBytes => TotalTokens * (Dtype == "uint32" ? 4 : 2);

    /// <summary>
    /// Characters of included text per token. Context, not the ratio that matters, and not the
    /// ratio Svelak's <c>GB_PER_MILLION_TOKENS</c> names: that divides by one million tokens
    /// <em>and by 2³⁰ bytes</em> (roughly 931), whereas this is plain
    /// characters per token. Characters count codepoints, not bytes; at a couple of characters
    /// per token a codepoint is within a byte or two of everyday prose's bytes per character
    /// anyway, so this is a <i>good enough estimate</i>, and the shell says so where it shows it.
    /// </summary>
    [JsonIgnore]
    public double CharactersPerToken => TotalTokens > 0 ? (double)Source.Characters / TotalTokens : 0;

    /// <summary>A one-line human summary, for lists and logs.</summary>
    [JsonIgnore]
    public string Summary
    {
        // This is rebuilt on every read and nothing is cached, so it always matches the current
        // TotalTokens and Splits.
        get
        {
            // The scale is picked by fixed thresholds: 1_234_567_890 gives "1.23 B tokens",
            // 2_500_000 gives "2.5 M tokens", and 999_999 gives "999,999 tokens". 999_999_999
            // stays in the million branch and rounds to "1000 M tokens". Separators follow the
            // current culture.
            var size = TotalTokens >= 1_000_000_000
                ? $"{TotalTokens / 1_000_000_000.0:0.##} B tokens"
                : TotalTokens >= 1_000_000
                    ? $"{TotalTokens / 1_000_000.0:0.##} M tokens"
                    : $"{TotalTokens:N0} tokens";

            // HasValidation only holds for a validation split that exists and is non-empty, and
            // then Validation is non-null, so the ! holds. A present but empty "val" split reads
            // as "no validation split".
            return HasValidation
                ? $"{size}, {Validation!.TokenCount:N0} held back for validation"
                : $"{size}, no validation split";
        }
    }
}
