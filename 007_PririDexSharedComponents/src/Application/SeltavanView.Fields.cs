using System.Timers;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Scheduler;
using Telerik.Blazor.Components;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;

namespace PririDex.SharedComponents.Application;

/// <summary>
/// The fields SeltavanView's other slices use and no slice declares: the references its markup
/// captures (@ref), the planning view it owns, and the selection, display and docking state it
/// keeps between renders.
/// </summary>
public partial class SeltavanView
{
    // references captured by the markup
    private PririDex.SharedComponents.Geo.GeoControl? _geoControl;
    private DockingModeWindow? _dockingModeWindow;
    private PririDex.SharedComponents.LinkList.SmLinkListTabPageSelection? _lnkListSelection;
    private PririDex.SharedComponents.Core.SafeErrorBoundary? _errorBoundaryRef;
    private PlanningViewHost? _planningViewHost;
    /// <summary>The link-list tab button of the layout shown; linkListTab.js attaches to it.</summary>
    private ElementReference _linkListTab;
    private IJSObjectReference? _linkListTabModule;
    private string? _linkListTabAttachedId;

    // planning view
    private PlanningViewSession? _planningSession;
    private IPlanningViewWindowService? _planningWindowService;
    private IDisposable? _planningOwnerLease;
    private bool _pendingAutoPlanningDockOut;
    private bool _pendingPlanningSchedulerReload;
    private bool _schedulerInitialized;

    // selection
    private SelectionSource _selectionSource;
    private SelectionSource _selectionSourceBeforeClassChange;
    private (int, int)? _lastProcessedSelection;
    private (int, int)? _lastSelectedProcessed;
    private QueuedSelection? _queuedSelection;
    private List<SeltavanItem>? _rootViewCurrentObjects;
    private List<SeltavanItem>? _linkListCurrentObjects;
    private bool _noRootSelection;

    // view display
    private ViewControlType _currentControlType;
    private CancellationTokenSource? _cancellation;
    /// <summary>Raised on every render pass; a display pass that sees another value was superseded.</summary>
    private int _displayVersion;
    private Task? _activeDisplayTask;
    private bool _isRendering;
    private bool _isDisposing;
    private int _activeTabIndex;
    private FetchDataDtsCall? _lastDataCall;
    private ExecuteScriptArgs? _scriptToExecute;
    private string? _runtimeGridViewKey;
    /// <summary>The last ShowViewAsync call, replayed by the refresh timer.</summary>
    private (string ViewName, string ViewQuery, Class childClass, Class parent, int? objectId, int? viewType, string? basicObjectKey, (List<GridViewColumn>? viewSettings, ViewSettingsObject? viewSettingsObject) ViewSettings)? _viewCall;
    /// <summary>A ShowViewAsync call parked until a grid or tree exists to show it.</summary>
    private (string ViewName, string ViewQuery, Class childClass, Class parent, int? objectId, int? viewType, string? basicObjectKey, (List<GridViewColumn>? viewSettings, ViewSettingsObject? viewSettingsObject) ViewSettings)? _renderer;
    private ElapsedEventHandler? _refreshHandler;

    // panes and docking
    private bool _showDocking;
    private bool _dockingChanged;
    private bool _isSplitterLoaded;
    private bool _panesCloseable;
    private bool _linkListExpandPending;
    private bool _profileCardExpandPending;
    private bool _forcedProfileCardInitialStateApplied;
    private bool _showInDocActivated;
    private DockManagerState? _lastState;
}
