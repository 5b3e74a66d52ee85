/*
 * Tears down the view in two phases. First it marks itself as disposing, saves the saved-view
 * selection, closes the planning owner, stops the refresh timer, cancels pending work, unhooks the
 * mutation observer and asks each child control to start its own disposal. Next it copies the
 * child references into locals, clears the fields, sets IsDisposed and requests a render. Only
 * after that render does it call DisposeAsync on the captured children. Most steps sit in empty
 * catch blocks, so a failure in one does not stop the rest.
 */
using PririDex.Common;
using PririDex.Common.Identity;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Geo;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.LinkList;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.Tree;
using PririDex.SharedComponents.Viewer;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using System.Text.Json.Nodes;

namespace PririDex.SharedComponents.Application;

public partial class SeltavanView : SeltavanComponentBase
{
    public async Task StartDisposeAsync()
    {
        // The flag is set before the first await, so a second call made during the awaits below
        // returns at once instead of running teardown twice.
        if (_isDisposing)
            return;
        _isDisposing = true;

        // These run before anything is cleared, while the child controls and the planning host are
        // still assigned.
        await CaptureSavedViewSelectionAsync();
        await ClosePlanningOwnerAsync();

        try
        {
            // The timer is stopped and its handler detached, so no further Elapsed callbacks reach
            // this view; the handler is removed only if one was stored.
            _refreshTimer?.Stop();
            if (_refreshHandler is not null)
                _refreshTimer?.Elapsed -= _refreshHandler!;
        }
        catch { }
        try
        {
            if (_cancellation is not null)
            {
                await _cancellation.CancelAsync();
            }
        }
        catch { }
        _panesCloseable = true;
        DockManager = null;
        try
        {
            if (StateProvider.MutationObserver is SmMutationObserver h)
            {
                h.RemoveObserver(EndLoggerAsync);
            }
        }
        catch { }

        // Each child gets StartDisposeAsync while its field still points to it; the link list is
        // passed false.
        if (Grid != null)
        {
            try
            {
                await Grid.StartDisposeAsync();
            }
            catch { }
        }
        if (ProfileCard != null)
        {
            try
            {
                await ProfileCard.StartDisposeAsync();
            }
            catch { }
        }
        if (LinkListControl != null)
        {
            try
            {
                await LinkListControl.StartDisposeAsync(false);
            }
            catch { }
        }
        if (Tree != null)
        {
            try
            {
                await Tree.StartDisposeAsync();
            }
            catch { }
        }

        // These locals keep the children reachable for the final DisposeAsync calls after the
        // fields are nulled below.
        SmGrid? grid = Grid;
        SmTree? tree = Tree;
        LinkListControl? linkListLL = LinkListControl;
        ProfileCard.ProfileCard? profileCard = ProfileCard;
        PdfViewer? pdfviewer = _PdfViewer;
        GeoControl? geoControl = _geoControl;


        Grid = null;
        Tree = null;
        LinkListControl = null;
        ProfileCard = null;
        _PdfViewer = null;
        _planningViewHost = null;
        _geoControl = null;
        IsDisposed = true;
        try
        {
            await InvokeAsync(StateHasChanged);
        }
        catch { }
        await Task.Yield(); // prompt Blazor to propagate isDisposed=true to all parameter binding chains before we dispose services
        await Task.Delay(1); // allow final binding updates to settle
        // The PDF viewer and geo control had no start phase and are only disposed here.
        if (grid != null)
        {
            try
            {
                await grid.DisposeAsync();
            }
            catch { }
        }
        if (tree != null)
        {
            try
            {
                await tree.DisposeAsync();
            }
            catch { }
        }
        if (linkListLL != null)
        {
            try
            {
                await linkListLL.DisposeAsync();
            }
            catch { }
        }
        if (profileCard != null)
        {
            try
            {
                await profileCard.DisposeAsync();
            }
            catch { }
        }
        if (pdfviewer != null)
        {
            try
            {
                await pdfviewer.DisposeAsync();
            }
            catch { }
        }
        if (geoControl != null)
        {
            try
            {
                await geoControl.DisposeAsync();
            }
            catch { }
        }
    }
}
