using System;

namespace TORBETEC.Core.Workflow;

/// <summary>A workflow field's kind and its raw value, and whether that value counts as filled in.</summary>
public sealed record WorkflowFieldState(string Kind, string Value)
{
    /// <summary>
    /// "[]", "{}" and "null" count as empty. An index of "0" counts and "-1" does not. Any
    /// non-blank number or boolean counts, even unparseable, and unknown kinds never do.
    /// </summary>
    public bool IsPresent => Kind switch
    {
        "text" or "extra" => !string.IsNullOrWhiteSpace(Value) && Value is not "[]" and not "{}" and not "null",
        "index" => int.TryParse(Value, out var index) && index >= 0,
        "number" or "boolean" => !string.IsNullOrWhiteSpace(Value),
        _ => false
    };
}

public sealed record WorkflowActionState(int Count, string Status, DateTimeOffset AtUtc, long FieldRevision);
