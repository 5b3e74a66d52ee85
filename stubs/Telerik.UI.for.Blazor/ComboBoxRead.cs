// Stand-in for Telerik UI for Blazor: the combo box's OnRead, which lets the owner supply the items.
using Microsoft.AspNetCore.Components;
using Telerik.DataSource;

namespace Telerik.Blazor.Components;

public class ComboBoxReadEventArgs
{
    public DataSourceRequest Request { get; set; } = new();
    public System.Collections.IEnumerable Data { get; set; }
    public int Total { get; set; }
}

public partial class TelerikComboBox<TItem, TValue>
{
    [Parameter] public EventCallback<ComboBoxReadEventArgs> OnRead { get; set; }

    protected override Task OnInitializedAsync() => ReadAsync(null);

    /// <summary>Asks OnRead for the items whose text matches the typed filter text (all when empty).</summary>
    async Task ReadAsync(string filterText)
    {
        if (!OnRead.HasDelegate) return;
        var args = new ComboBoxReadEventArgs();
        if (!string.IsNullOrEmpty(filterText))
            args.Request.Filters.Add(new FilterDescriptor(TextField, FilterOperator == StringFilterOperator.Contains ? Telerik.DataSource.FilterOperator.Contains : Telerik.DataSource.FilterOperator.StartsWith, filterText) { MemberType = typeof(string) });
        await OnRead.InvokeAsync(args);
        ReadData = args.Data?.Cast<TItem>().ToList();
        StateHasChanged();
    }
}
