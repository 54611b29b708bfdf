namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>Where the uv that provisioning runs came from.</summary>
public enum UvSource
{
    /// <summary>The pinned build was already in the tool folder.</summary>
    Cached,
    /// <summary>The pinned build was fetched and verified against its hash just now.</summary>
    Downloaded,
}
