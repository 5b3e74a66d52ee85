/*
 * Declares generic conversion of an object to JSON text and back to a typed value.
 */
namespace PririDex.Infrastructure.LocalStorage.Serialization
{
    public interface IJsonSerializer
    {
        string Serialize<T>(T obj);
        T Deserialize<T>(string text);
    }
}
