namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>The Vision companion overlays; each has its own lock and receipt.</summary>
public enum VisionRuntimeProfile
{
    Training,
    Generation,
    Captions,
}
