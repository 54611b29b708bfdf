using System.Text.Json;
using TORBETEC.Core.Checkpoints;

namespace TORBETEC.Core.Models;

/// <summary>A linked external model offered in a model list beside the trained checkpoints.</summary>
public sealed record ExternalModelChoice(ExternalModelLink Source, string Label)
{
    public string NameLabel => $"{Source.Name} ({Label})";

    public override string ToString() => NameLabel;

    /// <summary>The stored key of a list item; null for headers and null.</summary>
    public static string? Key(object? item) => item switch
    {
        CheckpointInfo info => "checkpoint:" + info.Directory,
        ExternalModelChoice choice => "external:" + choice.Source.Id,
        _ => null
    };

    /// <summary>"source_id|source_fingerprint" of the engine's loaded session, or null.</summary>
    public static string? LoadedKeyOf(JsonElement? session) =>
        session is { ValueKind: JsonValueKind.Object } value &&
        value.TryGetProperty("source_id", out var id) && id.ValueKind == JsonValueKind.String &&
        value.TryGetProperty("source_fingerprint", out var fingerprint) && fingerprint.ValueKind == JsonValueKind.String
            ? id.GetString() + "|" + fingerprint.GetString()
            : null;
}
