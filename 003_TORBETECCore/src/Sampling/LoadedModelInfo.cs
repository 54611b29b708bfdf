using System.Text.Json.Serialization;
using TORBETEC.Core.Runs;

namespace TORBETEC.Core.Sampling;

/// <summary>
/// Honest lineage-plus-state identification of the checkpoint a prediction came from -
/// the one shape every model-state caption surface reads, so "which model is this?" has one
/// answer everywhere, not three independently-derived ones. Deliberately does not pretend a
/// differently-trained checkpoint is "the same model": a run id, a save step, an architecture,
/// and the device it ran on are all recorded.
/// </summary>
public sealed record LoadedModelInfo
{
    /// <summary>
    /// Defaults to empty, the same not-known marker RunId documents, rather than null.
    /// </summary>
    public string CheckpointDir { get; init; } = string.Empty;
    public string TokenizerDir { get; init; } = string.Empty;

    /// <summary>
    /// Summary prints this with N0, so 12000 shows as "12,000" under an English culture.
    /// </summary>
    public int Step { get; init; }

    /// <summary>
    /// The training run that produced this checkpoint - empty when it could not be determined.
    /// </summary>
    public string RunId { get; init; } = string.Empty;

    /// <summary>
    /// Summary divides this by one million and formats it with "0.#", so 1,500,000 reads "1.5M" and
    /// 2,000,000 reads "2M".
    /// </summary>
    public long Parameters { get; init; }
    public int BlockSize { get; init; }
    /// <summary>
    /// These dimensions record the architecture but are left out of Summary.
    /// </summary>
    public int VocabSize { get; init; }
    public int NLayer { get; init; }
    public int NHead { get; init; }
    public int NEmbd { get; init; }

    public string TokenizerKind { get; init; } = string.Empty;
    public string TokenizerId { get; init; } = string.Empty;
    public bool TokenizerVerified { get; init; }
    /// <summary>
    /// Inserted verbatim into Summary, between the context length and "on".
    /// </summary>
    public string Dtype { get; init; } = string.Empty;

    /// <summary>
    /// Where the checkpoint actually ran - e.g. a CUDA device's own name, or the CPU's brand
    /// string on a host with no GPU.
    /// </summary>
    public RunDeviceInfo? Device { get; init; }

    /// <summary>
    /// A one-line caption of the checkpoint; the device reads "unknown" when it could not be
    /// determined.
    /// </summary>
    [JsonIgnore]
    public string Summary =>
        $"step {Step:N0}, {Parameters / 1_000_000.0:0.#}M parameters, {BlockSize:N0} token context, {Dtype} on {Device?.Name ?? "unknown"}";
}
