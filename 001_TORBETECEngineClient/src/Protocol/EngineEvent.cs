using System.Text.Json;
using TORBETEC.Core.Json;

namespace TORBETEC.Engine.Client.Protocol;

/// <summary>
/// One event message from the engine. <see cref="JobId"/> comes from the envelope and is
/// <c>null</c> for an event that belongs to no job; <see cref="Params"/> is always an object
/// that outlives the line it was read from.
/// </summary>
public sealed record EngineEvent(string Method, string JobId, JsonElement Params)
{
    /// <summary>The params read as <typeparamref name="T"/> with the wire's naming; default when they do not fit.</summary>
    public T ParamsAs<T>()
    {
        try
        {
            return Params.Deserialize<T>(TorbetecJson.Wire);
        }
        catch (JsonException)
        {
            return default;
        }
        catch (NotSupportedException)
        {
            return default;
        }
    }
}
