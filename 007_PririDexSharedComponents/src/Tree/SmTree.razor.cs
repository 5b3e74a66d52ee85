using log4net;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects.Views;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.ProfileCard.Model;
using System.Drawing;
using System.Text.Json;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.Tree;

/// <summary>
/// SmTree component that displays a hierarchical tree view of data with lazy loading capabilities.
/// </summary>
public partial class SmTree : SeltavanComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Ends the freeze of the given swap generation and rebinds the view to the live data.
    /// </summary>
    private async Task EndFreezeAsync(long generation)
    {
        // If another swap already replaced generation/clone while we were
        // delaying, the flag is already false — don't stomp the new freeze.
        if (!IsFrozen || _displayGeneration != generation || _disposing || _disposed)
        {
            // The stale-generation check leaves a newer swap's freeze in place; only the swap that
            // started this delay may lift it.
            return;
        }

        // Unfreeze only drops the snapshot and schedules EndSwapAsync, so the rebind below is
        // still needed to show the live data.
        Unfreeze();

        // Unfreeze points Data/ExpandedItems back at the live objects, so force
        // a Telerik rebind + re-render to show any refreshed data.
        try
        {
            // Render failures after disposal are swallowed here because this runs from a
            // fire-and-forget delay.
            _treeView?.Rebind();
            await InvokeAsync(StateHasChanged);
        }
        catch
        {
        }
    }

    /// <summary>Clears _restoreInputBlocked for the given generation. Bind-free, so no rebind is needed.</summary>
    private async Task EndInputBlockAsync(long generation)
    {
        // The generation check stops a delayed call from an older restore from unblocking input
        // that a newer restore has just blocked.
        if (!_restoreInputBlocked || _displayGeneration != generation || _disposing || _disposed)
        {
            return;
        }

        // Input blocking does not feed any Telerik binding, so a plain re-render is enough and no
        // Rebind is needed.
        _restoreInputBlocked = false;

        try
        {
            await InvokeAsync(StateHasChanged);
        }
        catch
        {
        }
    }

    /// <summary>The hierarchy the root TelerikTreeView renders: the frozen snapshot while a swap is in
    /// progress, otherwise the live <see cref="HierarchicalData"/>.</summary>
    private System.Collections.Generic.List<TreeItem> DisplayedData => _frozenData ?? HierarchicalData;

    /// <summary>Expanded-items twin of <see cref="DisplayedData"/> — also frozen during a swap so the
    /// raw @bind-Expanded setter can't write the outgoing tree's expansion state back mid-swap (see
    /// <see cref="OnExpandedItemsChanged"/>).</summary>
    private System.Collections.Generic.IEnumerable<object> DisplayedExpandedItems => _frozenExpanded ?? ExpandedItems;

    /// <summary>Setter for the root TelerikTreeView's two-way <c>@bind-Expanded</c>. While a swap is in
    /// progress the expanded set is frozen to the snapshot taken before that swap began, so the
    /// component's write-back is ignored during that window.</summary>
    private void OnExpandedItemsChanged(System.Collections.Generic.IEnumerable<object> value)
    {
        // While frozen, the view is bound to _frozenExpanded. Writing here would store the
        // outgoing tree's expansion into the live ExpandedItems.
        if (IsFrozen)
        {
            return;
        }
        ExpandedItems = value;
    }

    /// <summary>
    /// Ends the freeze without waiting for the settle delay.
    /// </summary>
    private void Unfreeze()
    {
        // Calling this twice, or when no freeze is active, does nothing. Without this guard a
        // second call would restart the swap timer.
        if (_frozenData is null)
        {
            return;
        }

        _frozenData = null;
        _frozenExpanded = null;

        // Keep the swap state through the fresh render too;
        // EndSwapAsync clears it shortly after.
        _swapping = true;
        // This is fire-and-forget: Unfreeze stays synchronous, and any failure after disposal is
        // swallowed inside EndSwapAsync.
        _ = EndSwapAsync();
    }

    private async Task EndSwapAsync()
    {
        try
        {
            // The swap flag is kept for SwapAnimationSuppressionMs after unfreezing, so the first
            // render of the live tree still counts as part of the swap.
            await Task.Delay(SwapAnimationSuppressionMs);
            // Once disposal has begun, the flag is left as is and no render is requested on a
            // torn-down component.
            if (_disposing || _disposed)
            {
                return;
            }

            _swapping = false;
            await InvokeAsync(StateHasChanged);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Gets or sets the callback invoked when tree selection changes, providing selected objects.
    /// </summary>
    [Parameter]
    public System.Action<List<SeltavanItem>> OnSelectionChanged { get; set; }

    /// <summary>
    /// Gets or sets the callback invoked when the class id of the tree changes.
    /// </summary>
    [Parameter]
    public Func<int, Task> OnClassIdChanged { get; set; }

    /// <summary>
    /// Gets or sets an optional callback used to hand a grid view request to the hosting layout.
    /// </summary>
    [Parameter]
    public Action<GridViewObject> RequestGridView { get; set; }

    /// <summary>
    /// Gets or sets whether the tree is embedded in a link list.
    /// </summary>
    [Parameter]
    public bool IsUsedInLinkList { get; set; }
    private bool ShowSwitchButton
    {
        get
        {
            // The parameter is read once and then cached for the component's lifetime. Any value
            // that does not start with "F" or "f" shows the button; for example, "FALSE" hides it
            // and "no" shows it.
            if (!_showSwitchButton.HasValue)
            {
                string value = SmGridHelper.GetParameterValue(StateProvider, "WEB", "ShowSwitchTreeGrid", "TRUE");
                bool showSwitchButton = !value.Trim().StartsWith("F", StringComparison.OrdinalIgnoreCase);
                _showSwitchButton = showSwitchButton;
                return showSwitchButton;
            }
            return _showSwitchButton.Value;
        }
    }
    /// <summary>
    /// Gets or sets the path in the form "ClassId,ObjectId|ClassId,ObjectId..." to navigate and expand on first load.
    /// </summary>
    [Parameter]
    public string? Path { get; set; }

    /// <summary>
    /// Gets or sets the callback invoked when the first data is read from the tree.
    /// </summary>
    [Parameter]
    public EventCallback<OnFirstReadEventArgs> OnFirstRead { get; set; }
    /// <summary>
    /// Gets or sets the callback invoked when loading data fails.
    /// </summary>
    [Parameter]
    public EventCallback OnLoadFailed { get; set; }

    /// <summary>
    /// Gets or sets the profile card model used to display detailed object information.
    /// </summary>
    [Parameter]
    public ProfileCardModel ProfileCardModel { get; set; }
    private TreeViewSettingsWindow TreeViewSettingsWindow { get; set; }
    private bool ShouldScroll { get; set; }
    protected override void OnInitialized()
    {
        base.OnInitialized();
        // The bridge is the receiver of the callback, so menu clicks are routed through it rather
        // than bound directly to this component.
        _ctxBridge = new ContextMenuBridge(this);
        _ctxOnClick =
            EventCallback.Factory.Create<SmGrid.ContextMenuItem>(_ctxBridge, _ctxBridge.Handle);
        StateProvider.OnClassRightsUpdated += OnClassRightsUpdatedAsync;
        // This flag records the subscription so disposal knows to remove the handler from
        // StateProvider.
        _classRightsUpdateSubscribed = true;
        OptionsWindowHandling.OnChange += OnOptionsWindowChanged;
    }

    /// <summary>
    /// Re-renders the tree once an options dialog has been closed.
    /// </summary>
    private void OnOptionsWindowChanged(bool showWindow)
    {
        // Only the closing of a dialog (showWindow false) triggers a re-render, and never after
        // disposal.
        if (showWindow || _disposing || _disposed)
        {
            return;
        }
        _ = InvokeAsync(StateHasChanged);
    }
    private static Func<SmGrid.ContextMenuItem, Task> CreateWeakMenuHandler(WeakReference<SmTree> weak)
    {
        // The handler holds only a weak reference, so it does not keep the tree alive. Once the
        // tree has been collected, a click completes without doing anything.
        return item =>
            weak.TryGetTarget(out var t) ? t.OnContextMenuClick(item) : Task.CompletedTask;
    }
    private readonly System.Collections.Concurrent.ConcurrentQueue<UpdateViewRequest> _queuedUpdateViewRequests = new();

    public string ViewName => _viewName;

    private ViewDialogViewIdentity? CreateDialogIdentity(string viewName)
    {
        // Phones are flagged so that settings saved on a phone and on the desktop are kept under
        // separate identities.
        return new ViewDialogViewIdentity()
        {
            ViewName = viewName,
            IsMobile = StateProvider.DeviceMode is DeviceClass.IPhone or DeviceClass.AndroidPhone,
            LinkParentClassId = _parentClassId,
            LinkChildClassId = _childClassId,
            LinkObjectId = _parentObjectId,
            LinkDirection = _activeDisplayRequest?.Direction ?? LinkViewDirection.None
        };
    }

    /// <summary>
    /// Opens the view settings dialog for this tree view. The identification of the view is the combination
    /// of the view name and, for a link view, the classes and the object that triggered it.
    /// </summary>
    public async Task ShowDisplaySettingsAsync(string viewName)
    {
        if (TreeViewSettingsWindow is not null)
        {
            // The identity is stored on the component so later dialog callbacks can use the same
            // view identification.
            _treeViewDialogIdentity = CreateDialogIdentity(viewName);

            var selection = SelectedObjects;
            await TreeViewSettingsWindow.ShowDisplaySettingsAsync(
                _treeViewDialogIdentity,
                selection,
                _runtimeGridViewKey);
        }
    }

    /// <summary>
    /// Gets the current selected objects from the tree.
    /// </summary>
    public List<SeltavanItem> SelectedObjects
    {
        get
        {
            // This never returns null. Any failure while reading the Telerik selection yields an
            // empty list.
            var retVal = new List<SeltavanItem>();
            try
            {
                if (_treeView != null)
                {
                    var items = _treeView.SelectedItems.ToList();
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (items[i] is TreeItem tItem)
                        {
                            SeltavanItem sObj = new SeltavanItem(StateProvider.GetClassManager(), tItem.Data);
                            retVal.Add(sObj);
                        }
                    }
                }
            }
            catch(Exception)
            {
            }
            return retVal;
        }
    }

    public async Task RefreshParentOfAsync(string objectKey)
    {
        // Refresh the children of the parent of the item with the given key.
        TreeItem found = FindTreeItemByKeyOrLink(objectKey);
        // An item with no parent is a root item, so the whole tree is refreshed.
        TreeItem parent = found == null ? null : FindParent(found);
        if (parent is null)
        {
            // No parent found: fall back to a whole-tree refresh.
            await FillRoots(true);
            await InvokeAsync(StateHasChanged);
            _treeView?.Rebind();
            return;
        }
        await RefreshChildren(parent);
        // Rebinding here makes the tree walk the rebuilt children instead of
        // the children it last rendered.
        _treeView?.Rebind();
    }
    public async Task RefreshViewAsync()
    {
        if (_treeView != null)
        {
            // Only the first selected TreeItem is used. Its parent's children are reloaded, so a
            // root selection refreshes nothing.
            var items = _treeView.SelectedItems.ToList();
            TreeItem currentItem = null;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] is TreeItem tItem)
                {
                    currentItem = tItem;
                    break;
                }
            }
            if (currentItem is not null)
            {
                currentItem = FindParent(currentItem);
                if (currentItem is not null)
                {
                    await GetChildren(currentItem, false, true);
                    await InvokeAsync(StateHasChanged);
                    _treeView?.Rebind();
                }
            }
        }
    }

    private async Task ShowDisplayFieldMessageAsync(string message, MessageType type)
    {
        if (StateProvider.GetMessageBoxHandler() is SmMessageBox mb)
        {
            await mb.ShowMessageBoxAsync(message, type, MessageBoxButtons.Ok);
        }
    }

    /// <summary>
    /// Marks a phase in the tree refresh timing if the generation matches.
    /// </summary>
    private void MarkRefreshTiming(long generation, string phase)
    {
        if (_refreshTiming is not null && _refreshTiming.Generation == generation)
        {
            _refreshTiming.Mark(phase);
        }
    }

    private async Task OnGridKeyUpAsync(KeyboardEventArgs e)
    {
        if (IsInputBlocked)
        {
            return;
        }

        if (e.Key == "ArrowDown" || e.Key == "ArrowUp")
        {
            // cancel previous timer (user still navigating)
            if (_arrowKeyCts != null)
            {
                // Each new arrow key cancels the pending delay, so only the last key after 250 ms
                // of quiet selects an item. The cancelled delay throws and is ignored below.
                await _arrowKeyCts.CancelAsync();
            }

            _arrowKeyCts = new CancellationTokenSource();
            var token = _arrowKeyCts.Token;

            try
            {
                await Task.Delay(250, token); // wait until user stops

                // The focused row is read from the browser because Telerik's keyboard focus does
                // not change SelectedItems.
                if (_javaTask != null && !string.IsNullOrEmpty(Id))
                {
                    TreeViewItemInfo tvi = null;
                    try
                    {
                        tvi = await _javaTask.InvokeAsync<TreeViewItemInfo>(
                            "findFocusedRowIndex",
                            token,
                            [Id.ToString()]
                        );
                    }
                    catch
                    {
                    }
                    if (tvi != null)
                    {
                        // The key is "ClassId,ObjectId", the same format as one segment of Path.
                        string pathPart = $"{tvi.ClassId},{tvi.ObjectId}";
                        TreeItem item = FindTreeItemForPath(HierarchicalData, pathPart);
                        if (item != null && _treeView is not null)
                        {
                            // Select the focused item so SelectedItems reflects keyboard navigation.
                            _treeView.SelectedItems = [item];
                            RefreshContextMenuLocksAsync();
                            ShouldScroll = true;
                            _showLoading = false;
                            if (OnSelectionChanged is not null)
                            {
                                List<SeltavanItem> selItems = [new(StateProvider.GetClassManager(), item.Data)];
                                // Rebind and render run before the callback, so listeners see the
                                // tree already showing the new selection.
                                _treeView?.Rebind();
                                await InvokeAsync(StateHasChanged);
                                OnSelectionChanged?.Invoke(selItems);
                            }
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }
        }
    }

    public List<BasicObject> GetSelectedLink()
    {
        List<BasicObject> result = [];
        if (_treeView != null)
        {
            // Only the first selected item is used. The result is parent then child, and it is
            // empty if the item is a root.
            var items = _treeView.SelectedItems.ToList();
            List<SeltavanItem> selItems = [];
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] is TreeItem tItem)
                {
                    SeltavanItem selItem = new(StateProvider.GetClassManager(), tItem.Data);
                    TreeItem item = FindParent(tItem);
                    if (item is null)
                    {
                        break;
                    }
                    selItems.Add(new SeltavanItem(StateProvider.GetClassManager(), item.Data));
                    selItems.Add(selItem);
                    break;
                }
            }
            // Objects that Bom cannot resolve are left out, so the result may hold zero, one or
            // two entries.
            if (selItems.Count == 2)
            {
                BasicObject linkObj = Bom.GetBasicObject(selItems[0].GetClassId(), selItems[0].GetObjectId());
                if (linkObj is not null)
                {
                    result.Add(linkObj);
                }
                linkObj = Bom.GetBasicObject(selItems[1].GetClassId(), selItems[1].GetObjectId());
                if (linkObj is not null)
                {
                    result.Add(linkObj);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// This is a depth-first search starting at the roots. Direct children at each level are
    /// checked before descending, and it returns null for roots or unknown items.
    /// </summary>
    private TreeItem? FindParent(TreeItem child, List<TreeItem> items = null)
    {
        TreeItem retItem = null;
        items ??= HierarchicalData;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Children.Contains(child))
            {
                retItem = items[i];
                break;
            }
        }

        if (retItem is null)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Children.Count > 0)
                {
                    retItem = FindParent(child, items[i].Children);
                    if (retItem is not null)
                    {
                        break;
                    }
                }
            }
        }
        return retItem;
    }
    private TreeViewSelectionMode GetSelectionMode()
    {
        var retval = TreeViewSelectionMode.Multiple;
        // Phones allow only single selection.
        if (StateProvider.DeviceMode is DeviceClass.IPhone or DeviceClass.AndroidPhone)
        {
            retval = TreeViewSelectionMode.Single;
        }
        return retval;
    }
    private async Task OnContextMenuClick(SmGrid.ContextMenuItem clickedItem)
    {
        //Dont put code here, put code in ClickHandler
        //because some clicks will not open the context menu, like actions
    }

    // Builds the command for the clicked context-menu item - a view, a script or a plain command -
    // and hands it to the state provider.
    private async Task ClickHandler(SmGrid.ContextMenuItem clickedItem)
    {
        if (clickedItem.Disabled)
        {
            return;
        }

        string command;
        // The priority is view, then script, then command name. For example, an item with both
        // View and Script set runs the view.
        if (!string.IsNullOrEmpty(clickedItem.MenuObject.View))
        {
            command = "execview:" + clickedItem.MenuObject.View;
        }
        else if (!string.IsNullOrEmpty(clickedItem.MenuObject.Script))
        {
            command = "execscript:" + clickedItem.MenuObject.Script;
        }
        else
        {
            command = "execcommand:" + clickedItem.MenuObject.CommandName;
        }

        if (StateProvider != null)
        {
            await StateProvider?.ExecuteCommandAsync(new ExecuteScriptArgs()
            {
                Command = command,
                Sender = this
            });
        }
    }
    private string GetStyle()
    {
        string retVal = "";
        if (StateProvider.DeviceMode is DeviceClass.IPhone or DeviceClass.AndroidPhone)
        {
            retVal += @"
            .sm-tree .telerik-blazor.k-icon.k-svg-icon {
                width: 40px;
                height: 40px;
            }
            ";
        }

        string link = SmGridHelper.GetParameterValue(StateProvider, "LinkList", "LinkColor", "");
        // The stored value is a COLORREF with bytes in BGR order. For example, 255 (0x0000FF) is
        // red, and CSS gets #FF0000.
        if (!string.IsNullOrEmpty(link) && int.TryParse(link, out int col))
        {
            try
            {
                // Convert COLORREF values from the database (BGR) to an RGB Color for CSS.
                Color c = ColorTranslator.FromWin32(col);
                // Plain black or white leave the link text to the theme.
                if (c.ToArgb() != Color.Black.ToArgb() && c.ToArgb() != Color.White.ToArgb())
                {
                    retVal += Environment.NewLine;
                    retVal += ".sm-tree .lnk-Object {" + Environment.NewLine;
                    retVal += " " + "color: " + PcHelpFunctions.HexConverter(c) + ";" + Environment.NewLine;
                    retVal += "}" + Environment.NewLine;
                    retVal += Environment.NewLine;
                }
            }
            catch
            {
            }
        }

        // Keep existing inline style and add new CSS rule for invalid items
        retVal += @"
            .sm-tree .sm-tree-item-invalid {
                color: red !important;
            }
            ";

        return retVal;
    }

    /// <summary>
    /// Finds a <see cref="TreeItem"/> by its tree key or, failing that, by an item whose underlying
    /// LINK_CLASS_ID / LINK_OBJECT_ID pair matches <paramref name="key"/>.
    /// </summary>
    private TreeItem? FindTreeItemByKeyOrLink(string key)
    {
        TreeItem? result = null;
        // A direct key match wins. Otherwise a linear scan matches "LINK_CLASS_ID,LINK_OBJECT_ID",
        // so a notification about a linked object finds its row.
        if (_treeItems.TryGetValue(key, out TreeItem? direct))
        {
            result = direct;
        }
        if (result is null)
        {
            foreach (TreeItem candidate in _treeItems.Values)
            {
                if (candidate.Data.ContainsKey("LINK_CLASS_ID") && candidate.Data.ContainsKey("LINK_OBJECT_ID"))
                {
                    string linkKey = (candidate.Data["LINK_CLASS_ID"].ToString() ?? string.Empty) + "," +
                                     (candidate.Data["LINK_OBJECT_ID"].ToString() ?? string.Empty);
                    if (linkKey == key)
                    {
                        result = candidate;
                        break;
                    }
                }
            }
        }
        return result;
    }

    private async Task RefreshCommand(UpdateViewRequest updateViewRequest)
    {
        if (updateViewRequest is null)
        {
            return;
        }
        else if (updateViewRequest is not null)
        {
            if (updateViewRequest.ObjectKeys is not null &&
                updateViewRequest.ChangeType is not null &&
                _treeItems.Count > 0)
            {
                // Change types are checked independently, so a single request may insert, delete
                // and update values in turn.
                if (updateViewRequest.ChangeType.Contains(ChangeType.ChildInserted))
                {
                    TreeItem? tItem = null;
                    for (int i = 0; i < updateViewRequest.ObjectKeys.Count; i++)
                    {
                        tItem = FindTreeItemByKeyOrLink(updateViewRequest.ObjectKeys[i]);
                        if (tItem is not null)
                        {
                            break;
                        }
                    }
                    if (tItem is not null)
                    {
                        // The expander is only added below MaxTreeDepth, so the tree never offers
                        // to expand past the depth limit.
                        if (!tItem.HasChildren && tItem.Depth < MaxTreeDepth)
                        {
                            tItem.HasChildren = true;
                        }
                        await RefreshChildren(tItem);
                        await InvokeAsync(StateHasChanged);
                    }
                }
                if (updateViewRequest.ChangeType.Contains(ChangeType.Deleted))
                {
                    TreeItem? tItem = null;
                    for (int i = 0; i < updateViewRequest.ObjectKeys.Count; i++)
                    {
                        tItem = FindTreeItemByKeyOrLink(updateViewRequest.ObjectKeys[i]);
                        if (tItem is not null)
                        {
                            break;
                        }
                    }
                    if (tItem is not null)
                    {
                        tItem = FindParent(tItem);
                        if (tItem is not null)
                        {
                            await RefreshChildren(tItem);
                            await InvokeAsync(StateHasChanged);
                        }
                        else
                        {
                            await FillRoots(true);
                        }

                        // The deleted item may have been selected, so listeners are told the
                        // selection is now empty.
                        await InvokeAsync(TreeSelectionChangedEmpty);
                    }
                }
                if (updateViewRequest.ChangeType.Contains(ChangeType.Value))
                {
                    TreeItem? tItem = null;
                    TreeItem? tempItem = null;
                    for (int i = 0; i < updateViewRequest.ObjectKeys.Count; i++)
                    {
                        // Value changes match on the tree key only, not on link keys.
                        if (_treeItems.ContainsKey(updateViewRequest.ObjectKeys[i]))
                        {
                            tItem = _treeItems[updateViewRequest.ObjectKeys[i]];
                            tempItem = tItem;
                            break;
                        }
                    }
                    if (tItem is not null)
                    {
                        tItem = FindParent(tItem);
                        string returnValue = null;
                        if (tItem is not null)
                        {
                            // The parent's rows are fetched again and only the matching row's data
                            // and text are replaced, which keeps expansion and siblings untouched.
                            returnValue = await GetChildren(tItem, true, false);
                        }
                        else
                        {
                            returnValue = await FillRoots(false);
                        }
                        if (!string.IsNullOrEmpty(returnValue))
                        {
                            // Only a "DataList" reply carries rows. Any other reply, or a JSON
                            // failure, leaves the item unchanged.
                            VirtualTreeCall call = ConvertToTreeCall(returnValue);
                            if (call is not null && call.ReturnName == "DataList")
                            {
                                List<Dictionary<string, object>> list = null;
                                try
                                {
                                    JsonSerializerOptions jsonSerializerOptions = new()
                                    {
                                        WriteIndented = false,
                                        Converters = { new TypeConverter() }
                                    };

                                    list = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(call.ReturnValue ?? string.Empty, jsonSerializerOptions);
                                }
                                catch
                                {
                                    // ignored
                                }
                                if (list is not null && tempItem is not null)
                                {
                                    for (int i = 0; i < list.Count; i++)
                                    {
                                        if (list[i].ContainsKey("CLASS_ID") && list[i].ContainsKey("OBJECT_ID") &&
                                            int.TryParse(list[i]["CLASS_ID"].ToString(), out int tmp1) &&
                                            int.TryParse(list[i]["OBJECT_ID"].ToString(), out int tmp2))
                                        {
                                            if (tempItem.ClassId == tmp1 && tempItem.ObjectId == tmp2)
                                            {
                                                tempItem.Data = list[i];
                                                if (list[i].ContainsKey("_DSP"))
                                                {
                                                    tempItem.Text = list[i]["_DSP"].ToString() ?? string.Empty;
                                                }
                                                ApplyEffectiveValidity(tempItem, list[i]);
                                                _treeView?.Rebind();
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    private async Task<string> ExecuteCommand(string sender, string command)
    {
        try
        {
            // Notifications that arrive during a file drop are queued and replayed by
            // OnDroppingFilesCompleted. The server is answered "</OK>" either way.
            if (ConfigurationHelper.IsDroppingFiles == true)
            {
                _pendingCommands.Enqueue((sender, command));
                return "</OK>";
            }

            JsonSerializerOptions serializerOptions = StandardSerializerOptions.GetOptions();
            // The request is only stored here. It is applied in OnAfterRenderSafeAsync on the
            // render thread.
            UpdateViewRequest? queuedRequest = JsonSerializer.Deserialize<UpdateViewRequest>(command, serializerOptions);
            if (queuedRequest is not null)
            {
                _queuedUpdateViewRequests.Enqueue(queuedRequest);
            }
            _ = InvokeAsync(StateHasChanged);
            await Task.CompletedTask;
        }
        catch
        {
        }
        return "</OK>";
    }

    private async void OnDroppingFilesCompleted()
    {
        try
        {
            int commandCount = 0;
            while (_pendingCommands.Count > 0)
            {
                var (sender, command) = _pendingCommands.Dequeue();

                // Only execute the command if it's a child insertion
                var serializerOptions = StandardSerializerOptions.GetOptions();
                try
                {
                    var request = JsonSerializer.Deserialize<UpdateViewRequest>(command, serializerOptions);
                    // Only child-insert requests are replayed. Requests that cannot be parsed or
                    // have no change type are still replayed.
                    if (request?.ChangeType is not null &&
                        request.ChangeType.Length > 0 &&
                        request.ChangeType[0] != ChangeType.ChildInserted)
                    {
                        continue;
                    }
                }
                catch { }

                // At most MaxTreeDepth + 1 commands are replayed, and the rest of the queue is
                // dropped.
                if (commandCount > MaxTreeDepth)
                {
                    _pendingCommands.Clear();
                    break;
                }

                commandCount++;
                
                await ExecuteCommand(sender, command);
                // The one-second gap lets each stored request be applied by a render before the
                // next one is queued.
                await Task.Delay(new TimeSpan(0, 0, 1));
            }
        }
        catch
        {
        }
    }

    private async Task RefreshChildren(TreeItem parent)
    {
        // Removing the parent from the expanded set collapses it first, so the reload is shown as
        // a fresh expansion of _itemToExpand.
        var items = ExpandedItems.ToList();
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] is TreeItem)
            {
                TreeItem? ti = items[i] as TreeItem;
                if (ti is not null)
                {
                    if (ti.Key == parent.Key)
                    {
                        items.RemoveAt(i);
                        i--;
                    }
                }
            }
        }
        ExpandedItems = items;
        await InvokeAsync(StateHasChanged);
        _itemToExpand = parent;
        _showLoadingOnExpand = false;
        await GetChildren(parent, false, true);
        await InvokeAsync(StateHasChanged);
    }

    protected override async Task OnInitializedSafeAsync()
    {
        // The key depends on Id, so each tree instance gets its own server callback.
        _registerKey = "SmTree" + Id;
        await SeltavanClient.RegisterCallBackMethod(_registerKey, ExecuteCommand);
        ConfigurationHelper.DroppingFilesCompleted += OnDroppingFilesCompleted;
        RegisterObjectNotifyRequest request = new()
        {
            RegisterKey = _registerKey,
            Token = StateProvider.GetTokenId()
        };
        JsonSerializerOptions jsonSerializerOptions = StandardSerializerOptions.GetOptions();
        string jsonData = JsonSerializer.Serialize(request, jsonSerializerOptions);
        if (_javaTask is null)
        {
            _javaTask = await JsRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/PririDex.SharedComponents/treeJsInterop.js");
        }
        // Registration comes last, after the JS module is loaded, so notifications only arrive
        // once the tree can handle them.
        await PririDex.Common.HelpFunctions.SendMessageToClient(SeltavanClient, "RegisterUpdateObjectNotify", jsonData);
    }
    protected override async Task OnParametersSetSafeAsync()
    {
        if (_disposing || _disposed)
        {
            return;
        }
        
        // Build the context menu only once
        if (!_hasContextMenu)
        {
            await BuildContextMenu();
        }
    }
    protected override async Task OnAfterRenderSafeAsync(bool firstRender)
    {
        if ((_disposing || _disposed))
        {
            return;
        }

        // Handle drop zone initialization after first render when element references are populated
        if (firstRender && AllowDropZone && _dropZoneElement.HasValue && _inputFile is not null)
        {
            // Ensure the module and drop zone are only initialized once
            if (_module is null)
            {
                IndexDotNetInstance = DotNetObjectReference.Create(this);
                _module = await Js.InvokeAsync<IJSObjectReference>("import",
                    "./_content/PririDex.SharedComponents/dropZone.js");

                if (_inputFile is not null)
                {
                    _dropZoneInstance = await _module.InvokeAsync<IJSObjectReference>(
                        "initializeFileDropZone",
                        IndexDotNetInstance,
                        _dropZoneElement,
                        _inputFile.Element
                    );
                }
            }
        }

        if (_lastVirtualCall is not null)
        {
            // The pending call and item are cleared before awaiting, so a render triggered during
            // handling does not process them twice.
            var call = _lastVirtualCall;
            _lastVirtualCall = null;

            var item = _itemToExpand;
            _itemToExpand = null;
            await HandleVirtualCall(call, item, null);
        }
        while (_queuedUpdateViewRequests.TryDequeue(out UpdateViewRequest? queuedUpdateViewRequest))
        {
            await RefreshCommand(queuedUpdateViewRequest);
        }
        if (ShouldScroll)
        {
            ShouldScroll = false;
            // The selector is ".ctx" followed by the lowercased Id and "d".
            await Js.InvokeVoidAsync("scrollToItem", ".ctx" + Id?.ToLower() + "d");
        }
    }

    public async Task EnsureVisibleSelection()
    {
        if (_treeView?.SelectedItems is not null && _treeView.SelectedItems.Cast<object>().Any())
        {
            await Task.Delay(20); // wait for the rendering to finish the first time
            // This makes sure the selection is visible in the tree, if it is set for example in a swap view
            await Js.InvokeVoidAsync("scrollToItem", ".ctx" + Id?.ToLower() + "d");
        }
    }
}
