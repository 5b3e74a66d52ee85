/*
 * Writes a ClassManager as a JSON object holding only its Version string, and reads such an object
 * back while ignoring every other property.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace PririDex.Common.Objects.Seltavan;

public class ClassManagerConverter : JsonConverter<ClassManager>
{
    public override ClassManager Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        ClassManager ret = new ClassManager();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.PropertyName)
            {
                var propertyName = reader.GetString();
                // Moves onto the property's value so it can be read or skipped.
                reader.Read();

                // A JSON null Version becomes an empty string. Other values, nested objects
                // included, are skipped whole, so the next EndObject closes this object.
                if (!string.IsNullOrEmpty(propertyName) && propertyName == "Version")
                    ret.Version = reader.GetString() ?? "";
                else
                    reader.Skip();
            }

            else if (reader.TokenType == JsonTokenType.EndObject)
                return ret;
        }

        // Reached only if input ends before the closing brace.
        return ret;
    }

    public override void Write(Utf8JsonWriter writer, ClassManager value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        writer.WriteString("Version", value.Version);

        writer.WriteEndObject();
    }
}
