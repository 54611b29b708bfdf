namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>What an inspection found about the training environment.</summary>
public enum EnvironmentState
{
    Missing,
    IncompatibleSchema,
    Outdated,
    Ready,
    /// <summary>The installation itself is incomplete (no engine files), so setup cannot run.</summary>
    RepairRequired,
    /// <summary>The manifest says ready, but the installed packages no longer match it.</summary>
    StaleManifest,
}
