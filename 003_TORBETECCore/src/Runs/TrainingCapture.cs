/*
 * Defines the capture plan attached to a run, checks it against the run's model and optimizer
 * limits, and ties a reviewed plan to one exact launch. TrainingCaptureReview snapshots the
 * configuration and the launch payload built by Wire, then hashes both together. A later launch
 * must rebuild the same hash through Matches, and Consume lets only one matching launch through.
 * After training, VerifyRecording checks the written recording against the plan and the run field
 * by field.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using TORBETEC.Core.Json;
using System.Text.RegularExpressions;
using System.IO;

namespace TORBETEC.Core.Runs;
public sealed record TrainingCaptureConfig
{
    public int Step { get; init; } = 1;
    public int[] Positions { get; init; } = new[] { 0, 1, 2, 3 };
    public int[] Rows { get; init; } = new[] { 0, 1, 2, 3 };
    public int[] Components { get; init; } = new[] { 0, 1, 2, 3 };
    public string Device { get; init; } = "";
    public int TopK { get; init; } = 8;
    public string? DatasetSha256 { get; init; }
    public string? TokenizerSha256 { get; init; }
    public string? RuntimeSha256 { get; init; }

    /// <summary>
    /// Accepts only 64 lowercase hex characters, so an uppercase digest is rejected.
    /// </summary>
    public static bool IsHash(string? value) =>
        value is not null && value.Length == 64 &&
        value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// A plan counts as pinned only when all three digests are present and well formed; Problems
    /// tolerates null digests, but the review constructor and VerifyRecording require this.
    /// </summary>
    public bool IsPinned =>
        IsHash(DatasetSha256) && IsHash(TokenizerSha256) && IsHash(RuntimeSha256);
    /// <summary>
    /// Compares the selected indices in order, so the same indices listed in another order count as
    /// a different selection; the digests are not compared.
    /// </summary>
    public bool SameSelection(TrainingCaptureConfig other) =>
        Step == other.Step && Device == other.Device && TopK == other.TopK &&
        Positions.SequenceEqual(other.Positions) && Rows.SequenceEqual(other.Rows) &&
        Components.SequenceEqual(other.Components);
    /// <summary>
    /// Collects every failed rule instead of stopping at the first; an empty list means the plan
    /// fits the run.
    /// </summary>
    public IReadOnlyList<string> Problems(RunConfig run)
    {
        var problems = new List<string>();
        if (run.Kind != RunKind.Pretrain || run.InitFromCheckpoint is not null)
            problems.Add("Capture requires a fresh own-model pretraining run.");
        // Format "N" is 32 hex digits with no hyphens, so a run id in any other shape is reported.
        if (!Guid.TryParseExact(run.RunId, "N", out _))
            problems.Add("Capture requires a fresh application run identity.");
        if (run.Optimizer.Precision != Precision.Float32 || run.Optimizer.UseTorchCompile)
            problems.Add("Capture requires Float32 without torch.compile.");
        if (new[] { run.Optimizer.LearningRate, run.Optimizer.MinLearningRate,
                run.Optimizer.WeightDecay, run.Optimizer.Beta1, run.Optimizer.Beta2,
                run.Optimizer.GradClip, run.Model.Dropout }
            .Any(v => !double.IsFinite(v)))
            problems.Add("Capture numeric fields must be finite.");
        // Steps are 1-based: with MaxSteps 1000, steps 1 through 1000 pass.
        if (Step is < 1 || Step > run.Optimizer.MaxSteps)
            problems.Add("Capture step must lie within the planned run.");
        if (run.Model.ParameterCount > 2_000_000 || run.Model.BlockSize > 64 ||
            run.Model.VocabSize > 8192)
            problems.Add("Capture limits: 2M parameters, context 64, vocabulary 8192.");
        if (run.Optimizer.MicroBatchSize > 4 ||
            run.GradientAccumulationSteps > 16)
            problems.Add("Capture limits: microbatch 4, accumulation 16.");
        // Only "cpu" or "cuda:0" through "cuda:15" match, so the empty default always produces
        // this problem.
        if (!Regex.IsMatch(Device, "\\A(cpu|cuda:([0-9]|1[0-5]))\\z"))
            problems.Add("Choose the actual training device explicitly.");
        // Positions (at most 64) must fall inside the context, rows (at most 16) inside the
        // vocabulary, and components (at most 8) inside the embedding width.
        Check(Positions, 64, run.Model.BlockSize, "positions");
        Check(Rows, 16, run.Model.VocabSize, "vocabulary rows");
        Check(Components, 8, run.Model.NEmbd, "components");
        if (TopK < 1 || TopK > Math.Min(32, run.Model.VocabSize))
            problems.Add("Candidate count is outside the capture limits.");
        foreach (var hash in new[] { DatasetSha256, TokenizerSha256, RuntimeSha256 })
            if (hash is not null && !IsHash(hash))
                problems.Add("Invalid capture review identity.");
        return problems;

        // Adds to the enclosing list and rejects null, empty, oversized, duplicated or
        // out-of-range index arrays.
        void Check(int[]? values, int count, int limit, string label)
        {
            if (values is null || values.Length is < 1 || values.Length > count ||
                values.Distinct().Count() != values.Length ||
                values.Any(i => i < 0 || i >= limit))
                problems.Add($"Invalid capture {label}.");
        }
    }

    /// <summary>
    /// Turns text such as "0, 3,7" into [0, 3, 7]; NumberStyles.None refuses signs, so "-1" fails,
    /// and an empty entry as in "1,,2" or wholly empty text fails too.
    /// </summary>
    public static int[] ParseIndices(string text)
    {
        var parts = text.Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length > 64 ||
            parts.Any(p => !int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
            throw new ArgumentException("Enter comma-separated non-negative integer indices.");
        return parts.Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
    }
}

/// <summary>
/// Binds one reviewed capture plan to exact launch arguments and lets it be spent once.
/// </summary>
public sealed class TrainingCaptureReview
{
    /// <summary>
    /// Stays 0 until Consume succeeds, then 1.
    /// </summary>
    private int _used;
    private readonly JsonElement _config;
    public JsonElement Payload { get; }
    public string Hash { get; }
    /// <summary>
    /// Deserializes a new RunConfig from the snapshot on each access, so changes to a returned
    /// instance do not alter the reviewed plan.
    /// </summary>
    public RunConfig Config => JsonSerializer.Deserialize<RunConfig>(_config, TorbetecJson.Wire)!;
    public TrainingCaptureReview(RunConfig config, string dataset,
        string tokenizer, string output)
    {
        var capture = config.TrainingCapture;
        if (capture is null || !capture.IsPinned || !config.Validate().IsValid)
            throw new ArgumentException("A capture review requires a valid pinned plan.");
        _config = JsonSerializer.SerializeToElement(config, TorbetecJson.Wire);
        Payload = Wire(config, dataset, tokenizer, output);
        // The digest covers both configuration and payload, so changing the run settings or any of
        // the three directories yields a different hash.
        Hash = Digest(JsonSerializer.SerializeToElement(
            new { configuration = _config, payload = Payload }));
    }
    public bool Matches(RunConfig config, string dataset,
        string tokenizer, string output)
    {
        var command = Wire(config, dataset, tokenizer, output);
        var hash = Digest(JsonSerializer.SerializeToElement(
            new { configuration = JsonSerializer.SerializeToElement(config, TorbetecJson.Wire), payload = command }));
        return Hash == hash;
    }
    /// <summary>
    /// Matches is checked first, so a mismatched call never spends the review; the compare-exchange
    /// lets exactly one matching call return true, even under concurrent calls.
    /// </summary>
    public bool Consume(RunConfig config, string dataset,
        string tokenizer, string output)
        => Matches(config, dataset, tokenizer, output)
            && Interlocked.CompareExchange(ref _used, 1, 0) == 0;
    private static string Digest(JsonElement value) =>
        Convert.ToHexStringLower(
            SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    /// <summary>
    /// The kind is written as "pretrain" whatever config.Kind holds; the constructor and Matches
    /// pass no resume value, so their payloads carry the default.
    /// </summary>
    public static JsonElement Wire(RunConfig config, string dataset,
        string tokenizer, string output, string resume = "") =>
        JsonSerializer.SerializeToElement(new {
            run_id = config.RunId, name = config.Name, kind = "pretrain",
            model = config.Model, optimizer = config.Optimizer,
            dataset_dir = dataset, tokenizer_dir = tokenizer, output_dir = output,
            resume_from = resume, training_capture = config.TrainingCapture
        }, TorbetecJson.Wire);
    /// <summary>
    /// Step 1200 under output "out" gives out/training-recordings/step-00001200.json, with the step
    /// padded to eight digits.
    /// </summary>
    public static string ExpectedFile(string output, int step) =>
        Path.Combine(output, "training-recordings", $"step-{step:D8}.json");
    /// <summary>
    /// Throws InvalidDataException with a single code for any mismatch; a missing property or a
    /// value of the wrong JSON kind instead surfaces as the exception thrown by the JsonElement
    /// accessor.
    /// </summary>
    public static void VerifyRecording(JsonElement document,
        RunConfig run)
    {
        var plan = run.TrainingCapture
            ?? throw new InvalidDataException("No recording was planned.");
        var source = document.GetProperty("source");
        // Tokens, components and rows are compared as ordered sequences, so the recording must
        // list them in the plan's order.
        if (!plan.IsPinned ||
            document.GetProperty("step").GetInt32() != plan.Step ||
            document.GetProperty("status").GetString() != "complete" ||
            source.GetProperty("capture").GetString() != "training_forward" ||
            source.GetProperty("run_id").GetString() != run.RunId ||
            source.GetProperty("dataset").GetString() != plan.DatasetSha256 ||
            source.GetProperty("tokenizer").GetString() != plan.TokenizerSha256 ||
            source.GetProperty("reviewed_runtime_sha256").GetString()
                != plan.RuntimeSha256 ||
            source.GetProperty("device").GetString() != plan.Device ||
            source.GetProperty("training_seed").GetInt32() != run.Optimizer.Seed ||
            JsonSerializer.Deserialize<Models.ModelConfig>(
                source.GetProperty("architecture"), TorbetecJson.Wire) != run.Model ||
            !document.GetProperty("tokens").EnumerateArray().Select(t =>
                t.GetProperty("position").GetInt32()).SequenceEqual(plan.Positions) ||
            !document.GetProperty("weights").GetProperty("components")
                .EnumerateArray().Select(c => c.GetInt32()).SequenceEqual(plan.Components) ||
            !document.GetProperty("weights").GetProperty("rows")
                .EnumerateArray().Select(r => r.GetProperty("token_id").GetInt32())
                .SequenceEqual(plan.Rows))
            throw new InvalidDataException("TRAINING_CAPTURE_IDENTITY_MISMATCH");
    }
}
