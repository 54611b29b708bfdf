/*
 * Loads one preference example, a context with a preferred and a rejected answer, from a numbered
 * line of a file; Read finds the line, and Parse checks sizes and throws InvalidDataException when
 * any limit is broken.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using TORBETEC.Core.Dpo;

namespace TORBETEC.Core.Runs;

public sealed record DpoLessonFile(
	string Path,
	int Line,
	IReadOnlyList<DpoMessage> Context,
	string Chosen,
	string Rejected)
{
	public static DpoLessonFile Read(string path, int line)
	{
		if (line < 1)
			throw new InvalidDataException(nameof(Line));
		using FileStream stream = File.OpenRead(path);
		if (stream.Length > DpoDocument.MaxBytes)
			throw new InvalidDataException("FileSize");
		using StreamReader reader = new(stream, new UTF8Encoding(false, true), true);
		string? text = null;
		for (int index = 0; index < line; index++)
			text = reader.ReadLine() ?? throw new InvalidDataException(nameof(Line));
		return Parse(path, line, text!);
	}

	public static DpoLessonFile Parse(string path, int line, string text)
	{
		if (text.Length > DpoDocument.MaxLine)
			throw new InvalidDataException("LineSize");
		DpoExample example = DpoExample.Parse(text);
		// Each context message and both answers are capped at 8192 characters.
		if (example.Context.Any(static message => message.Content.Length
			> 8192)
			|| example.Chosen.Length > 8192
			|| example.Rejected.Length > 8192)
			throw new InvalidDataException("FieldSize");
		return new(path, line, example.Context.ToArray(), example.Chosen, example.Rejected);
	}
}
