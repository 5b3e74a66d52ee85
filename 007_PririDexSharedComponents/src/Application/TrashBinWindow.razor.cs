/*
 * Backs a Blazor modal that lists the classes with recycled objects and the number of such objects
 * in each. ShowWindow resets the state, reloads the class list and then sends one count request
 * per superclass, with at most four in flight at once. Each response is merged into _items and
 * kept sorted by display name. A generation counter and a cancellation token stop merges from a
 * run that has since been replaced, closed, left by a selection or disposed. A class-rights update
 * re-runs ShowWindow while the window is visible.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.DisplaySettings;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Services;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Icons;
using PririDex.SharedComponents.NavBar;
using Microsoft.JSInterop;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Common.Enum;
using PririDex.SharedComponents.Controls;
using System.Net.Http.Json;

namespace PririDex.SharedComponents.Application;

public partial class TrashBinWindow : SeltavanComponentBase
{
    /// <summary>
    /// Supplies the class manager, request token, HTTP client, image cache and the class-rights
    /// event used throughout the component.
    /// </summary>
    [Inject] private IAccountManagement StateProvider { get; set; } = null!;

    /// <summary>
    /// Holds only classes whose server count was positive and is rebuilt from empty on every
    /// ShowWindow.
    /// </summary>
    private readonly List<TrashBinClassItem> _items = [];
    private SmModalWindow? _baseWindow;
    private CancellationTokenSource? _loadCancellationTokenSource;
    private string _searchText = string.Empty;
    /// <summary>
    /// Incremented by each ShowWindow; a load checks its captured value against this so results
    /// from an older run are dropped.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// Lets both dispose paths call ReleaseSubscriptionsAndLoad while unsubscribing only once.
    /// </summary>
    private bool _classRightsUpdateSubscribed;
    private bool _isLoading;
    private bool _hasLoadError;

    /// <summary>
    /// Searchable and scrollable projection of the complete, count-filtered class set.
    /// </summary>
    private IReadOnlyList<TrashBinClassItem> FilteredItems =>
        _items
            .Where(item => string.IsNullOrWhiteSpace(_searchText)
                || item.DisplayName.Contains(_searchText, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

    /// <summary>
    /// Total number of recycled objects contributed by all eligible classes.
    /// </summary>
    private int TotalCount => _items.Sum(item => item.Count);

    /// <summary>
    /// Search changes update the rendered projection without reloading class counts.
    /// </summary>
    private string SearchText
    {
        get => _searchText;
        set
        {
            // A null value from binding becomes empty, which FilteredItems treats as no filter.
            _searchText = value ?? string.Empty;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Raised when a class is selected in the recycle bin.
    /// </summary>
    [Parameter] public EventCallback<int> OnClassSelected { get; set; }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Paired with the unsubscribe in ReleaseSubscriptionsAndLoad.
        StateProvider.OnClassRightsUpdated += OnClassRightsUpdatedAsync;
        _classRightsUpdateSubscribed = true;
    }

    /// <summary>
    /// Opens the window and starts the independent per-superclass count queries.
    /// </summary>
    public async Task ShowWindow()
    {
        // Until the markup has assigned the modal reference, opening does nothing.
        if (_baseWindow is null)
        {
            return;
        }

        // The previous run is cancelled before the list is cleared, so its pending merges fail
        // IsCurrentLoad instead of adding rows to the new list.
        CancelCountLoad();
        _items.Clear();
        _searchText = string.Empty;
        _isLoading = true;
        _hasLoadError = false;
        _baseWindow.IsVisible = true;
        _loadCancellationTokenSource = new CancellationTokenSource();
        // For example, opening twice gives generations 1 and 2, so any merge still running from
        // run 1 is discarded.
        var generation = ++_loadGeneration;
        var cancellationToken = _loadCancellationTokenSource.Token;

        // Renders the open window in its loading state before any network work starts.
        await InvokeAsync(StateHasChanged);

        var classManager = StateProvider.GetClassManager();
        if (classManager is not null)
        {
            // Refreshes the classes so eligibility is judged against current rights.
            await classManager.LoadAllClassesAsync();
        }

        await LoadCountsAsync(generation, cancellationToken);
    }

    private Task OnClassRightsUpdatedAsync(object sender, bool updated)
    {
        // Refresh the visible window against the updated class rights.
        return InvokeAsync(async () =>
        {
            // A hidden window ignores the event and reloads on its next open.
            if (_baseWindow is { IsVisible: true })
            {
                await ShowWindow();
            }
        });
    }

    private async Task LoadCountsAsync(int generation, CancellationToken cancellationToken)
    {
        var candidates = GetEligibleClasses();

        // With no candidates this stays empty, so no error is flagged and loading simply ends.
        bool[] superClassResults = [];
        if (candidates.Count > 0)
        {
            // Caps the concurrent count requests at four across all superclass groups.
            using var requestGate = new SemaphoreSlim(4);
            var groups = candidates.GroupBy(item => item.SuperClassId);
            try
            {
                superClassResults = await Task.WhenAll(groups.Select(group =>
                    LoadSuperClassCountsAsync(
                        group.Key,
                        group.Select(item => item.ClassId).ToHashSet(),
                        candidates,
                        requestGate,
                        generation,
                        cancellationToken)));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // A cancelled run leaves the loading and error flags for the newer run or the
                // closed window.
                return;
            }
        }

        if (IsCurrentLoad(generation, cancellationToken))
        {
            // Rows from groups that did succeed stay visible even when another group failed.
            _hasLoadError = superClassResults.Any(completed => !completed);
            _isLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task<bool> LoadSuperClassCountsAsync(
        int superClassId,
        IReadOnlySet<int> candidateClassIds,
        IReadOnlyList<TrashBinClassItem> candidates,
        SemaphoreSlim requestGate,
        int generation,
        CancellationToken cancellationToken)
    {
        // This wait sits outside the try, so a cancellation while queued skips the Release, since
        // no slot was taken.
        await requestGate.WaitAsync(cancellationToken);
        try
        {
            var request = new GetRecycledCountsRequest
            {
                Token = StateProvider.GetTokenId(),
                SuperClassId = superClassId
            };

            var client = StateProvider.GetHttpClient();
            using var response = await client.PostAsJsonAsync(
                $"{client.BaseAddress}GetRecycledCounts",
                request,
                StandardSerializerOptions.GetOptions(),
                cancellationToken);

            // A non-success status marks only this superclass group as failed.
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var counts = await response.Content.ReadFromJsonAsync<GetRecycledCountsResponse>(
                StandardSerializerOptions.GetOptions(),
                cancellationToken);
            // Responses that arrive after the run was superseded or the window closed are read but
            // not merged.
            if (counts is not null && IsCurrentLoad(generation, cancellationToken))
            {
                await MergeCountsAsync(counts.Counts, candidateClassIds, candidates, generation, cancellationToken);
            }

            // An empty or null body counts as a failure for this group.
            return counts is not null;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation is not reported as an error.
            return true;
        }
        catch
        {
            // Any other exception, such as a network or JSON failure, becomes a failed group
            // rather than failing the whole load.
            return false;
        }
        finally
        {
            requestGate.Release();
        }
    }

    private async Task MergeCountsAsync(
        IEnumerable<RecycledClassCount> counts,
        IReadOnlySet<int> candidateClassIds,
        IReadOnlyList<TrashBinClassItem> candidates,
        int generation,
        CancellationToken cancellationToken)
    {
        // The run is checked again here because the window may have closed while the response was
        // being read.
        if (!IsCurrentLoad(generation, cancellationToken))
        {
            return;
        }

        foreach (var count in counts)
        {
            // Looks up the candidate by class id so its name and icon are reused in the displayed
            // row.
            var item = candidates.FirstOrDefault(item => item.ClassId == count.ClassId);
            // Ignore stale or unexpected server rows rather than reviving hidden classes.
            if (count.Count > 0 && candidateClassIds.Contains(count.ClassId) && item is not null)
            {
                // Adds a copy of the candidate carrying the server count, leaving the candidate
                // itself unchanged.
                _items.Add(item with { Count = count.Count });
            }
        }

        // Re-sorts after every merge because groups can finish in any order.
        _items.Sort(CompareItems);
        await InvokeAsync(StateHasChanged);
    }

    private IReadOnlyList<TrashBinClassItem> GetEligibleClasses()
    {
        var classManager = StateProvider.GetClassManager();
        if (classManager is null)
        {
            return [];
        }

        // Keeps readable classes that have a superclass and are neither superclasses nor structure
        // classes, and drops the class named exactly "Tabellendaten"; each starts with a count of
        // zero.
        return classManager.AllClasses
            .Where(item => item.SuperClassId > 0
                && !classManager.IsSuperClass(item)
                && !item.IsStructureClass()
                && !string.Equals(item.Name, "Tabellendaten", StringComparison.Ordinal)
                && item.HasRight(RightType.ReadRight, classManager))
            .Select(item => new TrashBinClassItem(
                item.Id,
                item.SuperClassId,
                string.IsNullOrWhiteSpace(item.DisplayName) ? item.Name : item.DisplayName,
                item.IconOpen,
                Count: 0))
            .ToList();
    }

    /// <summary>
    /// Hiding itself is left to the modal; this handler only stops the count retrieval.
    /// </summary>
    private Task OnCloseRequestedAsync(MouseEventArgs _)
    {
        // Stop retrieval immediately instead of allowing the refresh task to continue afterward.
        CancelCountLoad();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Closes the window and reports the selected class.
    /// </summary>
    private async Task SelectClassAsync(int classId)
    {
        // Stops the load before hiding, so no merge re-renders the list after the selection.
        CancelCountLoad();
        if (_baseWindow is not null)
        {
            _baseWindow.IsVisible = false;
        }

        await InvokeAsync(StateHasChanged);

        if (OnClassSelected.HasDelegate)
        {
            await OnClassSelected.InvokeAsync(classId);
        }
    }

    private string GetImageUrl(TrashBinClassItem item)
    {
        return MenuLoader.GetImageUrl(StateProvider.GetImageCacheService(), StateProvider, 24, item.IconOpen);
    }

    /// <summary>
    /// Null items sort first, then by display name ignoring case, with ties broken by class id, so
    /// two classes both shown as "Alpha" with ids 3 and 5 order as 3 then 5.
    /// </summary>
    private static int CompareItems(TrashBinClassItem? left, TrashBinClassItem? right)
    {
        if (ReferenceEquals(left, right))
        {
            return 0;
        }

        if (left is null)
        {
            return -1;
        }

        if (right is null)
        {
            return 1;
        }

        var displayNameComparison = StringComparer.CurrentCultureIgnoreCase.Compare(
            left.DisplayName,
            right.DisplayName);
        return displayNameComparison == 0
            ? left.ClassId.CompareTo(right.ClassId)
            : displayNameComparison;
    }

    /// <summary>
    /// A result is current only if it is not cancelled, belongs to the latest ShowWindow and the
    /// window is still visible.
    /// </summary>
    private bool IsCurrentLoad(int generation, CancellationToken cancellationToken)
    {
        return !cancellationToken.IsCancellationRequested
            && generation == _loadGeneration
            && _baseWindow?.IsVisible == true;
    }

    /// <summary>
    /// Dispose follows Cancel, and the field is set to null, so repeated calls do nothing.
    /// </summary>
    private void CancelCountLoad()
    {
        _loadCancellationTokenSource?.Cancel();
        _loadCancellationTokenSource?.Dispose();
        _loadCancellationTokenSource = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Shared with DisposeAsyncCore, so the subscription and any running load are released
            // on either path.
            ReleaseSubscriptionsAndLoad();
        }

        base.Dispose(disposing);
    }

    protected override ValueTask DisposeAsyncCore(bool disposing)
    {
        if (disposing)
        {
            // The flag and the null token source make it harmless when both dispose paths run.
            ReleaseSubscriptionsAndLoad();
        }

        return base.DisposeAsyncCore(disposing);
    }

    private void ReleaseSubscriptionsAndLoad()
    {
        if (_classRightsUpdateSubscribed)
        {
            StateProvider.OnClassRightsUpdated -= OnClassRightsUpdatedAsync;
            _classRightsUpdateSubscribed = false;
        }

        CancelCountLoad();
    }

    /// <summary>
    /// A class shown in the recycle bin together with its number of recycled objects.
    /// </summary>
    private sealed record TrashBinClassItem(
        int ClassId,
        int SuperClassId,
        string DisplayName,
        string IconOpen,
        int Count);
}
