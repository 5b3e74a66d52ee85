/*
 * A single search input with one button. Depending on AllowAdd, the button either asks the parent
 * to add another box or asks it to remove this one, passing the component itself so the parent can
 * identify it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using PririDex.SharedComponents.Core;

namespace PririDex.SharedComponents.Search;

public partial class SearchTextBox : SeltavanComponentBase
{
    [Parameter] public string Text { get; set; } = "";

    [Parameter] public bool AllowAdd { get; set; } = true;

    [Parameter] public EventCallback<SearchTextBox> OnAddTextBox { get; set; }

    [Parameter] public EventCallback<SearchTextBox> OnRemoveTextBox { get; set; }

    private async Task OnButtonClick(MouseEventArgs obj)
    {
        // If no callback is bound for the current mode, the click does nothing.
        if (AllowAdd && OnAddTextBox.HasDelegate)
        {
            await OnAddTextBox.InvokeAsync(this);
        }
        else if (!AllowAdd && OnRemoveTextBox.HasDelegate)
        {
            await OnRemoveTextBox.InvokeAsync(this);
        }
    }
}
