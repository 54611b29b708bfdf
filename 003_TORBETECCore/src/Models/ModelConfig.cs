using System.Text.Json.Serialization;
using TORBETEC.Core.Validation;

namespace TORBETEC.Core.Models;

/// <summary>
/// The shape of a GPT-2-style decoder-only transformer.
///
/// These are the only numbers that decide what a model *is*. Everything else the
/// engine does - training, sampling, quantisation, eval - reads the architecture out
/// of a checkpoint, so the fields have to map one-for-one onto the CUDA kernels'
/// launch parameters with nothing left to guess.
/// </summary>
public sealed record ModelConfig
{
    /// <summary>Number of stacked transformer blocks.</summary>
    public int NLayer { get; init; } = 12;

    /// <summary>Attention heads per block. Must divide <see cref="NEmbd"/> evenly.</summary>
    public int NHead { get; init; } = 12;

    /// <summary>Embedding width - the residual stream's dimension.</summary>
    public int NEmbd { get; init; } = 768;

    /// <summary>Context length <c>T</c>. Positional embeddings, the attention mask and
    /// the KV cache are all sized off this.</summary>
    public int BlockSize { get; init; } = 1024;

    /// <summary>Vocabulary size <c>V</c>. GPT-2 BPE is 50257; char-level models are small.</summary>
    public int VocabSize { get; init; } = 50257;

    /// <summary>
    /// Validate accepts only values in [0, 1); 1.0 itself is rejected.
    /// </summary>
    public double Dropout { get; init; } = 0.0;

    /// <summary>Whether <c>Linear</c> layers and LayerNorms carry a bias (shift) term.</summary>
    public bool Bias { get; init; } = true;

    /// <summary>Whether the input embedding matrix doubles as the output projection.</summary>
    public bool TieWeights { get; init; } = true;

    /// <summary>Head width - what each head's query/key/value vectors actually hold.</summary>
    [JsonIgnore] public int HeadDim => NEmbd / NHead;

    /// <summary>Exact parameter count, broken down per tensor group.</summary>
    [JsonIgnore]
    public ParameterBreakdown Breakdown
    {
        // Rebuilt on every read, so ParameterCount and OptimizerStateBytes recompute the whole
        // breakdown each time they are read.
        get
        {
            // Widened to long so d*d and its multiples are 64-bit. In int, 4*d*d passes
            // int.MaxValue once d exceeds 23,170.
            long d = NEmbd;
            // 0 or 1, so every bias term is multiplied out rather than branched on.
            long bias = Bias ? 1 : 0;

            // A LayerNorm is scale + (option-dependent) shift over NEmbd features.
            long ln = d * (1 + bias);

            // QKV + output projections: d*3d + 3d, d*d + d.
            long attn = d * 3 * d + 3 * d * bias + d * d + d * bias;
            // MLP up (4x) + down: d*4d + 4d, 4d*d + d.
            long mlp  = d * 4 * d + 4 * d * bias + 4 * d * d + d * bias;

            // Each block holds two LayerNorms. A tied head adds nothing because it is the token
            // embedding, counted once. For Tiny the groups come to 32,768 + 4,096 + 99,968 + 128 +
            // 0.
            return new ParameterBreakdown
            {
                TokenEmbedding = (long)VocabSize * d,
                PositionEmbedding = (long)BlockSize * d,
                Blocks = NLayer * (2 * ln + attn + mlp),
                FinalLayerNorm = ln,
                OutputHead = TieWeights ? 0 : (long)VocabSize * d,
            };
        }
    }

    /// <summary>Total parameter count across every tensor the optimizer owns.</summary>
    [JsonIgnore] public long ParameterCount => Breakdown.Total;

    /// <summary>Optimizer state in bytes: 16 bytes per parameter.</summary>
    [JsonIgnore] public long OptimizerStateBytes => ParameterCount * 8 * 2;

    /// <summary>
    /// Why this configuration cannot be trained, field by field; empty if it can.
    /// </summary>
    public ValidationResult Validate()
    {
        // Every failing rule is recorded, so one call reports all problems rather than the first.
        ValidationResult result = new();
        result.AddIf(NLayer < 1, "n_layer", "Needs at least one transformer block.");
        result.AddIf(NHead < 1, "n_head", "Needs at least one attention head.");
        result.AddIf(NEmbd < 1, "n_embd", "Embedding width must be positive.");
        // Guarded on both being positive so the modulo never divides by zero and a non-positive
        // value is reported only once.
        result.AddIf(NEmbd > 0 && NHead > 0 && NEmbd % NHead != 0, "n_head",
            $"Embedding width {NEmbd} is not divisible by {NHead} heads.");
        result.AddIf(BlockSize < 8, "block_size", "Context length must be at least 8 tokens.");
        result.AddIf(BlockSize > 8192, "block_size", "Context lengths above 8192 are not supported.");
        result.AddIf(VocabSize < MinimumVocabSize, "vocab_size", $"Vocabulary must cover at least {MinimumVocabSize} tokens.");
        result.AddIf(Dropout is < 0 or >= 1, "dropout", "Dropout must be in [0, 1).");
        return result;
    }

    /// <summary>The floor on a tokenizer's size. Anything smaller leaves no room for
    /// letters, digits and the specials the chat templates depend on.</summary>
    public const int MinimumVocabSize = 8;

    /// <summary>
    /// The record's defaults are this shape. Each preset builds a fresh instance on every read.
    /// </summary>
    public static ModelConfig Gpt2Small  => new();

    /// <summary>
    /// Keeps the 50257-token vocabulary. Head width is 384 / 6 = 64.
    /// </summary>
    public static ModelConfig Small => new()
    {
        NLayer = 6, NHead = 6, NEmbd = 384, BlockSize = 512,
    };

    /// <summary>
    /// Head width is 64 / 2 = 32.
    /// </summary>
    public static ModelConfig Tiny => new()
    {
        NLayer = 2, NHead = 2, NEmbd = 64, BlockSize = 64, VocabSize = 512,
    };

    /// <summary>
    /// Head width is 1024 / 16 = 64. Context and vocabulary stay at the defaults.
    /// </summary>
    public static ModelConfig Gpt2Medium => new()
    {
        NLayer = 24, NHead = 16, NEmbd = 1024,
    };
}
