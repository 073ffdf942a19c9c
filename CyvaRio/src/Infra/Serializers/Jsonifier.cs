using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvaRio.Infra.Serializers;

/// <summary>
/// System.Text.Json with camel-case names, case-insensitive reading and enums as names.
/// </summary>
public class Jsonifier : IJsonifier
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public T Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    public string Serialize(object o) => JsonSerializer.Serialize(o, o?.GetType() ?? typeof(object), Options);
}
