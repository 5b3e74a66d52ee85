using System.Linq;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Data.Common;
using System.Linq.Expressions;
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.WebUtilities;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using Microsoft.JSInterop;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using System.ComponentModel;
using Microsoft.Extensions.Primitives;
using PririDex.Common.Logging;
using PririDex.SharedComponents.Core;
using System.Timers;
using PririDex.Infrastructure.Service;
using Microsoft.Extensions.Logging;
using Telerik.Blazor;
using MudBlazor;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Settings;
using PririDex.Common;
using PririDex.Common.DisplaySettings;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Menu;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.Scheduler;
using PririDex.SharedComponents.Services;
using PririDex.SharedComponents.Grid;
using Telerik.Blazor.Components.Editor;
using Telerik.SvgIcons;
using PririDex.SharedComponents.Viewer;
using System.ComponentModel.DataAnnotations;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Application;

public partial class SeltavanView : SeltavanComponentBase
{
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

	[Inject]
	private OptionsWindowHandler OptionsWindowHandling { get; set; }

	[Inject]
	private ClipboardService ClipboardService { get; set; }

	[Inject]
	private BasicObjectManager Bom { get; set; }

	[Inject]
	private ISeltavanClientClient SeltavanClient { get; set; }

	[Inject]
	private IJSRuntime Js { get; set; }

	private bool _isVerticalSplitter = true;
	private string _dockKey = Guid.NewGuid().ToString();
	private System.Timers.Timer _refreshTimer = new(200);
	private string _mainGrid = Guid.NewGuid().ToString();

	private int CurrentViewType { get; set; } = -1;
	private string LinkListObjects { get; set; } = string.Empty;
	private string _profileCardKey = Guid.NewGuid().ToString();
	private ProfileCardMode _profileCardMode = ProfileCardMode.ProfileCard;

	[Parameter]
	public string ViewQuery { get; set; } = string.Empty;

	[Parameter]
	public string ViewName { get; set; } = string.Empty;

	[Parameter]
	public bool? OpenLinkList { get; set; } = false;

	private ObservableCollection<PririDex.Common.Objects.ProfileCard.ProfileCard> _profileCard = new();
	private ObservableCollection<ClassManager> _classManagers = new();

	private int ClassId { get; set; } = int.MinValue;
	private int ObjectId { get; set; } = int.MinValue;
	private int LinkedClassId { get; set; } = int.MinValue;
	private int LinkedObjectId { get; set; } = int.MinValue;
	private bool IsLinkListCollapsed { get; set; } = !_useDocking;
	private static readonly bool _useDocking = false;
	private static readonly string[] TabIds = ["TbProfilkarte", "TbViewer", "TbScheduler"];
	private bool _canLoadSplitterState = true;
	private List<string> _testList = new();
	private readonly SemaphoreSlim _selectionLock = new(1, 1);
	private sealed record QueuedSelection(SeltavanItem Item, Func<bool> IsCurrent);

	private Dictionary<string, List<PcControlRight>> _controlRights = new();

	/// <summary>
	/// Sends the current and linked row selection to the server.
	/// </summary>
	/// <returns>A task that completes after the selection has been sent.</returns>
	public async Task SendViewSelectionAsync()
	{
		// Bumping the generation and cancelling the previous token makes any earlier pending save
		// see itself as stale, so only the most recent request can win.
		_savedSelectionGeneration++;
		_savedSelectionCancellation?.Cancel();
		_savedSelectionCancellation?.Dispose();
		_savedSelectionCancellation = null;

		// Nothing is sent while capture is off, when no view is known, or for the trash and
		// selection views; in those cases the earlier pending save has still been cancelled above.
		if (!_savedSelectionCanCapture || _savedSelectionView == null || IsTrashView || IsUsedInSelectionView)
		{
			return;
		}

		// The root row prefers the tracked current object and falls back to the first selected
		// grid row; an empty selection yields null and the method returns without posting.
		var currentObject = _rootViewCurrentObjects?.FirstOrDefault()
			?? Grid?.SelectedItems.FirstOrDefault();
		// Class and object ids must both be positive; the int.MinValue defaults and zero are
		// treated as no selection.
		if (currentObject == null || currentObject.GetClassId() <= 0 || currentObject.GetObjectId() <= 0)
		{
			return;
		}

		// A linked row with a non-positive id is sent as a null Linked entry rather than blocking
		// the save, so the root selection is still stored.
		var linkedObject = _linkListCurrentObjects?.FirstOrDefault();
		var selection = new ViewSelectionSnapshot
		{
			Root = new ViewSelectionObject { ClassId = currentObject.GetClassId(), ObjectId = currentObject.GetObjectId() },
			Linked = linkedObject == null || linkedObject.GetClassId() <= 0 || linkedObject.GetObjectId() <= 0
				? null
				: new ViewSelectionObject 
				{ 
					ClassId = linkedObject.GetClassId(), 
					ObjectId = linkedObject.GetObjectId() 
				}
		};

		try
		{
			// The ten second limit bounds the wait during teardown; when it expires an
			// OperationCanceledException is thrown and handled below.
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
			using var response = await StateProvider.GetHttpClient().PostAsJsonAsync("ViewSelection/Save",
				new SaveViewSelectionRequest { Token = StateProvider.GetTokenId(), View = _savedSelectionView, RuntimeGridViewKey = Grid?.ChildView?.GetKeyName(), Selection = selection },
				StandardSerializerOptions.GetOptions(), timeout.Token);
			// A non-success status throws HttpRequestException, which is logged as a warning like
			// a timeout instead of reaching the caller.
			response.EnsureSuccessStatusCode();
		}
		catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
		{
            Log4NetLogger.Warn(typeof(SeltavanView), "Final view selection could not be captured.");
		}
	}


	/// <summary>
	/// The timer fires every 200 ms once started; it is stopped on the first tick so each start
	/// yields one reload.
	/// </summary>
	private void RefreshTimerOnElapsedTimer(object? sender, ElapsedEventArgs e)
	{
		// Component can be disposed while timer callback is already queued.
		if (ShouldStopWork())
		{
			return;
		}

		_refreshTimer?.Stop();
		// A new key for the main grid forces it to be rebuilt on the next render.
		_mainGrid = Guid.NewGuid().ToString();
		// Without a stored view call there is nothing to reload, and the tick only re-renders.
		if (_viewCall.HasValue)
		{
			var (q, v, cq, co, oid, loid, runtimeViewKey, viewData) = _viewCall.Value;
			// The reload is not awaited so the timer thread is not held; it runs without a
			// cancellation token, so only the dispose checks elsewhere stop it.
			_ = ShowViewAsync(q, v, cq, co, oid, CancellationToken.None, loid, runtimeViewKey, viewData.viewSettings, viewData.viewSettingsObject, _runtimeGridViewKey);
		}
        // The timer raises Elapsed on a thread-pool thread, so the render must be marshalled
        // through InvokeAsync.
        InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Aggregates the results of profile card state updates, including lazy tasks
	/// for switching views, showing profile card data, setting current view, and
	/// showing link list.
	/// </summary>
	private class ProfileCardUpdateResult
	{
		/// <summary>
		/// Gets or sets a value indicating whether the state has changed.
		/// </summary>
        public bool StateChanged { get; set; }

		/// <summary>
		/// Gets or sets the lazy task for switching the profile card view.
		/// </summary>
        public Lazy<Task> SwitchProfileCard { get; set; } = null!;

		/// <summary>
		/// Gets or sets the lazy task for showing profile card data.
		/// </summary>
        public Lazy<Task> ShowProfileCardData { get; set; } = null!;

		/// <summary>
		/// Gets or sets the lazy task for setting the current view.
		/// </summary>
        public Lazy<Task> SetCurrentView { get; set; } = null!;

		/// <summary>
		/// Gets or sets the lazy task for showing the link list.
		/// </summary>
        public Lazy<Task> ShowLinkList { get; set; } = null!;
	}

	/// <summary>
	/// Aggregates the result of link list state updates, including lazy tasks
	/// for showing the link list.
	/// </summary>
	private class LinkListUpdateResult
	{
		/// <summary>
		/// Gets or sets a value indicating whether the state has changed.
		/// </summary>
        public bool StateChanged { get; set; }

		/// <summary>
		/// Gets or sets the lazy task for showing the link list.
		/// </summary>
        public Lazy<Task> ShowLinkList { get; set; } = null!;
	}

	/// <summary>
	/// Aggregates the result of viewer state updates, including lazy tasks
	/// for showing the document.
	/// </summary>
	private class ViewerUpdateResult
	{
		/// <summary>
		/// Gets or sets a value indicating whether the state has changed.
		/// </summary>
        public bool StateChanged { get; set; }

		/// <summary>
		/// Gets or sets the lazy task for showing the document.
		/// </summary>
        public Lazy<Task> ShowDocument { get; set; } = null!;
	}

	/// <summary>
	/// Loading an empty string clears the document shown in the preview.
	/// </summary>
	private Task LoadPdfFromBase64() => _PdfViewer.LoadDocument(string.Empty);
}
