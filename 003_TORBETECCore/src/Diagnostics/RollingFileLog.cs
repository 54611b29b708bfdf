/*
 * Appends timestamped UTF-8 entries to one file and, once the next entry would pass the size cap,
 * shifts older files to numbered names and starts a fresh file. TryOpen creates the directory and
 * builds the instance, and the constructor opens the stream in append mode. Write and Exception
 * format their text outside the lock, then call Append under the shared gate. An I/O failure while
 * appending closes the stream through Drop, and every later entry is then silently skipped because
 * Append returns early while the stream is null.
 */
using System.Text;

namespace TORBETEC.Core.Diagnostics;

/// Small append-only log. It must never throw into user workflows.
public sealed class RollingFileLog : IDisposable
{
    public const long DefaultMaxBytes = 8L * 1024 * 1024;
    public const int DefaultKeep = 4;

    private readonly long _maxBytes;
    private readonly int _keep;
    private readonly Lock _gate = new();
    private FileStream? _stream;
    private long _size;

    private RollingFileLog(string path, long maxBytes, int keep)
    {
        Path = path;
        // The cap has a 64 KiB floor, so a tiny or negative maxBytes cannot force a rotation on
        // nearly every write, and a negative keep becomes zero.
        _maxBytes = Math.Max(64L * 1024, maxBytes);
        _keep = Math.Max(0, keep);
        Open();
    }

    public string Path { get; }
    public bool IsOpen { get { lock (_gate) return _stream is not null; } }

    /// <summary>
    /// Returns null when the directory or file name is rejected. A file that fails to open still
    /// yields an instance, and its IsOpen is false.
    /// </summary>
    public static RollingFileLog? TryOpen(string directory, string fileName, long maxBytes = DefaultMaxBytes, int keep = DefaultKeep)
    {
        try { Directory.CreateDirectory(directory); return new RollingFileLog(System.IO.Path.Combine(directory, fileName), maxBytes, keep); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    public void Write(string level, string message)
    {
        var text = $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fff}Z {level.ToUpperInvariant(),-7} {message}{Environment.NewLine}";
        lock (_gate) Append(text);
    }

    public void Exception(string message, Exception exception)
    {
        var text = new StringBuilder();
        text.Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff")).Append("Z ERROR   ").AppendLine(message);
        foreach (var line in exception.ToString().Split('\n')) text.Append("    ").AppendLine(line.TrimEnd('\r'));
        lock (_gate) Append(text.ToString());
    }

    private void Append(string text)
    {
        if (_stream is null) return;
        var bytes = Encoding.UTF8.GetBytes(text);
        try
        {
            // With the 8 MiB cap of 8,388,608 bytes and 8,388,000 already written, a 700-byte
            // entry would reach 8,388,700, so the file rotates first and the entry goes into the
            // new file.
            if (_size + bytes.Length > _maxBytes) Rotate();
            // Rotate leaves the stream null if reopening the file fails.
            if (_stream is null) return;
            _stream.Write(bytes); _stream.Flush(); _size += bytes.Length;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or UnauthorizedAccessException) { Drop(); }
    }

    private void Open()
    {
        try { _stream = new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.Read); _size = _stream.Length; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Drop(); }
    }

    private void Rotate()
    {
        // The stream is closed first so the live file can be moved or deleted.
        Drop();
        var directory = System.IO.Path.GetDirectoryName(Path) ?? ".";
        var stem = System.IO.Path.GetFileNameWithoutExtension(Path);
        var extension = System.IO.Path.GetExtension(Path);
        string Rotated(int index) => System.IO.Path.Combine(directory, $"{stem}.{index}{extension}");
        try
        {
            if (_keep <= 0) { File.Delete(Path); }
            else
            {
                // With keep 4, name.4 is deleted, name.3 through name.1 each move up one number,
                // and the live file then becomes name.1.
                File.Delete(Rotated(_keep));
                for (var i = _keep - 1; i >= 1; i--)
                    if (File.Exists(Rotated(i))) File.Move(Rotated(i), Rotated(i + 1), true);
                File.Move(Path, Rotated(1), true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Logging must never turn a long-running UI into a crash. Discard the history if
            // the platform refuses to move the currently-open file to its rotated name.
            try { File.Delete(Path); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
        }
        Open();
    }

    private void Drop()
    {
        // The field is cleared before disposing, so the log stays closed even when dispose fails.
        var old = _stream; _stream = null;
        try { old?.Dispose(); } catch (IOException) { }
    }

    public void Dispose() { lock (_gate) Drop(); }
}
