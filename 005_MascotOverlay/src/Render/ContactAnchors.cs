/*
 * Reads a JSON file into per-clip contact anchors keyed by exact, case-sensitive clip name. `Load`
 * returns null when the file does not exist. A missing or non-array `anchors` gives an empty set
 * that still carries `sourceSha256`.
 */
using System.IO;
using System.Numerics;
using System.Text.Json;

namespace Mascot.Overlay.Render;

/// <summary>
/// Immutable contact metadata per animation clip, loaded from a JSON file.
/// </summary>
internal sealed class ContactAnchors
{
    public string? SourceSha256 { get; private init; }
    private readonly Dictionary<string, Anchor> _byClip = new(StringComparer.Ordinal);

    public bool TryGet(string clip, out Anchor anchor) => _byClip.TryGetValue(clip, out anchor);
    public int Count => _byClip.Count;

    public static ContactAnchors? Load(string path)
    {
        if (!File.Exists(path)) return null;
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        var result = new ContactAnchors { SourceSha256 = root.TryGetProperty("sourceSha256", out var hash) ? hash.GetString() : null };
        if (!root.TryGetProperty("anchors", out var rawAnchors) || rawAnchors.ValueKind != JsonValueKind.Array) return result;
        foreach (var raw in rawAnchors.EnumerateArray())
        {
            var clip = raw.GetProperty("clip").GetString() ?? "";
            // Entries whose clip is null or empty are skipped.
            if (clip.Length == 0) continue;
            // Only the exact string "R" marks a right hand; any other value or no `hand` property
            // gives left.
            var rightHand = raw.TryGetProperty("hand", out var hand) && string.Equals(hand.GetString(), "R", StringComparison.Ordinal);
            // When `contactTimeSeconds` is absent, contact time defaults to 1.24 seconds.
            var time = raw.TryGetProperty("contactTimeSeconds", out var t) ? (float)t.GetDouble() : 1.24f;
            // `scenePositionXYZ` is required; `GetProperty` throws if it is missing.
            var position = raw.GetProperty("scenePositionXYZ");
            // A later entry with the same clip replaces an earlier one.
            result._byClip[clip] = new Anchor(clip, rightHand, time,
                new Vector3((float)position[0].GetDouble(), (float)position[1].GetDouble(), (float)position[2].GetDouble()));
        }
        return result;
    }

    public readonly record struct Anchor(string Clip, bool RightHand, float ContactTime, Vector3 ScenePosition);
}
