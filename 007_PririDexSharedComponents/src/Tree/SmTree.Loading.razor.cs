/*
 * Implements the loading and lifetime side of a tree component whose nodes are served by a remote
 * tree-view control. OpenTreeViewAsync posts the view request over HTTP, stores the returned
 * control id, loads the roots and then restores expand levels. Expand, GetChildren and
 * GetObjectPathAsync send VirtualTreeCall messages to the client channel and read the replies.
 * Every async path snapshots the display generation and control id and re-checks them after each
 * await, so replies from a replaced, failed or disposed tree are dropped. Selection changes are
 * deduplicated before OnSelectionChanged fires, and context-menu lock states are recalculated for
 * each selection. Disposal unhooks events, closes the remote tree and releases JS objects.
 */
using Microsoft.JSInterop;
using log4net;
using QRCoder;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using System.Net.Http.Json;
using Telerik.Blazor.Components;
using PririDex.Common.Objects;
using PririDex.Common.Requests;
using PririDex.Common.Infrastructure;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Application;
using ThemeFactory = PririDex.Common.DisplaySettings.ThemeFactory;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Constants;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Icons;
using Telerik.Blazor;
using PririDex.Common.Serialization;
using System.Text.Json.Serialization;
using System.Text.Json;
using PririDex.Common.Identity;
using PririDex.Common.BaCop;

using System.Text.Json.Nodes;
using PririDex.Common.Models;
using System.Threading;
using static PririDex.SharedComponents.Grid.SmGrid;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.SharedComponents.DisplaySettings;
using static System.Collections.Specialized.BitVector32;
using System.Collections.Frozen;
using PririDex.Common.Objects.Views;
using PririDex.Common.Objects.Menu;
using PririDex.Common.Services;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Services;
using Exception = System.Exception;




namespace PririDex.SharedComponents.Tree
{
    public partial class SmTree : SeltavanComponentBase, IAsyncDisposable
    {
        [Inject]
        private IJSRuntime Js { get; set; }
        /// <summary>
        /// Supplies the class manager, token, HttpClient and context menus, and raises
        /// OnClassRightsUpdated; that subscription is removed on dispose only while
        /// _classRightsUpdateSubscribed is set.
        /// </summary>
        [Inject]
        private IAccountManagement StateProvider { get; set; }
        [Inject]
        private IImageCacheService ImageCacheService { get; set; }
        [Inject]
        private IHelperService HelperService { get; set; }
        [Inject]
        private ICameraService CameraService { get; set; }
        [Inject]
        private SplashScreenHandler Splash { get; set; }
        [Inject]
        private MemoryLogger Logger { get; set; }
        [Inject]
        private ThemeFactory ThemesFactory { get; set; }
        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
        /// <summary>
        /// Its OnChange event is unsubscribed in DisposeAsyncCore.
        /// </summary>
        [Inject]
        private OptionsWindowHandler OptionsWindowHandling { get; set; }
        [Inject]
        private ClipboardService ClipboardService { get; set; }
        [Inject]
        private BasicObjectManager Bom { get; set; }
        /// <summary>
        /// Channel to the client: it registers and unregisters the TreeResult callback, and its
        /// client info supplies the ClientId that addresses VirtualGridTree messages.
        /// </summary>
        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; }

        /// <summary>
        /// Expands the tree breadth-first to the given depth by fetching children level by level.
        /// For example, level 2 loads the children of every root that has children, then the
        /// children of every such child that has children. A level of 0 or less only re-renders.
        /// </summary>
        private async System.Threading.Tasks.Task Expand(int level)
        {
            // Snapshot of generation and control id; after any await, a changed tree, a failed
            // display or disposal ends the expansion without touching the new state.
            var generation = _displayGeneration;
            var treeViewControlId = _treeViewControlId;
            if (!IsCurrentTree(generation, treeViewControlId)) return;

            await InvokeAsync(StateHasChanged);
            if (!IsCurrentTree(generation, treeViewControlId))
                return;

            if (level > 0)
            {
                // Copies the roots so the loop works on a fixed list while awaits run.
                var currentLevelItems = new List<TreeItem>(HierarchicalData);

                // Iterate through each level
                for (int i = 0; i < level; i++)
                {
                    var nextLevelItems = new List<TreeItem>();

                    // Iterate through each item in the current level
                    foreach (var item in currentLevelItems)
                    {
                        if (item.HasChildren)
                        {
                            // GetChildren passes this field to HandleVirtualCall, so it must point
                            // at the item being loaded before the call.
                            _itemToExpand = item;
                            // The second argument is force: false; handleCall keeps its default
                            // true, so the reply is applied to the item.
                            await GetChildren(item, false);
                            if (!IsCurrentTree(generation, treeViewControlId))
                                return;

                            // Marked expanded only after its children were fetched and the tree
                            // was confirmed still current.
                            AddExpandedItem(item);

                            // Add this level's children to the nextLevelItems list only if they have children
                            nextLevelItems.AddRange(item.Children);
                        }
                    }

                    // Move to the next level
                    currentLevelItems = nextLevelItems;
                }

                // Rebinds once after all levels so the view picks up every expanded item together.
                _treeView?.Rebind();
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Opens the server-side tree view for the request of the given generation. It then loads
        /// the roots and restores expand levels, or marks the display failed. Exceptions during the
        /// open are swallowed and leave the result null.
        /// </summary>
        private async System.Threading.Tasks.Task OpenTreeViewAsync(long generation, TreeDisplayRequest request)
        {
            OpenTreeViewResponse result = null;
            var viewQuery = request.ViewQuery;
            try
            {
                // The TreeResult callback is registered once, under a key built from "TreeResult"
                // and Id; DisposeTree unregisters the same key.
                if (string.IsNullOrWhiteSpace(_treeViewControlId) && !_callBackRegistered)
                {
                    await SeltavanClient.RegisterCallBackMethod("TreeResult" + Id, TreeResult);
                    _callBackRegistered = true;
                }

                if (!IsCurrentDisplay(generation)) return;

                // A tree that already has a control id, or a request without a view name, is not
                // opened; the generation is marked failed.
                if (!string.IsNullOrEmpty(_treeViewControlId) || string.IsNullOrEmpty(request.ViewName))
                {
                    await FailDisplayAsync(generation);
                    return;
                }

                _showLoading = true;
                await InvokeAsync(StateHasChanged);
                if (!IsCurrentDisplay(generation)) return;

                // Runs only when a parent class, child class or parent object id is given; a null
                // nullable compares as not greater than 0.
                if (request.ParentClassId > 0 || request.ChildClassId > 0 || request.ParentObjectId > 0)
                {
                    var cm = StateProvider.GetClassManager();
                    Class parentClass = null;
                    Class childClass = null;
                    if (cm != null)
                    {
                        if (request.ParentClassId.HasValue)
                            parentClass = await cm.GetClassAsync(request.ParentClassId.Value);
                        if (request.ChildClassId.HasValue)
                            childClass = await cm.GetClassAsync(request.ChildClassId.Value);
                    }
                    if (!IsCurrentDisplay(generation)) return;
                    // The query is replaced only when both classes resolved and the grid view
                    // settings returned a non-empty QueryXml; otherwise the request's own
                    // ViewQuery is sent.
                    if (childClass != null && parentClass != null)
                    {
                        var gridViewResult = await PririDex.SharedComponents.Grid.SmGridHelper.GetGridViewSettingsAsync(StateProvider,
                            request.ViewName,
                            true,
                            null,
                            parentClass,
                            childClass,
                            request.ParentObjectId,
                            System.Threading.CancellationToken.None,
                            request.ShowRecycled,
                            request.Direction);
                        if (!IsCurrentDisplay(generation)) return;
                        if (gridViewResult != null && !string.IsNullOrEmpty(gridViewResult.QueryXml))
                            viewQuery = gridViewResult.QueryXml;
                    }
                }

                var ct = new OpenTreeViewRequest
                {
                    Id = Id,
                    Token = StateProvider.GetTokenId(),
                    ViewName = request.ViewName,
                    ViewQuery = viewQuery,
                    ParentClassId = request.ParentClassId,
                    ChildClassId = request.ChildClassId,
                    ParentObjectId = request.ParentObjectId
                };

                // With a null BaseAddress the null-conditional yields null, so the URL becomes the
                // relative path alone.
                var url = StateProvider.GetHttpClient().BaseAddress?.ToString() + "OpenViewAdvanced/OpenTreeView";
                // Serialized with camelCase property names to match the endpoint's JSON.
                var opts = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
                var content = new StringContent(JsonSerializer.Serialize(ct, opts), Encoding.UTF8, "application/json");
                var response = await StateProvider.GetHttpClient().PostAsync(url, content);

                // result stays null unless both the HTTP status and the wrapped response report
                // success.
                if (response.IsSuccessStatusCode)
                {
                    var responseObject = await response.Content.ReadFromJsonAsync<SeltavanApiResponse<OpenTreeViewResponse>>();
                    if (responseObject != null && responseObject.IsSuccessStatusCode)
                    {
                        result = responseObject.Response;
                    }
                }
            }
            catch
            {
            }

            // If a newer display started or this one failed meanwhile, a control the server still
            // created is closed so it does not stay open without an owner.
            if (!IsCurrentDisplay(generation))
            {
                var orphanId = result?.TreeViewControlId;
                if (!string.IsNullOrEmpty(orphanId))
                    await CloseTreeViewControlAsync(orphanId);
                return;
            }

            if (result != null && !string.IsNullOrEmpty(result.TreeViewControlId))
            {
                _treeViewControlId = result.TreeViewControlId;
                _viewQuery = viewQuery ?? string.Empty;
                // A null ShowClassIcons counts as true; only an explicit false hides class icons.
                _showClassIcons = result.ShowClassIcons != false;
                // Recorded only once the control id is stored for the current generation.
                MarkRefreshTiming(generation, "open");

                try
                {
                    // FillRoots errors are swallowed; success is judged below by whether the root
                    // data now carries this generation.
                    await FillRoots(true);
                }
                catch
                {
                }

                // Still current but holding no roots for this generation means the load failed.
                if (IsCurrentDisplay(generation)
                    && _rootDataGeneration != generation)
                {
                    await FailDisplayAsync(generation);
                    return;
                }

                // 1 marks a failed expand-level restore; the roots are then invalidated (-1 never
                // matches a generation) so IsDisplayReady turns false, and the display is failed.
                int expandLevelRestoreResult = 0;
                try
                {
                await CompleteExpandLevelRestoreAsync(generation);
                }
                catch
                {
                    expandLevelRestoreResult = 1;
                }
                if (expandLevelRestoreResult == 1 && IsCurrentDisplay(generation))
                {
                    _rootDataGeneration = -1;
                    await FailDisplayAsync(generation);
                }
            }
            else
            {
                await FailDisplayAsync(generation);
            }
        }

        /// <summary>
        /// Tears down in a fixed order: it clears callbacks and event handlers, starts the local
        /// dispose, cancels the arrow-key token and closes the remote tree. JS objects and the
        /// settings window come last, and _disposed is set at the end. Each JS release is guarded
        /// so one failure does not stop the rest.
        /// </summary>
        protected override async System.Threading.Tasks.ValueTask DisposeAsyncCore(bool disposing)
        {
            OnSelectionChanged = null;
            OnClassIdChanged = null;
            RequestGridView = null;
            OnFirstRead = default;
            OnLoadFailed = default;
            _restoreIntent = null;
            Unfreeze();
            Common.Models.Identity.ConfigurationHelper.DroppingFilesCompleted -= OnDroppingFilesCompleted;
            OptionsWindowHandling.OnChange -= OnOptionsWindowChanged;
            if (_classRightsUpdateSubscribed)
            {
                StateProvider.OnClassRightsUpdated -= OnClassRightsUpdatedAsync;
                _classRightsUpdateSubscribed = false;
            }
            // Skipped when an outside caller already ran StartDisposeAsync, which sets _disposing.
            if (!_disposing)
            {
                try
                {
                    await StartDisposeAsync();
                }
                catch
                {
                }
            }

            if (_arrowKeyCts != null)
            {
                // Cancel can throw from registered callbacks; the exception is ignored so the
                // source is still disposed.
                try { _arrowKeyCts.Cancel(); } catch { }
                _arrowKeyCts.Dispose();
                _arrowKeyCts = null;
            }

            // With true, CloseTreeView receives the dispose flag; the TreeResult and notify
            // callbacks are unregistered.
            await DisposeTree(true);
            if (IndexDotNetInstance != null)
            {
                IndexDotNetInstance.Dispose();
                IndexDotNetInstance = null;
            }
            if (_dropZoneInstance != null)
            {
                try
                {
                    await _dropZoneInstance.InvokeVoidAsync("dispose");
                    await _dropZoneInstance.DisposeAsync();
                }
                catch
                {
                }
                _dropZoneInstance = null;
            }
            if (_module != null)
            {
                try
                {
                    await _module.DisposeAsync();
                }
                catch
                {
                }
                _module = null;
            }
            if (_javaTask != null)
            {
                try
                {
                    await _javaTask.DisposeAsync();
                }
                catch
                {
                }
                _javaTask = null;
            }
            // StartDisposeAsync takes and disposes the window itself, so this branch covers a
            // window assigned after it ran.
            if (TreeViewSettingsWindow != null)
            {
                await TreeViewSettingsWindow.DisposeAsync();
                TreeViewSettingsWindow = null;
            }
            await base.DisposeAsyncCore(disposing);
            // Set only after all awaits; until then the _disposing flag is what makes the
            // generation checks fail.
            _disposed = true;
        }

        /// <summary>
        /// A generation is current only while the component is alive, the generation is the newest
        /// and it has not failed. For example, with _displayGeneration 5 and _failedGeneration 5,
        /// generation 5 is not current.
        /// </summary>
        private bool IsCurrentDisplay(long generation)
        {
            return !_disposing
                && !_disposed
                && _displayGeneration == generation
                && _failedGeneration != generation;
        }

        /// <summary>
        /// Ob die Wurzeln der aktuellen Generation geladen und fehlerfrei angezeigt sind.
        /// </summary>
        private bool IsDisplayReady(long generation)
        {
            // Beyond being current, it also needs a control id, roots stamped with this
            // generation, a completed first load and no load error; FailDisplayAsync sets that
            // error text.
            return IsCurrentDisplay(generation)
                && !string.IsNullOrEmpty(_treeViewControlId)
                && RootData != null
                && _rootDataGeneration == generation
                && _firstTimeLoaded
                && string.IsNullOrWhiteSpace(_loadError);
        }

        /// <summary>
        /// Prueft, ob Generation und ControlId noch zum aktuell angezeigten Baum gehoeren.
        /// </summary>
        private bool IsCurrentTree(long generation, string treeViewControlId)
        {
            // Ordinal match of the snapshot id against the live id; a null or empty snapshot never
            // counts as current.
            return IsCurrentDisplay(generation)
                && !string.IsNullOrEmpty(treeViewControlId)
                && string.Equals(
                    _treeViewControlId,
                    treeViewControlId,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts only a GetRoots reply returning DataList that carries the same control id, and
        /// only while the tree itself is still current.
        /// </summary>
        private bool IsCurrentRootReply(
            long generation,
            string treeViewControlId,
            VirtualTreeCall vtc)
        {
            return IsCurrentTree(generation, treeViewControlId)
                && vtc != null
                && vtc.Method == "GetRoots"
                && vtc.ReturnName == "DataList"
                && string.Equals(
                    vtc.ControlId,
                    treeViewControlId,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Does not check the call for null; GetChildren and GetObjectPathAsync test for null
        /// before calling it.
        /// </summary>
        private bool IsCurrentTreeReply(
            long generation,
            string treeViewControlId,
            VirtualTreeCall vtc)
        {
            return IsCurrentTree(generation, treeViewControlId)
                && string.Equals(
                    vtc.ControlId,
                    treeViewControlId,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Raises OnFirstRead once per generation, with each root wrapped as a SeltavanItem and the
        /// optional settings-restore context.
        /// </summary>
        private async System.Threading.Tasks.Task NotifyFirstReadAsync(
            long generation,
            TreeSettingsRestoreContext settingsRestore = null)
        {
            // Nothing is raised without root data or when this generation was already reported.
            if (!IsCurrentDisplay(generation)
                || RootData == null
                || _firstReadGeneration == generation)
            {
                return;
            }

            // Stamped before the handler is awaited, so a reentrant call for the same generation
            // returns at the check above.
            _firstReadGeneration = generation;
            if (OnFirstRead.HasDelegate)
            {
                // Each root is wrapped in a SeltavanItem so the handler receives the same type as
                // selection events.
                var itemsRead = new List<SeltavanItem>();
                for (int i = 0; i < RootData.Count; i++)
                {
                    itemsRead.Add(new SeltavanItem(
                        StateProvider.GetClassManager(),
                        RootData[i]));
                }
                await OnFirstRead.InvokeAsync(new OnFirstReadEventArgs
                {
                    ItemsRead = itemsRead,
                    Tree = this,
                    SettingsRestore = settingsRestore
                });
            }
        }

        /// <summary>
        /// Marks a generation failed at most once. It releases a frozen view, hides the loading
        /// indicator, shows the error text and then raises OnLoadFailed. Stale or repeated calls
        /// return without effect.
        /// </summary>
        private async Task FailDisplayAsync(long generation)
        {
            if (_disposing || _disposed || _displayGeneration != generation
                || _failedGeneration == generation)
            {
                return;
            }

            // Stamping the generation makes IsCurrentDisplay false for it, so pending work of this
            // generation stops at its next check.
            _failedGeneration = generation;
            if (IsFrozen)
            {
                Unfreeze();
                _treeView?.Rebind();
            }
            _showLoading = false;
            _loadError = "Die Baumansicht konnte nicht geladen werden.";
            await InvokeAsync(StateHasChanged);

            // Rechecked after the render await; if a newer display or disposal took over
            // meanwhile, OnLoadFailed is not raised for the old one.
            if (_disposing || _disposed || _displayGeneration != generation
                || _failedGeneration != generation)
            {
                return;
            }
            if (OnLoadFailed.HasDelegate)
                await OnLoadFailed.InvokeAsync();
        }

        /// <summary>
        /// Asks the remote tree for the path string of one object. It returns null on any stale
        /// tree, a missing client, an empty or mismatched reply, or a reply that is not valid JSON.
        /// </summary>
        async Task<string> GetObjectPathAsync(int classId, int objectId, long generation, string treeViewControlId)
        {
            if (!IsCurrentTree(generation, treeViewControlId))
                return null;

            SeltavanClientInfo client = null;
            try
            {
                client = await SeltavanClient.GetSeltavanClient();
            }
            catch
            {
            }
            if (client == null || !IsCurrentTree(generation, treeViewControlId))
                return null;

            // The header addresses the current client id with the VirtualGridTree method.
            var h = new SeltavanClientHeader
            {
                Recipient = client.ClientId,
                Method = "VirtualGridTree"
            };

            var getParam = new GetChildrenParameter
            {
                ClassId = classId,
                ObjectId = objectId,
                ControlId = treeViewControlId
            };

            var jsonSerializerOptions = new JsonSerializerOptions
            {
                WriteIndented = false,
                Converters = { new TypeConverter() }
            };

            // The parameter is serialized on its own into ParamValue, and the whole call is
            // serialized again below, so the parameter travels as a nested JSON string.
            var vtc = new VirtualTreeCall
            {
                ControlId = treeViewControlId,
                IsVoid = false,
                HasParams = true,
                Method = "GetObjectPath",
                ExpectReturn = true,
                ParamName = "GetChildrenParameter",
                ParamValue = JsonSerializer.Serialize(getParam, jsonSerializerOptions)
            };

            var content = JsonSerializer.Serialize(vtc, jsonSerializerOptions);
            // For class 12 and object 345 this is "12,345", which ends the message key as
            // "|path|12,345".
            string hown = classId + "," + objectId;
            var result = await BacopHelper.SendMessage(StateProvider, SeltavanClient, h, content, $"ac304ba9813c4994af41e49938472d5b|path|{hown}", true);
            if (!IsCurrentTree(generation, treeViewControlId) || string.IsNullOrWhiteSpace(result))
                return null;

            var returnedTreeCall = ConvertToTreeCall(result);
            // The reply must be a GetObjectPath call returning System.String with a value, for
            // this same control id.
            if (returnedTreeCall == null || returnedTreeCall.Method != "GetObjectPath"
                || returnedTreeCall.ReturnName != "System.String" || returnedTreeCall.ReturnValue == null
                || !IsCurrentTreeReply(generation, treeViewControlId, returnedTreeCall))
                return null;

            var options = new JsonSerializerOptions
            {
                Converters = { new TypeConverter() }
            };
            try
            {
                // ReturnValue holds the string as JSON, so it is deserialized rather than used
                // directly.
                return JsonSerializer.Deserialize<string>(returnedTreeCall.ReturnValue, options);
            }
            catch (JsonException)
            {
                return null;
            }
        }


        /// <summary>
        /// handleCall set false: the returned VirtualTreeCall is not handled.
        /// </summary>
        private async Task<string> GetChildren(TreeItem parent, bool force = false, bool handleCall = true)
        {
            var generation = _displayGeneration;
            var treeViewControlId = _treeViewControlId;
            if (!IsCurrentTree(generation, treeViewControlId)
                || string.IsNullOrEmpty(_viewName))
            {
                return null;
            }
            // Parents at MaxTreeDepth or deeper are never queried, which bounds expansion depth.
            if (parent.Depth >= MaxTreeDepth)
            {
                return null;
            }
            if (!parent.HasChildren && !force)
            {
                return null;
            }

            SeltavanClientInfo cInfo = null;
            try
            {
                cInfo = await SeltavanClient.GetSeltavanClient();
            }
            catch { }
            if (!IsCurrentTree(generation, treeViewControlId))
                return null;
            if (cInfo == null)
            {
                return null;
            }

      // Cleared before each request.
      _lastVirtualCall = null;

            var h = new SeltavanClientHeader
            {
                Recipient = cInfo.ClientId,
                Method = "VirtualGridTree"
            };

            var vtc = new VirtualTreeCall
            {
                ControlId = treeViewControlId,
                IsVoid = false,
                HasParams = true,
                Method = "GetChilds",
                ExpectReturn = true,
            };

            var jsonSerializerOptions = new JsonSerializerOptions
            {
                WriteIndented = false,
                Converters = { new TypeConverter() }
            };

            var getParam = new GetChildrenParameter
            {
                ClassId = parent.ClassId,
                ObjectId = parent.ObjectId,
                ControlId = treeViewControlId
            };
            vtc.ParamValue = JsonSerializer.Serialize(getParam, jsonSerializerOptions);
            vtc.ParamName = "GetChildrenParameter";
            var content = JsonSerializer.Serialize(vtc, jsonSerializerOptions);

            // Holds "classId,objectId", e.g. "7,42", and forms the suffix of the message key.
            string className = getParam.ClassId.ToString() + "," + getParam.ObjectId.ToString();
            var vtcResult = await BacopHelper.SendMessage(StateProvider, SeltavanClient, h, content, $"ac304ba9813c4994af41e49938472d5b|{className}", true);
            if (!IsCurrentTree(generation, treeViewControlId))
                return null;
            if (!string.IsNullOrEmpty(vtcResult))
            {
                var returnedTreeCall = ConvertToTreeCall(vtcResult);
        // Replies carrying another control id, or unreadable replies, are discarded.
        if (returnedTreeCall == null || !IsCurrentTreeReply(
            generation,
            treeViewControlId,
            returnedTreeCall))
        {
          return null;
        }
                // Applies the reply with the _itemToExpand field and parent; with handleCall false
                // the caller receives only the string and the tree is left unchanged here.
                if (handleCall)
                {
                    await HandleVirtualCall(returnedTreeCall, _itemToExpand, parent);
                    if (!IsCurrentTree(generation, treeViewControlId))
                        return null;
                }
            }
            // An empty reply is returned as it came, without handling.
            return vtcResult;
        }

        /// <summary>
        /// Loads the children of an expanded tree item.
        /// </summary>
        private System.Threading.Tasks.Task LoadChildren(TreeViewExpandEventArgs args)
        {
            if (IsInputBlocked)
                return System.Threading.Tasks.Task.CompletedTask;

            if (args == null || !args.Expanded)
                return System.Threading.Tasks.Task.CompletedTask;

            if (args.Item is not TreeItem item)
                return System.Threading.Tasks.Task.CompletedTask;

            return GetChildren(item, force: false);
        }

        /// <summary>
        /// Builds the context menu of the tree view.
        /// </summary>
        async Task BuildContextMenu()
        {
            // Context or Submenu Items are in StateProvider
            if (StateProvider.GetContextMenu().Count > 0)
            {
                _hasContextMenu = true;
                List<MenuObject> temp = StateProvider.GetContextMenu();
                // Each Menu is build from own collection
                for (int i = 0; i < temp.Count; i++)
                {
                    if (temp[i].Name == "Treecontext")
                    {
                        // MenuObjects are in StateProvider. Simple recursive build
                        await BuildContextMenu(temp[i].Children, null);
                        break;
                    }
                }
            }
            _ = RefreshContextMenuLocksAsync();
        }

        /// <summary>
        /// Sets the Locked flag of each context menu item for the current tree selection.
        /// </summary>
        /// <param name="selection">Null → aktuelle tree.SelectedItems auslesen</param>
        async Task RefreshContextMenuLocksAsync(System.Collections.Generic.IEnumerable<object> selection = null)
        {
            var version = Interlocked.Increment(ref _ctxLockVersion);
            try
            {
                if (_disposing || _disposed)
                {
                    return;
                }
                // Without an explicit selection, it reads the view's selected items, and an empty
                // array when there is no view.
                var sel = selection ?? _treeView?.SelectedItems ?? Array.Empty<object>();
                var classIds = ReadTreeSelection(sel)
                    .Select(item => item.GetClassId())
                    .ToList();
                var changed = await ContextMenuLockRules.ApplyAsync(
                    MenuItems,
                    classIds,
                    false,
                    StateProvider.GetClassManager(),
                    () => version == Volatile.Read(ref _ctxLockVersion) && !_disposing && !_disposed);
                if (changed)
                {
                    // Rechecked after the await, since a newer call or disposal may have started.
                    if (version == Volatile.Read(ref _ctxLockVersion) && !_disposing && !_disposed)
                        await InvokeAsync(() => _ctxMenu?.Refresh());
                }
            }
            catch (Exception e)
            {
                PririDex.Common.Logging.Log4NetLogger.Debug(typeof(SmTree), "RefreshContextMenuLocksAsync failed", e);
            }
        }

        /// <summary>
        /// Returns at once; the refresh is dispatched to the renderer without being awaited.
        /// </summary>
        private Task OnClassRightsUpdatedAsync(object sender, bool updated)
        {
            if (!_disposing && !_disposed)
            {
                _ = InvokeAsync(() => RefreshContextMenuLocksAsync());
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds the avaliable context menus and their childs from Backend menu
        /// </summary>
        async Task BuildContextMenu(List<MenuObject> lst, SmGrid.ContextMenuItem parent)
        {
            for (int i = 0; i < lst.Count; i++)
            {
                if (lst[i].Visible && !lst[i].WebRelevant)
                {
                    SmGrid.ContextMenuItem temp = new SmGrid.ContextMenuItem();
                    temp.Text = lst[i].Text;
                    temp.MenuObject = lst[i];
                    temp.Icon = "ctx-icon ctx-menu-16-" + lst[i].ObjectID.ToString();
                    // Lock-Status is recalculated separately with the tree selection
                    // (RefreshContextMenuLocksAsync).
                    if (parent != null)
                        parent.Items.Add(temp);
                    else
                        MenuItems?.Add(temp);
                    if (lst[i].Children.Count > 0)
                    {
                        // The child list is created before recursing because the recursive call
                        // adds to parent.Items.
                        temp.Items = new List<SmGrid.ContextMenuItem>();
                        await BuildContextMenu(lst[i].Children, temp);
                    }
                }
            }
            if (parent != null)
            {
                if (parent.Items.Count > 0 && parent.Items[^1].Separator)
                    parent.Items.RemoveAt(parent.Items.Count - 1);
            }
            else if (MenuItems != null && MenuItems.Count > 0 && MenuItems[^1].Separator)
                MenuItems.RemoveAt(MenuItems.Count - 1);
        }

        /// <summary>
        /// Unregisters the object-update notification when a register key exists. It then closes
        /// the remote tree and removes the TreeResult callback if that callback was registered.
        /// </summary>
        async Task DisposeTree(bool dispose)
        {
            if (!string.IsNullOrEmpty(_registerKey))
            {
                var unregister = new RegisterObjectNotifyRequest
                {
                    RegisterKey = _registerKey,
                    Token = StateProvider.GetTokenId()
                };
                var optionsRegister = StandardSerializerOptions.GetOptions();
                string messageRegister = JsonSerializer.Serialize(unregister, optionsRegister);
                PririDex.Common.HelpFunctions.SendMessageToClient(SeltavanClient, "UnRegisterUpdateObjectNotify", messageRegister);
                await SeltavanClient.UnRegisterCallBackMethod(_registerKey);
            }
            if (_callBackRegistered)
            {
                // The flag is cleared before the awaits, so a second call at the same time does
                // not close the tree again.
                _callBackRegistered = false;
                await CloseTreeView(dispose);
                await SeltavanClient.UnRegisterCallBackMethod("TreeResult" + Id);
            }
        }

        /// <summary>
        /// Leitet das lokale Dispose des Baums ein (einmalig).
        /// </summary>
        public async System.Threading.Tasks.Task StartDisposeAsync()
        {
            if (_disposing) return;
            _disposing = true;
            CancelPendingFocus();
            var oldTreeViewSettingsWindow = TreeViewSettingsWindow;
            TreeViewSettingsWindow = null;
            _ctxBridge?.Dispose();
            _ctxBridge = null;
            MenuItems?.Clear();
            MenuItems = null;

            try { await InvokeAsync(StateHasChanged); } catch { }
            await Task.Yield();
            try { await InvokeAsync(StateHasChanged); } catch { }
            await Task.Yield();
            await Task.Delay(1);

            if (oldTreeViewSettingsWindow != null)
            {
                await oldTreeViewSettingsWindow.DisposeAsync();
            }
        }

        private void TreeSelectionChanged()
        {
            TreeSelectionChanged(false);
        }

        private void TreeSelectionChangedEmpty()
        {
            TreeSelectionChanged(true);
        }

        /// <summary>
        /// The empty path always resets the cache, refreshes locks for nothing and raises
        /// OnSelectionChanged with an empty list, with no deduplication.
        /// </summary>
        private void TreeSelectionChanged(bool emptyList)
        {
            if (_treeView != null && !emptyList)
                Tree_SelectionChanged(_treeView.SelectedItems);
            else
            {
                _lastFiredSelection = new List<(int, int)>();
                _ = RefreshContextMenuLocksAsync(Array.Empty<object>());
                OnSelectionChanged?.Invoke(new List<SeltavanItem>());
            }
        }
        /// <summary>
        /// Refreshes menu locks for the new selection, then raises OnSelectionChanged unless the
        /// ordered (class, object) pairs equal the last fired non-empty list. For example, last
        /// [(3,10)] and now [(3,10)] returns; [(3,11)] fires.
        /// </summary>
        private void Tree_SelectionChanged(IEnumerable<object> obj)
        {
            if (IsInputBlocked)
            {
                return;
            }
            _ = RefreshContextMenuLocksAsync(obj);
            var items = ReadTreeSelection(obj);

            var lastFiired = new List<(int, int)>();
            for (int i2 = 0; i2 < items.Count; i2++)
                lastFiired.Add((items[i2].GetClassId(), items[i2].GetObjectId()));
            // An empty list skips this comparison, so it always fires.
            if (lastFiired.Count == _lastFiredSelection.Count && lastFiired.Count > 0)
            {
                // The loop sets this flag when a pair differs; only when no pair differs does the
                // method return.
                bool same = false;
                for (int i2 = 0; i2 < lastFiired.Count; i2++)
                {
                    var (a, b) = lastFiired[i2];
                    var (c, d) = _lastFiredSelection[i2];
                    if (a != c || b != d)
                    {
                        same = true;
                        break;
                    }
                }
                if (!same)
                    return;
            }
            _lastFiredSelection = lastFiired;

            OnSelectionChanged?.Invoke(items);
        }

        /// <summary>
        /// Reads <see cref="SeltavanItem"/>s from the <c>TreeItem</c> objects of a tree selection
        /// </summary>
        private List<SeltavanItem> ReadTreeSelection(IEnumerable<object> items)
        {
            var ret = new List<SeltavanItem>();
            foreach (var x in items)
            {
                if (x is TreeItem kv)
                {
                    ret.Add(new SeltavanItem(StateProvider.GetClassManager(), kv.Data));
                }
            }
            return ret;
        }

        /// <summary>
        /// Updates the cached last-fired-selection with the given items.
        /// </summary>
        private void UpdateLastFiredSelection(IEnumerable<SeltavanItem> items)
        {
            _lastFiredSelection = items
                .Select(x => (x.GetClassId(), x.GetObjectId()))
                .ToList();
        }
    
    }
    
}
