/*
 * Reads an error message from a legacy JSON response text. Text that does not contain "Error"
 * means no error. Otherwise the message is the string value of the keys entry whose fieldName is
 * ErrorMessage. Invalid JSON, any other shape, or a missing entry returns the whole text as the
 * error.
 */
using System;
using System.Text.Json;

namespace PririDex.SharedComponents.ProfileCard.Model;

public static class LegacyHandleObjectResponse
{
    public static bool ContainsError(string responseText)
    {
        return GetErrorMessage(responseText) != null;
    }

    public static string? GetErrorMessage(string responseText)
    {
        // Ordinal, case-sensitive check that skips parsing, so text with only "error" yields null.
        if (!responseText.Contains("Error", StringComparison.Ordinal)) return null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(responseText);

            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("keys", out JsonElement keys) ||
                keys.ValueKind != JsonValueKind.Array) return responseText;


            foreach (JsonElement key in keys.EnumerateArray())
            {
                if (key.ValueKind == JsonValueKind.Object &&
                    key.TryGetProperty("fieldName", out JsonElement fieldName) &&
                    string.Equals(fieldName.GetString(), "ErrorMessage", StringComparison.Ordinal))
                {
                    if (!key.TryGetProperty("value", out JsonElement value) || value.ValueKind != JsonValueKind.String)
                        return responseText;

                    string? message = value.GetString();
                    // A blank ErrorMessage value counts as no error, so ContainsError returns
                    // false.
                    return string.IsNullOrWhiteSpace(message) ? null : message;
                }
            }
        }
        catch (JsonException)
        {
            return responseText;
        }
        return responseText;
    }
}
