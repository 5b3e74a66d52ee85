/*
 * Blazor component that tracks connection state: it lazily imports a JavaScript module, starts a
 * repeating ping timer and renders a hidden span whose data attribute reports whether the last
 * ping returned any text. Pings only run after RegisterNetworkInfo supplies a client. That method
 * also subscribes to reconnect and close events and initializes the JavaScript state monitor,
 * which calls back into StateChanged. Events from the client and from JavaScript are both passed
 * on through OnlineStateChanged. Disposal stops the timer and releases the module if it was
 * imported.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Text.Json;
using System.Timers;
using Microsoft.AspNetCore.Components.Rendering;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Icons;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.DisplaySettings;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Services;
using PririDex.Infrastructure.SignalRClient;
using PririDex.Common.Objects.Delegates;
using Exception = System.Exception;


namespace PririDex.SharedComponents.Controls;

public class NetworkInfo : SeltavanComponentBase
{
	[Inject] private IAccountManagement StateProvider {get; set; }
	[Inject] private IImageCacheService ImageCacheService {get; set; }
	[Inject] private IHelperService HelperService {get; set; }
	[Inject] private ICameraService CameraService {get; set; }
	[Inject] private SplashScreenHandler Splash {get; set; }
	[Inject] private MemoryLogger Logger {get; set; }
	[Inject] private ThemeFactory ThemesFactory {get; set; }
	[Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling {get; set; }
	[Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; }
	[Inject] private ClipboardService ClipboardService { get; set; }
	[Inject] private BasicObjectManager Bom { get; set; }
	[Inject] private ISeltavanClientClient SeltavanClient { get; set; }
	[Inject] private IJSRuntime Js { get; set; }
	
	private bool isOnline = true;

	private DotNetObjectReference<NetworkInfo> _dotNetRef;
	private Lazy<Task<IJSObjectReference>>? _moduleTask;
	private ISeltavanClientClient? _client;
	/// <summary>
	/// Set only when a ping returns. It is true only if that reply was non-blank.
	/// </summary>
	private bool _signalRRoundTripObserved;
	private System.Timers.Timer? _countDownTimer;
	
	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "span");
		__builder.AddAttribute(1, "class", "signalr-roundtrip-status");
		// Shows "pending" until a ping returns non-blank text. A later blank reply switches it
		// back, while exceptions or a missing connection leave it unchanged.
		__builder.AddAttribute(2, "data-signalr-state", _signalRRoundTripObserved ? "received" : "pending");
		__builder.AddAttribute(3, "aria-hidden", "true");
		__builder.CloseElement();
	}
	

	public event AsyncEventHandler<NetworkInfoState> OnlineStateChanged;

	protected override Task OnInitializedSafeAsync()
	{
		_dotNetRef = DotNetObjectReference.Create(this);
		// The import runs the first time the Lazy value is awaited in RegisterNetworkInfo, not
		// here.
		_moduleTask ??= new(() => Js.InvokeAsync<IJSObjectReference>("import",
			"./_content/PririDex.SharedComponents/smNetworkInfo.js").AsTask());
		StartCountDown(35);
		return Task.CompletedTask;
	}

	public void StartCountDown(int countDown)
	{
		// A second call is ignored, so the first interval stays in effect.
		if (_countDownTimer != null) return;
		// Converts seconds to milliseconds, so 35 becomes 35000. Because AutoReset defaults to
		// true, the timer fires repeatedly. A zero or negative countDown makes the constructor
		// throw.
		_countDownTimer = new System.Timers.Timer(1000 * countDown);
		_countDownTimer.Elapsed += CountDownTimerOnElapsed;
		_countDownTimer.Enabled = true;
	}

	/// <summary>
	/// async void is needed to match the timer event signature. Every exception is caught here
	/// because an unhandled one would escape to the thread pool.
	/// </summary>
	private async void CountDownTimerOnElapsed(object sender, ElapsedEventArgs e)
	{
		try
		{
			// Until RegisterNetworkInfo assigns _client, each tick only re-renders.
			if (_client != null)
			{
				var ownClient = await _client.GetSeltavanClient();
				if (ownClient == null)
				{
					Console.WriteLine("No Connection");
					return;
				}

				// The ping is addressed to this client's own id.
				var requestHeader = new SeltavanClientHeader()
				{
					Recipient = ownClient.ClientId,
					Method = "Ping"
				};
				var pingResult = await _client.CallMethodAsync(requestHeader, "PING");
				_signalRRoundTripObserved = !string.IsNullOrWhiteSpace(pingResult);
				Console.WriteLine("Ping: " + pingResult);
			}
		}
		catch (Exception ex)
		{
			try
			{
				Console.WriteLine("Ex: " + ex.Message);
			}
			catch
			{
				/* ignored */
			}
		}
		finally
		{
			try
			{
				// The timer fires on a pool thread, so rendering must be marshalled through
				// InvokeAsync.
				await InvokeAsync(StateHasChanged);
			}
			catch
			{
				/* ignored */
			}
		}
	}
	
	public async Task RegisterNetworkInfo(ISeltavanClientClient client)
	{
		_client = client;
		// Only the concrete client exposes these events, so other implementations still get pings
		// but never report reconnects or closes.
		if (client is SeltavanClientClient concreteClient)
		{
			concreteClient.Reconnecting += ClientOnReconnecting;
			concreteClient.Reconnected += ClientOnReconnected;
			concreteClient.Closed += ClientOnClosed;
		}

		try
		{
			if (_moduleTask is not null)
			{
				// Awaiting the import first ensures the module is loaded before
				// stateMonitor.initialize is called.
				await _moduleTask.Value;
				// Passes _dotNetRef so the script can invoke StateChanged on this instance.
				var resultOnline = await Js.InvokeAsync<bool>("stateMonitor.initialize", _dotNetRef, Id, StateProvider.GetTokenId());
				isOnline = resultOnline;
			}
		}
		catch
		{
			// ignored
		}
	}

	private async Task ClientOnClosed(Exception? arg)
	{
		if (_client == null) return;
		// Closes that happen before the client is initialized produce no log and no event.
		var isInit = await _client.GetIsInitialized();
		if (!isInit) return;

		if (arg != null) Console.WriteLine("Connection Closed: " + arg.Message);
		else Console.WriteLine("Connection Closed: No Error.");


		if (OnlineStateChanged != null)
		{
			var state = new NetworkInfoState()
			{
				IsOnline = false
			};
			await OnlineStateChanged.Invoke(this, state);
		}
	}

	private async Task ClientOnReconnected(string? arg)
	{
		if (arg != null) Console.WriteLine("Reconnected: " + arg);
		else Console.WriteLine("Reconnected: No Error.");

		if (OnlineStateChanged != null)
		{
			var state = new NetworkInfoState()
			{
				IsOnline = true
			};
			await OnlineStateChanged.Invoke(this, state);
		}
	}

	private async Task ClientOnReconnecting(Exception? arg)
	{
		if (arg != null) Console.WriteLine("Reconnecting: " + arg.Message);
		else Console.WriteLine("Reconnecting: No Error.");

		if (OnlineStateChanged != null)
		{
			var state = new NetworkInfoState()
			{
				IsOnline = false
			};
			await OnlineStateChanged.Invoke(this, state);
		}
	}

	[JSInvokable]
	public async Task StateChanged(object state)
	{
		// The text from state.ToString is parsed as JSON. Null text becomes an empty string, and
		// Deserialize throws on that.
		var networkState = JsonSerializer.Deserialize<NetworkInfoState>(state.ToString() ?? string.Empty);
		if (networkState != null && OnlineStateChanged != null)
		{
			await OnlineStateChanged.Invoke(this, networkState);
		}

		// A null parse result is reported as online.
		if (networkState?.IsOnline ?? true) Console.WriteLine("We are online!");
		else Console.WriteLine("We are offline!");
	}

	protected override async ValueTask DisposeAsyncCore(bool disposing)
	{
		if (disposing && _countDownTimer != null)
		{
			// Unsubscribing before Dispose stops any further tick from reaching this component.
			_countDownTimer.Elapsed -= CountDownTimerOnElapsed;
			_countDownTimer.Dispose();
			_countDownTimer = null;
		}

		if (disposing && _moduleTask is not null)
		{
			// Reading Value when it was never created would start the import just to dispose it,
			// so that case is skipped.
			if (_moduleTask.IsValueCreated)
			{
				var module = await _moduleTask.Value;
				await module.DisposeAsync();
			}

			_moduleTask = null;
		}
	}
}
