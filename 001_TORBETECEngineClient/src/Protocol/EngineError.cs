using System.Text.Json;

namespace TORBETEC.Engine.Client.Protocol;

/// <summary>The error object of a response: a short code, a message for a person, and optional data.</summary>
public sealed record EngineError(string Code, string Message, JsonElement? Data = null);
