using System.Text.Json;


namespace TORBETEC.Core.Json;


/// <summary>
/// Reads and writes one local JSON record. It owns none of the content
/// semantics and nothing about which record is opened: MAUI decides the path,
/// this layer keeps an interrupted write or an unreadable record from costing
/// the data already on disk.
/// </summary>
public static class JsonFileStore
{
    private const string TempSuffix = ".tmp";
    private const string CorruptSuffix = ".corrupt";

    /// <summary>The record, or null/default when it is absent or unreadable.</summary>
    public static T? Read<T>(string path) => Read<T?>(path, default);

    public static T Read<T>(string path, T fallback)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path)) return fallback;

        try
        {
            // A file holding a literal null reads as the fallback. An empty file fails to parse
            // and is moved aside.
            return TorbetecJson.FromJson<T>(File.ReadAllText(path)) ?? fallback;
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            // Other exception types are not caught and reach the caller with the file left in
            // place.
            TryQuarantine(path);
            return fallback;
        }
    }

    /// <summary>Whether a record has been written yet, which a first-run check needs even when the file is empty and would otherwise read as absent.</summary>
    public static bool Exists(string path) => File.Exists(path);

    /// <summary>
    /// Writes to a temp file in the same directory, flushes it, then renames over the
    /// target. The rename is atomic on one volume, so a crash mid-write leaves the
    /// previous record on disk untouched rather than half of a new one.
    /// </summary>
    public static void Write<T>(string path, T value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        var temp = path + TempSuffix;
        // Serializing before opening the temp means a value that cannot be written leaves no temp
        // file behind.
        var json = TorbetecJson.ToFile(value);
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream))
        {
            writer.Write(json);
            writer.Flush();
            // The writer's flush only moves text into the stream. The disk flush makes it durable
            // before the rename.
            stream.Flush(flushToDisk: true);
        }

        // Runs after both usings have closed the temp, so no handle is open on it when it moves.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Moves a record that failed to parse aside rather than deleting it, so a bad
    /// write is inspectable and the next save has nothing wrong in its way.
    /// </summary>
    private static void TryQuarantine(string path)
    {
        try
        {
            var destination = path + CorruptSuffix;
            // Overwrite keeps only the latest unreadable copy.
            File.Move(path, destination, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The read already fell back to defaults; a file we cannot move is left in
            // place and will simply be replaced by the next write.
        }
    }
}
