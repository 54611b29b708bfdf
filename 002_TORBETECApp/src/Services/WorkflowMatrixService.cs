/*
 * Wraps a WorkflowMatrix that records page visits, draft fields and actions, and turns its
 * snapshot into a next-step suggestion for a page through WorkflowGuidePolicy. Engine calls are
 * filtered to a fixed set of method names. Each kept call is recorded under the owner tag if one
 * is given, or else under the page its method name maps to.
 */
using TORBETEC.Core.Settings;
using TORBETEC.Core.Workflow;
namespace TORBETEC.App.Services;
public sealed class WorkflowMatrixService
{
    private readonly WorkflowMatrix _matrix = new();
    /// <summary>
    /// Each read takes a new snapshot from the matrix.
    /// </summary>
    public WorkflowMatrixSnapshot Snapshot => _matrix.Snapshot();
    public void Visit(string page) => _matrix.Visit(page);
    public void ObserveDraft(PageDraftDocument draft) => _matrix.ObserveDraft(draft);
    public void ClearFields() => _matrix.ClearFields();
    public void RecordAction(string page, string action, string status) => _matrix.RecordAction(page, action, status);
    public WorkflowSuggestion Next(string page)
    {
        // One snapshot is read so that both page lookups below see the same state.
        var matrix = Snapshot;
        // The raw-data page is judged with the fields of the data page. If the data page has no
        // state, raw-data keeps its own fields; a missing raw-data state starts empty.
        if (page == "raw-data")
        {
            var state = matrix.Page(page) ?? new WorkflowPageState { Page = page };
            var data = matrix.Page("data");
            return WorkflowGuidePolicy.Select(page, state with { Fields = data?.Fields ?? state.Fields });
        }
        return WorkflowGuidePolicy.Select(page, matrix.Page(page));
    }
    private static readonly IReadOnlySet<string> TrackedMethods = new HashSet<string>(StringComparer.Ordinal)
    { "tokenizer.train", "dataset.tokenize", "corpus.crawl", "catalog.download", "run.pretrain", "sft.prepare", "dpo.prepare", "run.sft", "run.dpo", "run.orpo", "model.import", "model.export", "sample.generate", "sample.next", "sample.score", "external.generate", "external.chat", "trace.capture", "trace.generation", "chat.turn" };
    public void RecordEngineAction(string method, string status, string? ownerTag = null)
    {
        // A blank owner tag counts as none. A non-blank tag overrides the mapping even for methods
        // mapped elsewhere, and untracked methods are dropped either way. For example,
        // "corpus.crawl" with no tag is recorded under "raw-data".
        var page = string.IsNullOrWhiteSpace(ownerTag) ? PageFor(method) : ownerTag;
        if (page is not null && TrackedMethods.Contains(method)) _matrix.RecordAction(page, method, status);
    }
    private static string? PageFor(string method)
    {
        if (method == "tokenizer.train") return "tokenizer";
        if (method == "dataset.tokenize") return "data";
        if (method == "corpus.crawl" || method == "catalog.download") return "raw-data";
        if (method == "run.pretrain") return "runs";
        if (method == "sft.prepare" || method == "dpo.prepare" || method == "run.sft" || method == "run.dpo" || method == "run.orpo") return "fine-tuning";
        if (method == "model.import" || method == "model.export") return "models";
        // The prefix accepts any "sample." method, but only the tracked ones pass the filter in
        // RecordEngineAction.
        if (method.StartsWith("sample.", StringComparison.Ordinal)) return "sample";
        if (method == "trace.capture" || method == "trace.generation") return "trace";
        if (method == "chat.turn") return "chat";
        return null;
    }
}
