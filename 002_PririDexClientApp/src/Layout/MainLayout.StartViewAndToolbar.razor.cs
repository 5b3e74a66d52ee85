/*
 * Runs the layout's post-login start sequence and provides its toolbar state. OpenStartView
 * returns early when offline without offline mode, when a call is already running or before
 * initialization. Otherwise it stops the start-up timer once and offers two-factor setup or
 * verification. It then either runs a deep-link script named in the query data or executes the
 * configured start view, and finally consumes any pending link data. UpdateUserInfo posts a
 * two-factor secret for the current user as an UPDATE request. The other members derive mobile
 * header visibility, icons, colors and spacing from the current view and database parameters, and
 * forward toolbar clicks to state provider commands.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PririDex.SharedComponents.Loading;
using PririDex.Common.Generic;
using PririDex.Common.Http;
using PririDex.Common.Logging;
using Exception = System.Exception;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Menu;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Barcode;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Icons;
using PririDex.SharedComponents.ProfileCard.Model;
using System.Text;
using PririDex.Common.Dialog;
using PririDex.SharedComponents.Controls.Feedback;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using System.Text.Json;
using PririDex.ClientApp.Pages;
using PririDex.ClientApp.Components.LlmSetup;
using PririDex.Common.BaCop;
using PririDex.Common.Enum;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.SharedComponents.Controls.TOTP;

namespace PririDex.ClientApp.Layout
{
    public partial class MainLayout : LayoutComponentBase, IAsyncDisposable
    {
        private Common.Objects.ProfileCard.ProfileCard? _cockPitProfileCard;
        private SharedComponents.DisplaySettings.OptionsWindow _optionsDialog;
        private BarcodeWindow _barcodeDialog;
        private NetworkInfo _networkInfo;
        private DebugMode _debugMode;
        private TelerikNotification _notification;
        private WaitWindow? _waitWindow;
        private SharedComponents.Controls.ViewWait.ViewWaitWindow _waitWindowView;
        private TotpSetupDialog _totpDialog;
        private TotpVerifyDialog _verifyDialog;
        private FeedbackDialog _feedbackDialog;
        private LlmSetupDialog _llmSetupDialog;
        private bool _isDisposed = false;
        private int _autoLogoffStarted = 0;
        private const int AutoLogoffConfigRetryLimit = 12;
        private int _autoLogoffConfigRetryCount;
        private int _autoLogoffConfigRetryPending;
        private int _autoLogoffSessionGeneration;
        private CancellationTokenSource? _autoLogoffCancellation;
        private AutoLogoffCoordinator? _autoLogoffCoordinator;
        /// <summary>
        /// Defaults of 60 seconds and 15 minutes, which stay in place until something assigns other
        /// values.
        /// </summary>
        private int _autoLogoffDecideSeconds = 60;
        private int _autoLogoffSnoozeMinutes = 15;

        private bool _isInitialized = false;
        private bool _startViewsHandled = false;
        private bool _restartRequired = false;
        private bool _drawerItemsLoaded = false;
        private bool _networkInfoRegistered = false;
        private bool _loginChecked = false;
        private int _currentViewCount = 0;

        private bool _isZoomLocked = false;
        private ProfileCardModel MenuCardModel { get; set; }

        private UploadWindow _uploadWindow;

        private bool _isMobile = false;

        /// <summary>
        /// True only when an IWindowChromeHost service is registered. GetService returns null when
        /// none is, and the type pattern turns null into false.
        /// </summary>
        private bool HasKopfleiste
        {
            get
            {
                return ServiceProvider.GetService(typeof(IWindowChromeHost)) is IWindowChromeHost;
            }
        }
        private bool _menuTextIsShown = false;

        private bool _centerMenuIsShown = false;

        private bool _windowsMainMenuReady;

        private DotNetObjectReference<MainLayout> _windowsMainMenuReference;
        private DotNetObjectReference<MainLayout> _outsideClickReference;

        private IJSObjectReference _windowsMainMenuController;
        private const string WindowsMainMenuModulePath = "./_content/PririDex.ClientApp/js/windowsMainMenu.js";

        private bool _isOpeningStartView = false;

        private IJSObjectReference _outsideClickHandle;
        private DotNetObjectReference<MainLayout> _menuHoverRef;

        private Task _windowsMainMenuAttachTask;

        private SmMessageBox _messageBox;

        private SmMassActionBox _massActionBox;

        /// <summary>
        /// Assigning this property also registers the box with the state provider through
        /// SetMessageBox. A component bound here therefore becomes the app's message box handler.
        /// Assigning null clears the field but leaves the previously registered handler in place.
        /// </summary>
        private SmMessageBox MessageBox
        {
            get => _messageBox;
            set
            {
                _messageBox = value;
                SetMessageBox(value);
            }
        }
        /// <summary>
        /// Works like MessageBox: a non-null assignment registers the box as the state provider's
        /// mass action handler, and null is stored but not registered.
        /// </summary>
        private SmMassActionBox MassActionBox
        {
            get => _massActionBox;
            set
            {
                _massActionBox = value;
                SetMassActionBox(value);
            }
        }

        private SmDynamicMessageBox _dynamicMessageBox;

        private SmAutoLogoffDialog _autoLogoffDialog;

        private SmMouseInfo _mouseInfo;

        private DateTime? _appSleepTime = null;

        private DateTime? _appResumeTime = null;

        private bool _startUpTimeStopped = false;

        private int _capabilitySession = 0;

        private CancellationTokenSource? _networkStateCts;

        private BaCopTask _networkTask = null;

        private DateTime? _appOfflineMode = null;

        private bool _windowWidthBig = false;

        private ElementReference _mainMenuDrawer;
        private IJSObjectReference? _menuAutoExpandModule;

        private DateTime? _lastOutsideClickContent = null;

        private int ContentState = 0;

        private bool _uiTestDeepLinkTriggered;

        private bool _shouldRender = false;

        /// <summary>
        /// Acts only for a user with Use2Fa set. A user with no stored key but with a login and a
        /// positive id gets the setup dialog. A user who already has a key gets the verify dialog
        /// with that key as the stored secret. Any other user sees neither dialog.
        /// </summary>
        private void ShowTotpSetup()
        {
            User user = this.StateProvider.GetUser();
            if (user != null && user.Use2Fa == true)
            {
                var database = this.StateProvider.GetDatabaseParameter();
                if (database != null)
                {
                    // The time server setting replaces _ntpServer unless its value is null or the
                    // placeholder "(LEER)", either of which keeps the current value. It is read
                    // before the dialog is chosen, so it applies to setup and verify alike.
                    var para = database.GetSetting("IXVONIXClient", "Application", "TimeServer", true);
                    if (para != null)
                    {
                        this._ntpServer = para.Value != "(LEER)" ? (para.Value ?? this._ntpServer) : this._ntpServer;
                    }
                }

                if (this._totpDialog != null
                    && string.IsNullOrEmpty(user.TwoFaKey)
                    && !string.IsNullOrEmpty(user.Login)
                    && user.Id > 0)
                {
                    if (database != null)
                    {
                        // App title and issuer follow the same rule as the time server: a null or
                        // "(LEER)" value keeps the existing field value.
                        var para = database.GetSetting("IXVONIXClient", "2FA", "AppTitle", true);
                        if (para != null)
                        {
                            this._appTitle = para.Value != "(LEER)" ? (para.Value ?? this._appTitle) : this._appTitle;
                        }

                        para = database.GetSetting("IXVONIXClient", "2FA", "Issuer", true);
                        if (para != null)
                        {
                            this._issuer = para.Value != "(LEER)" ? (para.Value ?? this._issuer) : this._issuer;
                        }
                    }

                    this._userId = user.Id;
                    // Falls back to the numeric id as text when Login is null.
                    this._userName = user.Login ?? user.Id.ToString();

                    // The layout re-renders with the new user id, name, title and issuer first;
                    // only then is the dialog made visible.
                    this.StateHasChanged();
                    this._totpDialog.IsVisible = true;
                }
                else if (this._verifyDialog != null && !string.IsNullOrEmpty(user.TwoFaKey))
                {
                    this._storedSecret = user.TwoFaKey ?? string.Empty;
                    this.StateHasChanged();
                    this._verifyDialog.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// A failed verification logs the user out. A verified result does nothing here, so the
        /// session simply continues.
        /// </summary>
        private async Task OnVerifyCompleted(TotpVerifyResult result)
        {
            if (!result.Verified)
            {
                // failed -> logout
                await StateProvider.LogoutAsync();
            }
        }

        /// <summary>
        /// Returns without doing anything if the secret is empty, or if the class manager, the user
        /// or class 16387 cannot be obtained. Otherwise it builds an UPDATE request keyed by the
        /// user's OBJECT_ID that sets GO_2FA to "1" and GO_2FA_KEY to the secret.
        /// </summary>
        private async Task UpdateUserInfo(string secret)
        {
            if (string.IsNullOrEmpty(secret))
            {
                return;
            }

            ClassManager cm = StateProvider.GetClassManager();
            if (cm == null)
            {
                return;
            }

            User usr = StateProvider.GetUser();
            if (usr == null)
            {
                return;
            }

            var cls = await cm.GetClassAsync(16387);
            if (cls == null)
            {
                return;
            }

            List<SeltavanObjectValue> modObjects = new List<SeltavanObjectValue>();

            List<SeltavanObjectValue> keys = new List<SeltavanObjectValue>();

            keys.Add(new SeltavanObjectValue() { Value = usr.Id, ClassName = cls.Name, ClassId = cls.Id, FieldName = "OBJECT_ID" });
            modObjects.Add(new SeltavanObjectValue() { Value = "1", ClassName = cls.Name, ClassId = cls.Id, FieldName = "GO_2FA" });
            modObjects.Add(new SeltavanObjectValue() { Value = secret, ClassName = cls.Name, ClassId = cls.Id, FieldName = "GO_2FA_KEY" });

            var ho = new HandleObject
            {
                ClassId = cls.Id,
                ClassName = cls.Name,
                Keys = keys,
                Values = modObjects,
                Mode = "UPDATE",
                Token = StateProvider.GetTokenId()
            };

            // When BaseAddress is null, the null-conditional yields null and string concatenation
            // turns it into an empty prefix, so the URL becomes just "HandleObject/".
            var url = this.StateProvider.GetHttpClient().BaseAddress?.ToString() + "HandleObject/";
            // Camel-case naming writes properties such as ClassId as classId in the JSON body.
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true
            };

            var content = new StringContent(JsonSerializer.Serialize(ho, options), Encoding.UTF8, "application/json");

            // The call is not awaited and its result is not checked, so this method reports no
            // outcome of the post.
            BackgroundRequest.Post(this.StateProvider.GetHttpClient(), url, content, nameof(HandleObject));
        }

        /// <summary>
        /// Opens the start view.
        /// </summary>
        private async Task OpenStartView()
        {
            // This check comes before the re-entry and initialization guards. A start-view failure
            // is therefore reported for an offline client even while another call is still opening
            // the view.
            if (!PririDex.Common.Models.Identity.OfflineModeHelper.OfflineModeAvailable
                && this.StateProvider.IsOnline == false)
            {
                LoginTelemetry.ReportStartViewFailed(null);
                return;
            }

            // Blocks re-entry while a call is in progress. The flag is cleared in the finally
            // block once the try section ends, whatever its outcome.
            if (this._isOpeningStartView)
            {
                return;
            }

            // Calls made before initialization return without telemetry and without setting the
            // flag, so a later call can still run.
            if (!this._isInitialized)
            {
                return;
            }

            this._isOpeningStartView = true;

            // StopStartUpTime runs only once per instance. The measured phase therefore ends at
            // the first call that gets this far, before the dialogs and the start view.
            await this.StopStartUpTime();

            try
            {
                // Only opens the two-factor dialog; the start view below proceeds without waiting
                // for the dialog's result.
                this.ShowTotpSetup();

                // Only a value starting with "F", such as "FALSE", turns week numbers off. The
                // default "TRUE" or any other value leaves the static setting as it is, and
                // nothing here sets it back to true.
                if (SmGridHelper.GetParameterValue(this.StateProvider, "ProfileCard", "ShowWeekNumbers", "TRUE").StartsWith("F"))
                {
                    PririDex.Common.Models.Identity.ConfigurationHelper.ShowWeekNumbers = false;
                }

                // In debug mode neither the query deep link nor the configured start view runs;
                // only the pending link data below is handled.
                var isDebugMode = await this.StateProvider.IsDebugMode();
                if (!isDebugMode)
                {
                    string target = string.Empty;
                    var queryData = this.StateProvider.GetQueryData();
                    // When both Funktion and ObjektKey are present, the configured start view is
                    // skipped entirely. This holds even if no object is found for the key or the
                    // function is something other than OpenSepView.
                    if (queryData.ContainsKey("Funktion") && queryData.ContainsKey("ObjektKey"))
                    {
                        string funktion = queryData["Funktion"];
                        string objektKey = queryData["ObjektKey"];

                        var currentObject = Bom.GetBasicObject(objektKey);

                        if (currentObject != null)
                        {
                            // Only OpenSepView is handled. It builds a top-down, non-tree request
                            // for the single found object, serializes it with the custom
                            // TypeConverter and runs it as that object's script.
                            if (funktion == nameof(OpenSepView))
                            {
                                OpenSepView openSepView = new OpenSepView();
                                openSepView.Name = "OpenSepView";
                                openSepView.CurrentObjects = new List<string> { currentObject.GetKey() };
                                openSepView.TopDown = true;
                                openSepView.TreeView = false;
                                var openSepViewJsonOptions = new JsonSerializerOptions()
                                {
                                    WriteIndented = true,
                                    Converters = {
                                            new Common.Objects.Seltavan.TypeConverter()
                                        }
                                };

                                ExecuteScriptArgs esa = new ExecuteScriptArgs
                                {
                                    Sender = currentObject,
                                    Generic = JsonSerializer.Serialize(openSepView, openSepViewJsonOptions)
                                };
                                await currentObject.ExecuteScript(esa, string.Empty);
                            }
                        }
                    }
                    else
                    {
                        // Mobile devices read WEB/MobileStartView. Other devices take the part of
                        // Application/MainTree before the first "|", so "ViewA|x" gives "ViewA".
                        // Both lookups default to "(Leer)", which the check below rejects.
                        if (StateProvider.IsMobileDevice)
                        {
                            target = SmGridHelper.GetParameterValue(this.StateProvider, "WEB", "MobileStartView", "(Leer)");
                        }
                        else
                        {
                            string startView = SmGridHelper.GetParameterValue(this.StateProvider, "Application", "MainTree", "(Leer)");
                            string[] startViewField = startView.Split("|", StringSplitOptions.None);
                            if (startViewField.Length > 0)
                            {
                                target = startViewField[0];
                            }
                        }

                        // Values are compared trimmed and upper-cased. An empty target, "(LEER)",
                        // "MENU" or anything starting with "KLASSE:" is skipped, so "(Leer)" and "
                        // menu " are both ignored. Any other target runs as an execview: command,
                        // using the untrimmed text.
                        if (!string.IsNullOrEmpty(target)
                            && target.Trim().ToUpper() != "(LEER)"
                            && !target.Trim().ToUpper().StartsWith("KLASSE:")
                            && target.Trim().ToUpper() != "MENU")
                        {
                            ExecuteScriptArgs esa = new ExecuteScriptArgs
                            {
                                Command = $"execview:{target}"
                            };
                            // Start-view telemetry is armed with the target before the command
                            // runs.
                            LoginTelemetry.ArmStartView(target);
                            await this.StateProvider.ExecuteCommandAsync(esa);
                        }
                    }
                }

                // The pending link data is cleared from the static field before OpenLinkAction
                // runs. It is consumed only once, even if opening it throws or this method runs
                // again.
                if (!string.IsNullOrWhiteSpace(ConfigurationHelper.AppOnCreateData))
                {
                    string d = ConfigurationHelper.AppOnCreateData;
                    ConfigurationHelper.AppOnCreateData = null;
                    await this.OpenLinkAction(d);
                }

                // Reached after every pass without an exception, including one that armed and
                // executed a start view. An exception in the try section reports a failure instead
                // and is swallowed.
                LoginTelemetry.ReportNoStartView();
            }
            catch
            {
                LoginTelemetry.ReportStartViewFailed(null);
            }
            finally
            {
                this._isOpeningStartView = false;
            }

        }

        /// <summary>
        /// Opens link data through OpenLinkAction. Any exception is logged at debug level and
        /// swallowed, so the caller never sees a navigation failure.
        /// </summary>
        private async Task HandleLiveDeepLinkAsync(string data)
        {
            try
            {
                await OpenLinkAction(data);
            }
            catch (Exception ex)
            {
                Log4NetLogger.Debug(typeof(MainLayout), "[DeepLink] Live activation navigation failed.", ex);
            }
        }

        /// <summary>
        /// The flag is set before the link opens, so it is already true even if OpenLinkAction
        /// throws.
        /// </summary>
        private async Task TriggerDeepLinkForUiTest()
        {
            _uiTestDeepLinkTriggered = true;
            await OpenLinkAction(_uiTestDeepLinkUri);
        }

        /// <summary>
        /// True only when SELTAVAN_UITEST_DEEPLINK is exactly "1" under ordinal comparison. An
        /// unset variable, "true" or " 1" all give false.
        /// </summary>
        private static bool IsDeepLinkUiTestTriggerEnabled =>
            string.Equals(
                Environment.GetEnvironmentVariable("SELTAVAN_UITEST_DEEPLINK"),
                "1",
                StringComparison.Ordinal);

        /// <summary>
        /// Shows the message as a warning with an OK button only when the registered handler is an
        /// SmMessageBox. With any other handler, or none, the message is silently dropped.
        /// </summary>
        private async Task ShowDeepLinkErrorAsync(string message)
        {
            if (this.StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox)
            {
                await messageBox.ShowMessageBoxAsync(message, MessageType.Warning, MessageBoxButtons.Ok);
            }
        }


        /// <summary>
        /// Stops the start up time.
        /// </summary>
        private async Task StopStartUpTime()
        {
            // The flag is set before the JS call, so this body runs at most once per instance,
            // even if the call throws.
            if (this._startUpTimeStopped)
            {
                return;
            }

            this._startUpTimeStopped = true;
            // The value returned by the getSiteLoadTime JS function is treated as milliseconds
            // when the task's start is computed.
            double loadtime = await JsRuntime.InvokeAsync<double>("getSiteLoadTime");

            // The timer starts at the login page; subtract the login phase so
            // the task represents the start-view phase only.
            if (this.StateProvider.LoginLoadTime > 0)
            {
                // A load time of 5000 with a login time of 1200 leaves 3800. A login time of 0 or
                // below leaves the load time unchanged.
                loadtime -= this.StateProvider.LoginLoadTime;
            }

            /* Erzeugung des BacopTask */
            BaCopTask task = BacopHelper.AddTask(this.StateProvider, this.SeltavanClient, "Login", "X");
            // The task is stopped at once, and its start is then moved back from its end by the
            // load time. Its duration thus equals the measured phase: an end at 12:00:05.000 with
            // 3800 ms gives a start of 12:00:01.200.
            task.Stop();
            task.SetStartTime(task.EndTime.AddMilliseconds(loadtime * (-1)));
        }

        /// <summary>
        /// Returns "new-span" only while mobile plus signs are visible, otherwise an empty class
        /// string.
        /// </summary>
        private string GetSpanClass()
        {
            string cssClass = string.Empty;
            if (MobilePlusSignsVisible())
            {
                cssClass = "new-span";
            }

            return cssClass;
        }

        /// <summary>
        /// Visible only on mobile devices whose WebStyles/ShowAddButtons value starts with "T" in
        /// any case, such as "true". The default "(LEER)", an empty value or anything else hides
        /// them.
        /// </summary>
        private bool MobilePlusSignsVisible()
        {
            bool visible = false;
            if (StateProvider.IsMobileDevice)
            {
                string addButtons = DatabaseParameter.GetParameterValue(this.StateProvider, "WebStyles", "ShowAddButtons", "(LEER)");
                if (!string.IsNullOrEmpty(addButtons) && addButtons.ToUpper() != "(LEER)".ToUpper())
                {
                    if (addButtons.ToUpper().StartsWith("T"))
                    {
                        visible = true;
                    }
                }
            }

            return visible;
        }

        /// <summary>
        /// Starts from IsMobileDevice, so every button is hidden on desktop. With a current
        /// SeltavanView, each button kind is hidden unless the selected control suits it. Without
        /// such a view, only UploadMenu stays visible.
        /// </summary>
        private bool MobileHeaderButtonVisible(MobileHeaderButtonEnum btn)
        {
            bool visible = this.StateProvider.IsMobileDevice;
            if (visible)
            {
                SeltavanView? ov = this.StateProvider.CurrentView as  SeltavanView;
                if (ov != null)
                {
                    ViewControlType currentType = ov.GetCurrentSelectedControl();
                    // Grid shows only while Grid, Viewer, LinkList or Geo is the selected control.
                    if (btn == MobileHeaderButtonEnum.Grid)
                    {
                        if (currentType != ViewControlType.Grid
                            && currentType != ViewControlType.Viewer
                            && currentType != ViewControlType.LinkList
                            && currentType != ViewControlType.Geo)
                        {
                            visible = false;
                        }
                    }
                    if (btn == MobileHeaderButtonEnum.Geo)
                    {
                        if (!ov.HasGeo)
                        {
                            visible = false;
                        }
                    }
                    // Up and Down show only on a ProfileCard.
                    if (btn == MobileHeaderButtonEnum.Up || btn == MobileHeaderButtonEnum.Down)
                    {
                        if (currentType != ViewControlType.ProfileCard)
                        {
                            visible = false;
                        }
                    }
                    // Viewer and LinkList each show only while one of the other detail controls is
                    // selected: ProfileCard, Geo, or LinkList or Viewer respectively.
                    if (btn == MobileHeaderButtonEnum.Viewer)
                    {
                        if (currentType != ViewControlType.ProfileCard
                            && currentType != ViewControlType.LinkList
                            && currentType != ViewControlType.Geo)
                        {
                            visible = false;
                        }
                    }
                    if (btn == MobileHeaderButtonEnum.LinkList)
                    {
                        if (currentType != ViewControlType.ProfileCard
                            && currentType != ViewControlType.Viewer
                            && currentType != ViewControlType.Geo)
                        {
                            visible = false;
                        }
                    }
                    // This branch only ever sets visible to true, and visible is already true
                    // here, so Menu stays visible for every control type.
                    if (btn == MobileHeaderButtonEnum.Menu)
                    {
                        if (currentType != ViewControlType.Grid)
                        {
                            visible = true;
                        }
                    }
                    // Runs after the HasGeo check, so Geo shows only for views that have geo data
                    // and only while a different control is selected.
                    if (currentType == ViewControlType.Geo
                        && btn == MobileHeaderButtonEnum.Geo)
                    {
                        visible = false;
                    }
                }
                else if (btn != MobileHeaderButtonEnum.UploadMenu)
                {
                    visible = false;
                }
            }
            return visible;
        }

        private void SetMessageBox(SmMessageBox msgBox)
        {
            if (msgBox != null)
            {
                this.StateProvider.SetMessageBoxHandler(msgBox);
            }
        }
        private void SetMassActionBox(SmMassActionBox massActionBox)
        {
            if (massActionBox != null)
            {
                this.StateProvider.SetMassActionHandler(massActionBox);
            }
        }

        /// <summary>
        /// Caches its result in _menuSpacing: the WebStyles/MenuSpacing value when set and
        /// non-empty, otherwise "inherit". Both results are non-empty, so the database is read at
        /// most once until the field is cleared.
        /// </summary>
        private string GetMenuSpacing()
        {
            if (string.IsNullOrEmpty(_menuSpacing))
            {
                var database = this.StateProvider.GetDatabaseParameter();
                if (database != null)
                {
                    var para = database.GetSetting("IXVONIXClient", "WebStyles", "MenuSpacing", true);
                    if (para != null && !string.IsNullOrEmpty(para.Value))
                    {
                        _menuSpacing = para.Value;
                    }
                    else
                    {
                        _menuSpacing = "inherit";
                    }
                }
                else
                {
                    _menuSpacing = "inherit";
                }
            }

            return _menuSpacing;
        }

        /// <summary>
        /// Returns "success" for the button whose control type is currently selected in the current
        /// SeltavanView. Every other button, and every button when no such view is current, gets
        /// "base".
        /// </summary>
        private string GetThemeColor(ViewControlType vct)
        {
            string color = "base";
            var cote = this.StateProvider.CurrentView as SeltavanView;
            if (cote != null)
            {
                if (cote.GetCurrentSelectedControl() == vct)
                {
                    color = "success";
                }
            }
            return color;
        }

        /// <summary>
        /// Maps StateProvider.ViewCount to a digit icon. Counts 1 to 9 get their own icon, 10 or
        /// more give Number9Plus, and 0 or a negative count give Number0.
        /// </summary>
        private ISvgIcon GetNumberIcon()
        {
            if (StateProvider.ViewCount == 1)
            {
                return SeltavanIcons.SvgIcons.Number1;
            }

            if (StateProvider.ViewCount == 2)
            {
                return SeltavanIcons.SvgIcons.Number2;
            }

            if (StateProvider.ViewCount == 3)
            {
                return SeltavanIcons.SvgIcons.Number3;
            }

            if (StateProvider.ViewCount == 4)
            {
                return SeltavanIcons.SvgIcons.Number4;
            }

            if (StateProvider.ViewCount == 5)
            {
                return SeltavanIcons.SvgIcons.Number5;
            }

            if (StateProvider.ViewCount == 6)
            {
                return SeltavanIcons.SvgIcons.Number6;
            }

            if (StateProvider.ViewCount == 7)
            {
                return SeltavanIcons.SvgIcons.Number7;
            }

            if (StateProvider.ViewCount == 8)
            {
                return SeltavanIcons.SvgIcons.Number8;
            }

            if (StateProvider.ViewCount == 9)
            {
                return SeltavanIcons.SvgIcons.Number9;
            }

            if (StateProvider.ViewCount >= 10)
            {
                return SeltavanIcons.SvgIcons.Number9Plus;
            }

            return SeltavanIcons.SvgIcons.Number0;
        }

        /// <summary>
        /// The add buttons run standard commands with this layout as sender and an empty script;
        /// AddObjectAsCopy differs only in the command name.
        /// </summary>
        private async Task AddObject()
        {
            ExecuteScriptArgs args = new ExecuteScriptArgs
            {
                Command = "std.AddObject",
                Script = string.Empty
            };
            await this.StateProvider.ExecuteCommandAsync(this, args);
        }

        private async Task AddObjectAsCopy()
        {
            ExecuteScriptArgs args = new ExecuteScriptArgs
            {
                Command = "std.AddObjectAsCopy",
                Script = string.Empty
            };
            await this.StateProvider.ExecuteCommandAsync(this, args);
        }

        /// <summary>
        /// A user with MandantLogin gets the std.MandantSelection command. Anyone else, including
        /// when no user is present, toggles the center menu instead.
        /// </summary>
        private async Task ShowMandantSelection()
        {
            User u = this.StateProvider.GetUser();
            if (u != null && u.MandantLogin == true)
            {
                ExecuteScriptArgs args = new ExecuteScriptArgs
                {
                    Command = "std.MandantSelection",
                    Script = string.Empty
                };
                await this.StateProvider.ExecuteCommandAsync(this, args);
            }
            else
            {
                await ToggleCenterMenu();
            }
        }

        /// <summary>
        /// True only on a mobile device with buttons available, a non-empty mobile center menu and
        /// a current SeltavanView that allows it. Any missing condition, including a null
        /// CenterMenuMobile, gives false.
        /// </summary>
        private bool CanOpenMobileDisplaySettings()
        {
            if (StateProvider.IsMobileDevice
                && StateProvider.IsButtonsAvailable
                && StateProvider.CenterMenuMobile is { Count: > 0 }
                && StateProvider.CurrentView is SeltavanView seltavanView)
            {
                return seltavanView.CanOpenMobileDisplaySettings;
            }

            return false;
        }

        /// <summary>
        /// Reuses the center menu click path with a new menu item that carries only the
        /// std.ViewGridProperty command name.
        /// </summary>
        private Task ShowMobileDisplaySettings()
        {
            return CenterMenuCommand_Clicked(new MenuObject
            {
                CommandName = "std.ViewGridProperty"
            });
        }
        /// <summary>
        /// Each of the following toolbar handlers switches the current view's control type through
        /// the state provider, one control type per handler.
        /// </summary>
        private async Task ShowGrid()
        {
            await this.StateProvider.ChangeViewControlTypeAsync(ViewControlType.Grid);
        }

        private async Task ShowProfileCard()
        {
            await this.StateProvider.ChangeViewControlTypeAsync(ViewControlType.ProfileCard);
        }

        private async Task ShowLinkList()
        {
            await this.StateProvider.ChangeViewControlTypeAsync(ViewControlType.LinkList);
        }

        private async Task ShowUp()
        {
            await this.StateProvider.ChangeViewControlTypeAsync(ViewControlType.Up);
        }

        private async Task ShowDown()
        {
            await this.StateProvider.ChangeViewControlTypeAsync(ViewControlType.Down);
        }

        private async Task ShowViewer()
        {
            await this.StateProvider.ChangeViewControlTypeAsync(ViewControlType.Viewer);
        }

        private async Task ShowGeo()
        {
            await this.StateProvider.ChangeViewControlTypeAsync(ViewControlType.Geo);
        }

        /// <summary>
        /// Returns an already completed task and does nothing else.
        /// </summary>
        private Task GetCurrentWebWorker()
        {
            return Task.CompletedTask;
        }

    }

}
