namespace TORBETEC.App.Services;

/// <summary>Where an external model is asked to run: wherever fits, or the processor or the graphics card only.</summary>
public enum ExternalDeviceTarget
{
    Automatic,
    Cpu,
    Gpu,
}
