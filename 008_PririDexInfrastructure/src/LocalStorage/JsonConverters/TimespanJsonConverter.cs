using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PririDex.Infrastructure.LocalStorage.JsonConverters;

/// <summary>
/// Stores a TimeSpan as its constant ("c") text, e.g. "1.02:03:04", and reads that text back.
/// </summary>
public class TimespanJsonConverter : JsonConverter<TimeSpan>
{
    public override TimeSpan Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        TimeSpan.ParseExact(reader.GetString() ?? string.Empty, "c", CultureInfo.InvariantCulture);

    public override void Write(Utf8JsonWriter writer, TimeSpan value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString("c", CultureInfo.InvariantCulture));
}
