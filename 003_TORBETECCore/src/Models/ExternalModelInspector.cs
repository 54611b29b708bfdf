/*
 * Checks a local model folder laid out as config.json, tokenizer files and Safetensors shards, and
 * returns an ExternalModelLink listing its files, tensors and limitations. Inspect reads each JSON
 * file through the local File helper. Json parses it as an object, NoDuplicates rejects repeated
 * keys, and Stamp records the file's resolved path, size, write time and hash. Each shard header
 * is then checked against dtype widths, shapes and payload offsets, and the configuration is
 * screened for unsupported features before ValidateArchitecture compares the expected tensor
 * shapes. FullHashes re-inspects the folder before and after hashing every recorded file, and
 * ExternalModelName picks a display name.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace TORBETEC.Core.Models;

/// <summary>
/// Derives a short model name from the folder location or from config.json.
/// </summary>
public static class ExternalModelName
{
    /// <summary>
    /// Tries three sources in order: the cache directory name, then `_name_or_path`, then the
    /// folder name. For example, ".../models--org--name/snapshots/abc" gives "name".
    /// </summary>
    public static string Suggest(string folder, JsonElement configuration)
    {
        var directory = new DirectoryInfo(folder);
        // hf_hub cache layout: models--org--name/snapshots/hash prefers not
        // the opaque hash directory but the model the snapshot serves.
        if (directory.Parent?.Name == "snapshots" && directory.Parent.Parent?.Name is { } cache
            && cache.StartsWith("models--", StringComparison.Ordinal))
        {
            // "models--org--name" splits into ["models","org","name"]. Names that contain another
            // "--" give more than three parts and fall through.
            var split = cache.Split("--");
            if (split.Length == 3 && Valid(split[1]) && Valid(split[2])) return split[2];
        }
        // Otherwise prefer `config.json`'s `_name_or_path` when it looks like a
        // `<org>/<repo>` identifier.
        if (configuration.ValueKind == JsonValueKind.Object
            && configuration.TryGetProperty("_name_or_path", out var path) && path.ValueKind == JsonValueKind.String)
        {
            var parts = (path.GetString() ?? "").Split('/');
            // "org/repo" yields "repo". Bare names and deeper paths such as "a/b/c" do not have
            // exactly two parts, so they are skipped.
            if (parts.Length == 2 && Valid(parts[0]) && Valid(parts[1])) return parts[1];
        }
        return directory.Name;
    }
    /// <summary>
    /// Accepts 1 to 120 characters drawn only from ASCII letters, digits, '-', '.' and '_', and
    /// rejects "." and "..".
    /// </summary>
    private static bool Valid(string value)
    {
        if (value.Length == 0 || value.Length > 120 || value == "." || value == "..") return false;
        return value.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_');
    }
}
public static class ExternalModelInspector
{
    /// <summary>
    /// Bytes per element for each accepted Safetensors dtype. Any dtype not listed here is rejected
    /// while shard headers are read.
    /// </summary>
    private static readonly Dictionary<string, int> Widths = new Dictionary<string, int> {
        {"F64",8},{"F32",4},{"F16",2},{"BF16",2},{"I64",8},{"I32",4},{"I16",2},{"I8",1},{"U8",1},{"BOOL",1}};
    /// <summary>
    /// Caps of 4 MiB for metadata JSON and the chat template, and 16 MiB for a shard header.
    /// </summary>
    private const int MaxJson = 4_194_304, MaxHeader = 16_777_216;

    /// <summary>
    /// Throws on any structural problem. Unsupported but well-formed models are not rejected; they
    /// are reported through Limitations.
    /// </summary>
    public static ExternalModelLink Inspect(string folder, CancellationToken cancellationToken = default)
    {
        // The normalized path is used for every file lookup and becomes the link's Folder, which
        // Matches later re-inspects.
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        var files = new List<ExternalFile>(); var tensors = new List<ExternalTensor>();
        // Both files must exist and parse as JSON objects, and each one is stamped into `files` as
        // a side effect.
        JsonElement configuration = File("config.json", required: true), tokenizerConfiguration = File("tokenizer_config.json", required: true);
        // These optional files are parsed only so that they are validated and stamped; the parsed
        // values are discarded.
        File("special_tokens_map.json"); File("generation_config.json");
        var tokenizer = Path.Combine(folder, "tokenizer.json");
        if (!System.IO.File.Exists(tokenizer)) throw new InvalidDataException("Missing local tokenizer.json.");
        using (var stream = Open(tokenizer))
        {
            // The 64 MiB cap is checked on the file length before any parsing starts.
            if (stream.Length > 64L << 20) throw new InvalidDataException("Tokenizer exceeds 64 MiB.");
            using var document = JsonDocument.Parse(stream); NoDuplicates(document.RootElement);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid tokenizer.json.");
            // Parsing consumed the stream, so it is rewound and the hash covers the whole file.
            stream.Position = 0;
            files.Add(Stamp("tokenizer.json", tokenizer, Hash(stream, cancellationToken), false));
        }
        var template = Path.Combine(folder, "chat_template.jinja");
        // The template is not parsed, only size-capped and hashed in full.
        if (System.IO.File.Exists(template)) using (var stream = Open(template)) {
            if (stream.Length > MaxJson) throw new InvalidDataException("Chat template too large.");
            files.Add(Stamp("chat_template.jinja", template, Hash(stream, cancellationToken), false));
        }
        // A missing index comes back as an Undefined element, leaving `map` null and implying a
        // single "model.safetensors" shard.
        var index = File("model.safetensors.index.json"); Dictionary<string, string> map = null;
        if (index.ValueKind != JsonValueKind.Undefined)
        {
            if (!index.TryGetProperty("weight_map", out var mapElement) || mapElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Missing weight_map.");
            // Maps each tensor name to its shard file. A null shard value throws.
            map = mapElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? throw new InvalidDataException("Invalid shard name."));
            var count = map.Count; if (count == 0 || count > 100000) throw new InvalidDataException("Invalid tensor count.");
        }
        // Shard names are deduplicated and ordered, so they are processed in a fixed order.
        var shards = map == null ? new[] { "model.safetensors" } : map.Values.Distinct().Order().ToArray();
        if (shards.Length > 1024) throw new InvalidDataException("Too many shards.");
        foreach (var name in shards)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The name must be a bare file name ending in ".safetensors", with no separator or
            // colon, so it cannot point outside the folder.
            if (name != Path.GetFileName(name) || name.Contains(':') || name.Contains('/') || name.Contains('\\') || !name.EndsWith(".safetensors", StringComparison.Ordinal))
                throw new InvalidDataException("Unsafe shard name: " + name);
            var shard = Path.Combine(folder, name);
            using (var stream = Open(shard))
            {
                // The first 8 bytes hold the header length as a little-endian unsigned 64-bit
                // integer.
                var prefix = new byte[8]; stream.ReadExactly(prefix); var headerLength = BinaryPrimitives.ReadUInt64LittleEndian(prefix);
                // The minimum of 2 fits the smallest object, "{}". The file must also hold the
                // prefix plus the full header.
                if (headerLength < 2 || headerLength > MaxHeader || (ulong)stream.Length < 8 + headerLength) throw new InvalidDataException("Invalid Safetensors header: " + name);
                // The cast is in range because headerLength is at most 16 MiB.
                var bytes = new byte[(int)headerLength]; stream.ReadExactly(bytes);
                var header = Json(bytes); var intervals = new List<(long Start, long End)>();
                foreach (var property in header.EnumerateObject())
                {
                    if (property.Name == "__metadata__") continue;
                    if (tensors.Count >= 100000) throw new InvalidDataException("Too many tensors.");
                    // A missing dtype or shape property throws from GetProperty.
                    var dtype = property.Value.GetProperty("dtype").GetString() ?? ""; if (!Widths.TryGetValue(dtype, out var width)) throw new InvalidDataException("Unsupported tensor dtype: " + dtype);
                    var shape = property.Value.GetProperty("shape").EnumerateArray().Select(d => d.GetInt64()).ToArray(); if (shape.Length > 8 || shape.Any(d => d < 0)) throw new InvalidDataException("Invalid tensor shape.");
                    // `elements` is actually the byte size: the width times every dimension, with
                    // overflow throwing. For example, BF16 [4096, 11008] gives 2 × 4096 × 11008 =
                    // 90,177,536. An empty shape gives just the width.
                    long elements = width; foreach (var d in shape) elements = checked(elements * d);
                    var offsets = property.Value.GetProperty("data_offsets").EnumerateArray().Select(d => d.GetInt64()).ToArray();
                    // Offsets are relative to the data area after the header. Their span must
                    // equal the byte size and must end within that area.
                    if (offsets.Length != 2 || offsets[0] < 0 || offsets[1] < offsets[0] || offsets[1] - offsets[0] != elements || offsets[1] > stream.Length - 8 - (long)headerLength) throw new InvalidDataException("Invalid tensor offsets: " + property.Name);
                    // With an index, every header tensor must be assigned to this very shard.
                    if (map != null && (!map.TryGetValue(property.Name, out var owner) || owner != name)) throw new InvalidDataException("Shard index disagrees with header: " + property.Name);
                    tensors.Add(new ExternalTensor(name, property.Name, dtype, shape, elements)); intervals.Add((offsets[0], offsets[1]));
                }
                // Sorted spans must tile the payload from 0 with no gap or overlap. For example,
                // (0,8),(8,20) passes but (0,8),(10,20) throws. Zero-length spans such as (8,8)
                // are allowed.
                long next = 0; foreach (var interval in intervals.OrderBy(i => i.Start).ThenBy(i => i.End)) { if (interval.Start != next) throw new InvalidDataException("Overlapping or missing tensor data."); next = interval.End; }
                // The last span must end exactly at the end of the file, so no trailing bytes are
                // left unindexed.
                if (next != stream.Length - 8 - (long)headerLength) throw new InvalidDataException("Unindexed Safetensors payload.");
                // For shards the stored hash covers only the header bytes and is flagged as such.
                // Full-content hashes come from FullHashes.
                files.Add(Stamp(name, shard, Convert.ToHexString(SHA256.HashData(bytes)), true));
            }
        }
        // Each tensor in a header was checked against the index, so equal counts with unique names
        // mean the index names no tensor that the headers lack.
        if (tensors.Count == 0 || tensors.Select(t => t.Name).Distinct().Count() != tensors.Count || (map != null && map.Count != tensors.Count)) throw new InvalidDataException("Missing or duplicate tensors.");
        // A missing model_type becomes "", which is then flagged as an unsupported architecture.
        var architecture = configuration.TryGetProperty("model_type", out var type) ? type.GetString() ?? "" : "";
        var limits = new List<string>();
        if (architecture != "llama" && architecture != "qwen2") limits.Add("architecture");
        if (configuration.TryGetProperty("quantization_config", out _) || tensors.Any(t => t.Dtype != "F32" && t.Dtype != "F16" && t.Dtype != "BF16")) limits.Add("quantization_or_dtype");
        if (configuration.TryGetProperty("auto_map", out _) || tokenizerConfiguration.TryGetProperty("auto_map", out _)) limits.Add("custom_code");
        if (configuration.TryGetProperty("vision_config", out _) || configuration.TryGetProperty("text_config", out _)) limits.Add("multimodal");
        // Any value other than literal false, including true or null, is flagged.
        if (configuration.TryGetProperty("use_sliding_window", out var sliding) && sliding.ValueKind != JsonValueKind.False) limits.Add("cache_layout");
        // Each of these keys must be a positive 32-bit integer, otherwise it is reported as
        // "config:<key>".
        foreach (var key in new[] { "hidden_size", "intermediate_size", "num_hidden_layers", "num_attention_heads", "num_key_value_heads", "vocab_size", "max_position_embeddings" })
        if (!configuration.TryGetProperty(key, out var p) || !p.TryGetInt32(out var value) || value <= 0) limits.Add("config:" + key);
        // Runs only when nothing else is flagged, so every config value ValidateArchitecture reads
        // is already known to be a positive int.
        if (limits.Count == 0) ValidateArchitecture(configuration, architecture, tensors, limits);
        // A chat template counts if the .jinja file exists or tokenizer_config.json holds a
        // non-blank string template.
        var hasChatTemplate = System.IO.File.Exists(template) || tokenizerConfiguration.TryGetProperty("chat_template", out var t) && t.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(t.GetString());
        return new ExternalModelLink
        {
            Name = ExternalModelName.Suggest(folder, configuration), Folder = folder, Architecture = architecture, Configuration = configuration,
            Files = files.OrderBy(f => f.Name, StringComparer.Ordinal).ToArray(), Tensors = tensors.ToArray(), Limitations = limits.Distinct().ToArray(), HasChatTemplate = hasChatTemplate
        };

        // Reads, parses and stamps one metadata file. A missing optional file returns a default
        // element whose ValueKind is Undefined.
        JsonElement File(string name, bool required = false)
        {
            var path = Path.Combine(folder, name); if (!System.IO.File.Exists(path)) { if (required) throw new InvalidDataException("Missing file: " + name); return new JsonElement(); }
            cancellationToken.ThrowIfCancellationRequested();
            // The parsed JSON and the recorded hash come from the same byte buffer.
            using (var stream = Open(path)) { if (stream.Length > MaxJson) throw new InvalidDataException("Metadata exceeds 4 MiB: " + name); var bytes = new byte[checked((int)stream.Length)]; stream.ReadExactly(bytes); var parsed = Json(bytes); files.Add(Stamp(name, path, Convert.ToHexString(SHA256.HashData(bytes)), false)); return parsed; }
        }
    }
    /// <summary>
    /// Runs a complete fresh Inspect and compares fingerprints. An inspection failure throws rather
    /// than returning false.
    /// </summary>
    public static bool Matches(ExternalModelLink link, CancellationToken ct = default) { return Inspect(link.Folder, ct).Fingerprint == link.Fingerprint; }
    /// <summary>
    /// Builds the full tensor name-to-shape table for the llama/qwen2 layout. Each missing or
    /// mis-shaped tensor adds a "tensor:" limitation.
    /// </summary>
    private static void ValidateArchitecture(JsonElement config, string architecture, List<ExternalTensor> tensors, List<string> limits)
    {
        int Geti(string key) { return config.GetProperty(key).GetInt32(); }
        bool Getb(string key) { return config.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.True; }
        var hidden = Geti("hidden_size"); var heads = Geti("num_attention_heads"); var kv = Geti("num_key_value_heads"); var layers = Geti("num_hidden_layers"); var inter = Geti("intermediate_size");
        // For example, hidden 4096, heads 32 and kv 8 give a head dimension of 128, and they pass
        // because 4096 % 32 and 32 % 8 are both 0. Mismatches stop all further checks.
        if (hidden % heads != 0 || heads % kv != 0 || layers > 4096 || (config.TryGetProperty("head_dim", out var d) && d.GetInt32() != hidden / heads)) { limits.Add("attention_dimensions"); return; }
        // Output width of k_proj and v_proj. In the example above it is 128 × 8 = 1024.
        var kvOut = (long)(hidden / heads) * kv;
        var map = tensors.ToDictionary(t => t.Name, t => t);
        var expected = new Dictionary<string, long[]> { {"model.embed_tokens.weight", new long[]{Geti("vocab_size"),hidden}}, {"model.norm.weight", new long[]{hidden}} };
        // lm_head is expected unless the embeddings are tied. If it is present anyway, its shape
        // is still checked.
        if (!Getb("tie_word_embeddings") || map.ContainsKey("lm_head.weight")) expected["lm_head.weight"] = new long[]{Geti("vocab_size"),hidden};
        for (int l = 0; l < layers; l++)
        {
            string p = "model.layers." + l + ".";
            expected[p + "input_layernorm.weight"] = new long[]{hidden}; expected[p + "post_attention_layernorm.weight"] = new long[]{hidden};
            // The q, k and v biases are required for qwen2 or when attention_bias is set. o_proj
            // gets a bias only from attention_bias, and the MLP projections only from mlp_bias.
            foreach (var item in new[] { new { N = "self_attn.q_proj", O = (long)hidden, I = (long)hidden, B = Getb("attention_bias") || architecture == "qwen2" }, new { N = "self_attn.k_proj", O = kvOut, I = (long)hidden, B = Getb("attention_bias") || architecture == "qwen2" }, new { N = "self_attn.v_proj", O = kvOut, I = (long)hidden, B = Getb("attention_bias") || architecture == "qwen2" }, new { N = "self_attn.o_proj", O = (long)hidden, I = (long)hidden, B = Getb("attention_bias") }, new { N = "mlp.gate_proj", O = (long)inter, I = (long)hidden, B = Getb("mlp_bias") }, new { N = "mlp.up_proj", O = (long)inter, I = (long)hidden, B = Getb("mlp_bias") }, new { N = "mlp.down_proj", O = (long)hidden, I = (long)inter, B = Getb("mlp_bias") } })
            {
                // Weights are shaped [out, in], and biases are shaped [out].
                expected[p + item.N + ".weight"] = new long[] { item.O, item.I }; if (item.B) expected[p + item.N + ".bias"] = new long[] { item.O };
            }
        }
        foreach (var pair in expected) { ExternalTensor t; if (!map.TryGetValue(pair.Key, out t) || !t.Shape.SequenceEqual(pair.Value)) limits.Add("tensor:" + pair.Key); }
        // Unexpected tensors are rejected too.
        if (tensors.Any(k => !expected.ContainsKey(k.Name))) limits.Add("unexpected_tensors");
    }
    /// <summary>
    /// Hashes each recorded file in full. The folder is inspected both before and after hashing, so
    /// a change at either point throws instead of returning mixed hashes.
    /// </summary>
    public static Dictionary<string, string> FullHashes(ExternalModelLink link, CancellationToken ct = default)
    {
        if (!Matches(link, ct)) throw new InvalidDataException("Source changed; review it again.");
        var result = new Dictionary<string, string>();
        // Opens each file through the link's folder and stored name rather than its resolved path.
        foreach (var file in link.Files) using (var stream = Open(Path.Combine(link.Folder, file.Name))) result[file.Name] = Hash(stream, ct);
        if (!Matches(link, ct)) throw new InvalidDataException("Source changed during checksum verification.");
        return result;
    }
    /// <summary>
    /// FileShare.Read lets other readers open the file but blocks writers while the stream stays
    /// open.
    /// </summary>
    private static FileStream Open(string path) { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
    /// <summary>
    /// Hashes from the stream's current position in 1 MiB chunks, checking for cancellation after
    /// each read, and returns uppercase hex.
    /// </summary>
    private static string Hash(Stream stream, CancellationToken ct)
    {
        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            var buffer = new byte[1 << 20]; int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) { ct.ThrowIfCancellationRequested(); hash.AppendData(buffer, 0, n); }
            return Convert.ToHexString(hash.GetHashAndReset());
        }
    }
    /// <summary>
    /// Walks the path one component at a time from its root. Whenever a component is a link, it is
    /// replaced by its final target, so later components are joined onto that target.
    /// </summary>
    private static ExternalFile Stamp(string name, string path, string hash, bool header)
    {
        var info = new FileInfo(path); var current = Path.GetPathRoot(info.FullName);
        foreach (var part in info.FullName.Substring(current.Length).Split(Path.DirectorySeparatorChar)) {
            current = Path.Combine(current, part); FileSystemInfo item = Directory.Exists(current) ? (FileSystemInfo)new DirectoryInfo(current) : new FileInfo(current);
            // Linked files and parent links are part of the reviewed supply chain.
            if (item.LinkTarget != null) current = item.ResolveLinkTarget(true)?.FullName ?? throw new InvalidDataException("Unresolved file link.");
        }
        var resolved = new FileInfo(current);
        // The target reached after resolving links must exist as a file. Its length and write time
        // are recorded alongside the hash.
        if (!resolved.Exists) throw new FileNotFoundException("Linked model file is unavailable.", current);
        return new ExternalFile(name, current, resolved.Length, resolved.LastWriteTimeUtc.Ticks, hash, header);
    }
    /// <summary>
    /// Limits nesting to 64 levels and requires an object root. The root is cloned so that it stays
    /// usable after the document is disposed.
    /// </summary>
    private static JsonElement Json(byte[] bytes) { using (var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 })) { NoDuplicates(document.RootElement); var element = document.RootElement; if (element.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Expected JSON object."); return element.Clone(); } }
    /// <summary>
    /// Walks objects and arrays recursively and throws on the first object that repeats a key name,
    /// at any depth.
    /// </summary>
    private static void NoDuplicates(JsonElement element) { if (element.ValueKind == JsonValueKind.Object) { var seen = new HashSet<string>(); foreach (var p in element.EnumerateObject()) { if (!seen.Add(p.Name)) throw new InvalidDataException("Duplicate JSON key: " + p.Name); NoDuplicates(p.Value); } } else if (element.ValueKind == JsonValueKind.Array) foreach (var p in element.EnumerateArray()) NoDuplicates(p); }
}
