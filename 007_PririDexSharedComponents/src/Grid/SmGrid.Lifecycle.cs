/*
 * Runs the grid component's lifecycle. Initialization imports two JS modules, reads the Paging and
 * DtsMode grid parameters and opens the initial view. Teardown has two phases: StartDisposeAsync
 * detaches data, then DisposeAsyncCore releases subscriptions, cancellation sources, windows, JS
 * references and cached state. In between, the code snapshots the first rendered column layout as
 * JSON, computes the table width from pixel column widths, and builds the row context menu from
 * the "Gridcontext" menu or a fixed trash menu. Lock rules are re-applied to that menu whenever
 * class rights change, and a version counter lets only the newest refresh take effect. Filter,
 * search and sort removal rewrite the grid state and push it back through SetStateAsync, and the
 * _isDisposed flag set at teardown is checked by the background menu refresh and the rights
 * handler.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using QRCoder;
using System.Drawing;
using Telerik.DataSource.Extensions;
using System.Reflection;
using System.Data.Common;
using PririDex.Infrastructure;
using PririDex.Common.FilterAndGroups;
using PririDex.Common.Enum;
using Schichtplaner.Controls;
using System.Text.Json;
using System.Diagnostics;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Constants;
using Microsoft.JSInterop;
using System.Net.Sockets;
using System.Net.Mail;
using PririDex.SharedComponents.Icons;
using PririDex.Common.Objects;
using Telerik.SvgIcons;
using PririDex.Common.Requests;
using PririDex.Common;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Menu;
using PririDex.SharedComponents.Menu;
using System.Threading;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.Input;
using PririDex.SharedComponents.Core;
using FilterOperator = Telerik.DataSource.FilterOperator;
using SeltavanView = PririDex.SharedComponents.Api.Utils.SeltavanView;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Grid
{
	public partial class SmGrid : SeltavanComponentBase, IAsyncDisposable
	{


		/// <summary>
		/// Captures the column layout the grid has after its first render. Auto-fit candidates come
		/// from the view's column settings, widths and order come from the grid's own state, and
		/// both are stored as one camel-case JSON string in _initialColumnState. Any exception is
		/// swallowed, leaving the previous value in place.
		/// </summary>
		private async Task SaveInitialColumnStateAsync()
		{
			try
			{
				await Task.Delay(1000); // Ausreichend Zeit für das Rendering geben
				if (Grid != null)
				{
					// Requests a render through the component dispatcher before GetState is read,
					// since this code resumes after the delay outside the render cycle.
					await InvokeAsync(StateHasChanged);
					var jsonOptions = new JsonSerializerOptions
					{
						PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
						WriteIndented = false
					};
					List<string> autoFitCols = new List<string>();
					if (View != null)
					{
						// Walks the settings from last to first, so the auto-fit list comes out
						// reversed. For visible settings A (width 0), B (120) and C (0), all known
						// in GridColumns, the list holds ["C", "A"]; any width of zero or less
						// marks a column for auto-fit.
						for (var i = View.ColumnSettings.Count - 1; i >= 0; i--)
						{
							var cs = View.ColumnSettings[i];
							if (cs.Visible && GridColumns.ContainsKey(cs.ColumnId))
							{
								if (cs.Width <= 0)
								{
									autoFitCols.Add(cs.ColumnId);
								}
							}
						}

					}
					var orderedSettings = Grid.GetState().ColumnStates.ToList();
					var gridColumnStates = new List<SmGridColumnState>();
					for (var i = 0; i < orderedSettings.Count; i++)
					{
						// Copies each grid column state into SmGridColumnState so the JSON holds
						// only these six properties, in the grid's current column order.
						var cs = new SmGridColumnState()
						{
							Index = orderedSettings[i].Index,
							Width = orderedSettings[i].Width,
							Visible = orderedSettings[i].Visible,
							Locked = orderedSettings[i].Locked,
							Id = orderedSettings[i].Id,
							Field = orderedSettings[i].Field
						};
						gridColumnStates.Add(cs);
					}

					var firstGridState = new InitialColumnState()
					{
						AutoFitColumns = autoFitCols,
						ColumnState = gridColumnStates
					};
					_initialColumnState = JsonSerializer.Serialize(firstGridState, jsonOptions);
				}
			}
			catch { }
		}



		/// <summary>
		/// Acts only when the view settings ask for an auto-sized grid. The helper is told whether
		/// the class-id column is shown, which depends on the view settings, a file-managed view
		/// and an active header action.
		/// </summary>
		private void ApplyRuntimeGridStatePolicy(GridState<SeltavanItem> gridState)
		{
			if (ViewSettings?.AutoSizeGrid == true)
			{
				SmGridHelper.ApplyWholeGridFillRuntimeState(
					gridState,
					SmGridHelper.ShouldRenderClassIdColumn(ViewSettings, _fileManagedView, HasActiveHeaderAction()));
			}
		}
		/// <summary>
		/// Returns the same state object with TableWidth set to the sum of all column widths given
		/// in pixels; widths in other units or unparseable values add nothing. In auto-size mode
		/// the runtime policy is applied instead and TableWidth is left untouched. A null state
		/// comes back as null.
		/// </summary>
		private GridState<SeltavanItem> CalculateGridSize(GridState<SeltavanItem>? gState)
		{
			if (gState != null)
			{
				if (ViewSettings?.AutoSizeGrid == true)
				{
					ApplyRuntimeGridStatePolicy(gState);
					return gState;
				}

				var gridColumnStates = gState.ColumnStates.ToList();
				double width = 0;
				for (var i = 0; i < gridColumnStates.Count; i++)
				{
					var wdh = gridColumnStates[i].Width!;
					if (!string.IsNullOrEmpty(wdh))
					{
						// Only a trailing "px" in any letter case counts. For example, "120px", "
						// 80 PX" and "20%" give 120 + 80 = 200, written as "200px".
						if (wdh.Trim().ToUpper().EndsWith("PX"))
						{
							// The unit is cut off after trimming and the number is parsed with the
							// invariant culture. NumberStyles.Any also accepts group separators,
							// so "1,200px" adds 1200.
							if (double.TryParse(wdh.Trim().Substring(0, wdh.Trim().Length - 2).Trim(),
								NumberStyles.Any, CultureInfo.InvariantCulture, out var valueX))
							{
								width += valueX;
							}
						}
					}
				}
				// With no pixel width at all, the table falls back to 100px.
				if (width == 0) width = 100; // "auto"
				gState.TableWidth = width.ToString("G", CultureInfo.InvariantCulture) + "px";
			}
			return gState!;
		}



		/// <summary>
		/// Sets the class-id column to the icon width from the helper, then recomputes the table
		/// width. The list is a copy, but its elements are the state's own column objects (the
		/// indexer assignment compiles only for a reference type), so the width change lands in
		/// gState itself.
		/// </summary>
		private GridState<SeltavanItem> SetDefaultSizes(GridState<SeltavanItem>? gState)
		{
			if (gState != null)
			{
				// First check ClassId and Icon
				var gridColumnStates = gState.ColumnStates.ToList();
				for (var i = 0; i < gridColumnStates.Count; i++)
				{
					if (gridColumnStates[i].Id == RootClassIdColumnKey)
					{
						gridColumnStates[i].Width = SmGridHelper.GetClassIconWidthPx(StateProvider, _fileManagedView);
					}
				}
				return CalculateGridSize(gState);
			}
			return gState!;
		}



		/// <summary>
		/// Rebuilds MenuItems from scratch. In trash view a fixed menu is built and no lock rules
		/// are applied; otherwise only the first menu named "Gridcontext" is expanded.
		/// _hasContextMenu becomes true as soon as any context menu exists, even if none has that
		/// name, and _contextMenuBuiltForTrash records which variant the current items belong to.
		/// </summary>
		private async Task BuildContextMenu()
		{
			MenuItems.Clear();
			_contextMenuBuiltForTrash = IsTrashView;

			if (IsTrashView)
			{
				BuildTrashContextMenu();
				_hasContextMenu = true;
				return;
			}

			var lstContextMenues = StateProvider.GetContextMenu();
			if (lstContextMenues.Count > 0)
			{
				_hasContextMenu = true;
				for (var i = 0; i < lstContextMenues.Count; i++)
				{
					if (lstContextMenues[i].Name == "Gridcontext")
					{
						var lstItems = lstContextMenues[i].Children;
						await BuildContextMenu(lstItems, null);
						break;
					}
				}
			}

			// Started without awaiting; the refresh catches and logs its own exceptions, so none
			// escapes from the discarded task.
			_ = RefreshContextMenuLocksAsync();
		}


		/// <summary>
		/// Applies the context menu lock rules for the class ids of the current selection and
		/// refreshes the context menu when entries changed. A newer call supersedes a running one.
		/// </summary>
		private async Task RefreshContextMenuLocksAsync()
		{
			// Every call takes a new number, and Interlocked keeps the numbers distinct when calls
			// overlap. Once a later call raises the counter, an earlier call that is still
			// awaiting fails its version check and does not refresh the menu.
			var version = Interlocked.Increment(ref _ctxLockVersion);
			try
			{
				if (_isDisposed)
				{
					return;
				}
				// Base on the actual selection; if nothing was selected (e.g. single-row view),
				// fall back to the implicit selection of the single row.
				IEnumerable<SeltavanItem> itemsForCtx = !_selectedItems.Any()
					? (CurrentGridData != null && CurrentGridData.Count == 1 ? CurrentGridData : new List<SeltavanItem>())
					: _selectedItems;
				// Lock rules are evaluated per class id of the chosen rows. When nothing is
				// selected and the data does not hold exactly one row, the list is empty.
				var classIds = itemsForCtx.Select(item => item.GetClassId()).ToList();
				// The last argument is a callback reporting whether this call is still the newest
				// and the component is still alive.
				var mutated = await ContextMenuLockRules.ApplyAsync(
					MenuItems,
					classIds,
					newObjectWithoutLinks: true,
					StateProvider.GetClassManager(),
					() => version == Volatile.Read(ref _ctxLockVersion) && !_isDisposed);
				// Checked again after the await, because a newer call or disposal may have
				// happened meanwhile. The menu is redrawn only when the rules actually changed
				// entries.
				if (mutated && version == Volatile.Read(ref _ctxLockVersion) && !_isDisposed)
				{
					await InvokeAsync(() => _ctxMenu?.Refresh());
				}
			}
			catch (Exception ex)
			{
				Log4NetLogger.Debug(typeof(SmGrid), "RefreshContextMenuLocksAsync failed", ex);
			}
		}

		/// <summary>
		/// Handles rights changes by queuing the lock refresh on the component's dispatcher and
		/// returning at once. After disposal the event is ignored.
		/// </summary>
		private Task OnClassRightsUpdatedAsync(object? sender, bool updated)
		{
			if (!_isDisposed)
			{
				_ = InvokeAsync(RefreshContextMenuLocksAsync);
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// "Wiederherstellen" (command std.UnRecycleObject) appears only with a positive
		/// TrashClassId and the Execute right on that class. "Einstellungen" (std.ViewGridProperty)
		/// is always added, and neither entry has an icon or children.
		/// </summary>
		private void BuildTrashContextMenu()
		{
			var classManager = StateProvider.GetClassManager();
			if (TrashClassId > 0 && classManager?.HasRight(TrashClassId, RightType.Execute) == true)
			{
				MenuItems.Add(new ContextMenuItem
				{
					Text = "Wiederherstellen",
					Icon = string.Empty,
					Items = new List<ContextMenuItem>(),
					MenuObject = new MenuObject
					{
						Text = "Wiederherstellen",
						CommandName = "std.UnRecycleObject",
					}
				});
			}

			MenuItems.Add(new ContextMenuItem
			{
				Text = "Einstellungen",
				Icon = string.Empty,
				Items = new List<ContextMenuItem>(),
				MenuObject = new MenuObject
				{
					Text = "Einstellungen",
					CommandName = "std.ViewGridProperty",
				}
			});
		}

		/// <summary>
		/// All four conditions must hold; a missing class manager counts as no right.
		/// </summary>
		private bool CanRestoreTrashSelection()
		{
			var classManager = StateProvider.GetClassManager();
			return IsTrashView
				&& SelectedItems.Any()
				&& TrashClassId > 0
				&& (classManager?.HasRight(TrashClassId, RightType.Execute) ?? false);
		}

		/// <summary>
		/// Issues the same std.UnRecycleObject command as the trash menu entry, prefixed with
		/// "execcommand:" and with this grid as sender. It does nothing when the restore conditions
		/// fail.
		/// </summary>
		private async Task RestoreTrashObjectsAsync()
		{
			if (!CanRestoreTrashSelection())
			{
				return;
			}

			await StateProvider.ExecuteCommandAsync(this, new ExecuteScriptArgs
			{
				Command = "execcommand:std.UnRecycleObject",
				Sender = this,
			});
		}

		/// <summary>
		/// Recursively mirrors the menu definition into ContextMenuItem trees, keeping only entries
		/// that are visible and not flagged WebRelevant. Items are attached before their children
		/// are built. Each level ends by dropping one trailing separator, so its last kept entry is
		/// not a separator unless two separators ended it.
		/// </summary>
		private async Task BuildContextMenu(List<MenuObject> lst, ContextMenuItem? parent)
		{
			for (var i = 0; i < lst.Count; i++)
			{
				if (lst[i].Visible && !lst[i].WebRelevant)
				{
					ContextMenuItem itm = new ContextMenuItem();
					itm.Text = lst[i].Text;
					// The default icon is a CSS class built from the object id, for example
					// "ctx-icon ctx-menu-16-42". A 16-pixel SVG icon found for the menu's icon
					// replaces it.
					itm.Icon = "ctx-icon ctx-menu-16-" + lst[i].ObjectID;
					itm.MenuObject = lst[i];
					var svgIcon = await PririDex.SharedComponents.Menu.MenuItem.GetSvgIconForMenuAsync(StateProvider, lst[i].Icon, 16);
					if (svgIcon != null)
					{
						itm.Icon = svgIcon;
					}
					if (parent != null)
					{
						// parent.Items is non-null here because the recursive call below creates
						// it before descending.
						parent.Items.Add(itm);
					}
					else
					{
						MenuItems.Add(itm);
					}

					if (lst[i].Children.Count > 0)
					{
						itm.Items = new List<ContextMenuItem>();
						await BuildContextMenu(lst[i].Children, itm);
					}
				}
			}
			if (parent != null)
			{
				if (parent.Items.Count > 0)
				{
					if (parent.Items[parent.Items.Count - 1].Separator)
					{
						parent.Items.RemoveAt(parent.Items.Count - 1);
					}
				}
			}
			else
			{
				if (MenuItems.Count > 0)
				{
					if (MenuItems[MenuItems.Count - 1].Separator)
					{
						MenuItems.RemoveAt(MenuItems.Count - 1);
					}
				}
			}
		}

		/// <summary>
		/// Shows the view only when _viewName is set and differs from _oldViewName. Whenever a name
		/// is set, the grid is marked ready and pending updates are applied, even if that view was
		/// already shown.
		/// </summary>
		private async Task OpenView()
		{
			if (!string.IsNullOrWhiteSpace(_viewName))
			{
				if (!string.IsNullOrWhiteSpace(_viewName) && _viewName != _oldViewName)
				{
					await ShowViewAsync(_viewName);
				}
				ReadyToRumble = true;
				await ApplyPendingUpdateAsync();
			}
		}

		// Lifecycle-Hook von SeltavanComponentBase: lädt die JS-Module, liest die Grid-Parameter
		// und öffnet einmalig je Instanz die Initial-Ansicht.
		protected override async Task OnInitializedSafeAsync()
		{
			// Subscribed first and flagged, so DisposeAsyncCore unsubscribes only what was
			// actually subscribed.
			StateProvider.OnClassRightsUpdated += OnClassRightsUpdatedAsync;
			_classRightsUpdateSubscribed = true;
			_moduleTask = await Js.InvokeAsync<IJSObjectReference>("import",
						new object[] { "./_content/PririDex.SharedComponents/smGrid.js" });

			// The Paging parameter defaults to "100"; a non-numeric value leaves _pageSize at its
			// previous value.
			if (int.TryParse(SmGridHelper.GetGridParameterValue(StateProvider, "Paging", "100"), out int paging))
			{
				_pageSize = paging;
			}
			string useDts = SmGridHelper.GetGridParameterValue(StateProvider, "DtsMode", "TRUE");
			// Any value whose first letter is T in either case, such as the default "TRUE" or
			// "true", turns DTS mode on and drops GridDataEx. Every other value turns it off.
			if (useDts.ToUpper().StartsWith("T"))
			{
				_isUsingDtsData = true;
				GridDataEx = null;
			}
			else
			{
				_isUsingDtsData = false;
			}

			// The interop module is imported at most once per instance.
			if (_javaTask == null)
			{
				_javaTask = await JsRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/PririDex.SharedComponents/gridJsInterop.js");
			}
			
			if (!_disableOpenView)
			{
				SyncViewName();
				// Clearing the old name makes OpenView treat the synced name as new and show it.
				_oldViewName = string.Empty;
				await OpenView();
			}
		}


		/// <summary>
		/// First teardown phase, callable before disposal. It marks the grid not ready, notifies
		/// export listeners, disposes the settings and export windows, and empties data and
		/// selection so later callbacks find nothing to work on.
		/// </summary>
		public async Task StartDisposeAsync()
		{
			ReadyToRumble = false;
			RaiseExportContextChanged();

			if (GridViewSettingsWindow != null)
			{
				await GridViewSettingsWindow.DisposeAsync();
				GridViewSettingsWindow = null;
			}
			if (_exportWindow != null)
			{
				try { await _exportWindow.DisposeAsync(); } catch { }
				finally { _exportWindow = null; }
			}

			// Detach grid data and selection synchronously so callbacks triggered during
			// the rest of the disposal cannot reference disposed data or refresh the component.
			if (Grid != null)
			{
				try { Grid.Data = null; _selectedItems = Array.Empty<SeltavanItem>(); } catch { }
			}
			CurrentGridData?.Clear();
			CurrentSelectedData?.Clear();

			try { await InvokeAsync(StateHasChanged); } catch { }
			// Let any in-flight grid data operation observe the disabled state.
			await Task.Delay(1);
		}

		/// <summary>
		/// Main teardown, guarded so a second call returns at once. The flags, rights
		/// unsubscription, pending settings-refresh completion, read cancellation and callback
		/// clearing run on every first call. The release of child objects, JS references and cached
		/// state runs only when disposing is true.
		/// </summary>
		protected override async ValueTask DisposeAsyncCore(bool disposing)
		{
			if (_isDisposed) return;
			_isDisposed = true;
			ReadyToRumble = false;
			RaiseExportContextChanged();

			if (_classRightsUpdateSubscribed)
			{
				StateProvider.OnClassRightsUpdated -= OnClassRightsUpdatedAsync;
				_classRightsUpdateSubscribed = false;
			}

			// Cancel and complete all pending settings-refresh operations
			CompleteSettingsRefreshRead(false, new ObjectDisposedException(nameof(SmGrid)));

			// Cancel all outstanding database queries so they abort immediately on component teardown.
			var readCts = Interlocked.Exchange(ref _readCts, null);
			// Interlocked.Exchange hands the source to exactly one caller and leaves the field
			// null, so no other code reaches it through the field after it is disposed here.
			if (readCts != null)
			{
				try { await readCts.CancelAsync(); } catch { }
				finally { readCts.Dispose(); }
			}

			// Clear event subscriptions early to prevent cascades during disposal
			OnSelectionChanged = null;
			RequestTreeView = null;
			OnClassIdChanged = null;
			OnFirstRead = default;
			OnRowDoubleClick = default;
			OnDataChanged = default;
			// Close any open filters cascade
			if (disposing)
			{
				if (GridFilterCells?.Count > 0)
				{
					foreach (var kv in GridFilterCells)
					{
						// Async disposal is preferred, and continue keeps a cell implementing both
						// interfaces from being disposed twice. Failures are ignored so one faulty
						// cell does not stop the rest, and the dictionary is cleared afterwards.
						if (kv.Value is IAsyncDisposable asyncDispose)
						{
							try { await asyncDispose.DisposeAsync(); } catch { }
							continue;
						}
						if (kv.Value is IDisposable disposable)
						{
							try { disposable.Dispose(); } catch { }
						}
					}
					GridFilterCells.Clear();
				}

				// Clear columns collection
				GridColumns?.Clear();

				// Grid-Column-Filter: Cascade-Dispose ueber Window.DisposeAsync -> Template.DisposeAsync entfaellt,
				// Template liegt bereits im Fragment-Renderbaum und wird von Blazor mitdisposed.
				if (ColumnFilterWindow != null)
				{
					try { }
					finally { ColumnFilterWindow = null; }
				}

				// Cancel and dispose export window
				if (_exportWindow != null)
				{
					try
					{
						await _exportWindow.DisposeAsync();
					}
					catch { }
					finally
					{
						_exportWindow = null;
					}
				}

				// Clear GridViewSettings window
				GridViewSettingsWindow = null;

				// Dispose DotNetObjectReference
				if (IndexDotNetInstance != null)
				{
					// Disposing the .NET object reference stops JavaScript from invoking methods
					// on this instance through it.
					IndexDotNetInstance.Dispose();
					IndexDotNetInstance = null;
				}

				// Dispose Drop-Zone JS-Instanz
				if (_dropZoneInstance != null)
				{
					try
					{
						// The script-side "dispose" is called before the reference is released.
						// Errors from either call are ignored, and the field is cleared
						// regardless.
						await _dropZoneInstance.InvokeVoidAsync("dispose");
						await _dropZoneInstance.DisposeAsync();
					}
					catch { }
					finally
					{
						_dropZoneInstance = null;
					}
				}

				// Dispose pending group-restore background task + cancellation token
				await DisposeGroupRestoreAsync();

				// Dispose JS modules
				if (_moduleTask != null)
				{
					try
					{
						if (!string.IsNullOrWhiteSpace(Id))
						{
							// The cell focus observer is keyed by the component Id, so it is
							// stopped only when an Id exists and before the module reference goes
							// away.
							await _moduleTask.InvokeVoidAsync("stopCellFocusObserver", Id);
						}
						await _moduleTask.DisposeAsync();
					}
					catch { }
					finally
					{
						_moduleTask = null;
					}
				}

				if (_module != null)
				{
					try
					{
						await _module.DisposeAsync();
					}
					catch { }
					finally
					{
						_module = null;
					}
				}

				if (_javaTask != null)
				{
					try
					{
						await _javaTask.DisposeAsync();
					}
					catch { }
					finally
					{
						_javaTask = null;
					}
				}

				// Release object-lifetime references BEFORE clearing other state so any teardown-time
				// callback cannot cascade into a grid dispose loop while we are mid-way.
				_childViewReferenceLease.Release();

				// Clear component state that holds references to disposed items
				ChildView = null;
				ProfileCardModel = null;
				View = null;
				GeoControl = null;
				MenuItems.Clear();

				// Dispose grid and clear data
				if (Grid != null)
				{
					try
					{
						Grid.Data = null;
						_selectedItems = Array.Empty<SeltavanItem>();
						// Data is detached before the grid itself is disposed, and the field
						// becomes null even if either step throws.
						Grid.Dispose();
					}
					catch { }
					finally
					{
						Grid = null;
					}
				}

				if (GridUpdater != null)
				{
					try
					{
						await GridUpdater.DisposeAsync();
					}
					catch { }
					finally
					{
						GridUpdater = null;
					}
				}

				// Clear collections
				GridPropertyTypes = null;
				CurrentGridData = null;
				CurrentSelectedData = null;
				_groupedDataCount = null;
				_gridViewColumns = null;
				_sumDictionary = null;
				_groupSums.Clear();
				_controlRights = null;
				_gridColorCodes?.Clear();

				// Clear grouping state
				_groupedColumns = null;

				// Clear data sources
				GridDataEx = null;
				GridFilteringData = null;
				_lastResult = null;
				DtsInfo = null;

				// Clear cache
				_viewCache = null;

				// Clear settings
				GridState = null;
				ViewSettings = null;

				// Clear references
				_errorBoundaryRef = null;
				_gridUniversalSearchBox = null;
				Columns = null;

				_selectedItems = Array.Empty<SeltavanItem>();
				_viewQueryResponse = null;
				DialogClass = null;
				ParentClass = null;
				ChildClass = null;

				// Input Files leeren (kommt vom Browser, kann ignoriert werden)
				inputFile = null;

				// DropZone ElementReference unbrauchbar machen
				dropZoneElement = null;

				// Releases the debouncer and cancels the debounced read. An exception in any of
				// these statements skips the ones after it.
				try
				{
					_updateDebouncer.Dispose();
					_debounceRead?.Cancel();
					_debounceRead?.Dispose();
					_debounceRead = null;
				}
				catch { }
			}
		}


		/// <summary>
		/// Removes filter descriptors (via DeleteFilter) and the search filter from the fetched
		/// grid state, pushes that state back and resets the filter flag when anything changed. It
		/// then clears the universal search box separately. Without a grid, or with null filter
		/// descriptors, it returns before the search box is cleared.
		/// </summary>
		private async Task DeleteFilterAsync()
		{
			// Check if Grid exists
			if (Grid == null)
			{
				return;
			}

			// Get current grid state
			var gridState = Grid.GetState();
			if (gridState.FilterDescriptors == null)
			{
				return;
			}

			bool filterChanged = false;
			DeleteFilter(gridState, ref filterChanged);

			// Clear search filter
			if (gridState.SearchFilter != null)
			{
				filterChanged = true;
				gridState.SearchFilter = null;
			}


			// Only update if changes were made
			if (filterChanged)
			{
				await SetFilterSet(false);
				if (!_DisableAutoFitting)
				{
					// SetDefaultSizes changes the state in place, so its return value is not
					// needed; column widths are reset before the state is applied.
					SetDefaultSizes(gridState);
				}
				// Set the state to apply changes
				await SetStateAsync(gridState);
			}

			// Clear search value if needed
			if (!string.IsNullOrEmpty(SearchValue) && _gridUniversalSearchBox != null)
			{
				SearchValue = null;
				await _gridUniversalSearchBox.ClearSearch();
				await SetFilterSet(false);
			}
		}

		/// <summary>
		/// Does nothing without a grid or without sort descriptors. Otherwise it clears them,
		/// applies the state and resets the sort flag.
		/// </summary>
		public async Task DeleteSortingAsync()
		{
			if (Grid == null)
			{
				return;
			}
			GridState<SeltavanItem> gridState = Grid.GetState();
			if (gridState.SortDescriptors == null)
			{
				return;
			}

			if (gridState.SortDescriptors.Count == 0)
			{
				return;
			}

			gridState.SortDescriptors.Clear();
			await SetStateAsync(gridState);
			await SetSortSet(false);
		}

		/// <summary>
		/// Starts the removal on the state's top-level descriptors, walking a snapshot of them.
		/// </summary>
		private void DeleteFilter(GridState<SeltavanItem> gridState, ref bool filterChanged)
		{
			DeleteFilter(gridState.FilterDescriptors, gridState.FilterDescriptors.ToList(), ref filterChanged);
		}
		/// <summary>
		/// Iterates a snapshot (lst) while removing from the live collection, so removals do not
		/// shift the loop, and plain descriptors at this level are removed outright. A composite
		/// whose first child is a plain descriptor loses that child and is removed from the
		/// collection; i-- then revisits the same snapshot entry. So a composite [f1, f2] loses f1,
		/// then f2, and is passed once it is empty or starts with another composite.
		/// </summary>
		private void DeleteFilter(ICollection<IFilterDescriptor> collection, List<IFilterDescriptor> lst, ref bool filterChanged)
		{
			for (var i = 0; i < lst.Count; i++)
			{
				if (lst[i] is CompositeFilterDescriptor cd)
				{
					if (cd.FilterDescriptors.Count > 0)
					{
						if (cd.FilterDescriptors[0] is FilterDescriptor fd)
						{
							cd.FilterDescriptors.Remove(fd);
							collection.Remove(lst[i]);
							i--;
							filterChanged = true;
						}
					}
					// Nested composites are searched only while nothing has been removed yet. A
					// composite emptied by the recursion is removed from the collection and
					// revisited.
					if (!filterChanged && cd.FilterDescriptors.Count > 0)
					{
						DeleteFilter(cd.FilterDescriptors, cd.FilterDescriptors.ToList(), ref filterChanged);
						if (cd.FilterDescriptors.Count == 0)
						{
							collection.Remove(lst[i]);
							i--;
						}
					}
				}
				else if (lst[i] is FilterDescriptor)
				{
					filterChanged = true;
					collection.Remove(lst[i]);
				}
			}
		}

		/// <summary>
		/// On ArrowUp or ArrowDown, it yields briefly, asks the interop module for the focused row
		/// index and selects the row at that position in CurrentGridData. A non-numeric answer, -1
		/// or an index beyond the data leaves the selection unchanged.
		/// </summary>
		private async Task OnGridKeyUpAsync(KeyboardEventArgs e)
		{
			if (e.Key == "ArrowDown" || e.Key == "ArrowUp")
			{
				if (_javaTask != null)
				{
					await Task.Delay(1);
					if (int.TryParse(await _javaTask.InvokeAsync<string>("findFocusedRowIndex"), out int idx))
					{
						if (idx > -1)
						{
							if (CurrentGridData != null)
							{
								if (idx < CurrentGridData.Count)
								{
									SelectedItems = new List<SeltavanItem> { CurrentGridData[idx] };
								}
							}
						}
					}
				}

			}
			await Task.CompletedTask;
		}



		/// <summary>
		/// Deletes all filter ahd all search filters
		/// </summary>
		/// <param name="args">not used</param>
		/// <returns></returns>
		public async Task DeleteFilter(MouseEventArgs args)
		{
			// The mouse arguments are ignored; this only forwards to DeleteFilterAsync.
			await DeleteFilterAsync();
		}

		/// <summary>
		/// Finds all used filter columns by list
		/// </summary>
		/// <param name="filterAndSearchDescriptors"></param>
		/// <param name="isFiltered"></param>
		private void FindFilter(List<IFilterDescriptor> filterAndSearchDescriptors, ref bool isFiltered)
		{
			// The collected member names are discarded; only isFiltered reaches the caller.
			List<string> memberList = new List<string>();
			FindFilter(filterAndSearchDescriptors, ref memberList, ref isFiltered);
		}
		/// <summary>
		/// Find all used filters by a list and fill memberlist
		/// </summary>
		/// <param name="filterAndSearchDescriptors"></param>
		/// <param name="memberList"></param>
		/// <param name="isFiltered"></param>
		private void FindFilter(List<IFilterDescriptor> filterAndSearchDescriptors, ref List<string> memberList, ref bool isFiltered)
		{
			// isFiltered is only ever set to true, so the caller must start it as false. A
			// descriptor counts when its Member equals the FieldName of a column in the current
			// view, so with no view only a search value can set the flag.
			for (var i = 0; i < filterAndSearchDescriptors.Count; i++)
			{
				if (filterAndSearchDescriptors[i] is CompositeFilterDescriptor cd)
				{
					if (cd.FilterDescriptors.Count > 0)
					{
						if (cd.FilterDescriptors[0] is FilterDescriptor fd)
						{
							for (var idx = 0; View != null && idx < View.ColumnSettings.Count; idx++)
							{
								if (fd.Member == View.ColumnSettings[idx].FieldName)
								{
									if (!memberList.Contains(fd.Member))
									{
										memberList.Add(fd.Member);
									}
									isFiltered = true;
								}
							}

						}
					}
					// Every composite is also searched recursively over all its children, so its
					// first child is examined again. The Contains check keeps each member name in
					// the list once.
					if (cd.FilterDescriptors.Count > 0)
					{
						FindFilter(cd.FilterDescriptors.ToList(), ref memberList, ref isFiltered);
					}
				}
				else if (filterAndSearchDescriptors[i] is FilterDescriptor fd)
				{
					for (var idx = 0; View != null && idx < View.ColumnSettings.Count; idx++)
					{
						if (fd.Member == View.ColumnSettings[idx].FieldName)
						{
							if (!memberList.Contains(fd.Member))
							{
								memberList.Add(fd.Member);
							}
							isFiltered = true;
						}
					}
				}
			}
			// A non-empty search value marks the grid as filtered regardless of descriptors, and
			// this check repeats at every recursion level.
			if (!string.IsNullOrEmpty(SearchValue))
			{
				isFiltered = true;
			}
		}

		/// <summary>
		/// Falls back to Contains for a null field name or a field without a stored row operator.
		/// </summary>
		internal FilterOperator GetFilterRowOperator(string? fieldName)
		{
			return fieldName is not null && _filterRowOperators.TryGetValue(fieldName, out var op)
				? op
				: FilterOperator.Contains;
		}

	}
}
