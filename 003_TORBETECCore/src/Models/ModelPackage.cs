using System.Text.Json.Serialization;
using TORBETEC.Core.Data;

namespace TORBETEC.Core.Models;

/// <summary>
/// <c>manifest.json</c>: what the package is, what it records about itself, and the
/// files it carries.
/// </summary>
public sealed record ModelPackage
{
    /// <summary>
    /// Manifests that omit the field read as version 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public string PackageId { get; init; } = string.Empty;

    /// <summary>What the person chose to call the model, or the run's own name when they did not.</summary>
    public string Name { get; init; } = string.Empty;

    public string Notes { get; init; } = string.Empty;

    public string CreatedUtc { get; init; } = string.Empty;

    /// <summary>
    /// A manifest with no kind is treated as a base model.
    /// </summary>
    public string Kind { get; init; } = ModelKind.Pretrain;

    public ModelConfig? Model { get; init; }

    public TokenizerInfo? Tokenizer { get; init; }

    /// <summary>The optimisation step the snapshot was taken at.</summary>
    public int Step { get; init; }

    public double? TrainLoss { get; init; }

    public double? ValLoss { get; init; }

    /// <summary>True for the validation loss's best checkpoint rather than the running one.</summary>
    public bool IsBest { get; init; }

    public long Parameters { get; init; }

    public string RunId { get; init; } = string.Empty;

    public string RunName { get; init; } = string.Empty;

    public string DatasetName { get; init; } = string.Empty;

    public string TokenizerName { get; init; } = string.Empty;

    public IReadOnlyDictionary<string, string> Files { get; init; } = new Dictionary<string, string>();

    public long TotalBytes { get; init; }

    /// <summary>
    /// Derived from other fields, so never written to or read from manifest.json.
    /// </summary>
    [JsonIgnore]
    public string KindLabel => ModelKind.Describe(Kind);

    [JsonIgnore]
    public string Expectation => ModelKind.Expectation(Kind);

    [JsonIgnore]
    public string SizeLabel => Formatting.Bytes(TotalBytes);

    [JsonIgnore]
    public string Summary
        => $"{Parameters / 1e6:0.#}M parameters, step {Step:N0}, {Model?.BlockSize ?? 0:N0} token context, " +
           $"{Model?.VocabSize ?? 0:N0} token vocabulary";
}

public static class ModelKind
{
    /// <summary>
    /// Kinds are matched case-sensitively, so "SFT" is not recognised as Sft.
    /// </summary>
    public const string Pretrain = "pretrain";
    public const string Sft = "sft";
    public const string Dpo = "dpo";
    public const string Orpo = "orpo";

    /// <summary>
    /// A kind not listed here is shown as its raw string.
    /// </summary>
    public static string Describe(string? kind) => kind switch
    {
        Pretrain => "Base",
        Sft => "Fine-tuned",
        Dpo => "Preference tuned",
        Orpo => "Preference tuned (ORPO)",
        var value => value!,
    };

    /// <summary>
    /// Any kind not listed, including null, gets the base model text, matching Answers returning
    /// false for it.
    /// </summary>
    public static string Expectation(string? kind) => kind switch
    {
        Sft => "Fine-tuned on conversations, so it answers rather than continues.",
        Dpo => "Fine-tuned on conversations and then tuned against preferences.",
        Orpo => "Fine-tuned directly against preferred and rejected answers with ORPO.",
        _ => "A base model: it continues text, it does not answer questions.",
    };

    /// <summary>True when a model of this kind is taught to behave as an assistant.</summary>
    public static bool Answers(string? kind) => kind is Sft or Dpo or Orpo;
}

/// <summary>
/// A package as it sits on disk: the path, the manifest, its size.
/// </summary>
public sealed record ModelPackageInfo
{
    public string Path { get; init; } = string.Empty;

    public ModelPackage? Manifest { get; init; }

    public long SizeBytes { get; init; }

    [JsonIgnore]
    public string FileName => System.IO.Path.GetFileName(Path);

    [JsonIgnore]
    public string SizeLabel => Formatting.Bytes(SizeBytes);
}
