using TORBETEC.Core.Sampling;

namespace TORBETEC.Core.Models;

/// <summary>
/// Every member is required, so a result cannot be built without its model, options, token counts
/// and timings.
/// </summary>
public sealed record AnswerComparisonResult
{
    public required string Side { get; init; }
    public required AnswerComparisonModel Model { get; init; }
    public required string RenderedInput { get; init; }
    public required string Template { get; init; }
    public required SamplingOptions Options { get; init; }
    public required string Answer { get; init; }
    public required string StopReason { get; init; }
    public required int PromptTokens { get; init; }
    public required int GeneratedTokens { get; init; }
    public required string Backend { get; init; }
    public required string BackendVersion { get; init; }
    public required string Device { get; init; }
    public required string WeightDtype { get; init; }
    public required string ComputeDtype { get; init; }
    public required string CacheDtype { get; init; }
    public required int ContextLimit { get; init; }
    public required double LoadSeconds { get; init; }
    public required double GenerationSeconds { get; init; }
    public required bool Partial { get; init; }
    /// <summary>
    /// Nullable yet required: every initializer must assign Error explicitly, even when the value
    /// is null. Written even when null, because the shared options leave nulls out and a
    /// required member missing from the file would fail to read back.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
    public required string? Error { get; init; }
}
