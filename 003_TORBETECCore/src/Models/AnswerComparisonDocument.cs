using System.Text.Json;
using System.Text.Json.Serialization;
using TORBETEC.Core.Sampling;

namespace TORBETEC.Core.Models;

public sealed record AnswerComparisonDocument
{
    /// <summary>
    /// These defaults apply when an initializer omits the member; only Input must be supplied.
    /// A new document leaves Id and CreatedUtc blank and AnswerComparisonStore.Save fills them.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public string Id { get; init; } = "";
    public DateTimeOffset CreatedUtc { get; init; }
    public string Mode { get; init; } = "continuation";
    public required string Input { get; init; }
    public string SystemMessage { get; init; } = "";
    public SamplingOptions Options { get; init; } = new();
    public string Status { get; init; } = "completed";
    public IReadOnlyList<AnswerComparisonResult> Results { get; init; } = [];
}
