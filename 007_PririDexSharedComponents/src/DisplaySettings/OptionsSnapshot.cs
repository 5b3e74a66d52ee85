/*
 * Copies an `OptionModel` into a JSON string and later writes its values back onto an existing
 * instance. `Restore` deserializes a fresh model and assigns every public, readable, writable,
 * non-indexed property onto the target by reflection. The target keeps its identity for code that
 * holds it. Values survive only as far as the JSON round trip keeps them.
 */
using System.Reflection;
using System.Text.Json;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Common.Objects.Grid;
using PririDex.Common.Objects.LinkList;
using PririDex.Common.Serialization;

namespace PririDex.SharedComponents.DisplaySettings;

internal sealed class OptionsSnapshot
{
    // Any property added to OptionModel later is restored here
    // automatically, without anyone remembering to extend the lists.
    private static readonly PropertyInfo[] RestorableProperties = typeof(OptionModel)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(property => property.CanRead
            && property.CanWrite
            && property.GetIndexParameters().Length == 0)
        .ToArray();

    private readonly string _serializedOptions;

    private OptionsSnapshot(string serializedOptions)
    {
        _serializedOptions = serializedOptions;
    }

    internal static OptionsSnapshot Capture(OptionModel options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return new OptionsSnapshot(JsonSerializer.Serialize(options, CreateSerializerOptions()));
    }

    internal void Restore(OptionModel target)
    {
        ArgumentNullException.ThrowIfNull(target);

        var restored = JsonSerializer.Deserialize<OptionModel>(
            _serializedOptions,
            CreateSerializerOptions()) ?? throw new JsonException("The options snapshot did not contain an OptionModel.");

        foreach (var property in RestorableProperties)
        {
            // Reference-typed values come from the freshly deserialized copy, so the target never
            // shares them with the captured model.
            property.SetValue(target, property.GetValue(restored));
        }
    }

    /// <summary>
    /// Each capture and restore builds its own options with these converters added.
    /// </summary>
    private static JsonSerializerOptions CreateSerializerOptions()
    {
        var options = StandardSerializerOptions.GetOptions();

        // The converters accept enums both as numbers and as names.
        options.Converters.Add(new IntOrStringEnumConverter<TabSettingsEnum>());
        options.Converters.Add(new IntOrStringEnumConverter<TabTextStyleEnum>());
        options.Converters.Add(new IntOrStringEnumConverter<IconSizeEnum>());

        return options;
    }
}
