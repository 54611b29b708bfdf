/*
 * Keeps an editable list of DPO examples backed by a file holding one JSON row per line. Open
 * decodes the file as strict UTF-8, parses each non-blank line with DpoExample.Parse and stores a
 * SHA-256 signature of the bytes. The edit methods mark the document modified. Save compares the
 * signature against the file on disk, writes to a temporary file and then moves it over the
 * target. CreateRecovery and FromRecovery convert the state to a draft of JSON strings and back.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TORBETEC.Core.Dpo;

public sealed record DpoDocumentRecovery
{
    public int SchemaVersion { get; init; } = 1;
    public string? FilePath { get; init; }
    public IReadOnlyList<string> Rows { get; init; } = [];
    public int SelectedIndex { get; init; } = -1;
    public bool IsModified { get; init; }
    public string? Signature { get; init; }
}

public sealed class DpoDocument
{
    public const int MaxBytes = 64 * 1024 * 1024;
    public const int MaxLine = 1024 * 1024;
    public const int MaxRows = 100_000;
    /// <summary>
    /// The second argument makes decoding throw on invalid byte sequences, and the first keeps Save
    /// from writing a byte-order mark.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    private readonly List<DpoExample> _rows = [];
    private string? _signature;
    public IReadOnlyList<DpoExample> Rows => _rows.AsReadOnly();
    public int SelectedIndex { get; set; } = -1;
    public string? FilePath { get; private set; }
    public bool IsModified { get; private set; }

    /// <summary>
    /// True only when the document has a file path, has no unsaved edits and holds at least one
    /// row.
    /// </summary>
    public bool CanUse => FilePath is not null && !IsModified && _rows.Count > 0;

    public DpoDocumentRecovery CreateRecovery()
        => new()
        {
            FilePath = FilePath,
            Rows = _rows.Select(row => row.Json).ToArray(),
            SelectedIndex = SelectedIndex,
            IsModified = IsModified,
            Signature = _signature
        };

    public static DpoDocument FromRecovery(DpoDocumentRecovery recovery)
    {
        if (recovery.SchemaVersion != 1 || recovery.Rows is null
            || recovery.Rows.Count > MaxRows)
            throw new InvalidDataException("Invalid DPO recovery draft.");
        var document = new DpoDocument();
        foreach (var row in recovery.Rows)
        {
            if (row is null || row.Length > MaxLine)
                throw new InvalidDataException("Invalid DPO recovery row.");
            document._rows.Add(DpoExample.Parse(row));
        }
        document.FilePath = recovery.FilePath;
        document._signature = recovery.Signature;
        document.IsModified = recovery.IsModified;
        // An index outside the parsed rows falls back to -1, so a draft with 3 rows and
        // SelectedIndex 5 restores with nothing selected.
        document.SelectedIndex = recovery.SelectedIndex >= 0
            && recovery.SelectedIndex < document._rows.Count
                ? recovery.SelectedIndex : -1;
        return document;
    }

    private static string Hash(byte[] bytes)
        => Convert.ToHexString(SHA256.HashData(bytes));

    private static byte[] ReadBytes(string path)
    {
        using var stream = new FileStream(path, FileMode.Open,
            FileAccess.Read, FileShare.Read);
        // The size is checked before the buffer is allocated, so a file over 64 MiB is never read
        // into memory.
        if (stream.Length > MaxBytes)
            throw new InvalidDataException("The editor opens files up to 64 MiB.");
        var buffer = new byte[stream.Length];
        stream.ReadExactly(buffer);
        return buffer;
    }

    public void Open(string path)
    {
        var bytes = ReadBytes(path);
        var text = Utf8.GetString(bytes);
        // GetString keeps a leading byte-order mark as U+FEFF, so it is dropped before the first
        // line is parsed.
        if (text.StartsWith('\uFEFF')) text = text[1..];
        var rows = new List<DpoExample>();
        using var reader = new StringReader(text);
        string? raw; int lineNo = 0;
        while ((raw = reader.ReadLine()) is not null)
        {
            lineNo++;
            // Blank lines are skipped but still counted, so reported line numbers match the file.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            try
            {
                // The limits are checked inside the try so their errors also get the file and line
                // prefix, and the row test runs before adding, so at most MaxRows rows are loaded.
                if (raw.Length > MaxLine || rows.Count >= MaxRows)
                    throw new InvalidDataException("Editor row/line limit exceeded.");
                rows.Add(DpoExample.Parse(raw));
            }
            catch (Exception error) when (error is InvalidDataException or JsonException)
            {
                // Only InvalidDataException and JsonException are rewrapped with the location, and
                // other exceptions pass through unchanged.
                throw new InvalidDataException(
                    $"{Path.GetFileName(path)}, line {lineNo}: {error.Message}", error);
            }
        }
        // State is replaced only after the whole file has parsed, so a failed Open leaves the
        // previous rows, path and signature untouched.
        _rows.Clear(); _rows.AddRange(rows);
        FilePath = Path.GetFullPath(path); _signature = Hash(bytes);
        IsModified = false; SelectedIndex = rows.Count > 0 ? 0 : -1;
    }

    public void New()
    {
        _rows.Clear(); FilePath = _signature = null; SelectedIndex = -1; IsModified = false;
    }

    public void Add(DpoExample row)
    {
        if (_rows.Count >= MaxRows)
            throw new InvalidDataException("Editor row limit exceeded.");
        _rows.Add(row); SelectedIndex = _rows.Count - 1; IsModified = true;
    }
    public void Replace(int index, DpoExample row)
    { _rows[index] = row; IsModified = true; }
    /// <summary>
    /// The selection stays at the same position or moves to the new last row: deleting index 2 of 3
    /// rows selects 1, and deleting the only row leaves -1.
    /// </summary>
    public void Delete(int index)
    { _rows.RemoveAt(index); SelectedIndex = Math.Min(index, _rows.Count - 1); IsModified = true; }
    /// <summary>
    /// The row's JSON is parsed again and appended through Add, so the row limit applies and the
    /// new row is selected.
    /// </summary>
    public void Duplicate(int index) => Add(DpoExample.Parse(_rows[index].Json));
    public void Swap(int index) => Replace(index, _rows[index].Swap());

    /// <summary>
    /// A missing file counts as changed, and a file over 64 MiB makes ReadBytes throw instead of
    /// returning a result.
    /// </summary>
    public bool HasExternalChange() => FilePath is not null
        && (!File.Exists(FilePath) || Hash(ReadBytes(FilePath)) != _signature);

    public void Save(string? saveAs = null)
    {
        var target = Path.GetFullPath(saveAs ?? FilePath
            ?? throw new InvalidOperationException("Choose a file first."));
        // The path comparison ignores case; when saving to a different path, no external-change
        // check runs and an existing file there is overwritten.
        var sameTarget = FilePath is not null
            && string.Equals(target, FilePath, StringComparison.OrdinalIgnoreCase);
        if (sameTarget && HasExternalChange())
            throw new IOException("The file changed outside the editor. Use Save As to preserve both versions.");
        using var buffer = new MemoryStream();
        foreach (var row in _rows)
        {
            var line = row.Json;
            if (line.Length > MaxLine)
                throw new InvalidDataException("Editor line limit exceeded.");
            var bytes = Utf8.GetBytes(line + "\n");
            if (buffer.Length + bytes.Length > MaxBytes)
                throw new InvalidDataException("The editor saves files up to 64 MiB.");
            buffer.Write(bytes);
        }
        var output = buffer.ToArray();
        // The temporary file sits beside the target under a unique name, and CreateNew fails
        // rather than reuse an existing file.
        var temporary = Path.Combine(Path.GetDirectoryName(target)!,
            $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                stream.Write(output); stream.Flush(true);
            }
            // The check is repeated after the temporary file is flushed to disk, just before the
            // move.
            if (sameTarget && HasExternalChange())
                throw new IOException("The file changed outside the editor. Use Save As.");
            File.Move(temporary, target, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // The signature comes from the bytes just written, so later checks compare against the
        // saved content.
        FilePath = target; _signature = Hash(output); IsModified = false;
    }
}
