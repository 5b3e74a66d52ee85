/*
 * Process-wide static hub that holds shared app settings and paths and routes requests between
 * components through static events. One side subscribes a handler; another calls the matching
 * Invoke method, which in most cases does nothing when no handler is attached. Some Invoke methods
 * first record state, such as the AI and feedback permission flags read by AiChatWindowContext, or
 * report through a bool whether any handler ran. Setters for the app name, API address and
 * file-dropping state raise change events. The remember-login mode is guarded by a lock; the other
 * statics have no synchronization.
 */
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Geo;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.IO;
using PririDex.Common.Objects.Delegates;
using PririDex.Common.Objects.Menu;
using System;
using System.Collections.Generic;


#nullable disable
namespace PririDex.Common.Models.Identity;

public abstract class ConfigurationHelper
{
    public static bool CanOpenStartView { get; set; } = true;
    public static string BasePath { get; set; } = string.Empty;
    public static bool ShowWeekNumbers { get; set; } = true;

    /// <summary>
    /// Raised by the IsDroppingFiles setter when a drop ends; see that setter for the exact
    /// transition that triggers it.
    /// </summary>
    public static event Action DroppingFilesCompleted;

    /// <summary>
    /// Null means no drop state has been set yet; the setter treats null the same as false when
    /// deciding whether a drop just ended.
    /// </summary>
    private static bool? _isDroppingFiles;

    /// <summary>
    /// One lock covers both _rememberLoginMode and _rememberLoginModeLoaded, so each write updates
    /// the pair together.
    /// </summary>
    private static readonly object _rememberLoginModeLock = new();
    private static int? _rememberLoginMode;
    /// <summary>
    /// Becomes true on the first SetRememberLoginMode call, even when that call passes null, and
    /// nothing shown here resets it.
    /// </summary>
    private static bool _rememberLoginModeLoaded;

    public static int? RememberLoginMode
    {
        get
        {
            lock (_rememberLoginModeLock)
                return _rememberLoginMode;
        }
    }

    public static bool RememberLoginModeLoaded
    {
        get
        {
            lock (_rememberLoginModeLock)
                return _rememberLoginModeLoaded;
        }
    }

    /// <summary>
    /// A null mode is ignored once a non-null mode has been stored, so a later empty value cannot
    /// erase a known one. Example: Set(2) then Set(null) leaves 2 and Loaded true. Set(null) first
    /// stores null and marks Loaded, and a later Set(3) still replaces it.
    /// </summary>
    public static void SetRememberLoginMode(int? mode)
    {
        lock (_rememberLoginModeLock)
        {
            if (!mode.HasValue && _rememberLoginModeLoaded && _rememberLoginMode.HasValue)
            {
                return;
            }

            _rememberLoginMode = mode;
            _rememberLoginModeLoaded = true;
        }
    }

    public static bool? IsDroppingFiles
    {
        get
        {
            return _isDroppingFiles;
        }

        set
        {
            // Previous state, with null counted as not dropping.
            bool isDroppingFilesPrev = _isDroppingFiles ?? false;
            _isDroppingFiles = value;
            // Fires only when the state goes from true to false or from true to null. Example:
            // true then null raises the event; null then false, or false then true, does not.
            if(isDroppingFilesPrev && !(value ?? false))
            {
                DroppingFilesCompleted?.Invoke();
            }
        }

    }

    public static string BackgroundColor { get; set; } = string.Empty;
    public static string ThemeColor { get; set; } = string.Empty;
    /// <summary>
    /// Starts as null, so readers must handle null until a list is assigned.
    /// </summary>
    public static List<SeltavanIoItem> DroppedFilesAndFolders { get; set; } = null;

    public static DroppedItemSource DroppedSource { get; set; } = DroppedItemSource.None;
    public static object? SplashHandler { get; set; } = null;
    public static string CommandBasePath { get; set; } = null;
    public static IImageCacheService ImageCacheService { get; set; } = null;
    public static string ImpersonateUser { get; set; } = null;
    public static string ImpersonatePassword { get; set; } = null;

    public static event Action<string>? AppNameChanged;

    private static string _appName = string.Empty;
    public static string DefaultAppName { get; set; } = string.Empty;
    /// <summary>
    /// Assigning an ordinally equal value does nothing. Otherwise the field is updated before
    /// AppNameChanged runs, so handlers that read AppName already see the new name.
    /// </summary>
    public static string AppName
    {
        get => _appName;
        set
        {
            if (string.Equals(_appName, value, StringComparison.Ordinal))
            {
                return;
            }

            _appName = value;
            AppNameChanged?.Invoke(value);
        }
    }
    /// <summary>
    /// Starts null, like the other properties here that have no initializer.
    /// </summary>
    public static List<string> DbSelection { get; set; }
    public static bool? RequireDbSelection { get; set; }
    public static bool IsDevMode { get; set; }

    public static string ConfigurationPath { get; set; } = string.Empty;
    public static string SettingsFilePath { get; set; } = string.Empty;
    public static string TempPath { get; set; } = string.Empty;
    public static string WorkPath { get; set; } = string.Empty;
    public static bool RestartAfterConfig { get; set; } = true;


    public static event Action<string>? ApiAddressChanging;

    private static string _apiAddress = string.Empty;
    public static string ApiAddress
    {
        get => _apiAddress;
        set
        {
            if (string.Equals(_apiAddress, value, StringComparison.Ordinal))
            {
                return;
            }

            // Handlers run before the field changes: they get the new address as the argument
            // while ApiAddress still returns the old one. Assigning an ordinally equal value
            // raises nothing.
            ApiAddressChanging?.Invoke(value);
            _apiAddress = value;
        }
    }


    public static bool RequireConfiguration { get; set; } = false;
    public static string AppOnCreateData { get; set; }

    public static string AppOnCreateAction { get; set; }

    public static bool SkipInstallerSignatureCheck { get; set; } = false;
    #region events

    public static event AsyncEventHandler<object[]> MenuLoaded;
    public static event Action AppResumed;
    public static event Action AppSleep;
    public static event Action<string, string> AppOnCreate;

    /// <summary>
    /// OnAppResume, OnAppSleep and OnAppCreate raise their events synchronously and do nothing
    /// without subscribers.
    /// </summary>
    public static void OnAppResume()
    {
        AppResumed?.Invoke();
    }

    public static void OnAppSleep()
    {
        AppSleep?.Invoke();
    }

    public static void OnAppCreate(string action, string data)
    {
        AppOnCreate?.Invoke(action, data);
    }

    public static event AsyncSingleEventHandler<FileInformation> FileAccessibleRequest;
    public static event AsyncSingleEventHandler<GeoControlRequest> RequestGeoControl;
    public static event AsyncSingleEventHandler<LatLng> GeoItemClicked;
    public static event AsyncSingleEventHandler<MenuObject> MenuItemClicked;
    public static event AsyncSingleEventHandler<FileDownload> DownloadRequest;
    public static event AsyncSingleEventHandler<FileDownload> DownloadSucceeded;
    public static event AsyncSingleEventHandler<FileUpload> UploadRequest;
    public static event AsyncSingleEventHandler<ThemeStyle> ThemeChanged;
    public static event AsyncEventHandler<string> ToggleMenuRequest;
    public static event AsyncEventHandler<string> ShowAiWindow;
    public static event AsyncEventHandler<string> AllowAiWindow;
    public static event AsyncEventHandler<string> AllowAiChat;
    public static event AsyncEventHandler<FeedbackWindowArgs> ShowFeedbackWindow;
    public static event AsyncEventHandler<string> AllowFeedbackWindow;
    public static event AsyncEventHandler<string> ShowLlmSetupWindow;
    public static event AsyncEventHandler<string> ChangeDatabase;
    public static event AsyncEventHandler<List<string>> SwitchUser;
    public static event AsyncEventHandler<string> RequestApplicationExit;
    public static event AsyncEventHandler<RequestClipboardArgs> RequestClipboardFile;
    public static event AsyncEventHandler<string> OpenLogFile;
    public static event AsyncEventHandler<EventArgs> ClearCacheRequest;
    public static event AsyncSingleEventHandler<ResourceRequest> RequestResource;
    public static event AsyncEventHandler<string> StoreConfigurationRequest;

    /// <summary>
    /// Like the other Invoke methods, this awaits the event only when a handler is attached, so
    /// callers can await it unconditionally.
    /// </summary>
    public static async Task InvokeOpenLogFile(object sender, string e)
    {
        if (OpenLogFile != null)
        {
            await OpenLogFile.Invoke(sender, e);
        }
    }

    /// <summary>
    /// The sender parameter is unused; RequestResource handlers receive only the request.
    /// </summary>
    public static async Task InvokeRequestResource(object sender, ResourceRequest e)
    {
        if (RequestResource != null)
        {
            await RequestResource.Invoke(e);
        }
    }


    public static bool AppCreateRegistered()
    {
        return AppOnCreate != null;
    }


    public static async Task InvokeRequestClipboardFile(object sender, RequestClipboardArgs e)
    {
        if (RequestClipboardFile != null)
        {
            await RequestClipboardFile.Invoke(sender, e);
        }
    }

    public static async Task InvokeSwitchUser(object sender, string e, string p)
    {
        if (SwitchUser != null)
        {
            // Packs both values into a two-element list in fixed order, e first, then p with null
            // replaced by an empty string; e is passed through as is, including null.
            var parameters = new List<string>(2) { e, p ?? string.Empty };

            await SwitchUser.Invoke(sender, parameters);
        }
    }

    public static bool ApplicationExitRegistered()
    {
        return RequestApplicationExit != null;
    }

    public static async Task InvokeRequestApplicationExit(object sender, string reason)
    {
        if (RequestApplicationExit != null)
        {
            await RequestApplicationExit.Invoke(sender, reason);
        }
    }

    public static async Task InvokeClearCacheRequest(object sender)
    {
        if (ClearCacheRequest != null)
        {
            await ClearCacheRequest.Invoke(sender, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Deletes only the files directly inside path, leaving subdirectories and their contents. A
    /// missing directory is a no-op. Any file whose Delete throws is skipped and the loop
    /// continues. A null path throws from the DirectoryInfo constructor.
    /// </summary>
    public static void CleanupTemp(string path)
    {
        var dInfo = new DirectoryInfo(path);
        if (!dInfo.Exists)
        {
            return;
        }

        foreach (FileInfo file in dInfo.GetFiles())
        {
            try
            {
                file.Delete();
            }
            catch
            {

            }
        }
    }

    public static async Task InvokeFileAccessibleRequest(FileInformation e)
    {
        if (FileAccessibleRequest != null)
        {
            await FileAccessibleRequest(e);
        }
        else
        {
            // With no handler attached, FileName is cleared, so the caller sees an empty name
            // instead of the value it passed in.
            e.FileName = string.Empty;
        }
    }

    public static bool CanUploadRequest()
    {
        return UploadRequest != null;
    }

    public static async Task InvokeGeoItemClicked(LatLng e)
    {
        if (GeoItemClicked != null)
        {
            await GeoItemClicked.Invoke(e);
        }
    }
    public static bool HasGeoControl()
    {
        if (RequestGeoControl != null)
        {
            return true;
        }
        return false;
    }

    public static async Task InvokeRequestGeoControl(GeoControlRequest e)
    {
        if (RequestGeoControl != null)
        {
            await RequestGeoControl.Invoke(e);
        }
    }

    public static async Task InvokeUploadRequest(FileUpload e)
    {
        if (UploadRequest != null)
        {
            await UploadRequest.Invoke(e);
        }
    }

    public static async Task InvokeStoreConfigurationRequest(object sender, string e)
    {
        if (StoreConfigurationRequest != null)
        {
            await StoreConfigurationRequest.Invoke(sender, e);
        }
    }

    public static async Task InvokeToggleMenuRequest(object sender, string e)
    {
        if (ToggleMenuRequest != null)
        {
            await ToggleMenuRequest.Invoke(sender, e);
        }
    }

    public static async Task InvokeShowAiWindow(object sender, string e)
    {
        if (ShowAiWindow != null)
        {
            await ShowAiWindow.Invoke(sender, e);
        }
    }

    public static async Task InvokeShowFeedbackWindow(object sender, FeedbackWindowArgs e)
    {
        if (ShowFeedbackWindow != null)
        {
            await ShowFeedbackWindow.Invoke(sender, e);
        }
    }

    public static async Task InvokeShowLlmSetupWindow(object sender, string e)
    {
        if (ShowLlmSetupWindow != null)
        {
            await ShowLlmSetupWindow.Invoke(sender, e);
        }
    }

    public static async Task InvokeChangeDatabaseRequest(object sender, string e)
    {
        if (ChangeDatabase != null)
        {
            await ChangeDatabase.Invoke(sender, e);
        }
    }

    /// <summary>
    /// These three flags stay false until the matching InvokeAllow method runs; their private
    /// setters mean only those methods change them.
    /// </summary>
    public static bool IsAiWindowAllowed { get; private set; } = false;

    public static bool IsAiChatAllowed { get; private set; } = false;

    public static bool IsFeedbackWindowAllowed { get; private set; } = false;

    /// <summary>
    /// The flag is set before handlers run, and even when none are attached. Only the exact string
    /// "1" enables it; null or any other text disables it.
    /// </summary>
    public static async Task InvokeAllowAiWindow(object sender, string e)
    {
        IsAiWindowAllowed = (e == "1");
        if (AllowAiWindow != null)
        {
            await AllowAiWindow.Invoke(sender, e);
        }
    }

    /// <summary>
    /// Same rule as InvokeAllowAiWindow; IsAiChatAllowed also gates
    /// AiChatWindowContext.RequestChatByHotkeyAsync.
    /// </summary>
    public static async Task InvokeAllowAiChat(object sender, string e)
    {
        IsAiChatAllowed = (e == "1");
        if (AllowAiChat != null)
        {
            await AllowAiChat.Invoke(sender, e);
        }
    }

    public static async Task InvokeAllowFeedbackWindow(object sender, string e)
    {
        IsFeedbackWindowAllowed = (e == "1");
        if (AllowFeedbackWindow != null)
        {
            await AllowFeedbackWindow.Invoke(sender, e);
        }
    }

    public static async Task InvokeMenuLoaded(object sender, object[] e)
    {
        if (MenuLoaded != null)
        {
            await MenuLoaded.Invoke(sender, e);
        }
    }

    public static bool HasDownloadRequest()
    {
        return DownloadRequest != null;
    }

    /// <summary>
    /// Returns true only when both a DownloadRequest and a DownloadSucceeded handler exist. With no
    /// DownloadRequest handler, the success handlers are not run at all and false is returned.
    /// </summary>
    public static async Task<bool> InvokeDownloadSucceeded(FileDownload fileDownload)
    {
        bool handled = false;

        if (HasDownloadRequest())
        {
            if (DownloadSucceeded != null)
            {
                await DownloadSucceeded.Invoke(fileDownload);
                handled = true;
            }
        }

        return handled;
    }

    /// <summary>
    /// True means a handler was attached and awaited, not that the download succeeded; false means
    /// no handler took the request.
    /// </summary>
    public static async Task<bool> InvokeDownloadRequest(FileDownload fileDownload)
    {
        bool handled = false;
        if (DownloadRequest != null)
        {
            await DownloadRequest.Invoke(fileDownload);
            handled = true;
        }

        return handled;
    }

    public static async Task InvokeMenuItemClicked(MenuObject e)
    {
        if (MenuItemClicked != null)
        {
            await MenuItemClicked.Invoke(e);
        }
    }

    public static async Task InvokeThemeChange(ThemeStyle e)
    {
        if (ThemeChanged != null)
        {
            await ThemeChanged.Invoke(e);
        }
    }

    #endregion

}
