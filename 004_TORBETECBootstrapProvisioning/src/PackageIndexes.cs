namespace TORBETEC.Bootstrap.Provisioning;

/// <summary>
/// The exact installer resolution policy. PyTorch's CUDA-specific wheels live
/// on a PyTorch index; every build-support wheel lives on PyPI.
/// </summary>
public static class PackageIndexes
{
    public const string Primary = "https://pypi.org/simple";
    public const string PyTorchCuda = "https://download.pytorch.org/whl/cu128";

    /// <summary>
    /// Consider every candidate from every configured host, then install the
    /// best valid candidate. Package hashes still bind which files are accepted.
    /// </summary>
    public const string IndexStrategy = "unsafe-best-match";
    /// <summary>
    /// Major.minor only; used for the venv request and compared in both installed checks.
    /// </summary>
    public const string PythonVersion = "3.13";

    /// <summary>
    /// Both indexes are searched, and --require-hashes in the install call decides which files are
    /// accepted.
    /// </summary>
    public static IEnumerable<string> ResolutionArguments =>
    [
        "--index-url", Primary,
        "--extra-index-url", PyTorchCuda,
        "--index-strategy", IndexStrategy,
    ];
}
