/*
 * Deserializes JSON text into T with System.Text.Json, building fresh options on each call that
 * register TypeConverter.
 */
using PririDex.Common.Objects.Seltavan;
using System.Text.Json;

namespace PririDex.Common.Helpers
{
    public class MessageSerialization
    {
        public static T? Deserialize<T>(string message)
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new TypeConverter() }             
            };
            return JsonSerializer.Deserialize<T?>(message, options);
        }
    }
}
