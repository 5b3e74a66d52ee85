/*
 * Loads and reloads a tree view. Each display request gets a new generation number, resets the
 * tree's state, closes the previous server-side tree control and opens a new one. Root rows come
 * from a GetRoots message, which may be followed by an expansion-level request. Child rows for a
 * restore come from batched prefetch requests, with a per-node GetChilds fallback. When a restore
 * intent is supplied, the old rows stay frozen on screen while expansion and selection are rebuilt
 * from a saved snapshot; the tree is then unfrozen, scrolled and focused. The captured generation
 * and control id are rechecked after most awaits, so work for an older display stops once a newer
 * one has started.
 */
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using PririDex.Common;
using PririDex.Common.BaCop;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using Telerik.Blazor;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Grid;
using Telerik.Blazor.Components;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace PririDex.SharedComponents.Tree;

public partial class SmTree : SeltavanComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Entry point for showing a request. Unless force is set, a second call with the same request
    /// after the tree has rendered does nothing. The finally block ends the freeze and input block
    /// for this generation even when loading throws. It focuses the restored selection only if this
    /// generation set _focusRestoredGeneration and is still the latest one, and that focus call is
    /// not awaited.
    /// </summary>
    private async Task StartDisplayAsync(
        TreeDisplayRequest request,
        bool force = false,
        RestoreIntent intent = null)
    {
        if (_disposing || _disposed)
        {
            return;
        }
        if (!force && _isRendered && request == _activeDisplayRequest)
        {
            return;
        }

        // Incrementing first claims the display. Every later currency check compares against this
        // value, so an earlier call that is still running sees it is stale and returns.
        var generation = ++_displayGeneration;
        try
        {
            await RunClaimedDisplayAsync(generation, request, intent);
        }
        finally
        {
            await EndFreezeAsync(generation);
            await EndInputBlockAsync(generation);
            if (_focusRestoredGeneration == generation)
            {
                // Reset so focus is requested at most once for this generation.
                _focusRestoredGeneration = -1;
                if (_displayGeneration == generation && !_disposing && !_disposed)
                {
                    FocusRestoredSelectionAsync(generation);
                }
            }
        }
    }

    /// <summary>
    /// Resets all per-view state and copies the request's view parameters before any network call.
    /// It then closes the old control and opens the new one, returning early whenever a newer
    /// generation has taken over.
    /// </summary>
    private async Task RunClaimedDisplayAsync(
        long generation,
        TreeDisplayRequest request,
        RestoreIntent intent)
    {
        CancelPendingFocus();
        _restoreIntent = intent;
        // The intent is tagged with its generation, or -1 when there is none. Input is marked
        // blocked only when a restore is requested.
        _restoreIntentGeneration = intent == null ? -1 : generation;
        _restoreInputBlocked = intent != null;
        if (intent == null)
        {
            Unfreeze();
        }
        else if (_frozenData == null && HierarchicalData.Count > 0)
        {
            // leave the old rows visible while the replacement loads
            _frozenData = HierarchicalData;
            _frozenExpanded = ExpandedItems;
        }
        // Captured before the field is nulled below, so the old server-side control can still be
        // closed after the reset.
        var previousControlId = _treeViewControlId;
        _isRendered = true;
        _activeDisplayRequest = request;
        _loadError = null;
        _firstTimeLoaded = false;
        RootData = null;
        _rootDataGeneration = -1;
        _lastVirtualCall = null;
        _itemToExpand = null;
        _hasSelectedPath = false;
        _currentPath = string.Empty;
        ExpandedItems = new List<TreeItem>();
        _treeViewControlId = null;
        _viewName = request.ViewName;
        _viewQuery = request.ViewQuery;
        _childClassId = request.ChildClassId;
        _parentClassId = request.ParentClassId;
        _parentObjectId = request.ParentObjectId;
        _showRecycled = request.ShowRecycled;
        _runtimeGridViewKey = request.RuntimeGridViewKey;
        _treeItems.Clear();
        // While frozen, _frozenData refers to the same list object as HierarchicalData, so
        // clearing it would blank the frozen rows; a fresh list is assigned instead.
        if (IsFrozen)
        {
            HierarchicalData = new List<TreeItem>();
        }
        else
        {
            HierarchicalData.Clear();
        }
        _itemCounter = 0;

        _showLoading = true;
        // Rebinding is skipped while frozen, so the visible tree keeps the old rows until the
        // restore unfreezes it.
        if (!IsFrozen)
        {
            _treeView?.Rebind();
        }
        // Rendering the loading state yields control, so the generation is checked again before
        // the old control is closed.
        await InvokeAsync(StateHasChanged);
        if (!IsCurrentDisplay(generation))
        {
            return;
        }

        MarkRefreshTiming(generation, "clear");
        await CloseTreeViewControlAsync(previousControlId);
        if (!IsCurrentDisplay(generation))
        {
            return;
        }

        MarkRefreshTiming(generation, "close");
        await OpenTreeViewAsync(generation, request);
    }

    /// <summary>
    /// Closes the current server-side control and empties the loaded rows. The id is cleared before
    /// the await, so no other call keeps using a control that is being closed. Errors while
    /// clearing are swallowed. With dispose set, the view name and class and object ids are reset
    /// as well.
    /// </summary>
    private async Task CloseTreeView(bool dispose)
    {
        var controlId = _treeViewControlId;
        _treeViewControlId = null;
        await CloseTreeViewControlAsync(controlId);
        try
        {
            _treeItems.Clear();
            HierarchicalData.Clear();
            RootData = null;
            _rootDataGeneration = -1;
            _lastVirtualCall = null;
            _itemCounter = 0;
        }
        catch
        {
        }

        if (dispose)
        {
            _viewName = string.Empty;
            _childClassId = null;
            _parentClassId = null;
            _parentObjectId = null;
            _runtimeGridViewKey = null;
        }
    }

    /// <summary>
    /// Tells the server to release a tree control by posting a camelCase JSON CloseTreeViewRequest
    /// with the current token to OpenViewAdvanced/CloseTreeView. Blank ids are ignored. Any failure
    /// is swallowed and the response is not read, so closing never stops the next view from
    /// opening.
    /// </summary>
    private async Task CloseTreeViewControlAsync(string treeViewControlId)
    {
        if (string.IsNullOrWhiteSpace(treeViewControlId))
        {
            return;
        }

        try
        {
            var request = new CloseTreeViewRequest { Token = StateProvider.GetTokenId(), TreeId = treeViewControlId };
            var url = StateProvider.GetHttpClient().BaseAddress?.ToString() + "OpenViewAdvanced/CloseTreeView";
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true
            };
            var content = new StringContent(JsonSerializer.Serialize(request, options), Encoding.UTF8, "application/json");
            await StateProvider.GetHttpClient().PostAsync(url, content, CancellationToken.None);
        }
        catch
        {
        }
    }
    /// <summary>
    /// Requests the root rows for the current control and returns null on any generation or control
    /// mismatch. With handleVirtualCall set, the reply is validated and passed to
    /// HandleVirtualCall, and the expansion level may then be fetched and applied. Without it, the
    /// raw GetRoots reply is returned unprocessed. Otherwise the method returns the last reply
    /// received, which is the GetExpansionLevel reply when that second request was sent.
    /// </summary>
    private async Task<string> FillRoots(bool handleVirtualCall = true)
    {
        var generation = _displayGeneration;
        var treeViewControlId = _treeViewControlId;
        if (!IsCurrentTree(generation, treeViewControlId))
        {
            return null;
        }

        SeltavanClientInfo cInfo = null;
        try
        {
            cInfo = await SeltavanClient.GetSeltavanClient();
        }
        catch
        {
            // handled by null-check below
        }
        if (!IsCurrentTree(generation, treeViewControlId))
        {
            return null;
        }
        if (cInfo == null)
        {
            return null; // SELTAVAN Client is Offline / BA-Server is stopped
        }

        // Rows are cleared only when this call will rebuild them from the reply.
        if (handleVirtualCall)
        {
            HierarchicalData.Clear();
        }
        var vtc = new PririDex.Common.Infrastructure.SeltavanClientHeader { Recipient = cInfo.ClientId, Method = "VirtualGridTree" };

        var vc = new VirtualTreeCall { ControlId = treeViewControlId, IsVoid = false, HasParams = false, Method = "GetRoots", ExpectReturn = true };
        var jsSerializerOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
            Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() }
        };
        var data = string.Empty;
        try
        {
            // A serialization failure leaves data empty, which skips the send and leads to a null
            // result.
            data = JsonSerializer.Serialize(vc, jsSerializerOptions);
        }
        catch
        {
        }

        string vtcResult = null;
        if (!string.IsNullOrEmpty(data))
        {
            vtcResult = await BacopHelper.SendMessage(
            StateProvider, SeltavanClient, vtc, data,
            $"ac304ba9813c4994af41e49938472d5b|{_viewName}", true, false);
        }
        if (!IsCurrentTree(generation, treeViewControlId))
        {
            return null;
        }

        if (handleVirtualCall)
        {
            if (!string.IsNullOrEmpty(vtcResult))
            {
                MarkRefreshTiming(generation, "roots");
                var vtcDeserialized = ConvertToTreeCall(vtcResult);
                // The reply must be a GetRoots DataList answer that IsCurrentRootReply accepts for
                // this generation and control. Other replies are dropped without touching the
                // tree.
                if (vtcDeserialized == null || vtcDeserialized.Method != "GetRoots" ||
                    vtcDeserialized.ReturnName != "DataList" || !IsCurrentRootReply(generation, treeViewControlId, vtcDeserialized))
                {
                    return null;
                }
                await HandleVirtualCall(vtcDeserialized, null);
                MarkRefreshTiming(generation, "rootHandling");
                // _rootDataGeneration must equal this generation; otherwise the loaded roots do
                // not belong to this display, and no expansion is attempted.
                if (!IsCurrentTree(generation, treeViewControlId) || _rootDataGeneration != generation)
                {
                    return null;
                }
                var intent = IntentFor(generation);
                // The condition reduces to this: no Path and no intent, or an intent whose
                // expansion level changed. For example, a restore with an unchanged level skips
                // this request even when Path is empty, and a plain display with a Path set also
                // skips it.
                if ((string.IsNullOrWhiteSpace(Path) && (intent == null || intent.ExpandLevelChanged)) ||
                    (intent?.ExpandLevelChanged == true))
                {
                    vc = new VirtualTreeCall { ControlId = treeViewControlId, IsVoid = false, HasParams = false, Method = "GetExpansionLevel", ExpectReturn = true };
                    try
                    {
                        data = JsonSerializer.Serialize(vc, jsSerializerOptions);
                    }
                    catch
                    {
                    }

                    vtcResult = null;
                    if (!string.IsNullOrEmpty(data))
                    {
                        vtcResult = await BacopHelper.SendMessage(
                        StateProvider, SeltavanClient, vtc, data,
                        string.Empty, false, false);
                    }
                    if (!IsCurrentTree(generation, treeViewControlId))
                    {
                        return null;
                    }

                    MarkRefreshTiming(generation, "expLevel");
                    if (!string.IsNullOrEmpty(vtcResult))
                    {
                        vtcDeserialized = ConvertToTreeCall(vtcResult);
                        // Only an integer reply drives Expand. Any other reply leaves the tree as
                        // the roots were loaded.
                        if (vtcDeserialized != null && vtcDeserialized.ReturnName == "System.Int32" &&
                            int.TryParse(vtcDeserialized.ReturnValue, out var depth))
                        {
                            await Expand(depth);
                            if (!IsCurrentTree(generation, treeViewControlId))
                            {
                                return null;
                            }

                            MarkRefreshTiming(generation, "expand");
                        }
                    }
                }
            }
        }
        return vtcResult;
    }

    /// <summary>
    /// Rebuilds a saved tree state in order. It prefetches child rows in batches, re-expands the
    /// saved branches when restoreBranches is set, then walks to the saved selection. The tree is
    /// unfrozen, given the selection, rebound and scrolled only if the display is still current
    /// afterwards. Setting _focusRestoredGeneration lets the finally block in StartDisplayAsync
    /// move focus there. The context is returned even when the display went stale.
    /// </summary>
    private async Task<TreeSettingsRestoreContext> RestoreAsync(
        RestoreIntent intent,
        long generation,
        string treeViewControlId,
        bool restoreBranches)
    {
        TreeItem target = null;
        var prefetch = await PrefetchChildrenAsync(
            intent.Snapshot, restoreBranches, generation, treeViewControlId);
        if (restoreBranches && IsCurrentTree(generation, treeViewControlId))
        {
            await RestoreExpansionAsync(
                intent.Snapshot, prefetch, generation, treeViewControlId);
        }
        if (IsCurrentTree(generation, treeViewControlId))
        {
            target = await RestoreSelectionAsync(
                intent.Snapshot, prefetch, generation, treeViewControlId);
        }
        if (IsCurrentTree(generation, treeViewControlId))
        {
            Unfreeze();
            if (target != null && _treeView != null)
            {
                _treeView.SelectedItems = [target];
                RefreshContextMenuLocksAsync(_treeView.SelectedItems);
            }
            _treeView?.Rebind();
            await InvokeAsync(StateHasChanged);
            MarkRefreshTiming(generation, "restore");
            if (target != null && IsCurrentTree(generation, treeViewControlId))
            {
                await ScrollRestoredSelectionIntoViewAsync();
                MarkRefreshTiming(generation, "visible");
                _focusRestoredGeneration = generation;
            }
        }
        return CreateRestoreContext(intent, target, generation);
    }

    /// <summary>
    /// Asks the page script to scroll the item under the selector built from this component's
    /// lowercased Id. Script errors are swallowed, so a failed scroll does not abort the restore.
    /// </summary>
    private async Task ScrollRestoredSelectionIntoViewAsync()
    {
        try
        {
            await Js.InvokeVoidAsync("scrollToItemNow", ".ctx" + Id?.ToLower() + "d");
        }
        catch
        {
        }
    }

    /// <summary>
    /// SelectionUnchanged is true only when the selected node's key equals the last segment of the
    /// saved path. For example, the saved path 1,2\3,4 and target key 3,4 give true, while stopping
    /// at the ancestor 1,2 gives false. A path with no backslash yields start index 0 and is
    /// compared whole. IsCurrent is a closure, so callers can ask later whether this display is
    /// still the latest.
    /// </summary>
    private TreeSettingsRestoreContext CreateRestoreContext(
        RestoreIntent intent,
        TreeItem target,
        long generation)
    {
        var path = intent?.Snapshot.SelectedPath;
        var selectionUnchanged = target != null && path != null &&
            string.Equals(path[(path.LastIndexOf('\\') + 1)..], target.Key, StringComparison.Ordinal);
        return new TreeSettingsRestoreContext
        {
            Selection = target == null ? [] :
                [new SeltavanItem(StateProvider.GetClassManager(), target.Data)],
            SelectionUnchanged = selectionUnchanged,
            IsCurrent = () => IsCurrentDisplay(generation)
        };
    }

    /// <summary>
    /// Finishes a restore whose expansion level changed. It runs only once roots are loaded and
    /// while _firstReadGeneration does not yet equal this generation. Branches are not restored
    /// because FillRoots applies the new level through Expand; only the selection is rebuilt. If
    /// the restore throws, a context with no selection is reported, so NotifyFirstReadAsync still
    /// runs while the display is current.
    /// </summary>
    private async Task CompleteExpandLevelRestoreAsync(long generation)
    {
        var controlId = _treeViewControlId;
        var intent = IntentFor(generation);
        if (intent?.ExpandLevelChanged != true ||
            _firstReadGeneration == generation ||
            RootData is not { Count: > 0 } ||
            !IsCurrentTree(generation, controlId))
        {
            return;
        }

        TreeSettingsRestoreContext context;
        try
        {
            context = await RestoreAsync(intent, generation, controlId, false);
        }
        catch
        {
            context = CreateRestoreContext(intent, null, generation);
        }
        if (IsCurrentDisplay(generation))
        {
            await NotifyFirstReadAsync(generation, context);
        }
    }

    /// <summary>
    /// Re-expands saved branches in list order. A node is looked up among the root rows or among
    /// the children of its already-restored parent path, so each parent must come before its
    /// children in ExpandedPaths. With A then A\B, both open; with A\B first, B is skipped. A node
    /// counts only if it has children and they load. The collected list replaces ExpandedItems at
    /// the end, and does not replace it at all if the display went stale.
    /// </summary>
    private async Task RestoreExpansionAsync(
        TreeExpansionSnapshot snapshot,
        ChildPrefetch prefetch,
        long generation,
        string treeViewControlId)
    {
        // Keyed by full path, so a later child path can find its restored parent node.
        var restoredNodes = new Dictionary<string, TreeItem>(StringComparer.Ordinal);
        var expanded = new List<object>();
        foreach (var path in snapshot.ExpandedPaths)
        {
            // a newer display replaces this one, and its restore must not
            // keep adding rows for this one
            if (!IsCurrentTree(generation, treeViewControlId))
            {
                return;
            }
            var separator = path.LastIndexOf('\\');
            var key = separator < 0 ? path : path[(separator + 1)..];
            var siblings = separator < 0 ? HierarchicalData :
                restoredNodes.TryGetValue(path[..separator], out var parent) ? parent.Children : null;
            var node = siblings?.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.Ordinal));
            if (node != null && node.HasChildren &&
                await LoadRestoreChildrenAsync(node, prefetch, generation, treeViewControlId))
            {
                restoredNodes[path] = node;
                expanded.Add(node);
            }
        }
        if (!IsCurrentTree(generation, treeViewControlId))
        {
            return;
        }
        ExpandedItems = expanded;
    }

    /// <summary>
    /// Walks the saved selection path from the roots one segment at a time and keeps the deepest
    /// node found as the target. Each intermediate node is expanded, and its children are loaded
    /// first if none are present yet; the last node itself is not expanded. If nothing matches, the
    /// first root becomes the target. The selection is recorded through UpdateLastFiredSelection.
    /// Returns null if the display goes stale.
    /// </summary>
    private async Task<TreeItem> RestoreSelectionAsync(
        TreeExpansionSnapshot snapshot,
        ChildPrefetch prefetch,
        long generation,
        string treeViewControlId)
    {
        TreeItem target = null;
        if (snapshot.SelectedPath != null)
        {
            var keys = snapshot.SelectedPath.Split('\\');
            var siblings = HierarchicalData;
            for (var depth = 0; depth < keys.Length; depth++)
            {
                var node = siblings.FirstOrDefault(item => string.Equals(item.Key, keys[depth], StringComparison.Ordinal));
                if (node == null)
                {
                    break;
                }
                target = node;
                if (depth == keys.Length - 1)
                {
                    break;
                }
                // Children already present are not reloaded. A leaf, or a load that fails, stops
                // the walk at this node.
                if (node.Children.Count == 0)
                {
                    if (!node.HasChildren)
                    {
                        break;
                    }
                    if (!await LoadRestoreChildrenAsync(node, prefetch, generation, treeViewControlId))
                    {
                        if (!IsCurrentTree(generation, treeViewControlId))
                        {
                            return null;
                        }
                        break;
                    }
                }
                if (!IsCurrentTree(generation, treeViewControlId))
                {
                    return null;
                }
                if (!ExpandedItems.Contains(node))
                {
                    AddExpandedItem(node);
                }
                siblings = node.Children;
            }
        }
        if (!IsCurrentTree(generation, treeViewControlId))
        {
            return null;
        }
        if (target == null && HierarchicalData.Count > 0)
        {
            target = HierarchicalData[0];
        }
        if (target != null && _treeView != null)
        {
            _treeView.SelectedItems = [target];
            var selection = ReadTreeSelection(_treeView.SelectedItems);
            UpdateLastFiredSelection(selection);
            RefreshContextMenuLocksAsync(_treeView.SelectedItems);
        }
        return target;
    }

    /// <summary>
    /// Loads one node's children with a single GetChilds request. Returns true only when the reply
    /// is a non-empty DataList that IsCurrentTreeReply accepts, and its rows decode and apply. A
    /// stale display, a mismatched reply or any exception gives false.
    /// </summary>
    private async Task<bool> TryLoadChildrenAsync(TreeItem parent, long generation, string treeViewControlId)
    {
        try
        {
            var result = await GetChildren(parent, false, false);
            if (!IsCurrentTree(generation, treeViewControlId) || string.IsNullOrEmpty(result))
            {
                return false;
            }
            var call = ConvertToTreeCall(result);
            if (call == null || call.Method != "GetChilds" || call.ReturnName != "DataList" ||
                string.IsNullOrEmpty(call.ReturnValue) || !IsCurrentTreeReply(generation, treeViewControlId, call))
            {
                return false;
            }
            var jsSerializerOptions = new JsonSerializerOptions
            {
                WriteIndented = false,
                Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() }
            };
            var rows = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(
                call.ReturnValue, jsSerializerOptions);
            if (rows == null)
            {
                return false;
            }
            ApplyChildren(parent, rows, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Collects every key whose children the restore will need and fetches them in chunks of
    /// BatchChunkSize, so one request covers many nodes. Batching is skipped when it was marked
    /// unavailable for this control or failed in this generation. The first chunk that does not
    /// load ends the loop, keeping rows from earlier chunks. Keys left without rows fall back to
    /// single loads unless NoInstance is set.
    /// </summary>
    private async Task<ChildPrefetch> PrefetchChildrenAsync(
        TreeExpansionSnapshot snapshot,
        bool includeBranches,
        long generation,
        string treeViewControlId)
    {
        var prefetch = new ChildPrefetch();
        if (string.Equals(_batchUnavailableControlId, treeViewControlId, StringComparison.Ordinal) ||
            _batchFailedGeneration == generation)
        {
            return prefetch;
        }
        var candidates = new List<(int Depth, string Key)>();
        if (includeBranches)
        {
            foreach (var path in snapshot.ExpandedPaths)
            {
                var index = path.LastIndexOf('\\');
                // Depth is the number of separators, so A\B has depth 1 and contributes key B.
                candidates.Add((path.Count(character => character == '\\'),
                                index < 0 ? path : path[(index + 1)..]));
            }
        }
        if (snapshot.SelectedPath != null)
        {
            var selectedKeys = snapshot.SelectedPath.Split('\\');
            // Only ancestors of the selected node need children, so the loop stops before the last
            // segment. For example, 1,2\3,4\5,6 adds (0, 1,2) and (1, 3,4).
            for (var depth = 0; depth < selectedKeys.Length - 1; depth++)
            {
                candidates.Add((depth, selectedKeys[depth]));
            }
        }
        // Shallower keys come first. Distinct keeps the first occurrence, so a key that appears at
        // several depths or in several paths is requested once.
        var keys = candidates
            .OrderBy(entry => entry.Depth)
            .Select(entry => entry.Key)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        for (var start = 0; start < keys.Count; start += BatchChunkSize)
        {
            if (!IsCurrentTree(generation, treeViewControlId))
            {
                return prefetch;
            }
            var chunk = keys.Skip(start).Take(BatchChunkSize).ToList();
            var (outcome, rows) = await RequestChildrenBatchAsync(
                chunk, generation, treeViewControlId);
            if (!IsCurrentTree(generation, treeViewControlId))
            {
                return prefetch;
            }
            if (outcome == BatchOutcome.Loaded && rows != null)
            {
                foreach (var entry in rows)
                {
                    prefetch.Rows[entry.Key] = entry.Value;
                }
                continue;
            }
            if (outcome == BatchOutcome.NoInstance)
            {
                prefetch.NoInstance = true;
            }
            else if (outcome == BatchOutcome.Unavailable)
            {
                // legacy AC returns empty data. late responses for this
                // control are filtered by the same ControlId+Method guard
                _batchUnavailableControlId = treeViewControlId;
            }
            else
            {
                // Stale outcomes return through the currency check above, so this branch handles
                // failed batches.
                _batchFailedGeneration = generation;
            }
            break;
        }
        return prefetch;
    }

    /// <summary>
    /// Gives a node its children for a restore. When the batch reply was No value., NoInstance is
    /// set and this returns false without a single request. Prefetched rows are copied into new
    /// dictionaries before they are applied, so the prefetch entries themselves are not handed to
    /// the tree. If applying them throws, the entry is dropped and a single GetChilds load is
    /// tried.
    /// </summary>
    private async Task<bool> LoadRestoreChildrenAsync(
        TreeItem node,
        ChildPrefetch prefetch,
        long generation,
        string treeViewControlId)
    {
        if (prefetch.NoInstance)
        {
            return false;
        }
        if (prefetch.Rows.TryGetValue(node.Key, out var rows))
        {
            try
            {
                ApplyChildren(node, rows.Select(
                    row => new Dictionary<string, object>(row)).ToList(), true);
                return true;
            }
            catch
            {
                prefetch.Rows.Remove(node.Key);
            }
        }
        return await TryLoadChildrenAsync(node, generation, treeViewControlId);
    }

    /// <summary>
    /// Sends one batched child request. Outcomes: Stale if the display changed during an await;
    /// NoInstance on the exact reply No value.; Unavailable when a reply matching the method and
    /// control has an empty value; Failed for an offline client, an empty or mismatched reply, a
    /// null decode or an exception. Otherwise the result is Loaded, with rows keyed by node key.
    /// When no keys parse, it is Loaded with no rows and nothing is sent.
    /// </summary>
    private async Task<(BatchOutcome Outcome, Dictionary<string, List<Dictionary<string, object>>> Rows)>
        RequestChildrenBatchAsync(
            List<string> keys,
            long generation,
            string treeViewControlId)
    {
        try
        {
            var client = await SeltavanClient.GetSeltavanClient();
            if (!IsCurrentTree(generation, treeViewControlId))
            {
                return (BatchOutcome.Stale, null);
            }
            if (client == null)
            {
                return (BatchOutcome.Failed, null);
            }

            var header = new SeltavanClientHeader { Recipient = client.ClientId, Method = "VirtualGridTree" };
            var serializerOptions = new JsonSerializerOptions
            {
                WriteIndented = false,
                Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() }
            };
            var parameters = new List<GetChildrenParameter>();
            foreach (var key in keys)
            {
                // Keys must have the form classId,objectId. For example, 12,345 becomes class 12
                // and object 345, while 12 or a,b is skipped.
                var parts = key.Split(',');
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], out var classId) &&
                    int.TryParse(parts[1], out var objectId))
                {
                    parameters.Add(new GetChildrenParameter
                    {
                        ClassId = classId,
                        ObjectId = objectId,
                        ControlId = treeViewControlId
                    });
                }
            }
            if (parameters.Count == 0)
            {
                return (BatchOutcome.Loaded, new Dictionary<string, List<Dictionary<string, object>>>());
            }
            var call = new VirtualTreeCall
            {
                ControlId = treeViewControlId,
                IsVoid = false,
                HasParams = true,
                Method = BatchMethod,
                ExpectReturn = true,
                ParamName = "GetChildrenParameter[]",
                ParamValue = JsonSerializer.Serialize(parameters.ToArray(), serializerOptions)
            };
            var data = JsonSerializer.Serialize(call, serializerOptions);
            // The tag passed with the message combines the first key and the number of keys in the
            // chunk.
            var result = await BacopHelper.SendMessage(
                StateProvider, SeltavanClient, header, data,
                $"ac304ba9813c4994af41e49938472d5b|batch:{keys[0]}+{keys.Count}", true, false);
            if (!IsCurrentTree(generation, treeViewControlId))
            {
                return (BatchOutcome.Stale, null);
            }
            // timeout or empty -> failure. never treat No value as permission
            // to issue one GetChilds per expanded/selected ancestor.
            if (string.IsNullOrEmpty(result))
            {
                return (BatchOutcome.Failed, null);
            }
            if (string.Equals(result, "No value.", StringComparison.Ordinal))
            {
                return (BatchOutcome.NoInstance, null);
            }
            var response = ConvertToTreeCall(result);
            // The reply must name the batch method and this control, so an answer meant for
            // another control is rejected.
            if (response == null || response.Method != BatchMethod ||
                !string.Equals(response.ControlId, treeViewControlId, StringComparison.Ordinal))
            {
                return (BatchOutcome.Failed, null);
            }
            if (string.IsNullOrEmpty(response.ReturnValue))
            {
                return (BatchOutcome.Unavailable, null);
            }
            var decoded = JsonSerializer.Deserialize<
                Dictionary<string, List<Dictionary<string, object>>>>(
                    response.ReturnValue, serializerOptions);
            return decoded == null
                ? (BatchOutcome.Failed, null)
                : (BatchOutcome.Loaded, decoded);
        }
        catch
        {
            return (BatchOutcome.Failed, null);
        }
    }
}
