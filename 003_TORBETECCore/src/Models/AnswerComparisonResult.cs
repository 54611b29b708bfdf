using TORBETEC.Core.Sampling;

namespace TORBETEC.Core.Models;

/// <summary>
/// Side, Model, Partial and Error are required. A failed side may end before anything was loaded
/// or generated, so the rest default to empty text, zero and the default options.
/// </summary>
public sealed record AnswerComparisonResult
{
    public required string Side { get; init; }
    public required AnswerComparisonModel Model { get; init; }
    public string RenderedInput { get; init; } = "";
    public string Template { get; init; } = "";
    public SamplingOptions Options { get; init; } = new();
    public string Answer { get; init; } = "";
    public string StopReason { get; init; } = "";
    public int PromptTokens { get; init; }
    public int GeneratedTokens { get; init; }
    public string Backend { get; init; } = "";
    public string BackendVersion { get; init; } = "";
    public string Device { get; init; } = "";
    public string WeightDtype { get; init; } = "";
    public string ComputeDtype { get; init; } = "";
    public string CacheDtype { get; init; } = "";
    public int ContextLimit { get; init; }
    public double LoadSeconds { get; init; }
    public double GenerationSeconds { get; init; }
    public required bool Partial { get; init; }
    /// <summary>
    /// Nullable yet required: every initializer must assign Error explicitly, even when the value
    /// is null. Written even when null, because the shared options leave nulls out and a
    /// required member missing from the file would fail to read back.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
    public required string? Error { get; init; }
}
