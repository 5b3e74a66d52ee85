/*
 * Refreshes the tree after its view settings change, and adds a dropped column to the tree's
 * display mask. The refresh predicts the display generation that StartDisplayAsync will produce,
 * and succeeds only if that generation becomes ready. Adding a field loads the dialog baseline for
 * one class, appends a mask entry, saves it with the fingerprints from the load, and then runs the
 * same refresh. A flag blocks overlapping adds.
 */
using PririDex.Common.DisplaySettings;
using PririDex.Common.Dialog;
using PririDex.Common.Logging;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.Tree;

public partial class SmTree
{
	private enum BatchOutcome
	{
		Loaded,
		Unavailable,
		NoInstance,
		Failed,
		Stale
	}

	public async Task RefreshAfterViewSettingsChangedAsync(TreeViewSettingsChangedEventArgs args)
	{
		if (_activeDisplayRequest == null) throw new InvalidOperationException("The active Tree display request is unavailable.");
		if (OnClassIdChanged == null)
		{
			// The reload is expected to advance _displayGeneration by exactly one, and unchecked
			// lets that increment wrap rather than throw.
			var readyGeneration = unchecked(_displayGeneration + 1);
			await StartDisplayAsync(_activeDisplayRequest, true, null);
			if (!IsDisplayReady(readyGeneration)) throw new InvalidOperationException("The authoritative Tree refresh did not complete.");
			return;
		}

		// A pending intent with the same SaveId is reused. If a different intent is pending and
		// the current display is not ready, its snapshot is kept under the new SaveId instead of
		// being captured from the unfinished tree. Otherwise the expansion and first selected item
		// are captured now.
		RestoreIntent intent = _restoreIntent is { } current && current.SaveId == args.SaveId ? current : _restoreIntent is { } pending && !IsDisplayReady(_displayGeneration) ? new RestoreIntent(args.SaveId, pending.Snapshot, args.ExpandLevelChanged) : new RestoreIntent(args.SaveId, TreeExpansionSnapshot.Capture(HierarchicalData, ExpandedItems, _treeView?.SelectedItems?.OfType<TreeItem>().FirstOrDefault(), _activeDisplayRequest), args.ExpandLevelChanged);
		long generation = unchecked(_displayGeneration + 1);
		var timing = new RefreshTiming(_viewName, generation);
		_refreshTiming = timing;
		var outcome = "failed";
		try
		{
			await StartDisplayAsync(_activeDisplayRequest, true, intent);
			if (!IsDisplayReady(generation))
			{
				// If the generation moved past the expected one, another display started
				// meanwhile, so the refresh is logged as superseded; it still throws either way.
				outcome = _displayGeneration != generation ? "superseded" : "failed";
				throw new InvalidOperationException("The authoritative Tree refresh did not complete.");
			}
			// The intent is cleared only on success, so a failed refresh leaves it for the next
			// call to reuse.
			_restoreIntent = null;
			outcome = "ok";
		}
		finally
		{
			// A later refresh may have installed its own timing, so only this call's timing is
			// cleared.
			if (ReferenceEquals(_refreshTiming, timing)) _refreshTiming = null;
			Log4NetLogger.Debug(typeof(SmTree), timing.Format(outcome));
		}
	}

	public async Task AddDisplayFieldAsync(ColumnDroppedEventArgs args)
	{
		// For example, "Name-2" gives the key "Name"; a null column name gives an empty key, which
		// returns at the next check.
		string key = (args.ColumnName ?? string.Empty).Split('-')[0];
		if (_displayFieldAddInProgress || args.ClassId is not int classId || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(_viewName)) return;
		string? className = StateProvider.GetClassManager()?.GetClass(classId)?.Name;
		// Drops that carry table data, or whose class has no name, get a warning instead of a
		// save.
		if (args.TableData is not null || string.IsNullOrEmpty(className)) { await ShowDisplayFieldMessageAsync("Das Feld kann in dieser Ansicht nicht angezeigt werden.", MessageType.Warning); return; }

		_displayFieldAddInProgress = true;
		try
		{
			ViewDialogViewIdentity view = CreateDialogIdentity(_viewName);
			PostData<LoadViewDialogResponse> loadPost = new PostData<LoadViewDialogResponse>(StateProvider);
			// VisitedClassIds limits the loaded dialog values to the dropped column's class.
			LoadViewDialogResponse? response = await loadPost.PostDataObject("ViewSettings/LoadViewDialog", StateProvider.GetHttpClient(), new LoadViewDialogRequest { Token = StateProvider.GetTokenId(), Kind = ViewDialogKind.TreeView, View = view, RuntimeGridViewKey = _runtimeGridViewKey, VisitedClassIds = new List<int> { classId } }, typeof(LoadViewDialogRequest), StandardSerializerOptions.GetOptions());
			ViewDialogTreeClassDraft? baseline = response?.Values?.Tree?.Classes.FirstOrDefault(c => c.ClassId == classId);
			if (response == null || baseline == null || !response.Capabilities.CanSave || string.IsNullOrEmpty(response.BaselineFingerprint)) { await ShowDisplayFieldMessageAsync("Das Feld konnte nicht hinzugefügt werden.", MessageType.Error); return; }

			// A null result is reported as the field already being shown.
			List<ViewDialogTreeMaskEntry>? nextEntries = TreeDisplayMaskAppender.Append(baseline.MaskEntries, classId, className, key);
			if (nextEntries == null) { await ShowDisplayFieldMessageAsync("Das Feld wird in dieser Ansicht bereits angezeigt.", MessageType.Warning); return; }
			PostData<SaveViewDialogResponse> savePost = new PostData<SaveViewDialogResponse>(StateProvider);
			SaveViewDialogResponse? result = await savePost.PostDataObject("ViewSettings/SaveViewDialog", StateProvider.GetHttpClient(), new SaveViewDialogRequest { Token = StateProvider.GetTokenId(), Kind = ViewDialogKind.TreeView, View = view, RuntimeGridViewKey = _runtimeGridViewKey, RuntimeGridContextFingerprint = response.RuntimeGridContextFingerprint, BaselineFingerprint = response.BaselineFingerprint, Tree = new ViewDialogTreeSaveValues { EditedClasses = new List<ViewDialogTreeClassDraft> { new ViewDialogTreeClassDraft { ClassId = classId, BaselineFingerprint = baseline.BaselineFingerprint, MaskEntries = nextEntries } } } }, typeof(SaveViewDialogRequest), StandardSerializerOptions.GetOptions());
			// A null result while online leaves the save's outcome unknown, so the code still
			// falls through to the refresh. A null result while offline goes to the error branch.
			if (result == null && !savePost.WasOffline) { await ShowDisplayFieldMessageAsync("Ob das Feld hinzugefügt wurde, ist unbekannt. Die Ansicht wird neu geladen.", MessageType.Warning); }
			else if (result == null || result.Outcome != ViewDialogSaveOutcome.Saved)
			{
				// Only a Conflict whose error is "tree-field-invalid" is shown as a warning; every
				// other failure is shown as an error.
				bool noLongerPossible = result != null && result.Outcome == ViewDialogSaveOutcome.Conflict && result.ErrorMessage == "tree-field-invalid";
				await ShowDisplayFieldMessageAsync(noLongerPossible ? "Das Feld kann in dieser Ansicht nicht angezeigt werden." : "Das Feld konnte nicht hinzugefügt werden.", noLongerPossible ? MessageType.Warning : MessageType.Error);
				return;
			}
			// The fresh Guid means no pending intent matches by SaveId. Only
			// InvalidOperationException is turned into a message; other exceptions propagate after
			// the finally block resets the flag.
			try { await RefreshAfterViewSettingsChangedAsync(new TreeViewSettingsChangedEventArgs(Guid.NewGuid(), false)); } catch (InvalidOperationException) { await ShowDisplayFieldMessageAsync("Die Ansicht konnte nach dem Hinzufügen des Feldes nicht aktualisiert werden.", MessageType.Error); }
		}
		finally { _displayFieldAddInProgress = false; }
	}
}
