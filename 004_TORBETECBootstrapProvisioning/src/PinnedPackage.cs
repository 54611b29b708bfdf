namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>One exact pin from a requirements lock, with the sha256 digests pip may accept for it.</summary>
public sealed record PinnedPackage(string Name, string Version, IReadOnlyList<string> Hashes)
{
    /// <summary>Only a pin with at least one hash can pass <c>--require-hashes</c>.</summary>
    public bool IsVerifiable => Hashes.Count > 0;
}
