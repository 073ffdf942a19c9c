/*
 * Serializes an object to JSON text and deserializes JSON text into a given type.
 */
namespace CyvaRio.Infra.Serializers;

public interface IJsonifier
{
    T Deserialize<T>(string json);

    string Serialize(object o);
}
