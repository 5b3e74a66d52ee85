/*
 * Restores a view's saved root and linked grid selection after the grid's first read, and saves or
 * removes that selection when the view is left. A restore runs detached, tied to a generation
 * counter and a cancellation source; raising the counter makes a running restore drop its
 * remaining work. While a restore is pending, capture removes the saved entry, and the pending
 * state is released at most once.
 */
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.LinkList;
using PririDex.SharedComponents.Loading;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Application
{
    public partial class SeltavanView : SeltavanComponentBase
    {        
        /// <summary>
        /// While null, starting a restore, capturing and opening preparation all do nothing.
        /// </summary>
        private ViewDialogViewIdentity _savedSelectionView;
        /// <summary>
        /// Set once a restore begins and reset only by opening preparation, so at most one restore
        /// starts between two openings.
        /// </summary>
        private CancellationTokenSource _savedSelectionCancellation;
        /// <summary>
        /// While false, capture removes the saved entry instead of storing the current selection.
        /// </summary>
        private bool _savedSelectionCanCapture;
        private bool _savedSelectionPending;
        /// <summary>
        /// Each restore keeps its own copy; for example, one started at 1 stops once a user
        /// selection raises this to 2.
        /// </summary>
        private long _savedSelectionGeneration;

        /// <summary>
        /// True means a restore was started, not that the selection is already applied, since the
        /// restore is not awaited.
        /// </summary>
        private async Task<bool> TryBeginSavedSelectionRestoreAsync(OnFirstReadEventArgs args)
        {
            if (_savedSelectionView == null
                || ShouldStopWork()
                || !StateProvider.TryGetViewSelection(_savedSelectionView, out var selection)
                || _savedSelectionCancellation != null)
            {
                return false;
            }

            _savedSelectionGeneration++;
            var generation = _savedSelectionGeneration;
            _savedSelectionCancellation = new CancellationTokenSource();
            _savedSelectionPending = true;
            var gridReadGeneration = args.Grid.CurrentRequestGeneration;
            // Errors of the listed kinds are caught inside the restore, whose finally block
            // releases the pending state.
            _ = RestoreSavedSelectionAfterReadAsync(args, selection, generation, gridReadGeneration, _savedSelectionCancellation.Token);
            return true;
        }

        private async Task RestoreSavedSelectionAfterReadAsync(
            OnFirstReadEventArgs args,
            ViewSelectionSnapshot selection,
            long generation,
            long gridReadGeneration,
            CancellationToken cancellationToken)
        {
            // Lets the caller get its result before any restore work runs.
            await Task.Yield();
            try
            {
                // A generation mismatch means a user selection or an opening preparation has
                // already taken over.
                if (ShouldStopWork() || generation != _savedSelectionGeneration || args.Grid == null || selection.Root == null)
                    return;

                // Rows selected during the restore go to the root selection handler with true as
                // its second argument.
                var outcome = await args.Grid.RestoreSelectionOutcomeAsync(
                    selection.Root,
                    cancellationToken,
                    gridReadGeneration,
                    rows => OnRootViewSelectionChanged(rows, true));
                if (ShouldStopWork() || generation != _savedSelectionGeneration || cancellationToken.IsCancellationRequested)
                    return;

                if (outcome == SavedSelectionRestoreOutcome.Completed)
                {
                    // The linked item is restored only after the root completed and only while the
                    // link list is visible.
                    if (selection.Linked != null && LinkListControl != null && IsLinkListVisible)
                    {
                        await LinkListControl.DisplayLinksAsync(
                            selection.Root.ClassId,
                            selection.Root.ObjectId,
                            _savedSelectionView.ViewName,
                            ShowLinkListSelection,
                            cancellationToken);
                        // Links for the restored root are displayed first, and the linked item is
                        // then selected among them.
                        if (ShouldStopWork() || generation != _savedSelectionGeneration) return;
                        if (!await LinkListControl.SelectLinkedItemAsync(
                            selection.Linked.ClassId,
                            selection.Linked.ObjectId,
                            cancellationToken,
                            rows => OnLinkSelectionChanged(rows, true)))
                        {
                            // Caught below and logged; capture is not enabled on this path, so a
                            // later capture removes the entry unless a user selection supersedes
                            // first.
                            throw new InvalidOperationException("The saved linked selection could not be restored.");
                        }
                    }
                }
                else if (ShouldApplyInitialSelectionFallback(outcome))
                {
                    // The saved root row is not present: apply the normal first-read defaults.
                    args.ItemsRead = args.Grid.GetCurrentGridData();
                    await ApplyGridFirstReadDefaultsAsync(args);

                    // On desktop, select the first row automatically.
                    if (StateProvider.DeviceMode == DeviceClass.Desktop)
                    {
                        var currentRows = args.Grid.GetCurrentGridData();
                        if (currentRows != null && currentRows.Count > 0)
                        {
                            // Rows are addressed by class id and object id joined with a comma.
                            await args.Grid.SelectItem(currentRows[0].GetClassId() + "," + currentRows[0].GetObjectId());
                        }
                    }
                }
                // Unavailable leaves capture disabled, so the next capture removes the saved
                // entry.
                if (generation == _savedSelectionGeneration
                    && outcome != SavedSelectionRestoreOutcome.Unavailable)
                {
                    _savedSelectionCanCapture = true;
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or TimeoutException or InvalidOperationException or JsonException)
            {
                // Other exception types propagate out of the detached task.
                Log4NetLogger.Warn(typeof(SeltavanView), "Saved view selection could not be restored.");
            }
            finally
            {
                // When superseded, the step that raised the generation handles the pending state
                // instead.
                if (generation == _savedSelectionGeneration)
                    await CompletePendingSavedSelectionRestoreAsync();
            }
        }

        // A missing saved row still falls back to the initial selection.
        // An unavailable outcome skips the fallback.
        private static bool ShouldApplyInitialSelectionFallback(SavedSelectionRestoreOutcome outcome)
            => outcome == SavedSelectionRestoreOutcome.NotFound;

        /// <summary>
        /// An empty selection cannot cancel a restore, and nothing happens when no restore is
        /// pending.
        /// </summary>
        private async Task SupersedeSavedSelectionRestoreAsync(
            IReadOnlyList<SeltavanItem> items)
        {
            // A user selection takes precedence: cancel the pending restore
            // and resume the view normally.
            if (!_savedSelectionPending
                || _savedSelectionCancellation == null
                || items.Count == 0)
            {
                return;
            }

            // Raising the generation first makes the running restore stop and skip its own
            // release, which happens here instead.
            _savedSelectionGeneration++;
            _savedSelectionCancellation.Cancel();
            _savedSelectionCanCapture = true;
            await CompletePendingSavedSelectionRestoreAsync();
        }

        /// <summary>
        /// Releases the saved-selection suppression after a restore has finished.
        /// </summary>
        private async Task CompletePendingSavedSelectionRestoreAsync()
        {
            // When the view is stopping, the pending flag stays set and the count change and
            // telemetry are skipped.
            if (!_savedSelectionPending || ShouldStopWork())
                return;

            // Clear first so a re-entrant call cannot run this branch twice.
            _savedSelectionPending = false;
            await StateProvider.ChangeViewCountAsync(string.Empty, -5);
            LoginTelemetry.ReportStartViewReady(ViewName);
        }

        /// <summary>
        /// Saves the current root and linked selection of the view, or removes the
        /// saved entry when no valid selection can be captured.
        /// </summary>
        private async Task CaptureSavedViewSelectionAsync()
        {
            if (_savedSelectionView == null)
                return;

            try
            {
                // Stopping, a pending restore, disabled capture or a missing grid each remove the
                // entry rather than store a partial selection.
                if (ShouldStopWork() || _savedSelectionPending || !_savedSelectionCanCapture || Grid == null)
                    await StateProvider.RemoveViewSelectionAsync(_savedSelectionView);
                else
                {
                    var root = Grid.GetValidatedNavigationSelection();
                    if (!root.HasValue)
                        await StateProvider.RemoveViewSelectionAsync(_savedSelectionView);
                    else
                    {
                        // A root-only snapshot, replaced by one that also holds the linked item's
                        // class and object id when the visible link list has a selection.
                        var selection = _savedSelectionView.ToSelectionSnapshot(root.Value);
                        if (LinkListControl != null && IsLinkListVisible)
                        {
                            var linked = LinkListControl.GetSelectedItem();
                            if (linked != null)
                            {
                                selection = _savedSelectionView.ToSelectionSnapshot(root.Value, (linked.ClassId, linked.ObjectId));
                            }
                        }
                        await StateProvider.UpsertViewSelectionAsync(selection);
                    }
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException or TimeoutException or OperationCanceledException)
            {
                // Unlike the restore, HTTP and JSON exceptions are not caught here.
                Log4NetLogger.Warn(typeof(SeltavanView), "Saved view selection could not be captured.");
            }
        }

        /// <summary>
        /// Capture runs while the view identity and capture flag still hold their values;
        /// afterwards the pending state is released and all restore state is reset.
        /// </summary>
        private async Task PrepareSavedSelectionOpeningAsync()
        {
            if (_savedSelectionView == null)
                return;

            await CaptureSavedViewSelectionAsync();
            await CompletePendingSavedSelectionRestoreAsync();
            // Invalidates any running restore so it applies nothing more and skips its own
            // release.
            _savedSelectionGeneration++;
            _savedSelectionCancellation?.Cancel();
            // With the source cleared, a new restore can start once a view identity is set again.
            _savedSelectionCancellation = null;
            _savedSelectionView = null;
            _savedSelectionCanCapture = false;
            _savedSelectionPending = false;
        }
    }
}
