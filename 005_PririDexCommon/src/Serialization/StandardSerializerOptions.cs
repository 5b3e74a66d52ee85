/*
 * Builds a new options object on each call, using camelCase property names and indented output.
 */
using System.Text.Json;

namespace PririDex.Common.Serialization;

public class StandardSerializerOptions
{
    public static JsonSerializerOptions GetOptions()
    {
        return new JsonSerializerOptions()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };
    }
}
