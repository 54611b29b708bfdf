using System.Text.Json;
using System.Text.Json.Serialization;

namespace TORBETEC.Core.Wiki
{
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip)]
    [JsonSerializable(typeof(WikiDocument))]
    public sealed partial class WikiJsonContext : JsonSerializerContext
    {
    }
}
