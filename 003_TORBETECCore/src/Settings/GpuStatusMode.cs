namespace TORBETEC.Core.Settings;

/// <summary>How GPU status is shown: not at all, as a chip, or as a chip with its strip.</summary>
public enum GpuStatusMode
{
    Off,
    Closed,
    Expanded,
}
