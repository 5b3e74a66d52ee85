// Stand-in for Telerik.DataSource.Extensions: helpers on System.Type.
namespace Telerik.DataSource.Extensions;

public static class TypeExtensions
{
    /// <summary>The default value of the type: a new instance for value types, null otherwise.</summary>
    public static object? DefaultValue(this Type type) =>
        type.IsValueType && Nullable.GetUnderlyingType(type) is null ? Activator.CreateInstance(type) : null;
}
