/*
 * Validates and rewrites replay files held as JSON. An envelope carries the format tag, version 1,
 * a "recording" whose "data" is a version-2 payload, optional "views" of the same recording at
 * other heads, and optional "lab_reads". Parse checks a full envelope throughout; it packs a bare
 * or wrapped recording into a fresh envelope with no views. RememberView and SelectHead rebuild an
 * envelope so that the chosen head sits in recording.data and the others sit in views.
 * BrainReplayLabs.Remember stores exploration reads tied to the selected recording id.
 */
using System.Text.Json;

namespace TORBETEC.Core.Trace;

/// <summary>Reads, checks and rewrites replay files.</summary>
public static class BrainReplayFile
{
    /// <summary>Hard input limit.</summary>
    public const int MaxBytes = 64 * 1024 * 1024;
    /// <summary>Format identifier.</summary>
    public const string Format = "mef-brain-replay";

    /// <summary>Converts either a current envelope or raw version-2 Recording.</summary>
    public static JsonElement Parse(string json)
    {
        // The byte-order mark is stripped first, and the size is counted in UTF-8 bytes rather
        // than chars, so a two-byte character such as 'é' counts twice against MaxBytes.
        json = json.TrimStart('\uFEFF');
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes)
            throw new InvalidDataException("REPLAY_TOO_LARGE");
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // JsonDocument keeps repeated property names and GetProperty would silently pick one of
        // them, so the whole tree is rejected up front if any object repeats a name.
        CheckDuplicates(root);
        if (root.TryGetProperty("format", out var formatValue))
        {
            // A property that is missing here raises KeyNotFoundException from GetProperty, and a
            // wrong value kind raises InvalidOperationException from GetInt32. Only failed Require
            // checks become REPLAY_FORMAT.
            Require(formatValue.GetString() == Format && root.GetProperty("version").GetInt32() == 1);
            var recording = root.GetProperty("recording");
            var anchor = recording.GetProperty("data");
            ValidateData(anchor);
            if (root.TryGetProperty("views", out var views))
            {
                Require(views.ValueKind == JsonValueKind.Array && views.GetArrayLength() <= 256);
                foreach (var view in views.EnumerateArray())
                {
                    ValidateData(view);
                    // ValidateData has already guaranteed exactly two runs on both sides, so
                    // indexing lanes 0 and 1 cannot go out of range.
                    Require(Id(view) == Id(anchor));
                    for (var lane = 0; lane < 2; lane++)
                    {
                        var originalRun = anchor.GetProperty("runs")[lane];
                        var viewRun = view.GetProperty("runs")[lane];
                        Require(originalRun.GetProperty("prompt").GetString() == viewRun.GetProperty("prompt").GetString()
                            && originalRun.GetProperty("rounds").GetArrayLength() == viewRun.GetProperty("rounds").GetArrayLength());
                    }
                }
            }
            // Clone is needed because the document is disposed when the using scope ends, and root
            // would be unusable after return.
            BrainReplayLabs.Validate(root);
            return root.Clone();
        }
        // An input without "format" is unwrapped from "recording" if present. If it then has no
        // "data", it is taken as the raw version-2 payload and wrapped as {checkpoint:
        // "Recording", data}. In that case Pack performs the only validation.
        var data = (root.TryGetProperty("recording", out var wrapped) ? wrapped : root);
        if (!data.TryGetProperty("data", out var raw))
            data = JsonSerializer.SerializeToElement(new { checkpoint = "Recording", data });
        else
            ValidateData(raw);
        return Pack(data);
    }

    /// <summary>
    /// Builds a version-1 envelope with an empty views array. Any lab reads or other top-level
    /// members of the source are not carried over.
    /// </summary>
    public static JsonElement Pack(JsonElement recording)
    {
        ValidateData(recording.GetProperty("data"));
        return JsonSerializer.SerializeToElement(new { format = Format, version = 1, recording, views = 
            Array.Empty<JsonElement>() });
    }

    /// <summary>Makes a view of the same recording the selected one; the other views are kept, one per head.</summary>
    public static JsonElement RememberView(JsonElement envelope, JsonElement data)
    {
        // Top-level members such as lab_reads are copied unchanged, and so are the recording's own
        // members apart from "data".
        ValidateData(data);
        var anchor = envelope.GetProperty("recording");
        Require(Id(anchor.GetProperty("data")) == Id(data));
        var replacement = AllViews(envelope).Where(v => Head(v) != Head(data)).Append(data).ToArray();
        var result = envelope.EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value.Clone());
        var baseValues = anchor.EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value.Clone());
        baseValues["data"] = data.Clone();
        result["recording"] = baseValues;
        result["views"] = replacement.Where(v => Head(v) != Head(data)).ToArray();
        return JsonSerializer.SerializeToElement(result);
    }

    /// <summary>Selects one materialized head for replay, adding it if needed.</summary>
    public static JsonElement SelectHead(JsonElement envelope, string recordingId, int head)
    {
        Require(Id(envelope.GetProperty("recording").GetProperty("data")) == recordingId);
        // The anchor comes first in AllViews, so it wins over a view with the same head. A miss
        // yields default(JsonElement), whose kind is Undefined.
        var data = AllViews(envelope).FirstOrDefault(v => Head(v) == head);
        Require(data.ValueKind != JsonValueKind.Undefined);
        return RememberView(envelope, data);
    }

    /// <summary>
    /// A null id becomes empty, which ValidateData rejects through its length rule.
    /// </summary>
    public static string Id(JsonElement data) => data.GetProperty("recording_id").GetString() ?? "";

    /// <summary>Selected head, defaulting to zero for existing version-2 files.</summary>
    public static int Head(JsonElement data) => data.TryGetProperty("head", out var head) ? head.GetInt32() : 0;

    private static IEnumerable<JsonElement> AllViews(JsonElement envelope) => new[] { envelope.GetProperty("recording").GetProperty("data") }
        .Concat(envelope.TryGetProperty("views", out var views) ? views.EnumerateArray().ToArray() : Array.Empty<JsonElement>());

    /// <summary>
    /// Checks only the version-2 payload shape: id length 1 to 128, head 0 to 255, and exactly two
    /// runs, each with a string prompt and a string scene block.
    /// </summary>
    private static void ValidateData(JsonElement data)
    {
        Require(data.GetProperty("version").GetInt32() == 2 && Id(data).Length is > 0 and <= 128
            && Head(data) is >= 0 and <= 255);
        var runs = data.GetProperty("runs");
        Require(runs.ValueKind == JsonValueKind.Array && runs.GetArrayLength() == 2);
        foreach (var run in runs.EnumerateArray())
        {
            Require(run.GetProperty("prompt").ValueKind == JsonValueKind.String);
            var scene = run.GetProperty("scene");
            Require(scene.GetProperty("block").ValueKind == JsonValueKind.String);
            var tokenCount = scene.GetProperty("tokens").GetArrayLength();
            var stateCount = scene.GetProperty("states").GetArrayLength();
            // The product bound is tighter than either range alone. For example, 2,048 tokens × 18
            // states × 8 = 294,912 passes, while 19 states gives 311,296 and fails.
            Require(tokenCount is > 0 and <= 2_048 && stateCount is >= 2 and <= 1_024
                && (long)tokenCount * stateCount * 8 <= 300_000);
            var rounds = run.GetProperty("rounds").GetArrayLength();
            Require(rounds is > 0 and <= 4_096);
        }
    }

    /// <summary>
    /// Recurses through every object and array. The comparison is ordinal, so names differing only
    /// in case count as distinct.
    /// </summary>
    private static void CheckDuplicates(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                Require(names.Add(property.Name));
                CheckDuplicates(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) CheckDuplicates(item);
    }

    private static void Require(bool condition)
    {
        if (!condition) throw new InvalidDataException("REPLAY_FORMAT");
    }
}

/// <summary>Remembers only exploration reads made against the selected Recording and its coordinate.</summary>
public static class BrainReplayLabs
{
    /// <summary>
    /// Once either limit would be exceeded, Remember stops storing reads, and Validate rejects any
    /// file that exceeds them.
    /// </summary>
    public const int MaxReads = 512;
    public const int MaxBytes = 32 * 1024 * 1024;
    /// <summary>
    /// For each supported action, these request keys identify which state a read addressed. All
    /// other request keys are discarded when a read is stored.
    /// </summary>
    private static readonly Dictionary<string, string[]> Fields = new()
    {
        ["brain-generation-kv"] = ["recording_id", "side", "layer", "kv_head", "position"],
        ["brain-generation-heads"] = ["recording_id", "side", "layer", "position"],
        ["brain-generation-finder"] = ["recording_id", "side", "round", "position", "layer_start"],
        ["brain-generation-examples"] = ["anchor_recording", "offset"],
        ["brain-generation-example"] = ["anchor_recording", "recording_id", "side", "round", "position", "layer", "head"],
        ["brain-generation-what-if"] = ["recording_id", "side", "round", "temperature", "top_k", "top_p"],
        ["brain-generation-intervention"] = ["recording_id", "side", "round", "layer", "head"],
    };

    public static bool Supports(string action) => Fields.ContainsKey(action);

    public static JsonElement Remember(JsonElement envelope, string action, JsonElement request, JsonElement response)
    {
        // Unsupported actions return the envelope untouched.
        if (!Fields.TryGetValue(action, out var fields)) return envelope;
        var engineId = BrainReplayFile.Id(envelope.GetProperty("recording").GetProperty("data"));
        // When present, anchor_recording is matched instead of recording_id. A request lacking
        // both keys throws KeyNotFoundException.
        var anchor = request.TryGetProperty("anchor_recording", out var value) ? value : request.GetProperty("recording_id");
        if (anchor.GetString() != engineId) return envelope;   // addressed state is not currently selected
        // Every listed key must exist in the request, or GetProperty throws.
        var selection = fields.ToDictionary(key => key, key => request.GetProperty(key).Clone());
        var selected = JsonSerializer.SerializeToElement(selection);
        // A read of the same selected state replaces the earlier one.
        var labs = envelope.TryGetProperty("lab_reads", out var existing)
            ? existing.EnumerateArray().ToList() : new List<JsonElement>();
        // Two reads are the same when their action matches and every identifying key is
        // deep-equal.
        labs.RemoveAll(read => read.GetProperty("action").GetString() == action &&
            fields.All(key => JsonElement.DeepEquals(read.GetProperty("request").GetProperty(key), selected.GetProperty(key))));
        labs.Add(JsonSerializer.SerializeToElement(new { action, request = selected, response }));
        var result = envelope.EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value.Clone());
        // On overflow, the previous lab_reads copied from the envelope is kept, the new read is
        // lost, and labs_incomplete is set. That flag is then copied forward on later calls.
        if (labs.Count > MaxReads
            || System.Text.Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(labs)) > MaxBytes)
            result["labs_incomplete"] = true;          // the main replay stays intact
        else result["lab_reads"] = labs;
        return JsonSerializer.SerializeToElement(result);
    }

    /// <summary>
    /// Each stored read must name a supported action, carry exactly that action's keys, address the
    /// anchor's recording id, and hold an object response.
    /// </summary>
    public static void Validate(JsonElement envelope)
    {
        if (!envelope.TryGetProperty("lab_reads", out var labs)) return;
        if (labs.ValueKind != JsonValueKind.Array || labs.GetArrayLength() > MaxReads
            || System.Text.Encoding.UTF8.GetByteCount(labs.GetRawText()) > MaxBytes)
            throw new InvalidDataException("REPLAY_LABS_FORMAT");
        var engineId = BrainReplayFile.Id(envelope.GetProperty("recording").GetProperty("data"));
        foreach (var read in labs.EnumerateArray())
        {
            if (!Fields.TryGetValue(read.GetProperty("action").GetString() ?? "", out var fields))
                throw new InvalidDataException("REPLAY_LABS_FORMAT");
            var selection = read.GetProperty("request");
            if (selection.EnumerateObject().Any(p => !fields.Contains(p.Name)) || fields.Any(key => !selection.TryGetProperty(key, out _)))
                throw new InvalidDataException("REPLAY_LABS_FORMAT");
            var anchor = selection.TryGetProperty("anchor_recording", out var value) ? value : selection.GetProperty("recording_id");
            if (anchor.GetString() != engineId || read.GetProperty("response").ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("REPLAY_LABS_FORMAT");
        }
    }
}
