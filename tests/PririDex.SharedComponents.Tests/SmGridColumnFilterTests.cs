using System.Reflection;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using PririDex.Common.Objects;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Grid;
using Telerik.Blazor.Components;
using Telerik.DataSource;

namespace PririDex.SharedComponents.Tests;

// The grid as rendered: a column's filter button lists the column's values; picking one filters the grid.
public class SmGridColumnFilterTests : BunitContext
{
    [Fact]
    public async Task Picking_a_value_in_the_column_filter_filters_the_grid()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddFallbackServiceProvider(new DefaultServices());
        var cut = Render<SmGrid>(p => p.Add(g => g.Id, "g1"));

        // The view and its rows come from the server; here they are set where the load puts them.
        var view = new SeltavanView { ViewName = "V" };
        view.ColumnSettings.Add(new ColumnSetting("NAME", "Name", typeof(string)) { ClassId = 5 });
        var rows = new[] { "Anna", "Bert", "Anna" }
            .Select((name, i) => new SeltavanItem(null!) { ["CLASS_ID"] = 5, ["OBJECT_ID"] = i + 1, ["K5_NAME"] = name })
            .ToList();
        Set(cut.Instance, "View", view);
        Set(cut.Instance, "GridDataEx", rows);
        cut.Render();

        await cut.Find("th button.k-grid-filter-menu").ClickAsync(new MouseEventArgs { ClientX = 100, ClientY = 50 });
        var values = cut.FindAll("label.k-checkbox-label").Select(l => l.TextContent.Trim()).ToList();
        Assert.Equal(new[] { "Alle auswählen", "Anna", "Bert" }, values);

        await cut.FindAll("label.k-checkbox-label").Single(l => l.TextContent.Contains("Anna")).QuerySelector("input")!
            .ChangeAsync(new ChangeEventArgs { Value = true });
        await cut.FindAll("button.sm-dialog-buttons").Single(b => b.TextContent.Contains("Ok")).ClickAsync(new MouseEventArgs());

        var grid = (TelerikGrid<SeltavanItem>)typeof(SmGrid).GetProperty("Grid", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(cut.Instance)!;
        var filter = Assert.Single(grid.GetState().FilterDescriptors.OfType<CompositeFilterDescriptor>().SelectMany(c => c.FilterDescriptors).OfType<FilterDescriptor>());
        Assert.Equal(("K5_NAME", FilterOperator.IsEqualTo, (object)"Anna"), (filter.Member, filter.Operator, filter.Value));
        Assert.True(cut.Instance.FilterSet);
    }

    private static void Set(SmGrid grid, string property, object value) =>
        typeof(SmGrid).GetProperty(property, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(grid, value);

    // The program's services with nothing behind them: interfaces answer defaults, classes are built from
    // such services. Only the program's own types are served; the framework's come from bUnit.
    private sealed class DefaultServices : IServiceProvider
    {
        private readonly Dictionary<Type, object?> _made = new();

        public object? GetService(Type type)
        {
            if (_made.TryGetValue(type, out var made) || type.Namespace?.StartsWith("PririDex") != true)
                return made;
            object? service;
            try
            {
                if (type.IsInterface)
                {
                    service = typeof(DispatchProxy).GetMethod(nameof(DispatchProxy.Create), 2, Type.EmptyTypes)!
                        .MakeGenericMethod(type, typeof(Defaults)).Invoke(null, null);
                }
                else
                {
                    var ctor = type.GetConstructors().OrderBy(c => c.GetParameters().Length).First();
                    service = ctor.Invoke(ctor.GetParameters().Select(p => p.ParameterType == typeof(string) ? "test" : Defaults.Of(p.ParameterType) ?? GetService(p.ParameterType)).ToArray());
                }
            }
            catch (TargetInvocationException)
            {
                service = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            }
            return _made[type] = service;
        }
    }

    public class Defaults : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            var type = method!.ReturnType;
            if (type == typeof(Task)) return Task.CompletedTask;
            if (type == typeof(ValueTask)) return ValueTask.CompletedTask;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0])
                    .Invoke(null, [Of(type.GetGenericArguments()[0])]);
            return type == typeof(void) ? null : Of(type);
        }

        internal static object? Of(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            if (type.IsGenericType && type.GetGenericTypeDefinition() is var d && (d == typeof(List<>) || d == typeof(IList<>) || d == typeof(IEnumerable<>)))
                return Activator.CreateInstance(typeof(List<>).MakeGenericType(type.GetGenericArguments()));
            return type == typeof(HttpClient) ? new HttpClient() : null;
        }
    }
}
