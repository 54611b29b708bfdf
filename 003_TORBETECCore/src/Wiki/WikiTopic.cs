/*
 * Topic data used by term matching: AppliesTo excludes the topic for any key that begins with one
 * of its NotIn prefixes, and a null key excludes nothing.
 */
namespace TORBETEC.Core.Wiki;

/// <summary>One WikiMap topic as immutable data.</summary>
public sealed record WikiTopic
{
    public string Id { get; init; } = string.Empty;
    public int Number { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    private readonly string _plain=string.Empty;
    /// <summary>
    /// A null assigned to Plain, or to NotIn below, is stored as empty, so readers need no null
    /// checks.
    /// </summary>
    public string Plain { get => _plain; init => _plain=value??string.Empty; }
    public string Definition { get; init; } = string.Empty;
    public string Importance { get; init; } = string.Empty;
    public string Boundary { get; init; } = string.Empty;
    public IReadOnlyList<string> Keywords { get; init; } = [];
    public IReadOnlyList<string> MatchTerms { get; init; } = [];
    private readonly IReadOnlyList<string> _notIn=[];
    public IReadOnlyList<string> NotIn { get => _notIn; init => _notIn=value??[]; }
    /// <summary>
    /// Prefixes compare ordinally; for example, a NotIn prefix "admin/" excludes the key
    /// "admin/users".
    /// </summary>
    public bool AppliesTo(string? key)=>key is null||!NotIn.Any(prefix=>key.StartsWith(prefix,StringComparison.Ordinal));
    public IReadOnlyList<string> Related { get; init; } = [];
    public string Reference { get; init; } = string.Empty;
}
