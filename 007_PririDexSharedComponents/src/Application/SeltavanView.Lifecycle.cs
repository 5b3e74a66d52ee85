/*
 * Tears down and sets up one partial of a Blazor view component, and decides when its PDF viewer
 * must reload. DisposeAsyncCore walks a fixed teardown sequence. It releases the tab approach band
 * and runs StartDisposeAsync, then disposes child components one at a time, each in its own
 * try/catch. It also waits briefly for a pending display task, detaches the event handlers that
 * InitializeViewAsync attached, and clears cached state before calling the base class.
 * PrepareViewerUpdateAsync compares the viewer's current class and object IDs with the requested
 * ones. It returns a result whose document load is deferred to the caller.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Geo;
using PririDex.Common.Identity;
using PririDex.Common.Models.Identity;
using PririDex.Common.Models.Views;
using PririDex.Common.Objects;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Geo;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.LinkList;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Scheduler;
using PririDex.SharedComponents.Tree;
using PririDex.SharedComponents.Viewer;
using System;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Timer = System.Timers.Timer;

namespace PririDex.SharedComponents.Application;

public partial class SeltavanView : SeltavanComponentBase
{
    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        // Returns early when a disposal is already under way, so a repeated call performs no
        // teardown.
        if (_isDisposing) return;

        // Every teardown step sits in its own try so that a failure in one step still lets all
        // later steps run.
        try { await ReleaseLinkListTabApproachBandAsync(); } catch { /* ignore */ }

        try
        {
            await StartDisposeAsync();
        }
        catch
        {
            // swallow: disposal must not throw, UI must not crash
        }

        try
        {
            if (ProfileCard is not null)
            {
                // DisposeAsync is ValueTask: immediately await
                await ProfileCard.DisposeAsync();
                ProfileCard = null;
            }
        }
        catch
        {
            // swallow to prevent secondary exceptions during dispose
        }

        // Close LinkListControl and reset reference
        try
        {
            if (LinkListControl is not null)
            {
                await LinkListControl.DisposeAsync();
                LinkListControl = null;
            }
        }
        catch
        {
            // swallow
        }

        // Wait briefly for the active display task
        if (_activeDisplayTask is not null)
        {
            // Waits at most two seconds. A timeout or a fault from the task is swallowed, and the
            // reference is dropped in either case.
            try { await _activeDisplayTask.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
            _activeDisplayTask = null;
        }

        try
        {
            _refreshTimer?.Stop();
            // Detaching the stored handler before Dispose means the timer's Elapsed event no
            // longer holds a delegate pointing back at this view.
            if (_refreshHandler is not null && _refreshTimer is not null)
                _refreshTimer.Elapsed -= _refreshHandler;

            _refreshTimer?.Dispose();
            _refreshTimer = null;
            _refreshHandler = null;
        }
        catch { /* ignore */ }

        // Cancel and dispose the CancellationTokenSource
        try
        {
            // Cancel comes before Dispose because calling Cancel on an already disposed
            // CancellationTokenSource throws ObjectDisposedException.
            _cancellation?.Cancel();
            _cancellation?.Dispose();
            _cancellation = null;
        }
        catch { /* ignore */ }

        // Dispose child components explicitly

        // Grid
        try
        {
            if (Grid is not null)
            {
                await Grid.DisposeAsync();
                Grid = null;
            }
        }
        catch { /* ignore */ }

        // Tree
        try
        {
            if (Tree is not null)
            {
                await Tree.DisposeAsync();
                Tree = null;
            }
        }
        catch { /* ignore */ }

        // LinkListControl
        try
        {
            if (LinkListControl is not null)
            {
                await LinkListControl.DisposeAsync();
                LinkListControl = null;
            }
        }
        catch { /* ignore */ }

        // PDF Viewer
        try
        {
            if (_PdfViewer is not null)
            {
                await _PdfViewer.DisposeAsync();
                _PdfViewer = null;
            }
        }
        catch { /* ignore */ }

        // GeoControl
        try
        {
            if (_geoControl is not null)
            {
                await _geoControl.DisposeAsync();
                _geoControl = null;
            }
        }
        catch { /* ignore */ }

        // LinkList selection
        try
        {
            if (_lnkListSelection is not null)
            {
                await _lnkListSelection.DisposeAsync();
                _lnkListSelection = null;
            }
        }
        catch { /* ignore */ }

        // Clear event delegates
        OnSeltavanItemDoubleClick = null;
        OpenLinkViewRequested = null;

        // Remove the MutationObserver callback
        if (MobileMode != DeviceClass.Phone)
        {
            // The observer callback is removed only outside phone mode, and only when the
            // provider's observer is an SmMutationObserver.
            if (StateProvider.MutationObserver is SmMutationObserver observer)
            {
                observer.RemoveObserver(EndLoggerAsync);
            }
        }
        // Closes the view registered under ViewName for this client; if no view is found, nothing
        // happens.
        var view = ViewManager.GetInstance(SeltavanClient).GetView(ViewName);
        if (view != null)
        {
            view.CloseView();
        }
    
        // InitializeViewAsync subscribes to GeoItemClicked only in phone and tablet modes, so the
        // unsubscribe uses the same condition.
        if (MobileMode is DeviceClass.Phone or DeviceClass.Tablet)
        {
            ConfigurationHelper.GeoItemClicked -= ConfigurationHelperOnGeoItemClicked;
        }

        StateProvider.OnDeviceModeChanged -= OnMobileModeChangedAsync;


        ProfileCardModel?.Dispose();
        ProfileCardModel = null;

        _selectionLock?.Dispose();
        // Clears the provider's current view only when it still refers to this instance, so
        // another view that has since taken over stays set.
        if (StateProvider.CurrentView == this)
        {
            StateProvider.CurrentView = null;
        }
        _profileCard?.Clear();
        _classManagers?.Clear();
        _controlRights?.Clear();
        _rootViewCurrentObjects?.Clear();
        _linkListCurrentObjects?.Clear();
        DockManager = null;
        _lastState = null;
        _renderer = null;
        _viewCall = null;
        _runtimeGridViewKey = null;
        _scriptToExecute = null;
        _lastDataCall = null;
        _planningOwnerLease?.Dispose();
        _planningOwnerLease = null;

        if (_planningSession is not null)
        {
            // The handler is removed before the session is disposed, so a state change raised
            // during disposal no longer reaches this view.
            _planningSession.PersistentViewStateChanged -= OnPlanningPersistentViewStateChanged;
            await _planningSession.DisposeAsync();
            _planningSession = null;
        }
        _planningViewHost = null;
        _planningWindowService = null;
        
        _errorBoundaryRef = null;
        _dockingModeWindow = null;

        // Base Class Dispose
        await base.DisposeAsyncCore(disposing);
    }

    /// <summary>
    /// Each subscription made here (GeoItemClicked, the timer's Elapsed event, OnDeviceModeChanged)
    /// is undone in DisposeAsyncCore. The planning session is ensured before the splitter state and
    /// pin selectors are set up.
    /// </summary>
    private async Task InitializeViewAsync()
    {
        await EnsurePlanningSessionAsync();

        if (MobileMode == DeviceClass.Phone)
        {
            // On phones the link list starts collapsed. Tablets get only the geo click
            // subscription.
            IsLinkListCollapsed = true;
            ConfigurationHelper.GeoItemClicked += ConfigurationHelperOnGeoItemClicked;
        }
        else if (MobileMode == DeviceClass.Tablet)
        {
            ConfigurationHelper.GeoItemClicked += ConfigurationHelperOnGeoItemClicked;
        }

        await LoadSplitterState(true);
        await RegisterPinSelectorsAsync();

        // The delegate is kept in a field so dispose can detach exactly this instance. It is
        // attached only if a timer already exists at this point.
        _refreshHandler = RefreshTimerOnElapsedTimer;
        if (_refreshTimer is not null)
        {
            _refreshTimer.Elapsed += _refreshHandler;
        }

        StateProvider.OnDeviceModeChanged += OnMobileModeChangedAsync;
    }

    private async Task<ViewerUpdateResult> PrepareViewerUpdateAsync(int currentClassId, int currentObjectId)
    {
        var result = new ViewerUpdateResult();
        // When viewer mode is off or no PDF viewer exists, an empty result is returned, leaving
        // StateChanged unset and ShowDocument unassigned.
        if (!HasProfileCardMode(ProfileCardMode.Viewer) || _PdfViewer is null)
        {
            return result;
        }

        // Runs at most once per view, since the flag is then set. It applies only on desktop with
        // a document-content full-text search. A ShowInDoc setting such as "True" starts with "T"
        // and switches to tab index 1. A missing parameter yields an empty string, which fails the
        // check.
        if (!_showInDocActivated && MobileMode == DeviceClass.Desktop
            && FulltextSearch?.Query?.SearchDocumentContent == true)
        {
            var showInDoc = StateProvider.GetDatabaseParameter()?.GetSettingsValue("IXVONIXClient", "FullTextSearch", "ShowInDoc", false) ?? string.Empty;
            if (showInDoc.StartsWith("T"))
            {
                _showInDocActivated = true;
                ActiveTabIndex = 1;
            }
        }

        var reloadDocument = false;
        // A reload happens only when tab index 1 is active, or on a phone showing the viewer
        // control. It also requires that the viewer's class or object differ. For example, with
        // the viewer at class 5, object 10 and a request for 5/11, the object IDs differ and the
        // document reloads.
        if (_activeTabIndex == 1)
        {
            reloadDocument = _PdfViewer.ObjectId != currentObjectId || _PdfViewer.ClassId != currentClassId;
        }
        else if (MobileMode == DeviceClass.Phone && _currentControlType == ViewControlType.Viewer)
        {
            reloadDocument = _PdfViewer.ObjectId != currentObjectId || _PdfViewer.ClassId != currentClassId;
        }

        if (reloadDocument)
        {
            _PdfViewer.ClassId = currentClassId;
            _PdfViewer.ObjectId = currentObjectId;
            _PdfViewer.SearchWords = GetPdfSearchWords(FulltextSearch?.Query);
            result.StateChanged = true;
            // Lazy defers LoadDocument until the caller reads Value. By then the new IDs and
            // search words set above are already on the viewer.
            result.ShowDocument = new Lazy<Task>(() => _PdfViewer.LoadDocument(string.Empty));
        }

        return result;
    }
}
