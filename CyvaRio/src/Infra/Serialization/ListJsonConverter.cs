using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvaRio.Infra.Serialization;

/// <summary>
/// Reads a sequence of T (or of a type derived from T) into a List and writes it as one JSON
/// array, so a deferred sequence is materialised once instead of on every enumeration.
/// </summary>
public class ListJsonConverter<T> : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        ElementType(typeToConvert) is { } elementType && typeof(T).IsAssignableFrom(elementType);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(ListConverter<>).MakeGenericType(ElementType(typeToConvert)))!;

    private static Type ElementType(Type type) =>
        type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? type.GetGenericArguments()[0] : null;

    private sealed class ListConverter<TElement> : JsonConverter<IEnumerable<TElement>>
    {
        public override IEnumerable<TElement> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            JsonSerializer.Deserialize<List<TElement>>(ref reader, options);

        public override void Write(Utf8JsonWriter writer, IEnumerable<TElement> value, JsonSerializerOptions options) =>
            JsonSerializer.Serialize(writer, value.ToList(), options);
    }
}
