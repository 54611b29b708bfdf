/*
 * Splits a rendered prompt into runs labelled by who they belong to, using the template's prefixes
 * and end-of-turn marker. Split scans one character at a time, and at each marker it closes the
 * pending run under the current speaker, emits the marker as its own segment and switches to the
 * speaker that marker implies. End-of-turn switches back to Other. With no template, or no
 * non-empty markers, the whole prompt becomes one Other segment.
 */
using TORBETEC.Core.Runs;

namespace TORBETEC.Core.Chat;

public enum PromptPart { Marker, System, User, Assistant, Other }

public sealed record PromptSegment(PromptPart Part, string Text)
{
    public bool IsMarker => Part == PromptPart.Marker;
}

public static class PromptSegments
{
    public static IReadOnlyList<PromptSegment> Split(
        string prompt,
        ChatTemplate? template)
    {
        var segments = new List<PromptSegment>();
        if (string.IsNullOrEmpty(prompt)) return segments;

        var markers = MarkersOf(template);
        if (markers.Count == 0)
        {
            Add(segments, PromptPart.Other, prompt);
            return segments;
        }

        var speaker = PromptPart.Other;
        var start = 0;
        var position = 0;
        while (position < prompt.Length)
        {
            // With no marker here only the position moves, so text since start stays pending until
            // the next marker or the end.
            if (MarkerAt(prompt, position, markers) is not var (text, next))
            {
                position++;
                continue;
            }

            Add(segments, speaker, prompt[start..position]);
            Add(segments, PromptPart.Marker, text);
            speaker = next;
            position += text.Length;
            start = position;
        }

        // Flushes any text after the last marker. Example: user prefix "<u>" and end "</s>" turn
        // "<u>hi</s>x" into Marker "<u>", User "hi", Marker "</s>", Other "x".
        Add(segments, speaker, prompt[start..]);
        return segments;
    }

    private static List<(string Text, PromptPart Part)> MarkersOf(
        ChatTemplate? template)
    {
        var markers = new List<(string Text, PromptPart Part)>();
        if (template is null) return markers;

        void Add(string? text, PromptPart speaker)
        {
            if (!string.IsNullOrEmpty(text)) markers.Add((text, speaker));
        }

        Add(template.SystemPrefix, PromptPart.System);
        Add(template.UserPrefix, PromptPart.User);
        Add(template.AssistantPrefix, PromptPart.Assistant);
        Add(template.EndOfTurn, PromptPart.Other);

        // Longest first, in case one marker begins with another.
        markers.Sort((left, right) => right.Text.Length.CompareTo(left.Text.Length));
        return markers;
    }

    private static (string Text, PromptPart Part)? MarkerAt(
        string prompt,
        int index,
        List<(string Text, PromptPart Part)> markers)
    {
        foreach (var marker in markers)
        {
            if (prompt.AsSpan(index).StartsWith(marker.Text, StringComparison.Ordinal))
                return marker;
        }
        return null;
    }

    private static void Add(
        List<PromptSegment> segments,
        PromptPart part,
        string text)
    {
        // Empty runs are dropped, which happens when two markers touch or the prompt begins with
        // one.
        if (text.Length == 0) return;

        // Adjacent runs of the same part are joined, so two touching markers come out as a single
        // Marker segment.
        if (segments.Count > 0 && segments[^1].Part == part)
        {
            segments[^1] = segments[^1] with { Text = segments[^1].Text + text };
            return;
        }

        segments.Add(new(part, text));
    }
}
