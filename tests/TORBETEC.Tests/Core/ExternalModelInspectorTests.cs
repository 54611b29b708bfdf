/*
 * Builds a tiny Llama model folder on disk and checks what ExternalModelInspector makes of it:
 * name, architecture, tensor list and pinned files. Config and LlamaTensors must agree on every
 * dimension. Each theory row changes one thing and names the limitation or exception it should
 * cause. Model is shared with ExternalLinkStoreTests. The last test checks how ExternalModelName
 * picks a name from a folder path and a config.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using TORBETEC.Core.Models;

namespace TORBETEC.Tests.Core;

public class ExternalModelInspectorTests
{
    /// <summary>
    /// With hidden size 4, 2 attention heads and 1 key-value head, the head size is 2.
    /// tie_word_embeddings true means no separate lm_head tensor is expected.
    /// </summary>
    private const string Config = """
        {"_name_or_path":"org/tiny-llama","model_type":"llama","architectures":["LlamaForCausalLM"],"hidden_size":4,"intermediate_size":8,
         "num_hidden_layers":1,"num_attention_heads":2,"num_key_value_heads":1,"vocab_size":6,"max_position_embeddings":16,"tie_word_embeddings":true}
        """;

    /// <summary>
    /// The shapes follow Config: embeddings are [vocab 6, hidden 4], k and v are [1 head × 2, 4],
    /// and the MLP is [intermediate 8, 4] with down_proj [4, 8].
    /// </summary>
    private static readonly (string Name, long[] Shape)[] LlamaTensors =
    [
        ("model.embed_tokens.weight", [6, 4]), ("model.norm.weight", [4]),
        ("model.layers.0.input_layernorm.weight", [4]), ("model.layers.0.post_attention_layernorm.weight", [4]),
        ("model.layers.0.self_attn.q_proj.weight", [4, 4]), ("model.layers.0.self_attn.k_proj.weight", [2, 4]),
        ("model.layers.0.self_attn.v_proj.weight", [2, 4]), ("model.layers.0.self_attn.o_proj.weight", [4, 4]),
        ("model.layers.0.mlp.gate_proj.weight", [8, 4]), ("model.layers.0.mlp.up_proj.weight", [8, 4]),
        ("model.layers.0.mlp.down_proj.weight", [4, 8]),
    ];

    /// <summary>Writes a Safetensors file: an 8-byte little-endian header length, the JSON header, then F32 zeros.</summary>
    private static void WriteSafetensors(string path, IEnumerable<(string Name, long[] Shape)> tensors, int extraBytes = 0)
    {
        // The "__metadata__" entry sits in the header next to the tensor entries.
        var header = new Dictionary<string, object> { ["__metadata__"] = new { format = "pt" } };
        long offset = 0;
        foreach (var (name, shape) in tensors)
        {
            // Each F32 element takes 4 bytes, so [6, 4] needs 96 bytes.
            var bytes = 4 * shape.Aggregate(1L, (a, b) => a * b);
            // Tensors are packed back to back: the first runs from 0 to 96, and the next starts at
            // 96.
            header[name] = new { dtype = "F32", shape, data_offsets = new[] { offset, offset + bytes } };
            offset += bytes;
        }
        var json = JsonSerializer.SerializeToUtf8Bytes(header);
        using var file = File.Create(path);
        Span<byte> prefix = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(prefix, (ulong)json.Length);
        file.Write(prefix);
        file.Write(json);
        // Zeros fill exactly the indexed range. extraBytes adds unindexed bytes after the last
        // tensor for the "trailing" case.
        file.Write(new byte[offset + extraBytes]);
    }

    /// <summary>
    /// Writes config, tokenizer config with a chat template, tokenizer and weights, then returns
    /// the folder path.
    /// </summary>
    internal static string Model(TempFolder temp, string config = Config)
    {
        File.WriteAllText(temp.File("config.json"), config);
        File.WriteAllText(temp.File("tokenizer_config.json"), "{\"chat_template\":\"{{ messages }}\"}");
        File.WriteAllText(temp.File("tokenizer.json"), "{\"model\":{\"type\":\"BPE\"}}");
        WriteSafetensors(temp.File("model.safetensors"), LlamaTensors);
        return temp.Path;
    }

    [Fact]
    public void ALocalLlamaFolderIsReviewedAndPinnedByItsFiles()
    {
        using var temp = new TempFolder();
        // The trailing separator is trimmed, so Folder equals the bare temp path.
        var link = ExternalModelInspector.Inspect(Model(temp) + Path.DirectorySeparatorChar);

        Assert.Empty(link.Limitations);
        Assert.True(link.SupportedArchitecture);
        // The name is the last segment of _name_or_path.
        Assert.Equal(("tiny-llama", "Llama (llama)", "LlamaForCausalLM", temp.Path), (link.Name, link.ArchitectureLabel, link.ModelClasses, link.Folder));
        Assert.True(link.HasChatTemplate);
        Assert.Equal(11, link.Tensors.Length);
        // Files are listed in ordinal order, so "tokenizer.json" sorts before
        // "tokenizer_config.json".
        Assert.Equal(new[] { "config.json", "model.safetensors", "tokenizer.json", "tokenizer_config.json" }, link.Files.Select(file => file.Name));
        // Only the header of the weights file is pinned. FullHashes then hashes all four files in
        // full.
        Assert.True(link.Files.Single(file => file.Name == "model.safetensors").HeaderOnly);
        Assert.Equal(4, ExternalModelInspector.FullHashes(link).Count);

        File.WriteAllText(temp.File("tokenizer.json"), "{\"model\":{\"type\":\"Unigram\"}}");
        Assert.False(ExternalModelInspector.Matches(link));
        // After the tokenizer changes, the pinned hashes no longer match and FullHashes refuses.
        Assert.Throws<InvalidDataException>(() => ExternalModelInspector.FullHashes(link));
    }

    /// <summary>
    /// Each row edits Config so it no longer fits the expected tensors or features. For example,
    /// intermediate_size 6 no longer fits up_proj [8, 4], and qwen2 expects a q_proj bias the
    /// weights lack.
    /// </summary>
    [Theory]
    [InlineData("\"model_type\":\"llama\"", "\"model_type\":\"gpt2\"", "architecture")]
    [InlineData("\"vocab_size\":6", "\"vocab_size\":6,\"quantization_config\":{}", "quantization_or_dtype")]
    [InlineData("\"vocab_size\":6", "\"vocab_size\":6,\"use_sliding_window\":null", "cache_layout")]
    [InlineData("\"vocab_size\":6", "\"vocab_size\":6,\"auto_map\":{}", "custom_code")]
    [InlineData("\"hidden_size\":4", "\"hidden_size\":4.5", "config:hidden_size")]
    [InlineData("\"num_key_value_heads\":1", "\"num_key_value_heads\":3", "attention_dimensions")]
    [InlineData("\"tie_word_embeddings\":true", "\"tie_word_embeddings\":false", "tensor:lm_head.weight")]
    [InlineData("\"intermediate_size\":8", "\"intermediate_size\":6", "tensor:model.layers.0.mlp.up_proj.weight")]
    [InlineData("\"model_type\":\"llama\"", "\"model_type\":\"qwen2\"", "tensor:model.layers.0.self_attn.q_proj.bias")]
    public void WhatTheAppCannotRunIsNamedAsALimitation(string from, string to, string limitation)
    {
        using var temp = new TempFolder();

        var link = ExternalModelInspector.Inspect(Model(temp, Config.Replace(from, to)));

        Assert.Contains(limitation, link.Limitations);
        Assert.False(link.SupportedArchitecture);
    }

    [Theory]
    [InlineData("trailing", "Unindexed Safetensors payload.")]
    [InlineData("extra tensor", "unexpected_tensors")]
    [InlineData("no tokenizer", "Missing local tokenizer.json.")]
    [InlineData("duplicate key", "Duplicate JSON key: vocab_size")]
    [InlineData("unsafe shard", "Unsafe shard name: ../model.safetensors")]
    [InlineData("index disagrees", "Shard index disagrees with header: model.norm.weight")]
    public void AFolderThatCannotBeTrustedIsRefusedOrFlagged(string fault, string message)
    {
        using var temp = new TempFolder();
        Model(temp);
        var weights = temp.File("model.safetensors");
        // The shard index maps every tensor to the one weights file until a case changes an entry.
        var index = LlamaTensors.ToDictionary(tensor => tensor.Name, _ => "model.safetensors");
        switch (fault)
        {
            case "trailing": WriteSafetensors(weights, LlamaTensors, extraBytes: 4); break;
            case "extra tensor": WriteSafetensors(weights, [.. LlamaTensors, ("rotary.inv_freq", [2])]); break;
            case "no tokenizer": File.Delete(temp.File("tokenizer.json")); break;
            // The inserted key comes before the original vocab_size, so the config has the key
            // twice.
            case "duplicate key": File.WriteAllText(temp.File("config.json"), Config.Replace("{", "{\"vocab_size\":6,")); break;
            case "unsafe shard": index["model.norm.weight"] = "../model.safetensors"; break;
            // The copy really holds model.norm.weight, but the main file's header does too. The
            // index pointing elsewhere therefore disagrees with that header.
            case "index disagrees": index["model.norm.weight"] = "other.safetensors"; File.Copy(weights, temp.File("other.safetensors")); break;
        }
        // The index file is written only for the two shard cases.
        if (fault.Contains("shard") || fault.Contains("index"))
            File.WriteAllText(temp.File("model.safetensors.index.json"), JsonSerializer.Serialize(new { weight_map = index }));

        // Messages with a space are exceptions that refuse the folder; single-token names are
        // limitations that only flag it.
        if (message.Contains(' '))
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => ExternalModelInspector.Inspect(temp.Path)).Message);
        else
            Assert.Contains(message, ExternalModelInspector.Inspect(temp.Path).Limitations);
    }

    /// <summary>
    /// A hub cache folder "models--org--tiny" gives "tiny". The three-part "models--a--b--c" falls
    /// back to the config's "org/named". A "../.." path in the config is ignored in favour of the
    /// folder name "plain".
    /// </summary>
    [Theory]
    [InlineData("hub/models--org--tiny/snapshots/abc123", "{}", "tiny")]
    [InlineData("hub/models--a--b--c/snapshots/abc123", "{\"_name_or_path\":\"org/named\"}", "named")]
    [InlineData("plain", "{\"_name_or_path\":\"../..\"}", "plain")]
    public void TheSuggestedNamePrefersTheHubModelThenTheConfig(string folder, string config, string name)
    {
        using var json = JsonDocument.Parse(config);
        Assert.Equal(name, ExternalModelName.Suggest(Path.Combine(Path.GetTempPath(), folder), json.RootElement));
    }
}
