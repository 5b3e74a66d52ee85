/*
 * The tests render SmGrid with bUnit, put a view and its rows straight into non-public properties
 * by reflection, and then drive the Telerik grid through its filter-menu buttons and its state.
 * The test class is itself the bUnit context, so JSInterop, Services and Render belong to it.
 * Services the grid injects come from DefaultServices, a fallback provider that builds the
 * program's own types from defaults, with Defaults as the proxy behind every interface it serves.
 * Results are checked in the markup or in the grid's state, read through the private Grid
 * property.
 */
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
        // Both must be set before Render, since the grid's injections are resolved when it is
        // first rendered.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddFallbackServiceProvider(new DefaultServices());
        var cut = Render<SmGrid>(p => p.Add(g => g.Id, "g1"));

        // The view and its rows come from the server; here they are set where the load puts them.
        var view = new SeltavanView { ViewName = "V" };
        // The column is NAME for class 5, while the rows hold the value under K5_NAME; the filter
        // checked at the end names K5_NAME as its member, so the grid addresses the field by that
        // combined key.
        view.ColumnSettings.Add(new ColumnSetting("NAME", "Name", typeof(string)) { ClassId = 5 });
        // Three rows with Anna twice; the filter list is expected to show each value once, after
        // the select-all entry.
        var rows = new[] { "Anna", "Bert", "Anna" }
            .Select((name, i) => new SeltavanItem(null!) { ["CLASS_ID"] = 5, ["OBJECT_ID"] = i + 1, ["K5_NAME"] = name })
            .ToList();
        Set(cut.Instance, "View", view);
        Set(cut.Instance, "GridDataEx", rows);
        cut.Render();

        // The view has one column, so this is its only filter button.
        await cut.Find("th button.k-grid-filter-menu").ClickAsync(new MouseEventArgs { ClientX = 100, ClientY = 50 });
        var values = cut.FindAll("label.k-checkbox-label").Select(l => l.TextContent.Trim()).ToList();
        Assert.Equal(new[] { "Alle auswählen", "Anna", "Bert" }, values);

        // Ticking Anna and confirming with Ok applies the filter.
        await cut.FindAll("label.k-checkbox-label").Single(l => l.TextContent.Contains("Anna")).QuerySelector("input")!
            .ChangeAsync(new ChangeEventArgs { Value = true });
        await cut.FindAll("button.sm-dialog-buttons").Single(b => b.TextContent.Contains("Ok")).ClickAsync(new MouseEventArgs());

        var grid = (TelerikGrid<SeltavanItem>)typeof(SmGrid).GetProperty("Grid", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(cut.Instance)!;
        // The filter sits inside a composite descriptor; flattening its leaves and asking for a
        // single one makes sure exactly one value condition was set.
        var filter = Assert.Single(grid.GetState().FilterDescriptors.OfType<CompositeFilterDescriptor>().SelectMany(c => c.FilterDescriptors).OfType<FilterDescriptor>());
        Assert.Equal(("K5_NAME", FilterOperator.IsEqualTo, (object)"Anna"), (filter.Member, filter.Operator, filter.Value));
        Assert.True(cut.Instance.FilterSet);
    }

    [Fact]
    public async Task Reopened_column_filter_still_lists_the_values_it_filters_out()
    {
        var cut = RenderGridWithNames();
        await cut.Find("th button.k-grid-filter-menu").ClickAsync(new MouseEventArgs { ClientX = 100, ClientY = 50 });
        await cut.FindAll("label.k-checkbox-label").Single(l => l.TextContent.Contains("Anna")).QuerySelector("input")!
            .ChangeAsync(new ChangeEventArgs { Value = true });
        await cut.FindAll("button.sm-dialog-buttons").Single(b => b.TextContent.Contains("Ok")).ClickAsync(new MouseEventArgs());

        // After filtering to Anna, Bert is filtered out, yet the reopened list must still offer
        // both values.
        await cut.Find("th button.k-grid-filter-menu").ClickAsync(new MouseEventArgs { ClientX = 100, ClientY = 50 });
        var values = cut.FindAll("label.k-checkbox-label").Select(l => l.TextContent.Trim()).ToList();
        Assert.Equal(new[] { "Alle auswählen", "Anna", "Bert" }, values);
    }

    [Fact]
    public async Task Local_grid_grouped_by_a_column_shows_its_rows_under_the_groups()
    {
        var cut = RenderGridWithNames();
        await GroupByAsync(cut, "K5_NAME");

        // Two groups (Anna, Bert) over all three data rows.
        Assert.Equal(2, cut.FindAll("tr.k-grouping-row").Count);
        Assert.Equal(3, cut.FindAll("tr.k-master-row").Count);
    }

    [Fact]
    public async Task Column_filter_opens_on_a_local_grid_grouped_by_two_columns()
    {
        var cut = RenderGridWithNames();
        await GroupByAsync(cut, "K5_NAME", "K5_CITY");

        await cut.Find("th button.k-grid-filter-menu").ClickAsync(new MouseEventArgs { ClientX = 100, ClientY = 50 });
        var values = cut.FindAll("label.k-checkbox-label").Select(l => l.TextContent.Trim()).ToList();
        Assert.Equal(new[] { "Alle auswählen", "Anna", "Bert" }, values);
    }

    [Fact]
    public async Task Reopened_date_filter_keeps_a_range_that_ends_today()
    {
        var cut = RenderGridWithNames();
        var grid = (TelerikGrid<SeltavanItem>)typeof(SmGrid).GetProperty("Grid", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(cut.Instance)!;
        var state = grid.GetState();
        var range = new CompositeFilterDescriptor { LogicalOperator = FilterCompositionLogicalOperator.And };
        // The range runs from three days ago to one minute before midnight tonight, that is to the
        // end of today.
        range.FilterDescriptors.Add(new FilterDescriptor("K5_D_DAY", FilterOperator.IsGreaterThanOrEqualTo, DateTime.Today.AddDays(-3)));
        range.FilterDescriptors.Add(new FilterDescriptor("K5_D_DAY", FilterOperator.IsLessThanOrEqualTo, DateTime.Today.AddDays(1).AddMinutes(-1)));
        state.FilterDescriptors = [range];
        await cut.InvokeAsync(() => grid.SetStateAsync(state));

        // The third filter button belongs to the Tag column; confirming with Ok without changes
        // must leave the range's start where it was.
        await cut.FindAll("th button.k-grid-filter-menu")[2].ClickAsync(new MouseEventArgs { ClientX = 100, ClientY = 50 });
        await cut.FindAll("button.sm-dialog-buttons").Single(b => b.TextContent.Contains("Ok")).ClickAsync(new MouseEventArgs());

        var start = grid.GetState().FilterDescriptors.OfType<CompositeFilterDescriptor>().SelectMany(c => c.FilterDescriptors)
            .OfType<FilterDescriptor>().Single(f => f.Operator == FilterOperator.IsGreaterThanOrEqualTo);
        Assert.Equal(DateTime.Today.AddDays(-3), start.Value);
    }

    private static async Task GroupByAsync(IRenderedComponent<SmGrid> cut, params string[] members)
    {
        // The load marks the grid ready and its first state set; here that is done where the load does it.
        Set(cut.Instance, "ReadyToRumble", true);
        typeof(SmGrid).GetField("_initialStateSet", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(cut.Instance, true);
        var grid = (TelerikGrid<SeltavanItem>)typeof(SmGrid).GetProperty("Grid", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(cut.Instance)!;
        var state = grid.GetState();
        // Each member becomes one group descriptor, in the order given; any grouping already in
        // the state is replaced.
        state.GroupDescriptors = members.Select(m => new GroupDescriptor { Member = m }).ToList();
        await cut.InvokeAsync(() => grid.SetStateAsync(state));
    }

    private IRenderedComponent<SmGrid> RenderGridWithNames()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddFallbackServiceProvider(new DefaultServices());
        var cut = Render<SmGrid>(p => p.Add(g => g.Id, "g1"));
        var view = new SeltavanView { ViewName = "V" };
        // Three columns for class 5; the date column's rows use the key K5_D_DAY, unlike K5_NAME
        // and K5_CITY, and every row's date is today.
        view.ColumnSettings.Add(new ColumnSetting("NAME", "Name", typeof(string)) { ClassId = 5 });
        view.ColumnSettings.Add(new ColumnSetting("CITY", "Ort", typeof(string)) { ClassId = 5 });
        view.ColumnSettings.Add(new ColumnSetting("DAY", "Tag", typeof(DateTime)) { ClassId = 5 });
        Set(cut.Instance, "View", view);
        Set(cut.Instance, "GridDataEx", new[] { ("Anna", "Bonn"), ("Bert", "Köln"), ("Anna", "Köln") }
            .Select((row, i) => new SeltavanItem(null!) { ["CLASS_ID"] = 5, ["OBJECT_ID"] = i + 1, ["K5_NAME"] = row.Item1, ["K5_CITY"] = row.Item2, ["K5_D_DAY"] = DateTime.Today })
            .ToList());
        cut.Render();
        return cut;
    }

    /// <summary>
    /// Only non-public instance properties are reached; a misspelled name fails with a
    /// NullReferenceException.
    /// </summary>
    private static void Set(SmGrid grid, string property, object value) =>
        typeof(SmGrid).GetProperty(property, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(grid, value);

    // The program's services with nothing behind them: interfaces answer defaults, classes are built from
    // such services. Only the program's own types are served; the framework's come from bUnit.
    private sealed class DefaultServices : IServiceProvider
    {
        /// <summary>
        /// Holds every result built, null included, so each type is built at most once per
        /// provider.
        /// </summary>
        private readonly Dictionary<Type, object?> _made = new();

        public object? GetService(Type type)
        {
            // Types outside the program's namespaces are neither built nor cached and come back
            // null, leaving them to bUnit's own services.
            if (_made.TryGetValue(type, out var made) || type.Namespace?.StartsWith("PririDex") != true)
                return made;
            object? service;
            try
            {
                if (type.IsInterface)
                {
                    // DispatchProxy.Create has a generic overload taking two type arguments and no
                    // parameters; it is called by reflection because the interface is known only
                    // at run time.
                    service = typeof(DispatchProxy).GetMethod(nameof(DispatchProxy.Create), 2, Type.EmptyTypes)!
                        .MakeGenericMethod(type, typeof(Defaults)).Invoke(null, null);
                }
                else
                {
                    // The public constructor with fewest parameters is used; strings get "test",
                    // value types, lists and HttpClient come from Defaults.Of, and other
                    // parameters are resolved through this provider again.
                    var ctor = type.GetConstructors().OrderBy(c => c.GetParameters().Length).First();
                    service = ctor.Invoke(ctor.GetParameters().Select(p => p.ParameterType == typeof(string) ? "test" : Defaults.Of(p.ParameterType) ?? GetService(p.ParameterType)).ToArray());
                }
            }
            catch (TargetInvocationException)
            {
                // When the constructor throws, an object is made without running any constructor,
                // so all its fields keep their default values.
                service = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            }
            return _made[type] = service;
        }
    }

    /// <summary>
    /// Every interface method answers a default: a completed Task or ValueTask, Task&lt;T&gt;
    /// completed with Of(T), null for void, otherwise Of of the return type. For example,
    /// Task&lt;int&gt; yields a task done with 0, and Task&lt;IEnumerable&lt;string&gt;&gt; one
    /// done with an empty List&lt;string&gt;.
    /// </summary>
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

        /// <summary>
        /// Value types get their default instance (0, false, or a default ValueTask&lt;T&gt; that
        /// is already complete); List&lt;T&gt;, IList&lt;T&gt; and IEnumerable&lt;T&gt; get an
        /// empty List&lt;T&gt;; HttpClient gets a new client with no base address; anything else,
        /// strings and arrays included, gets null.
        /// </summary>
        internal static object? Of(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            if (type.IsGenericType && type.GetGenericTypeDefinition() is var d && (d == typeof(List<>) || d == typeof(IList<>) || d == typeof(IEnumerable<>)))
                return Activator.CreateInstance(typeof(List<>).MakeGenericType(type.GetGenericArguments()));
            return type == typeof(HttpClient) ? new HttpClient() : null;
        }
    }
}
