namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>
/// Everything the user is shown before an install touches the network:
/// where the environment will live, what will be downloaded, from where, and
/// whether there is room to keep it there.
/// </summary>
/// <param name="AvailableBytes">Free space on the target volume.</param>
public sealed record SetupPreview(
    string EnvironmentPath,
    string RequirementsHash,
    IReadOnlyList<PinnedPackage> Packages,
    IReadOnlyList<string> Sources,
    long AvailableBytes)
{
    /// <summary>
    /// The free space, in bytes, below which the target volume is reported as
    /// having too little room.
    /// </summary>
    public const long RecommendedFreeBytes = 10L * 1024 * 1024 * 1024;

    /// <summary>
    /// 10 GiB is 10 × 1024³ = 10,737,418,240 bytes; exactly that much counts as enough.
    /// </summary>
    public bool HasSpace => AvailableBytes >= RecommendedFreeBytes;

    public static SetupPreview Create(string environmentPath, string lockPath)
    {
        var lockFile = RequirementsLock.Load(lockPath);
        if (!lockFile.Validate().IsValid)
            throw new InvalidDataException("The package list is not fully pinned and hash-verifiable.");

        // The full path is resolved first so a relative environment path measures the volume it
        // will actually land on.
        var root = Path.GetPathRoot(Path.GetFullPath(environmentPath))!;
        var available = new DriveInfo(root).AvailableFreeSpace;

        return new SetupPreview(
            environmentPath,
            lockFile.Sha256,
            lockFile.Packages,
            lockFile.IndexUrls,
            available);
    }
}
