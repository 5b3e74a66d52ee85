/*
 * Turns a JSON class selector into a Class from the ClassManager. A positive integer number or a
 * digit-only string is looked up by id, and any other non-empty string is looked up by name. A
 * missing, null, blank or wrongly typed selector raises a 400 LlmDiscoveryException.
 */
using System.Globalization;
using System.Text.Json;
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Server.WebApi.Services.Llm;

internal static class LlmClassSelectorResolver
{
    internal static Class Resolve(ClassManager classManager, JsonElement selector)
    {
        if (selector.ValueKind == JsonValueKind.Number)
        {
            // TryGetInt32 fails for fractional or out-of-range numbers such as 1.5 or 3000000000,
            // so these are rejected just like zero and negatives.
            if (!selector.TryGetInt32(out var classId) || classId <= 0)
            {
                throw new LlmDiscoveryException(400, "VALIDATION_ERROR", "Class muss eine positive 32-Bit-Klassen-ID enthalten.");
            }

            return classManager.GetClass(classId);
        }

        if (selector.ValueKind == JsonValueKind.String)
        {
            var value = selector.GetString()?.Trim() ?? string.Empty;
            // NumberStyles.None accepts digits only, so "42" selects id 42, while "+42" or "-1" is
            // looked up as a name.
            if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var classId))
            {
                return classManager.GetClass(classId);
            }

            if (value.Length > 0)
            {
                // Returns the first class whose Name equals the text ignoring case, or null when
                // none matches.
                return classManager.AllClasses.FirstOrDefault(item => string.Equals(item.Name, value, StringComparison.OrdinalIgnoreCase));
            }
        }

        // Reached for a missing or null selector and for a string that is empty after trimming.
        if (selector.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null or JsonValueKind.String)
        {
            throw new LlmDiscoveryException(400, "VALIDATION_ERROR", "Class muss einen internen Klassennamen oder eine numerische Klassen-ID enthalten.");
        }

        throw new LlmDiscoveryException(400, "VALIDATION_ERROR", "Class muss als Zeichenfolge oder Zahl angegeben werden.");
    }
}
