namespace TORBETEC.Core.Validation;

/// <summary>Collects field-specific validation errors.</summary>
public readonly record struct ValidationError(string Field, string Message)
{
    /// <summary>Renders the object as `Field: Message`.</summary>
    public override string ToString() => $"{Field}: {Message}";
}

/// <summary>Explicit validation outcome. Empty by default.</summary>
public sealed class ValidationResult
{
    /// <summary>The validation errors in order.</summary>
    public IReadOnlyList<ValidationError> Errors => _errors;
    private readonly List<ValidationError> _errors = [];

    /// <summary>Whether every validation passed.</summary>
    public bool IsValid => _errors.Count == 0;

    /// <summary>Adds one validation error.</summary>
    /// <param name="field">Field.</param>
    /// <param name="message">Message.</param>
    /// <returns>This result.</returns>
    public ValidationResult Add(string field, string message)
    {
        _errors.Add(new(field, message));
        // Returning this lets Add, AddIf and Merge calls be chained.
        return this;
    }

    /// <summary>Adds a validation error when the condition is true.</summary>
    /// <param name="condition">Condition.</param>
    /// <param name="field">Field.</param>
    /// <param name="message">Message.</param>
    /// <returns>This result.</returns>
    public ValidationResult AddIf(bool condition, string field, string message)
        => condition ? Add(field, message) : this;

    /// <summary>Merges an object error with a prefix.</summary>
    /// <param name="prefix">Prefix.</param>
    /// <param name="other">Other.</param>
    public ValidationResult Merge(string prefix, ValidationResult other)
    {
        // Each field becomes "prefix.Field", so prefix "vision" and field "port" give
        // "vision.port". Errors are appended after the existing ones in the other result's order,
        // and the other result is left unchanged.
        foreach (var error in other._errors) _errors.Add(new($"{prefix}.{error.Field}", error.Message));
        return this;
    }

    /// <summary>Throws an exception when invalid.</summary>
    public void ThrowIfInvalid()
    {
        // All errors are listed in the order they were added, for example "Invalid configuration:
        // a: x; b: y".
        if (!IsValid)
            throw new InvalidOperationException("Invalid configuration: " +
                string.Join("; ", _errors.Select(e => e.ToString())));
    }
}
