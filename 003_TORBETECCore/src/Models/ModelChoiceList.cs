/*
 * Builds the item list for a model picker from own checkpoints and linked external models, and
 * tells which item matches the currently loaded model. Group headers are placed in the list only
 * when both groups have entries, and Selectable removes them again. ResidentKey turns a JSON
 * description of the loaded model into a key, and IsResident builds the same kind of key from a
 * list item and compares the two.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TORBETEC.Core.Checkpoints;

namespace TORBETEC.Core.Models;

public sealed record ModelGroupHeader(string Title)
{
    public override string ToString() => Title;
}

public static class ModelChoiceList
{
    public static object[] Build(
        IEnumerable<CheckpointInfo> own, IEnumerable<ExternalModelChoice> linked,
        string ownTitle, string localTitle)
    {
        var ownItems = own.Cast<object>().ToList();
        var linkedItems = linked.Cast<object>().ToList();
        // With one group empty the headers are left out and the list is just the other group.
        if (ownItems.Count == 0 || linkedItems.Count == 0) return [.. ownItems, .. linkedItems];
        var items = new List<object> { new ModelGroupHeader(ownTitle) };
        items.AddRange(ownItems);
        items.Add(new ModelGroupHeader(localTitle));
        items.AddRange(linkedItems);
        return items.ToArray();
    }

    public static IEnumerable<object> Selectable(IEnumerable<object> items) =>
        items.Where(item => item is not ModelGroupHeader);

    public static string? ResidentKey(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("kind", out var kind))
            return null;
        // Checkpoint keys use the normalized full path, so relative paths and trailing separators
        // still match.
        if (kind.GetString() == "checkpoint" &&
            value.TryGetProperty("checkpoint_dir", out var directory) &&
            directory.GetString() is { Length: > 0 } path)
            return "checkpoint:" + Normalize(path);
        if (kind.GetString() != "external") return null;
        var loaded = ExternalModelChoice.LoadedKeyOf(value);
        return loaded is null ? null : "external:" + loaded;
    }

    public static bool IsResident(object item, string? residentKey) => residentKey is not null && item switch
    {
        CheckpointInfo info =>
            string.Equals("checkpoint:" + Normalize(info.Directory), residentKey, StringComparison.OrdinalIgnoreCase),
        ExternalModelChoice choice =>
            string.Equals("external:" + choice.Source.Id + "|" + choice.Source.Fingerprint,
                residentKey, StringComparison.Ordinal),
        _ => false
    };

    private static string Normalize(string path)
    {
        // A path that cannot be resolved is kept unchanged, so these lookups do not throw.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
            or PathTooLongException) { return path; }
    }
}
