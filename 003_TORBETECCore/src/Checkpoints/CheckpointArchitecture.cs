using System.Text.Json;
using TORBETEC.Core.Json;
using TORBETEC.Core.Models;

namespace TORBETEC.Core.Checkpoints;

public static class CheckpointArchitecture
{
    /// <summary>
    /// Read the saved GPT architecture. Missing fields are corruption: a second
    /// source default would transfer incompatible state by bypassing the complete
    /// validation performed when the original run was started.
    /// </summary>
    public static ModelConfig Read(CheckpointDetails details)
    {
        // ValueKind is checked at each level because TryGetProperty throws on an element that is
        // not an object.
        var state = details.TrainerState;
        if (state.ValueKind != JsonValueKind.Object
            || !state.TryGetProperty("settings", out var settings)
            || settings.ValueKind != JsonValueKind.Object
            || !settings.TryGetProperty("model", out var model)
            || model.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The base checkpoint has no model architecture metadata.");
        // Presence is checked first because deserializing would silently leave an absent field at
        // its type default.
        foreach (var p in new[] { "n_layer", "n_head", "n_embd", "block_size", "vocab_size", "bias", "tie_weights", "dropout" })
            if (!model.TryGetProperty(p, out _)) throw new InvalidDataException("The base checkpoint is missing architecture field: " + p);
        return model.Deserialize<ModelConfig>(TorbetecJson.Wire) ?? throw new InvalidDataException("The base checkpoint architecture is invalid.");
    }
}
