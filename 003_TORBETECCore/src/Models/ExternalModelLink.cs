/*
 * Describes a linked external model folder as immutable records: its files, tensors, parsed
 * configuration JSON, limitations and execution preferences. Derived properties compute labels,
 * total size and a combined fingerprint from the stored data. FromFolder builds an instance by
 * handing the folder to the inspector.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;


namespace TORBETEC.Core.Models;


public sealed record ExternalFile(string Name, string ResolvedPath, long Bytes, long ModifiedUtcTicks, string Fingerprint, bool HeaderOnly);
public sealed record ExternalTensor(string File, string Name, string Dtype, long[] Shape, long Bytes);
public sealed record ExternalExecutionPreferences(string DeviceId = "auto", int ContextTokens = 2048);
public sealed record ExternalModelLink
{
    public int SchemaVersion { get; init; } = 1;
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Folder { get; init; } = "";
    public string Architecture { get; init; } = "";
    public string ArchitectureLabel => Architecture switch { "qwen2" => "Qwen2 (qwen2)", "llama" => "Llama (llama)", _ => Architecture };
    /// <summary>
    /// Joins the string entries of the configuration's "architectures" array, dropping non-strings
    /// and blanks, so ["Qwen2ForCausalLM", 3, ""] gives "Qwen2ForCausalLM"; a default or non-object
    /// Configuration gives "".
    /// </summary>
    public string ModelClasses => Configuration.ValueKind == JsonValueKind.Object &&
        Configuration.TryGetProperty("architectures", out var classes) && classes.ValueKind == JsonValueKind.Array
            ? string.Join(", ", classes.EnumerateArray().Where(t => t.ValueKind == JsonValueKind.String).Select(t => t.GetString()!).Where(t => !string.IsNullOrWhiteSpace(t)))
            : "";
    public JsonElement Configuration { get; init; }
    public ExternalFile[] Files { get; init; } = [];
    public ExternalTensor[] Tensors { get; init; } = [];
    public string[] Limitations { get; init; } = [];
    public bool HasChatTemplate { get; init; }
    public ExternalExecutionPreferences Execution { get; init; } = new();
    /// <summary>
    /// An empty Limitations array is what marks the architecture as supported.
    /// </summary>
    public bool SupportedArchitecture => Limitations.Length == 0;
    public long FileBytes => Files.Sum(f => f.Bytes);
    public string SizeLabel => Formatting.Bytes(FileBytes);
    /// <summary>
    /// Hashes the serialized Files array, so changing any file's fields or their order yields a
    /// different hex digest.
    /// </summary>
    public string Fingerprint =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(Files)));
    /// <summary>Reviews a local model folder; the same audit as <see cref="ExternalModelInspector.Inspect"/>.</summary>
    public static ExternalModelLink FromFolder(string folder, System.Threading.CancellationToken cancellationToken = default)
        => ExternalModelInspector.Inspect(folder, cancellationToken);
    public override string ToString() => Name;
}
