namespace TORBETEC.Core.Sft;

/// <summary>
/// Reads and replaces whole JSONL files of examples; it never leaves a partial file behind.
/// Write may throw UnauthorizedAccessException, DirectoryNotFoundException or IOException.
/// </summary>
public interface ISftJsonlStore
{
    SftReadResult Read(string path);

    void Write(string path, IReadOnlyList<SftExample> examples);
}
