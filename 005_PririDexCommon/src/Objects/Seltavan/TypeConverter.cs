/*
 * Writes a Type to JSON as its full name and reads it back with Type.GetType, which yields null
 * for a name it cannot resolve.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace PririDex.Common.Objects.Seltavan;

public class TypeConverter : JsonConverter<Type>
{
    public override Type? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var t = Type.GetType(reader.GetString()!);
        return t;
    }

    public override void Write(Utf8JsonWriter writer, Type value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.FullName);
    }
}
