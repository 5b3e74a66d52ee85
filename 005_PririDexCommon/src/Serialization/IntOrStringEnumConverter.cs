/*
 * JSON converter for any enum type. It reads either a number or a name, but always writes the
 * number.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PririDex.Common.Serialization
{
    public class IntOrStringEnumConverter<T> : JsonConverter<T> where T : struct, System.Enum
    {
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A number token is cast directly to T. A number outside the Int32 range fails
            // TryGetInt32 and falls through to the exception.
            if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out int intValue))
                return (T)System.Enum.ToObject(typeof(T), intValue);
            // Names match case-insensitively, so "active" reads as Active. Enum.TryParse also
            // accepts numeric text such as "2".
            if (reader.TokenType == JsonTokenType.String &&
                System.Enum.TryParse(reader.GetString(), true, out T enumValue))
                return enumValue;
            throw new JsonException($"Unable to convert value to enum {typeof(T)}.");
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            // Always write as number – most common for backend integration
            writer.WriteNumberValue(Convert.ToInt32(value));
        }
    }
}
