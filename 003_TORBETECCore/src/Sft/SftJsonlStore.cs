using System.Text;
using System.Text.Json;

namespace TORBETEC.Core.Sft;

/// <summary>A line that could not be read, and what is wrong with it.</summary>
/// <param name="FileName">The file name, without the folder it is in.</param>
/// <param name="Line">The 1-based line number. <c>null</c> when the problem is with the file as a whole, not one of its lines.</param>
/// <param name="Reason">What is wrong, stated the way a person would say it: line 2 has no response.</param>
public sealed record SftReadError(string FileName, int? Line, string Reason)
{
    /// <summary>The sentence a person is shown, with the file and the line it is about.</summary>
    public string Message => Line is { } number
        ? $"{FileName}, line {number}: {Reason}"
        : $"{FileName}: {Reason}";
}

/// <summary>
/// What came out of opening a file: the examples that could be read, or the first problem that stopped the reading. Never
/// both. One broken line is not half a file — the whole file is refused, and a partial dataset never reaches a person as if
/// it were complete.
/// </summary>
public sealed record SftReadResult
{
    /// <summary>
    /// Only Success and Failure call this, so exactly one of Examples and Error is set.
    /// </summary>
    private SftReadResult(IReadOnlyList<SftExample>? examples, SftReadError? error)
    {
        Examples = examples;
        Error = error;
    }

    /// <summary>The examples in the file, in file order. <c>null</c> when <see cref="Error"/> is set.</summary>
    public IReadOnlyList<SftExample>? Examples { get; }

    /// <summary>The first problem found, with the line it is on. <c>null</c> when the file read cleanly.</summary>
    public SftReadError? Error { get; }

    /// <summary><c>true</c> when the file read cleanly and <see cref="Examples"/> is the whole of it.</summary>
    public bool Ok => Error is null;

    public static SftReadResult Success(IReadOnlyList<SftExample> examples) => new(examples, null);
    public static SftReadResult Failure(SftReadError error) => new(null, error);
}

/// <summary>
/// Reads and writes <c>.jsonl</c> files — the format an SFT dataset is kept in.
/// One JSON object per line, and each line is one example:
/// <code>{"prompt": "the question", "response": "the answer the run should learn to give"}</code>
/// A line that names its fields instruction/question and output/answer instead is read as well, and any other keys it
/// carries are written back untouched.
/// </summary>
public sealed class SftJsonlStore : ISftJsonlStore
{
    // UTF-8 without a byte-order mark, and strict: a hidden error here is the same thing as a silently changed sentence in
    // somebody's training data, so a bad byte is reported, with the position it is at, exactly like bad JSON.
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
    /// <summary>
    /// SnakeCaseLower turns SftLine's Prompt and Response into "prompt" and "response". It does not
    /// touch dictionary keys, so alias keys in the merged dictionary are written exactly as they
    /// were read.
    /// </summary>
    private static readonly JsonSerializerOptions LineOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    // The field names, named once.
    private const string PromptField = "prompt";
    private const string ResponseField = "response";

    /// <summary>
    /// The largest file this will open. The whole file is read into memory, and the dataset is then held there while the
    /// person edits it.
    /// </summary>
    public const long MaxFileBytes = 64L * 1024 * 1024;

    /// <summary>
    /// The most characters one line may be. A dataset example is a sentence or a conversation turn; a "line" tens of
    /// megabytes long is a file that is not one object per line at all (a pretty-printed array, or several files glued
    /// together with no newlines), and reading it as-is would put the whole file's worth of text inside one example.
    /// </summary>
    public const int MaxLineLength = 1024 * 1024;

    /// <summary>The most examples one file may hold.</summary>
    public const int MaxExamples = 100_000;

    public SftReadResult Read(string path)
    {
        var name = Path.GetFileName(path);

        byte[] bytes;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                return SftReadResult.Failure(new SftReadError(name, null, "the file does not exist."));
            if (info.Length > MaxFileBytes)
                return SftReadResult.Failure(new SftReadError(name, null,
                    $"it is larger than {MaxFileBytes / 1024 / 1024} MB, which is bigger than this " +
                    "editor opens. Use Choose conversations on the Runs page for a large set."));
            bytes = File.ReadAllBytes(path);
        }
        catch (FileNotFoundException)
        {
            // The file can disappear between the Exists check and the read. This catch also covers
            // the FileInfo calls above.
            return SftReadResult.Failure(new SftReadError(name, null, "the file does not exist."));
        }
        catch (DirectoryNotFoundException)
        {
            return SftReadResult.Failure(new SftReadError(name, null, "the folder does not exist."));
        }
        catch (UnauthorizedAccessException)
        {
            return SftReadResult.Failure(new SftReadError(name, null, "there is no permission to read it."));
        }
        catch (IOException error)
        {
            return SftReadResult.Failure(new SftReadError(name, null, $"it could not be read ({error.Message})."));
        }

        string text;
        try
        {
            text = StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException error)
        {
            return SftReadResult.Failure(new SftReadError(name, null, $"it is not valid UTF-8 text (at byte {error.Index}). The editor opens UTF-8 files only."));
        }

        // Not a byte-order mark left in the text: a BOM is an invisible character at the start of the first line's JSON,
        // which no parser accepts as part of it.
        if (text.Length > 0 && text[0] == '\uFEFF')
            text = text[1..];

        var lines = text.Split('\n');
        var examples = new List<SftExample>();

        for (var index = 0; index < lines.Length; index++)
        {
            var lineNumber = index + 1;
            // Splitting on '\n' and trimming '\r' reads both LF and CRLF files.
            var line = lines[index].TrimEnd('\r');

            // Blank lines are skipped but still counted, so line numbers match what an editor
            // shows. The empty piece after a final newline ends up here.
            if (string.IsNullOrWhiteSpace(line)) continue;

            // This counts UTF-16 characters, not bytes. 1024 * 1024 / 1024 gives "1024 KB" in the
            // message.
            if (line.Length > MaxLineLength)
                return SftReadResult.Failure(new SftReadError(name, lineNumber,
                    $"the line is longer than {MaxLineLength / 1024} KB. A single example that big is " +
                    "almost always a file that is not one-example-per-line."));

            // This is checked before parsing, so exactly 100,000 examples open. The error names
            // the line of the 100,001st example.
            if (examples.Count >= MaxExamples)
                return SftReadResult.Failure(new SftReadError(name, lineNumber,
                    $"the file has more than {MaxExamples:N0} examples, which is more than this editor " +
                    "opens."));

            var (example, error) = ParseLine(line, name, lineNumber);
            if (error is not null) return SftReadResult.Failure(error);

            // ParseLine returns an example exactly when it returns no error.
            examples.Add(example!);
        }

        return SftReadResult.Success(examples);
    }

    public void Write(string path, IReadOnlyList<SftExample> examples)
    {
        // GetFullPath gives a bare file name a folder. GetDirectoryName returns null only for a
        // root.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (directory is null) throw new IOException("The target path has no directory.");

        Directory.CreateDirectory(directory);

        // The temporary file sits in the target's own folder, so the final move stays on one
        // volume. The GUID keeps two saves from colliding, and CreateNew fails rather than reusing
        // a file that is already there.
        var temporary = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                foreach (var example in examples)
                {
                    // ParseAlias sets SourceFields, SourcePromptField and SourceAnswerField
                    // together. A plain line sets none of them and is written as a bare
                    // prompt/response pair.
                    if (example.SourceFields is not null)
                    {
                        // Copy first, so writing never changes the example's own SourceFields.
                        // Only the two source fields get the edited text; every other key goes
                        // back out with the value it was read with.
                        var merged = example.SourceFields.ToDictionary(pair => pair.Key, pair => pair.Value);
                        merged[example.SourcePromptField!] = JsonSerializer.SerializeToElement(example.Prompt);
                        merged[example.SourceAnswerField!] = JsonSerializer.SerializeToElement(example.Answer);
                        writer.Write(JsonSerializer.Serialize(merged, LineOptions));
                    }
                    else
                    {
                        writer.Write(JsonSerializer.Serialize(new SftLine(example.Prompt, example.Answer), LineOptions));
                    }
                    writer.Write('\n');
                }
                writer.Flush();
                // Flush to disk before the move, so the name never points at content that has not
                // reached the disk yet.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. After a failure the
            // target is left as it was and only the temporary file is removed.
            if (File.Exists(temporary))
            {
                try { File.Delete(temporary); }
                catch (IOException) { /* it has already gone, or nothing has an open handle on it any more */ }
            }
        }
    }

    // One object per line, two required keys. A multi-message conversation is refused, a line that uses the
    // instruction/question and output/answer names is read by ParseAlias, and any other key in a plain line is refused.
    private static (SftExample? Example, SftReadError? Error) ParseLine(string line, string fileName, int lineNumber)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(line);
        }
        catch (JsonException error)
        {
            return (null, new SftReadError(fileName, lineNumber, $"it is not valid JSON ({error.Message})"));
        }

        // The document is disposed when this method returns, and its JsonElements stop being
        // readable then. That is why ParseAlias clones every value it keeps in SourceFields, which
        // outlives the document.
        using var ownedDocument = document;

        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            return (null,
                new SftReadError(fileName, lineNumber,
                    $"a line has to be a JSON object with a {PromptField} and a {ResponseField}, " +
                    $"not {Describe(root.ValueKind)}."));

        // This is checked before the aliases, so a line with both "messages" and "instruction"
        // gets the conversation message.
        if (root.TryGetProperty("messages", out _))
            return (null,
                new SftReadError(fileName, lineNumber,
                    "this is a multi-message conversation, which this editor does not open. It edits the simple form with a prompt and a response."));

        // A single alias key sends the whole line to ParseAlias, even alongside "prompt" or
        // "response". A line with "response" and "answer" is then refused there as ambiguous.
        if (root.TryGetProperty("instruction", out _) || root.TryGetProperty("question", out _)
            || root.TryGetProperty("output", out _) || root.TryGetProperty("answer", out _))
            return ParseAlias(root, fileName, lineNumber);

        string? prompt = null;
        string? response = null;
        var promptSeen = false;
        var responseSeen = false;

        foreach (var property in root.EnumerateObject())
        {
            switch (property.Name)
            {
                case PromptField:
                    // JsonDocument keeps both copies of a repeated key, so a repeat has to be
                    // caught here rather than letting one copy silently win.
                    if (promptSeen) return (null, DuplicateKey(fileName, lineNumber, PromptField));
                    promptSeen = true;
                    if (property.Value.ValueKind != JsonValueKind.String)
                        return (null, WrongType(fileName, lineNumber, PromptField, property.Value.ValueKind));
                    prompt = property.Value.GetString();
                    break;

                case ResponseField:
                    if (responseSeen) return (null, DuplicateKey(fileName, lineNumber, ResponseField));
                    responseSeen = true;
                    if (property.Value.ValueKind != JsonValueKind.String)
                        return (null, WrongType(fileName, lineNumber, ResponseField, property.Value.ValueKind));
                    response = property.Value.GetString();
                    break;

                default:
                    return (null,
                        new SftReadError(fileName, lineNumber,
                            $"the field '{property.Name}' is not part of this format. A line may have " +
                            $"only a {PromptField} and a {ResponseField}."));
            }
        }

        if (!promptSeen) return (null, new SftReadError(fileName, lineNumber, "the prompt field is missing."));
        if (!responseSeen) return (null, new SftReadError(fileName, lineNumber, "the response field is missing."));
        // Presence is checked first, so a missing field and a blank one get different messages. A
        // whitespace-only prompt counts as empty.
        if (string.IsNullOrWhiteSpace(prompt)) return (null, new SftReadError(fileName, lineNumber, "the prompt is empty."));
        if (string.IsNullOrWhiteSpace(response)) return (null, new SftReadError(fileName, lineNumber, "the response is empty."));

        // No SourceFields, so Write saves this example in the two-key form.
        return (new SftExample { Prompt = prompt, Answer = response }, null);
    }

    private static (SftExample? Example, SftReadError? Error) ParseAlias(JsonElement root, string file, int line)
    {
        var fields = new Dictionary<string, JsonElement>();
        foreach (var property in root.EnumerateObject())
            if (!fields.TryAdd(property.Name, property.Value.Clone()))
                return (null, DuplicateKey(file, line, property.Name));

        var promptNames = new[]
        {
            PromptField,
            "instruction",
            "question",
        }.Where(fields.ContainsKey).ToArray();
        var answerNames = new[]
        {
            ResponseField,
            "output",
            "answer",
        }.Where(fields.ContainsKey).ToArray();

        // Zero matches and two matches are both refused. With "instruction" and "question"
        // together, it is not clear which one an edit should replace.
        if (promptNames.Length != 1 || answerNames.Length != 1)
            return (null, new SftReadError(file, line, "Use exactly one prompt/instruction/question field and one response/output/answer field; ambiguous aliases cannot be edited safely."));

        // The chosen fields and context/input/system must be text. Any other key may hold any JSON
        // value and is kept as it is.
        foreach (var (name, kind) in promptNames.Concat(answerNames).Concat(new[]
            {
                "context",
                "input",
                "system",
            }.Where(fields.ContainsKey)).Select(name => (name, fields[name].ValueKind)))
            if (kind != JsonValueKind.String)
                return (null, WrongType(file, line, name, fields[name].ValueKind));

        var example = new SftExample
        {
            Prompt = fields[promptNames[0]].GetString(),
            Answer = fields[answerNames[0]].GetString(),
            SourceFields = fields,
            SourcePromptField = promptNames[0],
            SourceAnswerField = answerNames[0],
        };
        if (!example.IsValid) return (null, new SftReadError(file, line, "The instruction and answer must not be empty."));
        return (example, null);
    }

    private static SftReadError DuplicateKey(string fileName, int lineNumber, string field) =>
        new(fileName, lineNumber, $"the {field} field appears twice; a line may have it only once.");

    private static SftReadError WrongType(string fileName, int lineNumber, string field, JsonValueKind kind) =>
        new(fileName, lineNumber, $"the {field} has to be text, not {Describe(kind)}.");

    private static string Describe(JsonValueKind kind) => kind switch
    {
        JsonValueKind.Object => "an object",
        JsonValueKind.Array => "a list",
        JsonValueKind.Number => "a number",
        JsonValueKind.True or JsonValueKind.False => "a true/false value",
        JsonValueKind.Null => "null",
        JsonValueKind.String => "text",
        _ => "that",
    };

    // The field names and their order on the line, written from named members rather than a Dictionary<string, string> — so
    // there is no way to write a line with any other key in it, or with the two out of order, or indented.
    private sealed record SftLine(string Prompt, string Response);
}
