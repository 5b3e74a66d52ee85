/*
 * Loads and maintains the SmTree hierarchy of objects from virtual-tree calls answered through
 * JavaScript. TreeResult accepts a reply meant for this control, and HandleVirtualCall turns its
 * root or child rows into TreeItem nodes through FillRoot, FillChild and CreateDataItem, keeping
 * HierarchicalData, the key index _treeItems and ExpandedItems in step. The display generation and
 * control id are captured before each await and checked again afterwards through IsCurrentTree,
 * IsCurrentTreeReply or IsCurrentRootReply, so a reply or path walk that outlives a newer display
 * stops without touching the tree. Stored paths are followed one segment at a time, by SelectPath
 * for the Path parameter and by EnsureTreeObjectPathLoadedAsync for a given object, loading
 * children as needed before the final node is selected. The component also records dragged objects
 * for file uploads, builds grid-view requests and retries failed displays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Enum;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects.Views;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;

namespace PririDex.SharedComponents.Tree
{
    public partial class SmTree : SeltavanComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Hochlade Event erstellt direkt ein File unter der ausgesuchten Baukastensstruktur
        ///  </summary>
        /// <param name="e"></param>
        private async Task OnChange(InputFileChangeEventArgs e)
        {
            // The upload targets the object recorded by SetDroppedRow or SetDroppedTreeItem; with
            // nothing recorded the file change is ignored and no render is requested.
            if (_currentDragDropItem == null)
            {
                return;
            }

            if (_currentDragDropItem is { } currentDragDropItem)
            {
                // The pending item is cleared before any await, so each recorded drop feeds at
                // most one upload even if another change event arrives while the window opens.
                _currentDragDropItem = null;
                BasicObject dropped = null;
                // Looks up the object by class id (Item1) and object id (Item2); when it or the
                // profile card model is missing, no window opens but the component still
                // re-renders below.
                dropped = Bom.GetBasicObject(currentDragDropItem.Item1, currentDragDropItem.Item2);
                if (dropped != null && ProfileCardModel != null)
                {
                    // The window opens only if the state provider returns an UploadWindow; it
                    // receives a fresh GUID string, the input event, the profile card, the dropped
                    // object and the source tag "Tree".
                    var uploadWin = StateProvider.GetUploadWindow() as UploadWindow;
                    if (uploadWin != null)
                    {
                        await uploadWin.ShowUploadWindowAsync(
                            Guid.NewGuid().ToString(), e, ProfileCardModel, dropped, "Tree");
                    }
                }
            }
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Called from JavaScript when a row is dropped; the argument is not read, and the first
        /// selected object becomes the upload target. Any exception is swallowed and the empty
        /// return value carries no information.
        /// </summary>
        [JSInvokable]
        public string SetDroppedRow(string obj)
        {
            try
            {
                var selItms = SelectedObjects;
                if (selItms != null)
                {
                    if (selItms.Count > 0)
                    {
                        // Only index 0 is used, so with several selected objects the first one
                        // wins; an empty or null selection leaves any earlier target in place.
                        _currentDragDropItem = new(selItms[0].GetClassId(), selItms[0].GetObjectId());
                    }
                }
            }
            catch
            {
                // ignore
            }
            return string.Empty;
        }
        /// <summary>
        /// DragDrop Event von ContextMenu bzw. DropdownMenü einer Datei/Klasse im EBOM Tree
        /// </summary>
        [JSInvokable]
        public string SetDroppedTreeItem(string classId, string objectId)
        {
            try
            {
                // Both ids must parse as integers before the field changes; if either is
                // malformed, empty or null the parse throws and the catch falls back to the first
                // selected object.
                _currentDragDropItem = new(int.Parse(classId), int.Parse(objectId));
            }
            catch
            {
                // Same rule as SetDroppedRow: with no selection the previous target stays.
                var selItms = SelectedObjects;
                if (selItms != null)
                {
                    if (selItms.Count > 0)
                    {
                        _currentDragDropItem = new(selItms[0].GetClassId(), selItms[0].GetObjectId());
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Verarbeitet die Antwort eines Root- oder Child-Aufrufs und füllt den Baum
        /// </summary>
        /// <param name="vtc"></param>
        /// <param name="itemToExpand"></param>
        /// <param name="childrenParent"></param>
        private async Task HandleVirtualCall(VirtualTreeCall vtc, TreeItem itemToExpand, TreeItem childrenParent = null)
        {
            // The custom TypeConverter is used for both the row list and the GetChildrenParameter
            // read below.
            var jso = new JsonSerializerOptions
            {
                WriteIndented = false,
                Converters = { new Common.Objects.Seltavan.TypeConverter() }
            };
            // A GetRoots reply is accepted even with an empty ReturnValue, which then fails to
            // parse and ends quietly; the child branch below requires a non-empty value instead.
            if (vtc != null && vtc.Method == "GetRoots" && vtc.ReturnName == "DataList")
            {
                // Generation and control id are captured once; after every await below the reply
                // is checked again against them, and a stale result returns at once so a newer
                // display is not overwritten.
                long generation = _displayGeneration;
                string controlId = _treeViewControlId;
                if (!IsCurrentRootReply(generation, controlId, vtc))
                {
                    return;
                }

                List<Dictionary<string, object>> rootData = null;
                try
                {
                    // Invalid or empty JSON is swallowed, leaving rootData null so the reply is
                    // dropped.
                    rootData = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(vtc.ReturnValue ?? string.Empty, jso);
                }
                catch
                {
                    // ignore
                }

                if (rootData == null || !IsCurrentRootReply(generation, controlId, vtc))
                {
                    return;
                }

                // True only for the first root reply this component instance processes, since
                // _firstTimeLoaded is set right after; it gates the automatic first-row selection
                // further down.
                bool firstTimeLoaded = !_firstTimeLoaded;
                _firstTimeLoaded = true;
                RefreshTiming timing = _refreshTiming;
                // Row counts are written only to a timing record that belongs to the same
                // generation.
                if (timing != null && timing.Generation == generation)
                {
                    timing.RootRows = rootData.Count;
                }

                RootData = rootData;
                // A restore intent for this generation takes precedence over the Path parameter:
                // marking the path as already selected and clearing _currentPath keeps SelectPath
                // from running for this reply and its child replies.
                RestoreIntent intent = IntentFor(generation);
                if (intent != null)
                {
                    _hasSelectedPath = true;
                    _currentPath = string.Empty;
                }

                // FillRoot appends to HierarchicalData and registers each node in _treeItems; the
                // view is then rebound and loading hidden before any callbacks run.
                FillRoot(rootData);
                _treeView?.Rebind();
                _showLoading = false;
                await InvokeAsync(StateHasChanged);
                if (!IsCurrentRootReply(generation, controlId, vtc))
                {
                    return;
                }

                // The class id is read from the first row only and must be an integer string or
                // int.Parse throws. Automatic first selection is nested here, so it happens only
                // when OnClassIdChanged has a subscriber.
                if (OnClassIdChanged != null && rootData.Count > 0 && rootData[0].ContainsKey("CLASS_ID"))
                {
                    await OnClassIdChanged.Invoke(int.Parse(rootData[0]["CLASS_ID"].ToString()));
                    if (!IsCurrentRootReply(generation, controlId, vtc))
                    {
                        return;
                    }

                    // First-row auto selection applies on desktop and tablet devices, on the first
                    // load, without a restore intent and with at least one root node; an extra
                    // render comes first so the view is current before SelectedItems is set and
                    // TreeSelectionChanged fires.
                    bool selectFirst = StateProvider.DeviceMode is DeviceClass.Desktop or DeviceClass.Tablet;
                    if (selectFirst && firstTimeLoaded && intent == null && _treeView != null && HierarchicalData.Count > 0)
                    {
                        await InvokeAsync(StateHasChanged);
                        if (!IsCurrentRootReply(generation, controlId, vtc))
                        {
                            return;
                        }

                        _treeView.SelectedItems = new[] { HierarchicalData[0] };
                        await InvokeAsync(TreeSelectionChanged);
                        if (!IsCurrentRootReply(generation, controlId, vtc))
                        {
                            return;
                        }
                    }
                }

                // Exactly one of four endings follows, and each stores the generation in
                // _rootDataGeneration only after all its checks passed; ThrowFirstTimeRead and
                // SelectLoadedObjectAsync rely on that value to know the roots of the current
                // display are in place. An empty result still reports the first read, with a
                // restore context when an intent exists.
                if (rootData.Count == 0)
                {
                    await NotifyFirstReadAsync(generation, intent == null ? null : CreateRestoreContext(intent, null, generation));
                    if (!IsCurrentRootReply(generation, controlId, vtc))
                    {
                        return;
                    }
                    _rootDataGeneration = generation;
                }
                else if (intent != null)
                {
                    // When the expand level changed, the saved restore is skipped and no
                    // first-read notification is sent from here; only the generation is recorded.
                    if (intent.ExpandLevelChanged)
                    {
                        _rootDataGeneration = generation;
                    }
                    else
                    {
                        // Restores the saved tree state and passes the resulting context on with
                        // the first-read notification.
                        TreeSettingsRestoreContext restoreContext = await RestoreAsync(intent, generation, controlId, true);
                        if (!IsCurrentRootReply(generation, controlId, vtc))
                        {
                            return;
                        }
                        await NotifyFirstReadAsync(generation, restoreContext);
                        if (!IsCurrentRootReply(generation, controlId, vtc))
                        {
                            return;
                        }
                        _rootDataGeneration = generation;
                    }
                }
                else if (!string.IsNullOrEmpty(Path) && !_hasSelectedPath)
                {
                    // The loading indicator stays on while SelectPath handles the stored path; a
                    // _currentPath left from an earlier walk is resumed, otherwise the walk starts
                    // from Path.
                    _showLoading = true;
                    if (string.IsNullOrEmpty(_currentPath))
                    {
                        _currentPath = Path;
                    }
                    await SelectPath(_currentPath);
                    if (!IsCurrentRootReply(generation, controlId, vtc))
                    {
                        return;
                    }
                    // The first read is reported only after this pause, a rebind and a render, so
                    // listeners see the tree after SelectPath has handled the first path segment.
                    await Task.Delay(SwapAnimationSuppressionMs);
                    if (!IsCurrentRootReply(generation, controlId, vtc))
                    {
                        return;
                    }
                    _treeView?.Rebind();
                    await InvokeAsync(StateHasChanged);
                    if (!IsCurrentRootReply(generation, controlId, vtc))
                    {
                        return;
                    }
                    _showLoading = false;
                    await NotifyFirstReadAsync(generation, null);
                    if (!IsCurrentRootReply(generation, controlId, vtc))
                    {
                        return;
                    }
                    _rootDataGeneration = generation;
                }
                else
                {
                    // No intent and no path to follow: the first read is reported without a
                    // restore context.
                    await NotifyFirstReadAsync(generation, null);
                    if (!IsCurrentRootReply(generation, controlId, vtc))
                    {
                        return;
                    }
                    _rootDataGeneration = generation;
                }
            }
            else if (vtc != null && vtc.Method == "GetChilds" && vtc.ReturnName == "DataList" && !string.IsNullOrEmpty(vtc.ReturnValue))
            {
                // Child replies are guarded by the same snapshot, here through IsCurrentTreeReply.
                long generation = _displayGeneration;
                string controlId = _treeViewControlId;
                if (!IsCurrentTreeReply(generation, controlId, vtc))
                {
                    return;
                }

                List<Dictionary<string, object>> childData = null;
                try
                {
                    // Malformed child rows or a malformed parent parameter leave the value null,
                    // and then the tree is left unchanged.
                    childData = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(vtc.ReturnValue, jso);
                }
                catch
                {
                    // ignore
                }

                GetChildrenParameter parent = null;
                if (!string.IsNullOrEmpty(vtc.ParamValue))
                {
                    try
                    {
                        // The parameter carries the parent's class and object id, which FillChild
                        // uses to find the node to fill.
                        parent = JsonSerializer.Deserialize<GetChildrenParameter>(vtc.ParamValue, jso);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                // Children are applied only when both parses succeeded and the reply still belongs
                // to the current tree.
                if (parent != null && childData != null && IsCurrentTreeReply(generation, controlId, vtc))
                {
                    FillChild(parent, childData, childrenParent);
                    _showLoading = false;
                    // When the reply answers an expand request, the loading indicator is shown
                    // only if _showLoadingOnExpand was already set; the flag is set afterwards, so
                    // each later expand shows it. The node is then added to ExpandedItems.
                    if (itemToExpand != null)
                    {
                        if (_showLoadingOnExpand)
                        {
                            _showLoading = true;
                        }
                        _showLoadingOnExpand = true;
                        AddExpandedItem(itemToExpand);
                        _treeView?.Rebind();
                    }
                    await InvokeAsync(StateHasChanged);
                    if (!IsCurrentTreeReply(generation, controlId, vtc))
                    {
                        return;
                    }
                    // Continues a pending Path walk: SelectPath takes the next segment of
                    // _currentPath, and if it requests more children their reply comes back here,
                    // so the path unfolds one level per child reply.
                    if (!string.IsNullOrEmpty(Path) && !_hasSelectedPath)
                    {
                        if (string.IsNullOrEmpty(_currentPath))
                        {
                            _currentPath = Path;
                        }
                        await SelectPath(_currentPath);
                    }
                }
            }
        }

        #region Root-Methods

        /// <summary>
        /// Initial reads are owned exclusively by the client display generation.
        /// </summary>
        public async Task ThrowFirstTimeRead()
        {
            // Reports the first read only when the roots of the current display generation are
            // loaded and no Path is set; with a Path set nothing is sent from here.
            long displayGeneration = _displayGeneration;
            if (RootData == null || _rootDataGeneration != displayGeneration)
            {
                return;
            }
            if (string.IsNullOrEmpty(Path))
            {
                await NotifyFirstReadAsync(displayGeneration, null);
            }
        }
        #endregion Root-Methods

        /// <summary>
        /// Assigns a new list rather than adding to the existing one, so ExpandedItems receives a
        /// fresh instance; duplicates are not filtered here.
        /// </summary>
        private void AddExpandedItem(TreeItem tr)
        {
            if (tr == null) return;
            List<object> objects = ExpandedItems.ToList();
            objects.Add(tr);
            ExpandedItems = objects;
        }

        /// <summary>
        /// Wählt den nächsten Knoten des Pfades aus bzw. klappt ihn auf
        /// </summary>
        /// <param name="path"></param>
        private async Task SelectPath(string path)
        {
            // Handles only the first segment of a backslash-separated path of node keys and keeps
            // the rest in _currentPath for the next call.
            long generation = _displayGeneration;
            string controlId = _treeViewControlId;
            if (!IsCurrentTree(generation, controlId))
            {
                return;
            }

            // Example: 3,10\5,22\7,9 gives the segments 3,10, 5,22 and 7,9; 3,10 is handled now
            // and _currentPath becomes 5,22\7,9.
            string[] items = path.Split("\\", StringSplitOptions.None);
            if (items.Length == 0)
            {
                return;
            }

            string itmToSelect = items[0];
            // An empty first segment, as from an empty path or a leading backslash, ends the walk
            // without selecting anything.
            if (string.IsNullOrEmpty(itmToSelect))
            {
                _hasSelectedPath = true;
                return;
            }

            await InvokeAsync(StateHasChanged);
            if (!IsCurrentTree(generation, controlId))
            {
                return;
            }

            _currentPath = string.Empty;
            // The remainder is rebuilt by joining the later segments with backslashes and trimming
            // the trailing one; with a single segment it is empty and the walk is marked complete,
            // so the found node is selected rather than expanded.
            for (int i = 1; i < items.Length; i++)
            {
                _currentPath = _currentPath + items[i] + "\\";
            }
            if (_currentPath.EndsWith("\\"))
            {
                _currentPath = _currentPath.Substring(0, _currentPath.Length - 1);
            }
            if (string.IsNullOrEmpty(_currentPath))
            {
                _hasSelectedPath = true;
            }

            // The key is searched in the whole loaded tree, not only below the node of the
            // previous step.
            TreeItem found = FindTreeItemForPath(HierarchicalData, itmToSelect);
            // A node at MaxTreeDepth cannot be expanded, so the walk ends there and that node is
            // selected even though segments remain.
            if (found != null && !_hasSelectedPath && found.Depth >= MaxTreeDepth)
            {
                _hasSelectedPath = true;
                _currentPath = string.Empty;
            }

            if (found != null)
            {
                if (!_hasSelectedPath && _treeView != null)
                {
                    // Intermediate step: the node is recorded in _itemToExpand and its children
                    // are requested; when Path is set, the child reply then calls SelectPath with
                    // the remainder.
                    _itemToExpand = found;
                    await GetChildren(found);
                    if (!IsCurrentTree(generation, controlId))
                    {
                        return;
                    }
                    await InvokeAsync(StateHasChanged);
                    if (!IsCurrentTree(generation, controlId))
                    {
                        return;
                    }
                    _treeView?.Rebind();
                }
                else if (_treeView != null)
                {
                    // Final step: the node becomes the only selection, context menu locks are
                    // refreshed without awaiting, and the view is asked to scroll to it.
                    _treeView.SelectedItems = new[] { found };
                    _ = RefreshContextMenuLocksAsync();
                    ShouldScroll = true;
                    _showLoading = false;
                    // Listeners get a one-item list built from the node's row data, only after a
                    // rebind and render and only if the tree is still current.
                    if (OnSelectionChanged != null)
                    {
                        List<SeltavanItem> selItems = new List<SeltavanItem>();
                        selItems.Add(new SeltavanItem(StateProvider.GetClassManager(), found.Data));
                        _treeView?.Rebind();
                        await InvokeAsync(StateHasChanged);
                        if (!IsCurrentTree(generation, controlId))
                        {
                            return;
                        }
                        OnSelectionChanged?.Invoke(selItems);
                    }
                }
            }
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Sucht rekursiv den Knoten mit dem angegebenen Schlüssel
        /// </summary>
        /// <param name="items"></param>
        /// <param name="itmToSelect"></param>
        /// <returns></returns>
        private TreeItem FindTreeItemForPath(List<TreeItem> items, string itmToSelect)
        {
            // Checks every node of the given list before recursing into the children of each in
            // list order; the first match found this way is returned, and null when none matches.
            TreeItem found = null;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Key == itmToSelect)
                {
                    found = items[i];
                    break;
                }
            }

            if (found == null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].Children.Count > 0)
                    {
                        found = FindTreeItemForPath(items[i].Children, itmToSelect);
                        if (found != null)
                        {
                            return found;
                        }
                    }
                }
            }
            return found;
        }

        public async Task RequestGridViewAsync()
        {
            // Classes are resolved only for ids that are set; a missing id or class manager leaves
            // the class null in the request.
            var cm = StateProvider.GetClassManager();
            Class childClass = null;
            if (cm != null && _childClassId != null)
            {
                childClass = await cm.GetClassAsync((int)_childClassId);
            }

            Class parentClass = null;
            if (cm != null && _parentClassId != null)
            {
                parentClass = await cm.GetClassAsync((int)_parentClassId);
            }

            // The link direction falls back to Outgoing when no display request is active.
            GridViewObject gvo = new()
            {
                ViewName = _viewName,
                ViewQuery = _viewQuery,
                ChildClass = childClass,
                ParentClass = parentClass,
                ObjectId = _parentObjectId,
                RuntimeGridViewKey = _runtimeGridViewKey,
                LinkDirection = _activeDisplayRequest?.Direction ?? LinkViewDirection.Outgoing,
            };
            RequestGridView?.Invoke(gvo);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// OnClick Event des Buttons im Toolbar zur Umschaltung auf Gridansicht
        /// </summary>
        /// <param name="e"></param>
        private async Task SwitchToGridButton_Clicked(MouseEventArgs e)
        {
            await RequestGridViewAsync();
        }

        private void OnMouseOver()
        {
        }

        private void OnMouseOut()
        {
        }

        private void OnButtonClick()
        {
        }

        private async Task<string> TreeResult(string sender, string virtualTreeCallJson)
        {
            // A reply is ignored, returning an empty string, when it fails to parse, the tree is
            // no longer current, or its ControlId differs from this tree's by ordinal comparison;
            // otherwise it is stored in _lastVirtualCall, a render is requested and the control id
            // is returned.
            long displayGeneration = _displayGeneration;
            string controlId = _treeViewControlId;
            VirtualTreeCall vtc = ConvertToTreeCall(virtualTreeCallJson);
            if (vtc == null || !IsCurrentTree(displayGeneration, controlId) || !string.Equals(vtc.ControlId, controlId, StringComparison.Ordinal))
            {
                return string.Empty;
            }

            _lastVirtualCall = vtc;
            await InvokeAsync(StateHasChanged);
            return controlId;
        }
        /// <summary>
        /// Deserializes the data received from JS into a virtual tree call
        /// </summary>
        /// <param name="virtualTreeCallJson"></param>
        /// <returns></returns>
        private VirtualTreeCall ConvertToTreeCall(string virtualTreeCallJson)
        {
            // Returns null for malformed or null JSON instead of throwing; TreeResult treats null
            // as a call to ignore.
            VirtualTreeCall vTreeCall = null;
            var jso = new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new Common.Objects.Seltavan.TypeConverter() }
            };
            try
            {
                vTreeCall = JsonSerializer.Deserialize<VirtualTreeCall>(virtualTreeCallJson, jso);
            }
            catch
            {
                // ignore
            }

            return vTreeCall;
        }
        /// <summary>
        /// Fills the ref values from the node's class metadata and leaves each unchanged when the
        /// class manager or class is unavailable. The revision icon is set only for a known user, a
        /// class with both REVISION_STG and FILE_NAME columns, and a non-empty state image name
        /// built from the node's State, RevisionStg and UserId and the current user's id.
        /// </summary>
        private void GetImageUrl(TreeItem tr, ref string imageUrl, ref string className, ref string revisionUrl, ref string iconOpen)
        {
            var cm = StateProvider.GetClassManager();
            if (cm != null)
            {
                PririDex.Common.Objects.Seltavan.Class cls = cm.GetClass(tr.ClassId);
                if (cls != null)
                {
                    iconOpen = cls.IconOpen;
                    imageUrl = NavBar.MenuLoader.GetImageUrl(ImageCacheService, StateProvider, Grid.SmGridHelper.GetTreeIconSize(StateProvider), cls.IconOpen);
                    className = cls.DisplayName;
                    var user = StateProvider.GetUser();
                    if (user != null && cm.HasColumn(cls, "REVISION_STG") && cm.HasColumn(cls, "FILE_NAME"))
                    {
                        var revNames = NavBar.MenuLoader.GetStateImageNames(tr.State, tr.RevisionStg, tr.UserId, user.Id);
                        if (!string.IsNullOrEmpty(revNames))
                        {
                            revisionUrl = NavBar.MenuLoader.GetImageUrl(ImageCacheService, StateProvider, Grid.SmGridHelper.GetTreeIconSize(StateProvider), revNames);
                        }
                    }
                }
            }
        }
        /// <summary>
        ///Set the data for the returned child node on the indicated parent node
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="childData"></param>
        /// <param name="exactParent"></param>
        private void FillChild(GetChildrenParameter parent, List<Dictionary<string, object>> childData, TreeItem exactParent = null)
        {
            // Keys use the form classId,objectId, so class 3 and object 10 give 3,10. The exact
            // parent passed by the caller is preferred when its key matches; otherwise the node is
            // looked up in _treeItems, and an unknown key drops the reply.
            string parentKey = $"{parent.ClassId},{parent.ObjectId}";
            if (exactParent != null && exactParent.Key == parentKey)
            {
                ApplyChildren(exactParent, childData);
                return;
            }

            if (_treeItems.TryGetValue(parentKey, out TreeItem itm))
                ApplyChildren(itm, childData);
        }

        /// <summary>
        /// Replaces all children of a node. In strict mode a row lacking _DSP, CLASS_ID or
        /// OBJECT_ID throws before any existing child is removed, so the parent stays intact;
        /// otherwise such rows are skipped.
        /// </summary>
        private void ApplyChildren(TreeItem parentItem, List<Dictionary<string, object>> childData, bool strict = false)
        {
            List<TreeItem> newChildren = new List<TreeItem>(childData.Count);
            for (int i = 0; i < childData.Count; i++)
            {
                // New children are built unregistered: if they were registered first, removing an
                // old child with the same key below would delete the new node's entry.
                TreeItem child = CreateDataItem(childData[i], false);
                if (child != null)
                    newChildren.Add(child);
                else if (strict)
                    throw new InvalidOperationException("A child row lacks _DSP, CLASS_ID or OBJECT_ID.");
            }

            // The increment and decrement cancel out, so i stays 0 and the loop keeps removing the
            // first child, unregistering its key, until the list is empty.
            for (int i = 0; i < parentItem.Children.Count; i++, i--)
            {
                if (_treeItems.ContainsKey(parentItem.Children[i].Key))
                    _treeItems.Remove(parentItem.Children[i].Key);

                parentItem.Children.RemoveAt(i);
            }

            foreach (TreeItem child in newChildren)
            {
                // Depth is the parent's depth plus one, and a child at MaxTreeDepth or deeper is
                // marked as having no children. Example: with MaxTreeDepth 4, a child of a depth-3
                // node gets depth 4 and cannot be expanded.
                child.Depth = parentItem.Depth + 1;
                if (child.Depth >= MaxTreeDepth)
                    child.HasChildren = false;

                parentItem.Children.Add(child);
                RegisterTreeItem(child);
            }
        }

        private void RegisterTreeItem(TreeItem itm)
        {
            // Removing first means the latest node with a key replaces any earlier one, so lookups
            // by key find the most recently built node.
            if (_treeItems.ContainsKey(itm.Key))
                _treeItems.Remove(itm.Key);

            _treeItems.TryAdd(itm.Key, itm);
        }

        private TreeItem CreateDataItem(Dictionary<string, object> data, bool register = true)
        {
            TreeItem ti = null;
            // Rows missing _DSP, CLASS_ID or OBJECT_ID yield null. Ids come from an incrementing
            // counter, so every created node gets a new Id even when a reload repeats the same
            // key.
            if (data.ContainsKey("_DSP") && data.ContainsKey("CLASS_ID") && data.ContainsKey("OBJECT_ID"))
            {
                ti = new TreeItem
                {
                    Id = _itemCounter++,
                    Text = data["_DSP"].ToString(),
                };
                if (data.TryGetValue("CHILDREN", out object children))
                {
                    // HasChildren becomes true only when CHILDREN reads as the integer 1; a
                    // missing CHILDREN entry leaves the default.
                    ti.HasChildren = int.TryParse(children?.ToString(), out int ch) && ch == 1;
                }
                ti.Data = data;
                // CLASS_ID and OBJECT_ID are parsed without a guard, so a non-integer value throws
                // out of this method.
                ti.ClassId = int.Parse(data["CLASS_ID"].ToString());
                ti.ObjectId = int.Parse(data["OBJECT_ID"].ToString());
                ti.LinkTyp = 0;

                // The optional integers below share one pattern: an unparseable value leaves the
                // field as it was, and a null value makes ToString throw, which the catch swallows
                // with the same result.
                if (data.ContainsKey("USER_OBJECT_ID"))
                {
                    try
                    {
                        if (int.TryParse(data["USER_OBJECT_ID"].ToString() ?? "-1", out int u))
                        {
                            ti.UserId = u;
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
                if (data.ContainsKey("USER_ID_MOD"))
                {
                    try
                    {
                        if (int.TryParse(data["USER_ID_MOD"].ToString() ?? "-1", out int u))
                        {
                            ti.UserIdMod = u;
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
                if (data.ContainsKey("STATE"))
                {
                    try
                    {
                        if (int.TryParse(data["STATE"].ToString() ?? "-1", out int s))
                        {
                            ti.State = s;
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
                if (data.ContainsKey("REVISION_STG"))
                {
                    try
                    {
                        if (int.TryParse(data["REVISION_STG"].ToString() ?? "-1", out int rev))
                        {
                            ti.RevisionStg = rev;
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }

                if (data.ContainsKey("LINKTYP"))
                {
                    try
                    {
                        if (int.TryParse(data["LINKTYP"].ToString() ?? "-1", out int rev))
                        {
                            ti.LinkTyp = rev;
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }

                ApplyEffectiveValidity(ti, data);

                if (register)
                    RegisterTreeItem(ti);
            }
            return ti;
        }

        private void ApplyEffectiveValidity(TreeItem itm, Dictionary<string, object> data)
        {
            // The expiry column name is built per class, so ClassId 12 reads EFFECTIVE_UNTIL_12.
            // The value must match yyyy-MM-ddTHH:mm:ss exactly under the current culture; a
            // missing or unparseable value, or one not earlier than DateTime.Now, leaves the node
            // valid.
            string effectiveUntilFieldName = "EFFECTIVE_UNTIL_" + itm.ClassId.ToString();
            if(data.ContainsKey(effectiveUntilFieldName))
            {
                if (data.TryGetValue(effectiveUntilFieldName, out object eukey) &&
                               DateTime.TryParseExact(eukey.ToString(), "yyyy-MM-ddTHH:mm:ss", null, System.Globalization.DateTimeStyles.None, out DateTime myEUKEY))
                {
                    if (myEUKEY < DateTime.Now)
                    {
                        itm.IsValid = false;
                        return;
                    }
                }
            }
            
            itm.IsValid = true;
        }

        /// <summary>
        /// Parses the data returned upon calling the Root Method
        /// </summary>
        private void FillRoot(List<Dictionary<string, object>> rootData)
        {
            // Appends a node for every row that has the required keys and registers each in
            // _treeItems; HierarchicalData is not cleared here.
            for (int i = 0; i < rootData.Count; i++)
            {
                var row = rootData[i];
                var ni = CreateDataItem(row);

                if (ni != null)
                {
                    HierarchicalData.Add(ni);
                }
            }
        }
        public Task DisplayTree(string baseView, string viewQuery = "", string runtimeGridViewKey = null)
        {
            // Both display methods only build a TreeDisplayRequest and hand it to
            // StartDisplayAsync; a plain view passes no class or object ids, no recycled entries
            // and the Outgoing direction.
            return StartDisplayAsync(new TreeDisplayRequest(baseView, viewQuery, null, null, null, false, LinkViewDirection.Outgoing, runtimeGridViewKey));
        }

        public Task DisplayLinkTree(string baseView,
                                   int childClassId,
                                   int parentClassId,
                                   int parentObjectId,
                                   bool showRecycled = false,
                                   LinkViewDirection direction = LinkViewDirection.Outgoing,
                                   string runtimeGridViewKey = null)
        {
            return StartDisplayAsync(new TreeDisplayRequest(baseView, string.Empty, childClassId, parentClassId, parentObjectId,
                showRecycled, direction, runtimeGridViewKey));
        }

        /// <summary>
        /// Validates a selected tree object path before any selection or part retrieval.
        /// Only positive integer ids are accepted.
        /// </summary>
        internal static bool TryParseTreeObjectPath(string path,
                                                    int expectedClassId,
                                                    int expectedObjectId,
                                                    out List<string> segments)
        {
            // The path is split on backslashes and every segment must be classId,objectId with
            // exactly one comma, both parts digits only (NumberStyles.None rejects signs, spaces
            // and group separators), not overflowing and greater than zero.
            segments = new List<string>();
            if (string.IsNullOrWhiteSpace(path) || expectedClassId <= 0 || expectedObjectId <= 0)
            {
                return false;
            }

            foreach (string segment in path.Split('\\', StringSplitOptions.None))
            {
                int separator = segment.IndexOf(',', StringComparison.Ordinal);
                if (separator <= 0
                    || separator != segment.LastIndexOf(',')
                    || !int.TryParse(
                        segment.AsSpan(0, separator),
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out int classId) || !int.TryParse(
                        segment.AsSpan(separator + 1),
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out int objectId) || classId <= 0 || objectId <= 0)
                {
                    // Any invalid segment empties the out list before false is returned.
                    segments.Clear();
                    return false;
                }

                // Round-tripping rejects non-canonical spellings: 03,10 parses as 3 and 10, but
                // its normal form 3,10 differs, so the path fails.
                string normalized = classId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ","
                    + objectId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (!string.Equals(segment, normalized, StringComparison.Ordinal))
                {
                    segments.Clear();
                    return false;
                }

                segments.Add(normalized);
            }

            // The last segment must name the expected object. Example: 3,10\5,22 with class 5 and
            // object 22 returns true with both segments; with object 23 it returns false while the
            // segments stay filled.
            string target = segments.Count == 0 ? string.Empty : segments[^1];
            string expected = expectedClassId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ","
                + expectedObjectId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return string.Equals(target, expected, StringComparison.Ordinal);
        }

        private async Task<TreeItem> EnsureTreeObjectPathLoadedAsync(IReadOnlyList<string> segments,
                                                                     long generation,
                                                                     string controlId,
                                                                     System.Threading.CancellationToken cancellationToken)
        {
            // Walks a parsed path from its first segment, which must be a top-level node, down to
            // the requested object, loading missing children on the way; returns null when
            // cancelled, stale, or when a segment is not found even after loading.
            if (segments.Count == 0 || cancellationToken.IsCancellationRequested
                || !IsCurrentTree(generation, controlId))
            {
                return null;
            }

            TreeItem current = HierarchicalData.FirstOrDefault(item =>
                string.Equals(item.Key, segments[0], StringComparison.Ordinal));
            if (current == null)
            {
                return null;
            }

            for (int index = 1; index < segments.Count; index++)
            {
                if (cancellationToken.IsCancellationRequested || !IsCurrentTree(generation, controlId))
                {
                    return null;
                }
                // At MaxTreeDepth the walk stops early and returns the current node, an ancestor
                // rather than the requested object.
                if (current.Depth >= MaxTreeDepth)
                {
                    break;
                }

                TreeItem next = current.Children.FirstOrDefault(item =>
                    string.Equals(item.Key, segments[index], StringComparison.Ordinal));
                if (next == null)
                {
                    // Requests the children of current and searches again after GetChildren
                    // returns; _itemToExpand is reset only if it still refers to this node, so a
                    // newer value set meanwhile is kept.
                    _itemToExpand = current;
                    await GetChildren(current);
                    if ((object)_itemToExpand == (object)current)
                        _itemToExpand = null;

                    if (cancellationToken.IsCancellationRequested || !IsCurrentTree(generation, controlId))
                    {
                        return null;
                    }
                    next = current.Children.FirstOrDefault(item =>
                        string.Equals(item.Key, segments[index], StringComparison.Ordinal));
                    if (next == null)
                    {
                        return null;
                    }
                }

                // Each ancestor on the path is added to ExpandedItems once, compared by key.
                if (!ExpandedItems.OfType<TreeItem>().Any(item =>
                        string.Equals(item.Key, current.Key, StringComparison.Ordinal)))
                {
                    AddExpandedItem(current);
                }

                current = next;
            }

            return current;
        }

        public async Task<bool> SelectLoadedObjectAsync(int classId,
                                                        int objectId,
                                                        System.Threading.CancellationToken cancellationToken,
                                                        Func<List<SeltavanItem>, Task> onRestored = null)
        {
            long generation = _displayGeneration;
            string controlId = _treeViewControlId;
            // Selection runs only with positive ids, no cancellation, a current tree whose roots
            // belong to this generation, and an existing view.
            if (classId <= 0 || objectId <= 0 || cancellationToken.IsCancellationRequested
                || !IsCurrentTree(generation, controlId) || _rootDataGeneration != generation || _treeView == null)
            {
                return false;
            }

            string restoredKey = $"{classId},{objectId}";
            // A node already in the loaded tree is selected directly; otherwise its path is
            // fetched, checked to end at this object, and loaded level by level.
            TreeItem restoredItem = FindTreeItemForPath(HierarchicalData, restoredKey);
            if (restoredItem == null)
            {
                string pathJson = await GetObjectPathAsync(
                    classId, objectId, generation, controlId);
                if (cancellationToken.IsCancellationRequested || !IsCurrentTree(generation, controlId)
                    || !TryParseTreeObjectPath(pathJson, classId, objectId, out List<string> segments))
                {
                    return false;
                }
                restoredItem = await EnsureTreeObjectPathLoadedAsync(segments, generation, controlId, cancellationToken);
                if (restoredItem == null || cancellationToken.IsCancellationRequested
                    || !IsCurrentTree(generation, controlId))
                {
                    return false;
                }
            }

            // Selection state is updated before listeners run: the view selection is read back
            // into SeltavanItem objects, context menu locks are refreshed without awaiting, and
            // the items are passed to UpdateLastFiredSelection.
            _treeView.SelectedItems = new[] { restoredItem };
            List<SeltavanItem> selectedItems = ReadTreeSelection(_treeView.SelectedItems);
            _ = RefreshContextMenuLocksAsync(_treeView.SelectedItems);
            UpdateLastFiredSelection(selectedItems);
            _treeView.Rebind();
            await InvokeAsync(StateHasChanged);
            if (cancellationToken.IsCancellationRequested || !IsCurrentTree(generation, controlId))
            {
                return false;
            }
            // A supplied onRestored callback replaces the OnSelectionChanged event; only one of
            // the two is called.
            if (onRestored != null)
            {
                await onRestored(selectedItems);
            }
            else
            {
                OnSelectionChanged?.Invoke(selectedItems);
            }
            // True only if, after the listeners ran, the operation is not cancelled and the tree
            // is still current.
            return !cancellationToken.IsCancellationRequested && IsCurrentTree(generation, controlId);
        }

        /// <summary>
        /// Startet die fehlgeschlagene Anzeige erneut
        /// </summary>
        public async Task RetryLoadAsync()
        {
            // Retries only a display that failed in the current generation with an error message;
            // any other call does nothing.
            if (_activeDisplayRequest == null || _failedGeneration != _displayGeneration || string.IsNullOrWhiteSpace(_loadError))
            {
                return;
            }

            // The restore intent is reused only when it belongs to the failed generation.
            RestoreIntent intent = _restoreIntentGeneration == _displayGeneration ? _restoreIntent : null;
            // The retry is expected to run as the next generation, so 7 becomes 8; the intent is
            // cleared only once that generation is ready, and a retry that fails again keeps it
            // for the next attempt.
            long expectedGeneration = _displayGeneration + 1;
            await StartDisplayAsync(_activeDisplayRequest, true, intent);
            if (intent != null && IsDisplayReady(expectedGeneration))
            {
                _restoreIntent = null;
            }
        }

        private RestoreIntent IntentFor(long generation)
        {
            // Returns the stored intent only for the generation it was recorded for, so an intent
            // from an older display never applies to a newer one.
            RestoreIntent intent = _restoreIntent;
            if (intent == null || _restoreIntentGeneration != generation)
            {
                return null;
            }
            return intent;
        }
    }
}
