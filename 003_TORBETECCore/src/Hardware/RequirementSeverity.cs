namespace TORBETEC.Core.Hardware;

public enum RequirementSeverity
{
    Ok,
    Warning,
    /// <summary>Training cannot start.</summary>
    Blocking,
}
