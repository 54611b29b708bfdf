using System.Text.Json;

namespace TORBETEC.Core.Sft;

/// <summary>
/// One Supervised Fine-Tuning row. The working shape is always Prompt and Answer
/// ("Instruction-Response"); the source fields are kept only so the row can be written back in
/// the shape it came in.
/// </summary>
public sealed record SftExample
{
    /// <summary>Stable identity for selection, removal and editor bookkeeping.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>The user's half of the exchange.</summary>
    public string Prompt { get; init; } = string.Empty;

    /// <summary>The assistant's half; written out as the reply in the same pair.</summary>
    public string Answer { get; init; } = string.Empty;

    /// <summary>
    /// Every field of the read object except the two promoted ones above, captured at read time
    /// so the object can be written back in its original shape. Values are the raw parsed
    /// <see cref="JsonElement"/>s, which carry nesting perfectly and copy cheaply (they are value
    /// types wrapping immutable storage). An example is <b>never mutated after creation</b>, so
    /// the map may be shared across records that came from the same file.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> SourceFields { get; init; }

    /// <summary>
    /// The property name the row's Prompt came from, reused verbatim on write so a <c>messages</c>
    /// row stays a <c>messages</c> row.
    /// </summary>
    public string SourcePromptField { get; init; } = "prompt";

    /// <summary>The property name the row's Answer came from.</summary>
    public string SourceAnswerField { get; init; } = "response";

    /// <summary>
    /// A row is only worth training on when both halves are non-empty. The application skips
    /// invalid rows when it writes; the editor marks them so the user can see why their
    /// example is missing.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Prompt) && !string.IsNullOrWhiteSpace(Answer);

    /// <summary>A copy with a fresh identity, for "duplicate this row".</summary>
    public SftExample Duplicate() => this with { Id = Guid.NewGuid() };
}
