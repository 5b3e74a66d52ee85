/*
 * Shows and hides an informational modal window by setting the visibility of its SmModalWindow
 * reference and re-rendering. Both methods do nothing while BaseWindow is null.
 */
using Microsoft.AspNetCore.Components.Web;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;

namespace PririDex.SharedComponents.Search;

public partial class SearchInfoWindow : SeltavanComponentBase
{
    SmModalWindow? BaseWindow = null;

    public async Task ShowWindow()
    {
        if (BaseWindow != null)
        {
            BaseWindow.IsVisible = true;

            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Completed Edit-Action
    /// </summary>
    private async Task CloseButton_Clicked(MouseEventArgs obj)
    {
        if (BaseWindow != null)
        {
            BaseWindow.IsVisible = false;

            await InvokeAsync(StateHasChanged);
        }
    }
}
