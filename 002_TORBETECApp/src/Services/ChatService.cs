using TORBETEC.Core.Chat;
using TORBETEC.Core.Checkpoints;
using TORBETEC.Core.Runs;
using TORBETEC.Core.Sampling;

namespace TORBETEC.App.Services;

/// <summary>
/// The chat page's view of the engine: checkpoint choice and loading go through the shared sampling
/// service; turns and prompt previews go to the engine directly.
/// </summary>
public sealed class ChatService
{
    // How many alternative continuations to record per reply unless the caller asks otherwise.
    public const int DefaultAlternatives = 12;

    private readonly EngineService _engine;
    private readonly SampleService _sampling;

    public ChatService(SampleService sampling, EngineService engine)
    {
        _sampling = sampling;
        _engine = engine;
        Template = new ChatTemplate();
    }

    // Kept by the sampling service rather than the page, so re-entering the page does not
    // lose the selection.
    public TORBETEC.Core.Checkpoints.CheckpointInfo? Selected => _sampling.Selected;

    public LoadedModelInfo? Loaded => _sampling.Loaded;

    // The dialect the transcript is formatted in.
    public ChatTemplate Template { get; set; }

    public Task<IReadOnlyList<CheckpointInfo>> ListCheckpointsAsync(CancellationToken cancellationToken = default) =>
        _sampling.ListCheckpointsAsync(cancellationToken);

    public Task<LoadedModelInfo> SelectAsync(CheckpointInfo checkpoint, CancellationToken cancellationToken = default) =>
        _sampling.SelectAsync(checkpoint, cancellationToken);

    public Task<string> SendAsync(
        CheckpointInfo checkpoint,
        IReadOnlyList<ChatTurn> messages,
        SamplingOptions options,
        int alternatives = DefaultAlternatives,
        CancellationToken cancellationToken = default,
        string? ownerTag = null)
    {
        // Checked before options so an empty transcript fails with its own message.
        if (messages.Count == 0)
        {
            throw new InvalidOperationException("There is nothing to reply to.");
        }

        var problems = options.Validate();
        // All validation problems are joined into one message so the user sees every one at once.
        if (problems.Count > 0)
        {
            throw new InvalidOperationException(string.Join(" ", problems));
        }

        // The anonymous object's member names are the engine's parameter names; renaming one
        // changes what the engine receives.
        var payload = new
        {
            checkpoint = checkpoint.Directory,
            tokenizer = checkpoint.TokenizerDir,
            messages,
            options,
            template = Template,
            alternatives,
        };

        // Returns whatever StartJobAsync yields for the job; ownerTag is what BusyGuard later
        // compares to decide which page may stop it.
        return _engine.StartJobAsync("chat.turn", payload, cancellationToken, ownerTag);
    }

    // The exact text the model is given for this exchange, for the Advanced mode's prompt
    // preview. Awaited as its own short engine call rather than a job.
    public Task<ChatPrompt> PromptAsync(
        CheckpointInfo checkpoint,
        IReadOnlyList<ChatTurn> messages,
        SamplingOptions options,
        CancellationToken cancellationToken = default) =>
        _engine.CallAsync<ChatPrompt>(
            "chat.prompt",
            new
            {
                tokenizer = checkpoint.TokenizerDir,
                messages,
                options,
                template = Template,
            },
            cancellationToken);

    /// <summary>
    /// Per BusyGuard, the engine refuses to cancel a job not owned by the caller's page.
    /// </summary>
    public Task CancelAsync(string jobId, CancellationToken cancellationToken = default) =>
        _engine.CancelJobAsync(jobId, cancellationToken);

    // Passes through: whether anything was really loaded to evict is the engine's answer.
    public Task<bool> UnloadAsync(CancellationToken cancellationToken = default) =>
        _sampling.UnloadAsync(cancellationToken);
}
