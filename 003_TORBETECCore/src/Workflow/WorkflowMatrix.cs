/*
 * Tracks, for one session, how often each workflow page was visited, which draft field values it
 * holds and which actions ran on it, then exposes that as immutable snapshot records. All mutation
 * in WorkflowMatrix happens under one lock, and pages are created on first touch by any mutating
 * call. Each page keeps a FieldRevision counter that rises whenever its observed fields change or
 * are cleared. Actions remember the revision they were requested against, so a snapshot reader can
 * tell whether an action still applies to the current field values.
 */
using TORBETEC.Core.Settings;

namespace TORBETEC.Core.Workflow;

public sealed record WorkflowPageState
{
    public required string Page { get; init; }
    public int Visits { get; init; }
    public DateTimeOffset? LastVisitedUtc { get; init; }
    public long FieldRevision { get; init; }

    public IReadOnlyDictionary<string, WorkflowFieldState> Fields { get; init; } =
        new Dictionary<string, WorkflowFieldState>(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, WorkflowActionState> Actions { get; init; } =
        new Dictionary<string, WorkflowActionState>(StringComparer.Ordinal);

    public bool HasValue(string field) => Fields.TryGetValue(field, out var state) && state.IsPresent;
    public WorkflowActionState? Action(string action) => Actions.GetValueOrDefault(action);

    /// <summary>
    /// Returns the action only if it was recorded against this page's current FieldRevision. For
    /// example, an action at revision 3 is dropped once a later field change moves the page to 4.
    /// </summary>
    public WorkflowActionState? CurrentAction(string action) =>
        Action(action) is { } state && state.FieldRevision == FieldRevision ? state : null;

    public string? Value(string field) => Fields.GetValueOrDefault(field)?.Value;
}

public sealed record WorkflowMatrixSnapshot
{
    public int SchemaVersion { get; init; } = 1;
    public required string SessionId { get; init; }
    public required DateTimeOffset StartedUtc { get; init; }

    public IReadOnlyDictionary<string, WorkflowPageState> Pages { get; init; } =
        new Dictionary<string, WorkflowPageState>(StringComparer.Ordinal);

    public WorkflowPageState? Page(string page) => Pages.GetValueOrDefault(page);
}

public sealed class WorkflowMatrix
{
    private sealed class MutablePage
    {
        public int Visits;
        public DateTimeOffset? LastVisitedUtc;
        public long FieldRevision;
        public Dictionary<string, WorkflowFieldState> Fields { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, WorkflowActionState> Actions { get; } = new(StringComparer.Ordinal);
    }

    private readonly object _gate = new();
    /// <summary>
    /// A fresh identifier per matrix instance, formatted as 32 hex digits without dashes.
    /// </summary>
    private readonly string _sessionId = Guid.NewGuid().ToString("N");
    private readonly DateTimeOffset _startedUtc = DateTimeOffset.UtcNow;
    /// <summary>
    /// Pages are created lazily by State and never removed, so a page stays once any call has named
    /// it.
    /// </summary>
    private readonly Dictionary<string, MutablePage> _pages = new(StringComparer.Ordinal);

    public void Visit(string page)
    {
        ValidateName(page, nameof(page));
        lock (_gate)
        {
            var state = State(page);
            state.Visits++;
            state.LastVisitedUtc = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Replaces the page's field set with the draft's non-null values, skipping the update when
    /// nothing changed so FieldRevision rises only on real edits.
    /// </summary>
    public void ObserveDraft(PageDraftDocument draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ValidateName(draft.Page, nameof(draft));
        lock (_gate)
        {
            var state = State(draft.Page);
            var observed = draft.Values
                .Where(static entry => entry.Value is not null)
                .ToDictionary(entry => entry.Key,
                    entry => new WorkflowFieldState(entry.Value!.Kind, entry.Value.Value), StringComparer.Ordinal);
            // Equal counts plus every stored field matching its observed value (compared with ==)
            // means the set is unchanged and the revision stays put.
            if (state.Fields.Count == observed.Count &&
                state.Fields.All(entry => observed.GetValueOrDefault(entry.Key) == entry.Value)) return;
            state.Fields.Clear();
            foreach (var (field, value) in observed) state.Fields[field] = value;
            state.FieldRevision++;
        }
    }

    public void RecordAction(string page, string action, string status)
    {
        ValidateName(page, nameof(page));
        ValidateName(action, nameof(action), allowDot: true);
        // Only these five status strings are accepted, and any other value throws before the lock
        // is taken.
        if (status is not ("requested" or "started" or "completed" or "failed" or "cancelled"))
            throw new ArgumentException("Unsupported workflow action status.", nameof(status));
        lock (_gate)
        {
            var state = State(page);
            var attempts = state.Actions.GetValueOrDefault(action);
            var count = attempts?.Count ?? 0;
            var revision = attempts?.FieldRevision ?? state.FieldRevision;
            // A "requested" status, or the first record of an action, starts a new attempt and
            // pins it to the current field revision. Later statuses keep both values, so a request
            // at revision 2 that completes after the fields move to 3 stays at revision 2.
            if (status == "requested" || count == 0)
            {
                count++;
                revision = state.FieldRevision;
            }
            state.Actions[action] = new WorkflowActionState(count, status, DateTimeOffset.UtcNow, revision);
        }
    }

    public void ClearFields()
    {
        lock (_gate)
        {
            // Only pages that held fields get a new revision, which makes their recorded actions
            // stale for CurrentAction.
            foreach (var state in _pages.Values)
                if (state.Fields.Count > 0)
                {
                    state.Fields.Clear();
                    state.FieldRevision++;
                }
        }
    }

    public WorkflowMatrixSnapshot Snapshot()
    {
        lock (_gate)
        {
            return new WorkflowMatrixSnapshot
            {
                SessionId = _sessionId, StartedUtc = _startedUtc,
                Pages = _pages.ToDictionary(entry => entry.Key, entry => new WorkflowPageState
                {
                    Page = entry.Key, Visits = entry.Value.Visits, LastVisitedUtc = entry.Value.LastVisitedUtc,
                    FieldRevision = entry.Value.FieldRevision,
                    Fields = new Dictionary<string, WorkflowFieldState>(entry.Value.Fields, StringComparer.Ordinal),
                    Actions = new Dictionary<string, WorkflowActionState>(entry.Value.Actions, StringComparer.Ordinal)
                }, StringComparer.Ordinal)
            };
        }
    }

    /// <summary>
    /// Callers must already hold _gate, since this both reads and inserts into _pages.
    /// </summary>
    private MutablePage State(string page)
    {
        if (!_pages.TryGetValue(page, out var state)) _pages[page] = state = new MutablePage();
        return state;
    }

    private static void ValidateName(string value, string parameter, bool allowDot = false)
    {
        // Names must be non-blank, at most 128 characters, and use only a–z, 0–9, '-', '_', and
        // '.' only when allowDot is true.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 || value.Any(character =>
            character is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_' or '.') ||
            (!allowDot && character == '.'))) throw new ArgumentException(
                "Workflow identifiers use lowercase ASCII, digits, '-', '_' and optional '.'.", parameter);
    }
}
