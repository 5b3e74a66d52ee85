// Stand-in for Telerik.DataSource: JSON handling so requests and grouped results survive a round trip
// (descriptor kind, member types and plain filter values).
using System.Dynamic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telerik.DataSource;

/// <summary>Writes a Type as its name and reads it back; unknown names read as null.</summary>
public sealed class TypeNameJsonConverter : JsonConverter<Type>
{
    public override Type? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var name = reader.GetString();
        return string.IsNullOrEmpty(name) ? null : Type.GetType(name, throwOnError: false);
    }

    public override void Write(Utf8JsonWriter writer, Type value, JsonSerializerOptions options)
        => writer.WriteStringValue(Name(value));

    internal static string? Name(Type type)
        => type.Assembly == typeof(object).Assembly ? type.FullName : type.AssemblyQualifiedName;
}

/// <summary>Reads a loosely typed value as string, number, bool, null, list or ExpandoObject instead of a JsonElement.</summary>
public sealed class PlainValueJsonConverter : JsonConverter<object>
{
    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        return JsonValues.ToPlain(document.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
        => JsonValues.WriteValue(writer, value, options);
}

internal static class JsonValues
{
    internal static object? ToPlain(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return element.GetString();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Number:
                if (element.TryGetInt32(out var i)) return i;
                if (element.TryGetInt64(out var l)) return l;
                if (element.TryGetDecimal(out var d)) return d;
                return element.GetDouble();
            case JsonValueKind.Array:
                return element.EnumerateArray().Select(ToPlain).ToList();
            case JsonValueKind.Object:
                IDictionary<string, object?> row = new ExpandoObject();
                foreach (var property in element.EnumerateObject())
                    row[property.Name] = ToPlain(property.Value);
                return row;
            default:
                return null;
        }
    }

    /// <summary>Converts a plain value read from JSON to the given member type where it can; otherwise keeps it.</summary>
    internal static object? ConvertTo(object? value, Type? memberType)
    {
        var target = memberType is null ? null : Nullable.GetUnderlyingType(memberType) ?? memberType;
        if (value is null || target is null || target.IsInstanceOfType(value))
            return value;
        try
        {
            if (target == typeof(DateTime) && value is string s)
                return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (target == typeof(DateTimeOffset) && value is string so)
                return DateTimeOffset.Parse(so, CultureInfo.InvariantCulture);
            if (target == typeof(Guid) && value is string sg)
                return Guid.Parse(sg);
            if (target.IsEnum)
                return value is string se ? Enum.Parse(target, se, true) : Enum.ToObject(target, value);
            if (typeof(IConvertible).IsAssignableFrom(target) && value is IConvertible)
                return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
        }
        return value;
    }

    internal static void WriteValue(Utf8JsonWriter writer, object? value, JsonSerializerOptions options)
    {
        if (value is null || value is DBNull)
            writer.WriteNullValue();
        else
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }

    internal static string Name(string name, JsonSerializerOptions options)
        => options.PropertyNamingPolicy?.ConvertName(name) ?? name;

    internal static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    internal static string GetString(JsonElement element, string name)
        => TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

    internal static TEnum GetEnum<TEnum>(JsonElement element, string name) where TEnum : struct, Enum
    {
        if (!TryGet(element, name, out var value))
            return default;
        if (value.ValueKind == JsonValueKind.Number)
            return (TEnum)Enum.ToObject(typeof(TEnum), value.GetInt32());
        if (value.ValueKind == JsonValueKind.String && Enum.TryParse<TEnum>(value.GetString(), true, out var parsed))
            return parsed;
        throw new JsonException($"'{name}' is not a valid {typeof(TEnum).Name}.");
    }

    internal static Type? GetType(JsonElement element, string name)
        => TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.String
            ? Type.GetType(value.GetString() ?? string.Empty, throwOnError: false)
            : null;
}

/// <summary>Reads and writes IFilterDescriptor as a plain or a composite filter; a composite is told by its filterDescriptors.</summary>
public sealed class FilterDescriptorJsonConverter : JsonConverter<IFilterDescriptor>
{
    public override IFilterDescriptor? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        return Read(document.RootElement);
    }

    private static IFilterDescriptor Read(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new JsonException("A filter descriptor must be a JSON object.");

        if (JsonValues.TryGet(element, nameof(CompositeFilterDescriptor.FilterDescriptors), out var children))
        {
            var composite = new CompositeFilterDescriptor
            {
                LogicalOperator = JsonValues.GetEnum<FilterCompositionLogicalOperator>(element, nameof(CompositeFilterDescriptor.LogicalOperator))
            };
            if (children.ValueKind == JsonValueKind.Array)
            {
                foreach (var child in children.EnumerateArray())
                    composite.FilterDescriptors.Add(Read(child));
            }
            return composite;
        }

        var filter = new FilterDescriptor
        {
            Member = JsonValues.GetString(element, nameof(FilterDescriptor.Member)),
            MemberType = JsonValues.GetType(element, nameof(FilterDescriptor.MemberType)),
            Operator = JsonValues.GetEnum<FilterOperator>(element, nameof(FilterDescriptor.Operator))
        };
        if (JsonValues.TryGet(element, nameof(FilterDescriptor.Value), out var value))
            filter.Value = JsonValues.ConvertTo(JsonValues.ToPlain(value), filter.MemberType);
        return filter;
    }

    public override void Write(Utf8JsonWriter writer, IFilterDescriptor value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        switch (value)
        {
            case CompositeFilterDescriptor composite:
                writer.WriteNumber(JsonValues.Name(nameof(composite.LogicalOperator), options), (int)composite.LogicalOperator);
                writer.WriteStartArray(JsonValues.Name(nameof(composite.FilterDescriptors), options));
                foreach (var child in composite.FilterDescriptors)
                    Write(writer, child, options);
                writer.WriteEndArray();
                break;
            case FilterDescriptor filter:
                writer.WriteString(JsonValues.Name(nameof(filter.Member), options), filter.Member);
                if (filter.MemberType is not null)
                    writer.WriteString(JsonValues.Name(nameof(filter.MemberType), options), TypeNameJsonConverter.Name(filter.MemberType));
                writer.WriteNumber(JsonValues.Name(nameof(filter.Operator), options), (int)filter.Operator);
                writer.WritePropertyName(JsonValues.Name(nameof(filter.Value), options));
                JsonValues.WriteValue(writer, filter.Value, options);
                break;
            default:
                throw new JsonException($"Unknown filter descriptor {value.GetType().Name}.");
        }
        writer.WriteEndObject();
    }
}

/// <summary>Reads a group's Items back as subgroups when it has subgroups, otherwise as rows (ExpandoObject).</summary>
public sealed class AggregateFunctionsGroupJsonConverter : JsonConverter<AggregateFunctionsGroup>
{
    public override AggregateFunctionsGroup? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        return Read(document.RootElement, options);
    }

    private static AggregateFunctionsGroup Read(JsonElement element, JsonSerializerOptions options)
    {
        var group = new AggregateFunctionsGroup
        {
            Member = JsonValues.GetString(element, nameof(AggregateFunctionsGroup.Member)),
            HasSubgroups = JsonValues.TryGet(element, nameof(AggregateFunctionsGroup.HasSubgroups), out var hasSubgroups)
                && hasSubgroups.ValueKind == JsonValueKind.True,
            ItemCount = JsonValues.TryGet(element, nameof(AggregateFunctionsGroup.ItemCount), out var count)
                && count.ValueKind == JsonValueKind.Number ? count.GetInt32() : 0,
            Key = JsonValues.TryGet(element, nameof(AggregateFunctionsGroup.Key), out var key) ? JsonValues.ToPlain(key) : null
        };
        if (JsonValues.TryGet(element, nameof(AggregateFunctionsGroup.Items), out var items) && items.ValueKind == JsonValueKind.Array)
        {
            group.Items = group.HasSubgroups
                ? items.EnumerateArray().Select(item => Read(item, options)).ToList()
                : items.EnumerateArray().Select(JsonValues.ToPlain).ToList();
        }
        if (JsonValues.TryGet(element, nameof(AggregateFunctionsGroup.AggregateResults), out var results) && results.ValueKind == JsonValueKind.Array)
            group.AggregateResults = results.Deserialize<List<AggregateResult>>(options) ?? [];
        return group;
    }

    public override void Write(Utf8JsonWriter writer, AggregateFunctionsGroup value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WritePropertyName(JsonValues.Name(nameof(value.Key), options));
        JsonValues.WriteValue(writer, value.Key, options);
        writer.WriteString(JsonValues.Name(nameof(value.Member), options), value.Member);
        writer.WriteBoolean(JsonValues.Name(nameof(value.HasSubgroups), options), value.HasSubgroups);
        writer.WriteNumber(JsonValues.Name(nameof(value.ItemCount), options), value.ItemCount);
        writer.WritePropertyName(JsonValues.Name(nameof(value.Items), options));
        if (value.Items is null)
        {
            writer.WriteNullValue();
        }
        else
        {
            writer.WriteStartArray();
            foreach (var item in value.Items)
                JsonValues.WriteValue(writer, item, options);
            writer.WriteEndArray();
        }
        writer.WritePropertyName(JsonValues.Name(nameof(value.AggregateResults), options));
        JsonSerializer.Serialize(writer, value.AggregateResults, options);
        writer.WriteEndObject();
    }
}
