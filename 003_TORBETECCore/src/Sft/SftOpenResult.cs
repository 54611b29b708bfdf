namespace TORBETEC.Core.Sft;

/// <summary>
/// The host-facing outcome of opening a file. On failure the provider adapts the
/// <see cref="SftReadError"/> to its own error channel and the previous document is
/// left untouched: an open that cannot parse must not cost the unsaved work that is
/// already in place.
/// </summary>
public sealed record SftOpenResult(bool Ok, SftReadError? Error)
{
    /// <summary>
    /// Error is null exactly when Ok is true. Open reads Error only on the failure path.
    /// </summary>
    public static SftOpenResult Success() => new(true, null);
    public static SftOpenResult Failure(SftReadError error) => new(false, error);
}
