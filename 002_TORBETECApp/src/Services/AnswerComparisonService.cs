/*
 * Runs one prompt through two chosen models, one after the other, and gathers both answers with
 * their timings and runtime details into one comparison document. ListModelsAsync builds the
 * choices from library checkpoints that can sample and from external links with a supported
 * architecture. RunAsync validates the request and holds an engine sequence reservation. It
 * unloads everything, then runs side A and side B through RunOneAsync, unloading again after each
 * side so at most one model is loaded at a time. Each path checks the model files against the
 * reviewed fingerprint before loading and checks them again afterwards. Once the request passes
 * validation, failures and cancellations during the run become result entries rather than
 * exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using TORBETEC.Core;
using TORBETEC.Core.Chat;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Json;
using TORBETEC.Core.Models;
using TORBETEC.Core.Runs;
using TORBETEC.Core.Sampling;
using TORBETEC.Engine.Client;
using TORBETEC.Engine.Client.Protocol;

namespace TORBETEC.App.Services;

/// <summary>
/// Loads and generates two completely reviewed model snapshots sequentially.
/// Only one inference owner is ever resident.
/// </summary>
public sealed class AnswerComparisonService
{
    /// <summary>
    /// Set once by the constructor; paths only feeds the external link store, library supplies the
    /// checkpoints, and the other services load, generate, unload and report engine events.
    /// </summary>
    private AppPaths paths;
    private EngineService engine;
    private SampleService sampling;
    private ChatService chat;
    private ExternalModelService external;
    private LibraryService library;

    /// <summary>
    /// Creates answer comparison service.
    /// </summary>
    /// <param name="paths">Filesystem location used for this operation.</param>
    /// <param name="engine">Parameter received or produced by the operation.</param>
    /// <param name="sampling">Parameter received or produced by the operation.</param>
    /// <param name="chat">Parameter received or produced by the operation.</param>
    /// <param name="external">Parameter received or produced by the operation.</param>
    /// <param name="library">Parameter received or produced by the operation.</param>
    public AnswerComparisonService(
        AppPaths paths,
        EngineService engine,
        SampleService sampling,
        ChatService chat,
        ExternalModelService external,
        LibraryService library)
    {
        this.paths = paths;
        this.engine = engine;
        this.sampling = sampling;
        this.chat = chat;
        this.external = external;
        this.library = library;
    }

    /// <summary>
    /// Performs list models.
    /// </summary>
    /// <param name="ct">Cancellation token for abandoning this operation.</param>
    /// <returns>The asynchronous operation result.</returns>
    public async Task<IReadOnlyList<AnswerComparisonChoice>> ListModelsAsync(CancellationToken ct = default)
    {
        // Refreshes the library and keeps only entries that can sample; imported entries are
        // tagged "torbetec_import" and the rest "checkpoint".
        var checkpoints = (await library.RefreshAsync(ct)).Entries
            .Where(model => model.CanSample)
            .ToArray();
        var store = new ExternalLinkStore(paths);
        var externals = store.List().Where(model => model.SupportedArchitecture).ToArray();
        // Checkpoints and external links are merged into one list and sorted by name, ignoring
        // case, so the two kinds interleave rather than forming separate groups.
        return checkpoints.Select(model => new AnswerComparisonChoice(
                model.ToCheckpoint(),
                null,
                model.IsImported ? "torbetec_import" : "checkpoint"))
            .Concat(externals.Select(model => new AnswerComparisonChoice(
                null,
                model,
                "external_link")))
            .OrderBy(model => model.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Performs run.
    /// </summary>
    /// <param name="first">Parameter received or produced by the operation.</param>
    /// <param name="second">Parameter received or produced by the operation.</param>
    /// <param name="mode">Parameter received or produced by the operation.</param>
    /// <param name="input">Parameter received or produced by the operation.</param>
    /// <param name="systemMessage">Parameter received or produced by the operation.</param>
    /// <param name="options">Parameter received or produced by the operation.</param>
    /// <param name="progress">Parameter received or produced by the operation.</param>
    /// <param name="ct">Cancellation token for abandoning this operation.</param>
    /// <returns>The asynchronous operation result.</returns>
    public async Task<AnswerComparisonDocument> RunAsync(
        ReviewedComparisonModel first,
        ReviewedComparisonModel second,
        string mode,
        string input,
        string systemMessage,
        SamplingOptions options,
        Action<AnswerComparisonProgress>? progress,
        CancellationToken ct)
    {
        // Both sides must be different choices, compared by Key.
        if (first.Choice.Key == second.Choice.Key)
        {
            throw new ArgumentException(Text("Comparison.Validation.Different"));
        }

        // Only "continuation" and "chat" are accepted; any other mode string is rejected before
        // anything is loaded.
        if (mode is not ("continuation" or "chat"))
        {
            throw new ArgumentException(Text("Comparison.Error.UnknownMode"));
        }

        if (string.IsNullOrWhiteSpace(input))
        {
            throw new ArgumentException(Text("Comparison.Validation.Input"));
        }

        // Chat mode needs both choices to support chat, because the same message list is sent to
        // each side.
        if (mode == "chat" && (!first.Choice.SupportsChat || !second.Choice.SupportsChat))
        {
            throw new InvalidOperationException(Text("Comparison.Validation.Chat"));
        }

        // Every option problem is joined with spaces into a single exception message.
        IReadOnlyList<string> problems = options.Validate();
        if (problems.Count > 0)
        {
            throw new InvalidOperationException(string.Join(" ", problems));
        }

        // Both reviews are checked before the engine is reserved, so a rejected request throws
        // without unloading or touching any loaded model.
        ValidateReview(first);
        ValidateReview(second);
        using IDisposable reservation = engine.ReserveSequence(
            "answer.compare",
            TORBETEC.App.Localisation.LanguageService.Get("Comparison.Reservation"),
            "answer-comparison");
        // The reservation is a using declaration, so it is held until RunAsync returns and covers
        // every load, generation and release below.
        var compared = new List<AnswerComparisonResult>(2);
        string status = "completed";
        try
        {
            // The initial release uses CancellationToken.None so a cancelled request cannot leave
            // an earlier model half unloaded. If it fails, nothing runs and the document holds a
            // single side A failure with status "failed".
            await ReleaseAllAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            compared.Add(Failure(
                "A",
                first,
                Text("Comparison.Error.PreviousRelease", ex.Message),
                false));
            return Document("failed", compared, mode, input, systemMessage, options);
        }

        // Sides run in a fixed order, A then B, each followed by its own release.
        foreach (var item in new[] { ("A", first), ("B", second) })
        {
            // Checked before each side starts. For example, if side A completes and the token is
            // cancelled during its release, side B is skipped and the document is "partial" with
            // only A.
            if (ct.IsCancellationRequested)
            {
                status = "partial";
                break;
            }

            ReviewedComparisonModel reviewed = item.Item2;
            bool stopAfterThisSide = false;
            try
            {
                AnswerComparisonResult result = await RunOneAsync(
                    item.Item1,
                    reviewed,
                    mode,
                    input,
                    systemMessage,
                    options,
                    progress,
                    ct);
                compared.Add(result);
                // A cancelled generation that still returned text is kept as a partial result, and
                // side B is not started.
                if (result.Partial)
                {
                    status = "partial";
                    stopAfterThisSide = true;
                }
            }
            catch (OperationCanceledException)
            {
                // This catch comes before the general one so cancellation, including
                // TaskCanceledException from a cancelled engine job, is recorded as a partial
                // failure rather than an error.
                compared.Add(Failure(
                    item.Item1,
                    reviewed,
                    Text("Comparison.Error.CancelledWithoutAnswer"),
                    true));
                status = "partial";
                stopAfterThisSide = true;
            }
            catch (Exception ex)
            {
                compared.Add(Failure(item.Item1, reviewed, ex.Message, false));
                status = "failed";
                stopAfterThisSide = true;
            }

            try
            {
                // Release runs after every side, including after failures, and ignores the request
                // token so the model is unloaded even when the user cancelled.
                await ReleaseAllAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                string releaseProblem = Text("Comparison.Error.Release", ex.Message);
                // A release error is appended to this side's existing result. For example,
                // generation error "X" and release error "Y" become "X Y", and a successful result
                // with no error gets just "Y". Either way the status becomes "failed".
                int index = compared.FindLastIndex(result => result.Side == item.Item1);
                if (index >= 0)
                {
                    string combined = string.Join(" ", new[] { compared[index].Error, releaseProblem }
                        .Where(value => !string.IsNullOrWhiteSpace(value)));
                    compared[index] = compared[index] with { Error = combined };
                }
                else
                {
                    // If this side has no result yet, the release problem becomes its own failure
                    // entry.
                    compared.Add(Failure(item.Item1, reviewed, releaseProblem, false));
                }

                status = "failed";
                stopAfterThisSide = true;
            }

            if (stopAfterThisSide)
            {
                break;
            }
        }

        // Status stays "completed" only when neither side stopped the loop.
        return Document(status, compared, mode, input, systemMessage, options);
    }

    private static void ValidateReview(ReviewedComparisonModel reviewed)
    {
        // A blank fingerprint means the model was never reviewed, so it cannot be compared.
        if (string.IsNullOrWhiteSpace(reviewed.Fingerprint))
        {
            throw new InvalidOperationException(Text("Comparison.Validation.Review"));
        }

        // External links also need a load plan reviewed against this same link id and fingerprint;
        // checkpoints skip this check.
        if (reviewed.Choice.External is { } source &&
            (reviewed.ExternalPlan is not { } plan ||
             plan.SourceId != source.Id ||
             plan.SourceFingerprint != source.Fingerprint))
        {
            throw new InvalidOperationException(Text("Comparison.Error.ReviewExternal"));
        }
    }

    private async Task<AnswerComparisonResult> RunOneAsync(
        string side,
        ReviewedComparisonModel reviewed,
        string mode,
        string input,
        string systemMessage,
        SamplingOptions options,
        Action<AnswerComparisonProgress>? progress,
        CancellationToken ct)
    {
        // A choice with an External link takes the external path; otherwise Checkpoint is assumed
        // to be set and is dereferenced without a null check.
        if (reviewed.Choice.External is { } source)
        {
            return await RunExternalAsync(
                side,
                reviewed,
                source,
                mode,
                input,
                systemMessage,
                options,
                progress,
                ct);
        }

        return await RunCheckpointAsync(
            side,
            reviewed,
            reviewed.Choice.Checkpoint!,
            mode,
            input,
            systemMessage,
            options,
            progress,
            ct);
    }

    private async Task<AnswerComparisonResult> RunExternalAsync(
        string side,
        ReviewedComparisonModel reviewed,
        ExternalModelLink source,
        string mode,
        string input,
        string systemMessage,
        SamplingOptions options,
        Action<AnswerComparisonProgress>? progress,
        CancellationToken ct)
    {
        // The file match runs on the thread pool. Both it and the link's stored fingerprint must
        // agree with the reviewed fingerprint, or the side fails before loading.
        bool quick = await Task.Run(
            () => ExternalModelInspector.Matches(source, ct),
            ct);
        if (!quick || source.Fingerprint != reviewed.Fingerprint)
        {
            throw new InvalidDataException(Text("Comparison.Error.ExternalChanged"));
        }

        progress?.Invoke(new AnswerComparisonProgress(
            side,
            "loading",
            source.Name));
        var totalLoad = Stopwatch.StartNew();
        // Loads with the reviewed plan and acknowledgement. Each load progress payload reports its
        // "file" property as detail, or "" when that property is missing or null.
        JsonElement load = await external.LoadAsync(
            source,
            reviewed.ExternalPlan,
            reviewed.AcknowledgeUnknown,
            value =>
            {
                progress?.Invoke(new AnswerComparisonProgress(
                    side,
                    "loading",
                    value.TryGetProperty("file", out JsonElement file)
                        ? file.GetString() ?? ""
                        : ""));
            },
            ct,
            "answer-comparison");
        totalLoad.Stop();
        // Chat mode sends this message list and no text; continuation mode sends the raw input and
        // a null list.
        List<ChatTurn>? messages = mode == "chat"
            ? Messages(systemMessage, input)
            : null;
        progress?.Invoke(new AnswerComparisonProgress(
            side,
            "generating",
            source.Name));
        // The generation progress callback ignores its payload and just repeats the model name.
        JsonElement result = await external.GenerateAsync(
            source,
            mode == "continuation" ? input : null,
            messages,
            options,
            _ => progress?.Invoke(new AnswerComparisonProgress(
                side,
                "generating",
                source.Name)),
            ct,
            12,
            "answer-comparison");
        bool quickAfter;
        try
        {
            // The check is repeated after generation without the request token. IO, access or JSON
            // errors count as a change rather than discarding an answer that was already produced.
            quickAfter = await Task.Run(
                () => ExternalModelInspector.Matches(source, CancellationToken.None),
                CancellationToken.None);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or JsonException)
        {
            quickAfter = false;
        }
        // "model", "text", "stop_reason", the token counts and the listed model fields are read
        // with GetProperty, so a missing one throws and RunAsync records that side as failed.
        JsonElement model = result.GetProperty("model");
        // Prefers the options the backend reports it actually used; falls back to the requested
        // options when they are absent or deserialize to null.
        SamplingOptions effective = result.TryGetProperty("options", out JsonElement rawOptions)
            ? JsonSerializer.Deserialize<SamplingOptions>(rawOptions, TorbetecJson.Wire) ?? options
            : options;
        // The template is kept only when it is a JSON string; a null or object value becomes "".
        string template = result.TryGetProperty("chat_template", out JsonElement rawTemplate) &&
                          rawTemplate.ValueKind == JsonValueKind.String
            ? rawTemplate.GetString() ?? ""
            : "";
        // Falls back to the raw input when the backend returns no rendered prompt.
        string rendered = result.TryGetProperty("rendered_prompt", out JsonElement rawPrompt)
            ? rawPrompt.GetString() ?? input
            : input;
        // A "cancelled" stop reason marks the answer partial. LoadSeconds prefers the backend's
        // own figure over the local stopwatch, which also counts time spent in the service call.
        return new AnswerComparisonResult
        {
            Side = side,
            Model = ExternalIdentity(
                source,
                quickAfter ? "quick_check_matched" : "changed_during_run"),
            RenderedInput = rendered,
            Template = template,
            Options = effective,
            Answer = result.GetProperty("text").GetString() ?? "",
            StopReason = result.GetProperty("stop_reason").GetString() ?? "",
            PromptTokens = result.GetProperty("prompt_tokens").GetInt32(),
            GeneratedTokens = result.GetProperty("generated_tokens").GetInt32(),
            Backend = model.GetProperty("backend").GetString() ?? "transformers",
            BackendVersion = model.TryGetProperty("backend_version", out JsonElement backendVersion)
                ? backendVersion.GetString() ?? ""
                : "",
            Device = model.GetProperty("device").GetString() ?? "",
            WeightDtype = model.GetProperty("weight_dtype").GetString() ?? "",
            ComputeDtype = model.GetProperty("compute_dtype").GetString() ?? "",
            CacheDtype = model.GetProperty("cache_dtype").GetString() ?? "",
            ContextLimit = model.GetProperty("context_limit").GetInt32(),
            LoadSeconds = model.TryGetProperty("load_seconds", out JsonElement loadSeconds)
                ? loadSeconds.GetDouble()
                : totalLoad.Elapsed.TotalSeconds,
            GenerationSeconds = result.GetProperty("generation_seconds").GetDouble(),
            Partial = result.GetProperty("stop_reason").GetString() == "cancelled",
            Error = null
        };
    }

    private async Task<AnswerComparisonResult> RunCheckpointAsync(
        string side,
        ReviewedComparisonModel reviewed,
        CheckpointInfo source,
        string mode,
        string input,
        string systemMessage,
        SamplingOptions options,
        Action<AnswerComparisonProgress>? progress,
        CancellationToken ct)
    {
        // The quick fingerprint is taken before loading and kept as the baseline for the after-run
        // check, as well as being compared with the review.
        string before = await Task.Run(
            () => CheckpointQuickFingerprint.Create(source),
            ct);
        if (before != reviewed.Fingerprint)
        {
            throw new InvalidDataException(Text("Comparison.Error.CheckpointChanged"));
        }

        progress?.Invoke(new AnswerComparisonProgress(
            side,
            "loading",
            source.SelectionLabel));
        // Times only the selection and load, not generation.
        var loadWatch = Stopwatch.StartNew();
        // A null selection result is treated as a failed load.
        LoadedModelInfo loaded = await sampling.SelectAsync(
            source,
            ct,
            "answer-comparison")
            ?? throw new InvalidOperationException(Text("Comparison.Error.CheckpointLoad"));
        loadWatch.Stop();

        if (mode == "chat")
        {
            List<ChatTurn> messages = Messages(systemMessage, input);
            progress?.Invoke(new AnswerComparisonProgress(
                side,
                "generating",
                source.SelectionLabel));
            // The chat call gets CancellationToken.None. Cancellation is handled by
            // NativeJobAsync, which asks the engine to cancel the job by its id.
            JsonElement raw = await NativeJobAsync(
                () => chat.SendAsync(
                    source,
                    messages,
                    options,
                    ChatService.DefaultAlternatives,
                    CancellationToken.None,
                    "answer-comparison"),
                ct);
            ChatReply reply = JsonSerializer.Deserialize<ChatReply>(raw, TorbetecJson.Wire)
                              ?? throw new InvalidDataException(Text("Comparison.Error.InvalidChatResult"));
            string after = await CheckCheckpointAfterRunAsync(source, before);
            // The reply template is stored as JSON text using the file serializer settings. The
            // options fall back to the requested ones when the reply reports none.
            return NativeResult(
                side,
                reviewed.Choice,
                source,
                loaded,
                before,
                after,
                reply.Prompt,
                JsonSerializer.Serialize(reply.Template, TorbetecJson.File),
                reply.Options ?? options,
                reply.Reply,
                reply.StopReason,
                reply.PromptTokens,
                reply.GeneratedTokens,
                loadWatch.Elapsed.TotalSeconds,
                reply.Seconds,
                reply.WasCancelled);
        }

        progress?.Invoke(new AnswerComparisonProgress(
            side,
            "generating",
            source.SelectionLabel));
        // Continuation path: the template is left empty, and partial is derived from a "cancelled"
        // stop reason because SampleResult has no cancelled flag.
        JsonElement result = await NativeJobAsync(
            () => sampling.StartGenerateAsync(
                source,
                input,
                options,
                CancellationToken.None,
                12,
                "answer-comparison"),
            ct);
        SampleResult sample = JsonSerializer.Deserialize<SampleResult>(result, TorbetecJson.Wire)
                               ?? throw new InvalidDataException(Text("Comparison.Error.InvalidSampleResult"));
        string afterRun = await CheckCheckpointAfterRunAsync(source, before);
        return NativeResult(
            side,
            reviewed.Choice,
            source,
            loaded,
            before,
            afterRun,
            sample.Prompt,
            "",
            sample.Options ?? options,
            sample.Text,
            sample.StopReason,
            sample.PromptTokens,
            sample.GeneratedTokens,
            loadWatch.Elapsed.TotalSeconds,
            sample.Seconds,
            sample.StopReason == "cancelled");
    }

    /// <summary>
    /// Returns the file check label for the result. Only IO and access errors are treated as a
    /// change; other exceptions propagate to the caller.
    /// </summary>
    private static async Task<string> CheckCheckpointAfterRunAsync(
        CheckpointInfo source,
        string expected)
    {
        try
        {
            string current = await Task.Run(
                () => CheckpointQuickFingerprint.Create(source),
                CancellationToken.None);
            return current == expected ? "quick_check_matched" : "changed_during_run";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "changed_during_run";
        }
    }

    /// <summary>
    /// Starts an engine job through start, which returns the job id, and waits for that job's
    /// terminal event. It returns the result payload, throws on failure, and cancels on a cancelled
    /// event.
    /// </summary>
    private async Task<JsonElement> NativeJobAsync(
        Func<Task<string>> start,
        CancellationToken ct)
    {
        // Continuations run asynchronously so code awaiting the task does not run inline inside
        // the event handler while gate is held.
        var result = new TaskCompletionSource<JsonElement>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        string? id = null;
        var pending = new List<EngineEvent>();
        object gate = new();
        void HandleEvent(EngineEvent value)
        {
            // Events for other jobs are ignored; before the id is known, the handler is only
            // reached through the replay below.
            if (value.JobId != id)
            {
                return;
            }

            // Clone makes the payload independent of the event's JSON document. A completed event
            // without a "result" property settles nothing. Try* calls let the first terminal event
            // win.
            if (value.Method == "job.completed" &&
                value.Params.TryGetProperty("result", out JsonElement payload))
            {
                result.TrySetResult(payload.Clone());
            }
            else if (value.Method == "job.failed")
            {
                // Uses the engine's message when present, otherwise a generic generation error.
                result.TrySetException(new InvalidOperationException(
                    value.Params.TryGetProperty("message", out JsonElement message)
                        ? message.GetString()
                        : Text("Comparison.Error.Generation")));
            }
            else if (value.Method == "job.cancelled")
            {
                result.TrySetCanceled();
            }
        }

        void BufferEvent(object? sender, EngineEvent value)
        {
            lock (gate)
            {
                // Events can arrive before start returns the job id, so they are buffered until it
                // is known.
                if (id is null)
                {
                    pending.Add(value);
                    return;
                }

                HandleEvent(value);
            }
        }

        // Subscribing before start means no event for the new job can be missed.
        engine.EngineEventReceived += BufferEvent;
        try
        {
            string started = await start();
            // Setting the id and replaying the buffer under the same lock stops a live event from
            // being handled in between, so events are processed in order.
            lock (gate)
            {
                id = started;
                foreach (EngineEvent buffered in pending)
                {
                    HandleEvent(buffered);
                }

                pending.Clear();
            }

            using CancellationTokenRegistration registration = ct.Register(async () =>
            {
                // If the cancel request itself fails, its exception becomes the job's result. If
                // the token is already cancelled, Register runs this at once.
                try
                {
                    await engine.CancelJobAsync(id);
                }
                catch (Exception ex)
                {
                    result.TrySetException(ex);
                }
            });
            return await result.Task;
        }
        finally
        {
            // Unsubscribes on every exit, including when start throws.
            engine.EngineEventReceived -= BufferEvent;
        }
    }

    /// <summary>
    /// Both unloads are always attempted, even if the first one throws. Two failures are combined
    /// into an AggregateException; one failure is rethrown as it is.
    /// </summary>
    private async Task ReleaseAllAsync(CancellationToken ct)
    {
        Exception? problem = null;
        try
        {
            await external.UnloadAsync(ct, "answer-comparison");
        }
        catch (Exception ex)
        {
            problem = ex;
        }

        try
        {
            await sampling.UnloadAsync(ct, "answer-comparison");
        }
        catch (Exception ex)
        {
            problem = problem is null ? ex : new AggregateException(problem, ex);
        }

        if (problem is not null)
        {
            throw problem;
        }
    }

    /// <summary>
    /// The system turn is added only when the system message is non-blank. For example, a blank
    /// system message and input "hi" give a single user turn.
    /// </summary>
    private static List<ChatTurn> Messages(string systemMessage, string input)
    {
        var messages = new List<ChatTurn>();
        if (!string.IsNullOrWhiteSpace(systemMessage))
        {
            messages.Add(new ChatTurn { Role = "system", Content = systemMessage });
        }

        messages.Add(new ChatTurn { Role = "user", Content = input });
        return messages;
    }

    /// <summary>
    /// The tokenizer identity is the fingerprint of the link's tokenizer.json file, or "unknown"
    /// when the link lists no such file.
    /// </summary>
    private static AnswerComparisonModel ExternalIdentity(
        ExternalModelLink source,
        string check)
    {
        return new AnswerComparisonModel
        {
            SourceKind = "external_link",
            SourceId = source.Id,
            Name = source.Name,
            SourcePath = source.Folder,
            SourceFingerprint = source.Fingerprint,
            FileCheck = check,
            Architecture = source.ArchitectureLabel,
            TokenizerIdentity = source.Files
                .FirstOrDefault(file => file.Name == "tokenizer.json")?.Fingerprint
                ?? "unknown"
        };
    }

    /// <summary>
    /// fingerprint is the pre-run quick fingerprint, and check records whether it still matched
    /// afterwards.
    /// </summary>
    private static AnswerComparisonResult NativeResult(
        string side,
        AnswerComparisonChoice choice,
        CheckpointInfo source,
        LoadedModelInfo loaded,
        string fingerprint,
        string check,
        string rendered,
        string template,
        SamplingOptions options,
        string answer,
        string stop,
        int promptTokens,
        int generatedTokens,
        double loadSeconds,
        double generationSeconds,
        bool partial)
    {
        // Device falls back from name to type to "unknown". Weight and compute dtype both come
        // from the single loaded dtype, and the context limit is the block size.
        return new AnswerComparisonResult
        {
            Side = side,
            Model = new AnswerComparisonModel
            {
                SourceKind = choice.SourceKind,
                SourceId = CheckpointBrowser.CheckpointKey(source.Directory),
                Name = source.SelectionLabel,
                SourcePath = source.Directory,
                SourceFingerprint = fingerprint,
                FileCheck = check,
                Architecture = "Native GPT",
                TokenizerIdentity = loaded.TokenizerId
            },
            RenderedInput = rendered,
            Template = template,
            Options = options,
            Answer = answer,
            StopReason = stop,
            PromptTokens = promptTokens,
            GeneratedTokens = generatedTokens,
            Backend = "native_gpt",
            Device = loaded.Device?.Name ?? loaded.Device?.Type ?? "unknown",
            WeightDtype = loaded.Dtype,
            ComputeDtype = loaded.Dtype,
            ContextLimit = loaded.BlockSize,
            LoadSeconds = loadSeconds,
            GenerationSeconds = generationSeconds,
            Partial = partial,
            Error = null
        };
    }

    /// <summary>
    /// Builds an identity without any loaded model, so file check is "not_completed" and a
    /// checkpoint's tokenizer identity is its TokenizerDir. Answer, timing and token fields keep
    /// their defaults.
    /// </summary>
    private static AnswerComparisonResult Failure(
        string side,
        ReviewedComparisonModel reviewed,
        string error,
        bool partial)
    {
        AnswerComparisonModel model = reviewed.Choice.External is { } source
            ? ExternalIdentity(source, "not_completed")
            : new AnswerComparisonModel
            {
                SourceKind = reviewed.Choice.SourceKind,
                SourceId = CheckpointBrowser.CheckpointKey(reviewed.Choice.Checkpoint!.Directory),
                Name = reviewed.Choice.Checkpoint.SelectionLabel,
                SourcePath = reviewed.Choice.Checkpoint.Directory,
                SourceFingerprint = reviewed.Fingerprint,
                FileCheck = "not_completed",
                Architecture = "Native GPT",
                TokenizerIdentity = reviewed.Choice.Checkpoint.TokenizerDir
            };
        return new AnswerComparisonResult
        {
            Side = side,
            Model = model,
            Error = error,
            Partial = partial
        };
    }

    /// <summary>
    /// Looks up localised text by key and fills in any format arguments.
    /// </summary>
    private static string Text(string key, params object[] arguments)
    {
        return TORBETEC.App.Localisation.LanguageService.Get(key, arguments);
    }

    private static AnswerComparisonDocument Document(
        string status,
        IReadOnlyList<AnswerComparisonResult> compared,
        string mode,
        string input,
        string systemMessage,
        SamplingOptions options)
    {
        // The system message is stored only in chat mode, and Options are the requested ones
        // rather than what each side actually used.
        return new AnswerComparisonDocument
        {
            Mode = mode,
            Input = input,
            SystemMessage = mode == "chat" ? systemMessage : "",
            Options = options,
            Status = status,
            Results = compared
        };
    }
}
