/*
 * Uses reflection to find the OptionModel properties whose Display description carries an option
 * key, and compares two models on those properties alone. Each mapped property's value is
 * serialized to JSON with shared options, and a key counts as changed when the two JSON strings
 * differ. OptionsRequestScope reuses the same serializer options to clone models.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json;
using PririDex.Common.Objects.Grid;
using PririDex.Common.Objects.LinkList;
using PririDex.Common.Serialization;

namespace PririDex.Common.Models.DisplaySettings;

/// <summary>
/// Reflection-derived option key metadata for the mapped personal/company subset.
/// </summary>
public static class OptionModelKeys
{
    /// <summary>
    /// Must stay declared before MappedKeys, because static initializers run in textual order and
    /// MappedKeys reads this array.
    /// </summary>
    private static readonly (PropertyInfo Property, string Key)[] Mapped = typeof(OptionModel)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Select(property => (Property: property, Key: ParseKey(property)))
        .Where(entry => entry.Key != null)
        .Select(entry => (entry.Property, entry.Key!))
        .ToArray();

    internal static readonly JsonSerializerOptions SerializerOptions = CreateSerializerOptions();

    /// <summary>
    /// The fixed, order-insensitive set of mapped scalar option keys.
    /// </summary>
    public static IReadOnlyList<string> MappedKeys { get; } =
        Mapped.Select(entry => entry.Key).ToArray();
    
    /// <summary>
    /// Returns true when <paramref name="key"/> is one of <see cref="MappedKeys"/>.
    /// </summary>
    public static bool IsMappedKey(string? key)
        => key is not null && MappedKeys.Contains(key, StringComparer.Ordinal);
    
    /// <summary>
    /// Compares only mapped keys by deterministic JSON value, reports property order, skips unmapped agent options.
    /// </summary>
    public static IReadOnlyList<string> GetChangedKeys(OptionModel before, OptionModel after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // Keys come back in the order of Mapped; properties without a key are never compared.
        return Mapped
            .Where(entry => Serialize(entry.Property, before) != Serialize(entry.Property, after))
            .Select(entry => entry.Key)
            .ToArray();
    }
    
    private static string Serialize(PropertyInfo property, OptionModel model)
        => JsonSerializer.Serialize(property.GetValue(model), property.PropertyType, SerializerOptions);
    
    private static string? ParseKey(PropertyInfo property)
    {
        var parts = property.GetCustomAttribute<DisplayAttribute>()?.Description?.Split('#');
        // The description must start with '#', must contain at least two '#', and its second part
        // must hold exactly two commas: '#a,b,c#x' maps to key 'a,b,c', while '#a,b#x', '#a,b,c'
        // and 'a,b,c#x#y' are skipped.
        if (parts is null || parts.Length < 3 || parts[0].Length != 0 || parts[1].Count(c => c == ',') != 2)
        {
            return null;
        }

        return parts[1];
    }

    private static JsonSerializerOptions CreateSerializerOptions()
    {
        var options = StandardSerializerOptions.GetOptions();
        // Registered so these enum properties serialize the same way in comparisons and in clones.
        options.Converters.Add(new IntOrStringEnumConverter<TabSettingsEnum>());
        options.Converters.Add(new IntOrStringEnumConverter<TabTextStyleEnum>());
        options.Converters.Add(new IntOrStringEnumConverter<IconSizeEnum>());

        return options;
    }
}
