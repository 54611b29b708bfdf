/*
 * Estimates how much device memory and RAM a linked external model needs for a given context
 * length, and compares that with reported free memory. Create checks the model configuration and
 * device, adds up weight, key/value cache, workspace, safety and loading sizes, and records any
 * availability figures. Fit turns those figures into "insufficient", "estimated_fit" or "unknown".
 * Automatic uses Fit to choose the first GPU that fits, and otherwise falls back to the CPU.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TORBETEC.Core.Models;

public sealed record InferenceMemoryPlan(
    string SourceId, string SourceFingerprint, string DeviceId, string Dtype, int ContextTokens,
    long WeightBytes, long CacheBytesPerToken, long CacheBudgetBytes, long WorkspaceBytes,
    long SafetyBytes, long LoadingRamBytes)
{
    public int FormulaVersion => 1;

    /// <summary>
    /// Checked arithmetic, so an overflowing sum throws rather than wrapping.
    /// </summary>
    public long DeviceBytes => checked(WeightBytes + CacheBudgetBytes + WorkspaceBytes + SafetyBytes);

    /// <summary>
    /// On CPU the model itself lives in RAM, so RAM must hold the device total plus the loading
    /// buffer; on a GPU only the loading buffer counts.
    /// </summary>
    public long RequiredRamBytes => DeviceId == "cpu" ? checked(DeviceBytes + LoadingRamBytes) : LoadingRamBytes;

    public long? AvailableDeviceBytes { get; init; }
    public long? AvailableRamBytes { get; init; }
    /// <summary>
    /// Any known availability below its requirement gives "insufficient"; "estimated_fit" needs
    /// both figures known; a missing figure otherwise gives "unknown".
    /// </summary>
    public string Fit => AvailableDeviceBytes is long device && device < DeviceBytes ||
                         AvailableRamBytes is long ram && ram < RequiredRamBytes
        ? "insufficient"
        : AvailableDeviceBytes is not null && AvailableRamBytes is not null ? "estimated_fit" : "unknown";

    public static InferenceMemoryPlan Create(
        ExternalModelLink source, InferenceDevice device, int tokens, long? availableRam)
    {
        if (!source.SupportedArchitecture)
            throw new InvalidDataException("Unsupported external model configuration.");
        // The id "cpu" must be a non-GPU device, and every other id must be a GPU.
        if (string.IsNullOrEmpty(device.Id) || device.IsGpu == (device.Id == "cpu"))
            throw new ArgumentException("Invalid execution device.");
        var config = source.Configuration;
        int N(string name) => config.GetProperty(name).GetInt32();
        if (tokens < 2 || tokens > N("max_position_embeddings"))
            throw new ArgumentOutOfRangeException(nameof(tokens));
        var hidden = N("hidden_size");
        var heads = N("num_attention_heads");
        var kv = N("num_key_value_heads");
        if (hidden % heads != 0 || heads % kv != 0)
            throw new InvalidDataException("Invalid attention dimensions.");
        // Bytes per element: 2 for the 16-bit GPU dtypes chosen below, 4 for float32 on CPU.
        var width = device.IsGpu ? 2 : 4;
        var tied = config.TryGetProperty("tie_word_embeddings", out var tie) &&
                   tie.ValueKind == System.Text.Json.JsonValueKind.True;
        var weights = 0L;
        foreach (var tensor in source.Tensors)
        {
            // With tied embeddings the output head shares the input embedding, so its tensor is
            // not counted twice.
            if (tied && tensor.Name == "lm_head.weight") continue;
            var elements = 1L;
            foreach (var value in tensor.Shape) elements = checked(elements * value);
            weights = checked(weights + elements * width);
        }
        // Keys and values (2) × layers × KV heads × head size × width; e.g. 32 layers, 8 KV heads,
        // hidden 4096 over 32 heads (head 128), GPU width 2 gives 131072 bytes per token.
        var cacheToken = checked(2L * N("num_hidden_layers") * kv * (hidden / heads) * width);
        var cacheBudget = checked(cacheToken * tokens);
        var softmax = checked(8L * heads * tokens * tokens);
        var fragments = checked(tokens * (12L * hidden + 3L * N("intermediate_size") +
            N("vocab_size")) * width);
        // A fixed 512 MiB, plus attention scores that grow with tokens squared, plus per-token
        // activation buffers.
        var workspace = checked((512L << 20) + softmax + fragments);
        // A reserve of 20% of the device total, never less than 256 MiB.
        var safety = Math.Max(256L << 20, checked(weights + cacheBudget + workspace) / 5);
        // Loading RAM is the largest header-only file (0 when there is none) plus 512 MiB.
        var header = checked(source.Files.Where(f => f.HeaderOnly)
            .Select(f => f.Bytes).DefaultIfEmpty(0).Max() + (512L << 20));
        return new(source.Id, source.Fingerprint, device.Id,
            device.IsGpu
                ? device.SupportsBfloat16 ? "bfloat16" : "float16" : "float32",
            tokens, weights, cacheToken, cacheBudget, workspace, safety, header)
        {
            AvailableDeviceBytes = ValidAvailable(device.AvailableBytes),
            AvailableRamBytes = ValidAvailable(availableRam)
        };
    }

    // Chooses the first GPU whose complete allocation fits; preference order is
    // caller-controlled. CPU is deliberate only when no GPU fits or none exists.
    public static InferenceMemoryPlan Automatic(
        ExternalModelLink source, IReadOnlyList<InferenceDevice> devices, int tokens, long? availableRam)
    {
        // GPUs are tried in list order; a GPU whose Fit is "unknown" is passed over just like one
        // that does not fit.
        foreach (var device in devices.Where(d => d.IsGpu))
        {
            var plan = Create(source, device, tokens, availableRam);
            if (plan.Fit == "estimated_fit") return plan;
        }
        // Single throws unless the list holds exactly one non-GPU device.
        return Create(source, devices.Single(d => !d.IsGpu), tokens, availableRam);
    }

    public int TokensForCacheBudget(long bytes, int modelLimit)
    {
        if (bytes < 0 || modelLimit < 2) throw new ArgumentOutOfRangeException(nameof(bytes));
        // Whole tokens the budget can cache, capped at the model limit; e.g. 1 GiB at 131072 bytes
        // per token gives 8192.
        return checked((int)Math.Min(modelLimit, bytes / CacheBytesPerToken));
    }

    /// <summary>
    /// Negative figures become null and are treated as unknown.
    /// </summary>
    private static long? ValidAvailable(long? bytes) => bytes is >= 0 ? bytes : null;
}
