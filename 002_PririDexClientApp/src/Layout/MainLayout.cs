/*
 * Implements the client app's main layout behaviour. At initialisation it subscribes to state
 * provider, configuration and authentication events, and it reacts to them by re-rendering,
 * showing toasts, message boxes or a wait window, or opening the start view named by the
 * WEB/MobileStartView parameter. Network state changes pass through a cancellable delay, so a
 * newer change cancels one still waiting. When the server is unreachable, the layout either counts
 * down to logout or, in offline mode, later uploads measurements kept in local storage. Objects
 * created offline are posted to the server before cached views load. The main menu either
 * collapses and runs the command directly or follows intents from a JavaScript controller, applied
 * on the renderer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using DialogResult = PririDex.Common.Dialog.DialogResult;
using PririDex.Common.Models;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Delegates;
using PririDex.Common.Objects.Menu;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Menu;
using PririDex.SharedComponents.ProfileCard;
using System.Text;
using System.Text.Json;
using PririDex.Common.BaCop;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.SharedComponents.Controls.ViewWait;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.ProfileCard.Model;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using PririDex.SharedComponents.DisplaySettings;
using MenuItem = PririDex.SharedComponents.Menu.MenuItem;

namespace PririDex.ClientApp.Layout
{
    public partial class MainLayout : LayoutComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Called from JavaScript when the pointer enters or leaves the menu. It returns without
        /// change on mobile devices, when auto-expand is off, or when the requested state already
        /// matches _menuTextIsShown, so repeated hover events do not toggle the drawer back and
        /// forth.
        /// </summary>
        [JSInvokable]
        public async Task SetMenuHoverExpand(bool expand)
        {
            // Change in case menu always expands on touch
            if (StateProvider.IsMobileDevice || !_menuAutoExpand || expand == _menuTextIsShown)
                return;

            // InvokeAsync runs the toggle on the renderer's context, because JS interop calls can
            // arrive outside it.
            await InvokeAsync(ToggleDrawer);
        }

        /// <summary>
        /// Runs two stages in order: it first uploads objects that were created offline and queued
        /// in local storage, then loads cached views or, if there are none, turns offline mode off.
        /// </summary>
        private async Task LoadStoredViews()
        {
            ISyncLocalStorageService lcService = StateProvider.GetLocalStorage();
            BasicObjectManager bo = StateProvider.GetObjectManager();

            // Load new BasicObjects first:
            var newObjectsList = await lcService.GetItemAsync<string>("NewBasicObject");

            // "NewBasicObject" holds the queued keys joined by '|', and each object is stored
            // under "NewBasicObject" plus its key.
            if (bo != null && !string.IsNullOrEmpty(newObjectsList))
            {
                foreach (string key in newObjectsList.Split("|"))
                {
                    // Each key is handled inside its own try block, so an exception on one entry
                    // leaves it in storage and moves on to the next.
                    try
                    {
                        if (!string.IsNullOrEmpty(key))
                        {
                            var basicObjectNew = await lcService.GetItemAsync<BasicObjectNew>("NewBasicObject" + key);

                            if (basicObjectNew != null && basicObjectNew.ClassId != null)
                            {
                                // The object is rebuilt from its class id and stored key so that
                                // its control values can be read back.
                                BasicObject basicObject =
                                    bo.CreateBasicObject((int)basicObjectNew.ClassId,
                                        basicObjectNew.ObjectKey ?? string.Empty);

                                if (basicObject != null)
                                {
                                    // Get value's from JS-Controls
                                    Dictionary<string, object> controlValues =
                                        await basicObject.GetObjectDataAsync();

                                    // Save new Object to Server
                                    var cm = StateProvider.GetClassManager();

                                    // Uploading happens only while online and with a class
                                    // manager; otherwise the entry stays queued for a later call.
                                    if (cm != null && StateProvider.IsOnline == true)
                                    {
                                        Class cl = await cm.GetClassAsync(basicObject.ClassId);

                                        // If the class cannot be resolved, the entry is skipped
                                        // and stays in storage.
                                        if (cl == null) continue;

                                        List<SeltavanObjectValue>
                                            lstValues = new List<SeltavanObjectValue>();

                                        // The key list always holds one entry for field CN_ID with
                                        // the fixed value "X", paired with the INSERT mode set
                                        // below.
                                        List<SeltavanObjectValue> lstKeys =
                                        [
                                            new()
                                            {
                                                Value = "X", ClassName = cl.Name, ClassId = cl.Id, FieldName = "CN_ID"
                                            }
                                        ];

                                        foreach (KeyValuePair<string, object> control in controlValues)
                                        {
                                             // Only control values whose key is a column of the
                                             // class are sent. Blank keys and unknown fields are
                                             // dropped.
                                             if (!string.IsNullOrWhiteSpace(control.Key) && cm.HasColumn(cl, control.Key))
                                             {
                                                 var pair = new SeltavanObjectValue();
                                                 pair.FieldName = control.Key;
                                                 pair.ClassId = cl.Id;
                                                 pair.ClassName = cl.Name;
                                                 pair.Value = control.Value;
                                                 lstValues.Add(pair);
                                             }
                                        }

                                        // ObjectOrigin is serialised to JSON, then UTF-8 encoded
                                        // and Base64 encoded, so it travels as one plain string in
                                        // Script. Without an origin, Script is null.
                                        var script = basicObjectNew.ObjectOrigin != null
                                            ? Convert.ToBase64String(Encoding.UTF8.GetBytes(
                                                JsonSerializer.Serialize(basicObjectNew.ObjectOrigin)))
                                            : null;

                                        // Save changes in DB:
                                        var hl = new HandleObject
                                        {
                                            ClassId = cl.Id, ClassName = cl.Name, Keys = lstKeys, Values = lstValues,
                                            Mode = "INSERT", Script = script
                                        };

                                        // Camel-case naming makes property names leave in the form
                                        // ClassId becomes classId.
                                        JsonSerializerOptions setting = new JsonSerializerOptions
                                        {
                                            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                                            WriteIndented = true
                                        };

                                        // The endpoint is the HTTP client's base address with
                                        // "HandleObject/" appended. If there is no base address,
                                        // the URL is just the relative path.
                                        string apiUrl = StateProvider.GetHttpClient().BaseAddress?.ToString() + "HandleObject/";
                                        hl.Token = StateProvider.GetTokenId();
                                        
                                        var content = new StringContent(
                                            JsonSerializer.Serialize(hl, setting),
                                            Encoding.UTF8, "application/json");
                                        
                                        // An entry the server does not accept stays in local
                                        // storage and is tried again on the next call.
                                        var response = await StateProvider.GetHttpClient().PostAsync(apiUrl, content);
                                        if (!response.IsSuccessStatusCode) continue;

                                        // Only after a successful post is the key removed from the
                                        // pipe-joined list and the list written back, and then the
                                        // object's own entry is deleted.
                                        newObjectsList = newObjectsList.Replace(key + "|", string.Empty);
                                        await lcService.SetItemAsync("NewBasicObject", newObjectsList);
                                        await lcService.RemoveItem("NewBasicObject" + key);
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            // With no cached views there is nothing to open offline, so offline mode is marked
            // unavailable.
            List<string> lstViewCache = await lcService.GetItemAsync<List<string>>("CachedViews");

            if (lstViewCache == null || lstViewCache.Count == 0)
            {
                OfflineModeHelper.OfflineModeAvailable = false;

                if (StateProvider.IsOnline == false)
                {
                    // When already offline, the network handler is called directly with
                    // DisableTimeOut set, so the server-unavailable message starts its countdown
                    // at 0 instead of 120.
                    await NetworkInfoOnOnlineStateChanged(this,
                        new NetworkInfoState { IsOnline = false, DisableTimeOut = true });
                }

                return;
            }

            await StateProvider.LoadStoredViews();
        }

        /// <summary>
        /// Mobile-only setup of the start view: a "KLASSE:&lt;name&gt;" parameter loads that
        /// class's profile card into _cockPitProfileCard, and "MENU" on a mobile device opens the
        /// drawer.
        /// </summary>
        private async Task CheckCockpit()
        {
            if (!_isMobile)
                return;
            
            // The parameter defaults to "(Leer)", which matches neither branch, so nothing happens
            // when it is unset.
            string strStart = SmGridHelper.GetParameterValue(StateProvider, "WEB", "MobileStartView", "(Leer)");

            if (strStart.Trim().ToUpper().StartsWith("KLASSE:"))
            {
                // The prefix check is case-insensitive, and the seven characters of "KLASSE:" are
                // cut from the trimmed text. For example, "  Klasse:Orders " becomes "Orders".
                strStart = strStart.Trim().Substring(7);
                ClassManager cm = StateProvider.GetClassManager();

                if (cm != null)
                {
                    Class cl = await cm.GetClassByClassNameAsync(strStart);

                    if (cl != null)
                    {
                        _cockPitProfileCard =
                            await PririDex.SharedComponents.ProfileCard.ProfileCard.GetProfileCard(ImageCacheService, StateProvider, cl.Id);
                    }
                }
            }
            else if (strStart.Trim().ToUpper() == "MENU" && StateProvider.IsMobileDevice)
            {
                await ToggleDrawer();
            }
        }

        /// <summary>
        /// Selects the first drawer item for a "KLASSE:" start parameter, using the same path as a
        /// user click through SelectedItemChanged.
        /// </summary>
        private async Task CallUpFirstDrawer()
        {
            string strStart = SmGridHelper.GetParameterValue(StateProvider, "WEB", "MobileStartView", "(Leer)");

            if (!string.IsNullOrEmpty(strStart) && strStart.Trim().ToUpper() != "(LEER)" &&
                strStart.Trim().ToUpper().StartsWith("KLASSE:"))
            {
                // If the query string carries Funktion or ObjektKey, that instance is opened
                // instead, so the first drawer item is not selected.
                var query = StateProvider.GetQueryData();

                // Start view only when instance parameters are missing; always follow interactive navigation path.
                if (!query.ContainsKey("Funktion") && !query.ContainsKey("ObjektKey"))
                {
                    var items = Data.ToList();

                    if (items.Count > 0)
                    {
                        await SelectedItemChanged(items[0]);
                    }
                }
            }
        }

        /// <summary>
        /// Decides what to show when no view is open: the first drawer item for a "KLASSE:"
        /// parameter, the drawer for "MENU" on a mobile device, and otherwise OpenStartView, which
        /// also covers the "(Leer)" default and an empty value.
        /// </summary>
        private async Task OpenStartViewOrFirstDrawer()
        {
            if (!ConfigurationHelper.CanOpenStartView)
                return;

            // While offline without offline mode, no view is opened, because views would need the
            // server.
            if (!OfflineModeHelper.OfflineModeAvailable && StateProvider.IsOnline == false)
                return;

            string strStart = SmGridHelper.GetParameterValue(StateProvider, "WEB", "MobileStartView", "(Leer)");

            if (!string.IsNullOrEmpty(strStart) && 
                strStart.Trim().ToUpper() != "(LEER)" && 
                strStart.Trim().ToUpper().StartsWith("KLASSE:"))
            {
                // Start view should follow interactive navigation path.
                var items = Data.ToList();
                // With an empty Data list nothing is selected and no fallback view is opened.
                if (items.Count > 0)
                {
                    await SelectedItemChanged(items[0]);
                }
            }
            else if (!string.IsNullOrEmpty(strStart) && 
                     strStart.Trim().ToUpper() == "MENU" && 
                     StateProvider.IsMobileDevice)
            {
                await ToggleDrawer();
            }
            else
            {
                await OpenStartView();
            }
        }

        /// <summary>
        /// Handles every online/offline transition. It updates StateProvider.IsOnline, then acts
        /// according to whether offline mode is available.
        /// </summary>
        private async Task NetworkInfoOnOnlineStateChanged(object sender, NetworkInfoState e)
        {
            // While _appSleepTime is set, offline events are ignored, so a suspended app does not
            // report a lost connection.
            if (e is { IsOnline: false } && _appSleepTime.HasValue)
                return;

            // Ignore network transitions after user logout.
            if (StateProvider.IsLoggedOut())
                return;

            // Time since the app last resumed. It chooses a longer wait just after resuming.
            TimeSpan? lastResumed = null;
            
            if (_appResumeTime.HasValue)
                lastResumed = (DateTime.Now - _appResumeTime);

            // Abbruch der alten Task, falls noch läuft
            if (_networkStateCts != null)
                await _networkStateCts.CancelAsync();

            // Each call gets a fresh token after cancelling the previous one. A change that
            // arrives while an earlier one waits in Task.Delay ends the earlier call through the
            // caught OperationCanceledException.
            _networkStateCts = new CancellationTokenSource();
            CancellationToken token = _networkStateCts.Token;

            try
            {
                // A null event counts as offline.
                StateProvider.IsOnline = e?.IsOnline ?? false;
                
                if (!OfflineModeHelper.OfflineModeAvailable)
                {
                    // The wait lasts 3 seconds if the app resumed less than 30 seconds ago, for
                    // example 12 seconds earlier, and 2 seconds otherwise, such as 45 seconds
                    // after resuming or with no resume recorded.
                    if (lastResumed.HasValue && lastResumed.Value.TotalSeconds < 30)
                        await Task.Delay(new TimeSpan(0, 0, 3), token);
                    else
                        await Task.Delay(new TimeSpan(0, 0, 2), token);

                    // Only one BaCop task exists at a time. It is created on the first offline
                    // event and stopped and cleared when the connection returns.
                    if (e is {IsOnline: false})
                    {
                        // BaCop-Warnung erzeugen
                        if (_networkTask == null)
                            _networkTask = BacopHelper.AddTask(StateProvider, SeltavanClient, "Web-Verbindung unterbrochen",
                                "f29ed711939c442a8e4754cbcde85a23");
                    }
                    else if (e is { IsOnline: true })
                    {
                        if (_networkTask != null)
                        {
                            _networkTask.Stop();
                            _networkTask = null;
                        }
                    }

                    // IsOnline is read again here rather than taken from the event. The countdown
                    // ends in LogoutAfterTimeOut when the message box calls that callback.
                    if (_dynamicMessageBox != null && StateProvider.IsOnline == false)
                    {
                        _dynamicMessageBox.StartCountDown(e is { DisableTimeOut: true } ? 0 : 120);
                        
                        await _dynamicMessageBox.ShowMessageBoxAsync("Der Server ist nicht verfügbar.",
                            MessageType.Warning, MessageBoxButtons.Ok,
                            null, LogoutAfterTimeOut);
                    }
                    else if (_dynamicMessageBox != null && StateProvider.IsOnline == true)
                    {
                        await _dynamicMessageBox.CloseWindow();
                    }
                }
                else if (OfflineModeHelper.OfflineModeAvailable)
                {
                    if (StateProvider.IsOnline == false)
                    {
                        // In offline mode the notice is shown at most once a minute: only if no
                        // offline time is recorded or the last one is at least one minute old. The
                        // time is then refreshed on every offline event.
                        if (!_appOfflineMode.HasValue ||
                            (DateTime.Now - _appOfflineMode.Value).TotalMinutes >= 1)
                        {
                            SmMessageBox mb = StateProvider.GetMessageBoxHandler() as SmMessageBox;

                            if (mb != null)
                                await mb.ShowMessageBoxAsync(
                                    "DER Server ist nicht verfügbar. Die App ist nun im Offline-Modus.",
                                    MessageType.Warning, MessageBoxButtons.Ok);
                        }

                        _appOfflineMode = DateTime.Now;
                    }
                    else if (StateProvider.IsOnline == true)
                    {
                        // On reconnect, an offline time older than one minute is reset to now, so
                        // a drop right after reconnecting does not show the notice again.
                        if (_appOfflineMode.HasValue &&
                            (DateTime.Now - _appOfflineMode.Value).TotalMinutes >= 1)
                            _appOfflineMode = DateTime.Now;
                        
                        // Try saving local Data:
                        int saved = await StoreData();

                        // The success notice appears only when at least one measurement was
                        // uploaded.
                        if (saved > 0)
                        {
                            SmMessageBox mb = StateProvider.GetMessageBoxHandler() as SmMessageBox;

                            if (mb != null)
                                await mb.ShowMessageBoxAsync(
                                    $"Es wurde(n) {saved} Offline-Daten erfolgreich gespeichert.",
                                    MessageType.Warning, MessageBoxButtons.Ok);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
        }
        
        /// <summary>
        /// Uploads offline measurements and returns how many were saved. "Messungen" lists keys,
        /// and each "Messungen" plus key holds a list of PegelMessungWindowMessage. Saved messages
        /// are removed; failed or throwing ones stay for the next attempt.
        /// </summary>
        private async Task<int> StoreData()
        {
            int result = 0;
            
            var storage = StateProvider.GetLocalStorage();
            var lstMessungen = await storage.GetItemAsync<List<string>>("Messungen");

            List<string> lstMessungenKeys = lstMessungen ?? new List<string>();

            // With no stored keys, the result is 0 and storage is not touched.
            if (lstMessungenKeys.Count == 0)
                return result;

            for (int i = 0; i < lstMessungenKeys.Count; i++)
            {
                string messungKey = lstMessungenKeys[i];
                
                var messungenList = await storage.GetItemAsync<List<PegelMessungWindowMessage>>("Messungen" + messungKey);
                List<PegelMessungWindowMessage> lstMsg = messungenList ?? new List<PegelMessungWindowMessage>();

                for (int x = 0; x < lstMsg.Count; x++)
                {
                    try
                    {
                        bool saveOk = await HandlePegelMeasurement(lstMsg[x]);

                        if (saveOk) 
                        {
                            result++;
                            // Removing the saved item shifts the rest down, so x is stepped back.
                            // For example, with [a, b, c] and a saved at x = 0, b moves to index 0
                            // and is handled on the next pass.
                            lstMsg.RemoveAt(x);
                            x--;
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }

                // A key whose list is now empty is dropped from the key list, with i stepped back
                // for the same reason, and its storage entry is removed. Otherwise the shortened
                // list is written back.
                if (lstMsg.Count == 0)
                {
                    lstMessungenKeys.RemoveAt(i);
                    i--;
                    await storage.SetItemAsync("Messungen" + messungKey, lstMsg);
                    await storage.RemoveItem("Messungen" + messungKey);
                }
                else
                {
                    await storage.SetItemAsync("Messungen" + messungKey, lstMsg);
                }
            }
                        
            // The key list is written back, or removed entirely once every key has been cleared.
            if (lstMessungenKeys.Count == 0)
            {
                await storage.SetItemAsync("Messungen", lstMessungenKeys);
                await storage.RemoveItem("Messungen");
            }
            else
            {
                await storage.SetItemAsync("Messungen", lstMessungenKeys);
            }

            return result;
        }

        /// <summary>
        /// Callback for the server-unavailable message box. The dialog result is ignored and the
        /// user is always logged out.
        /// </summary>
        private async Task LogoutAfterTimeOut(DialogResult args)
        {
            await StateProvider.LogoutAsync();
        }
        
        /// <summary>
        /// Builds the profile card model for a submenu against the "MenuItems" class. It returns
        /// null when there is no class manager or that class is not found.
        /// </summary>
        private async Task<ProfileCardModel> GetMenuProfileCardModel(PririDex.Common.Objects.ProfileCard.ProfileCard subMenu)
        {
            ProfileCardModel profileCard = null;
            ClassManager cm = StateProvider.GetClassManager();

            if (cm != null)
            {
                Class cl = await cm.GetClassByClassNameAsync("MenuItems");

                if (cl != null)
                {
                    profileCard = new ProfileCardModel(StateProvider, cm, subMenu, SeltavanClient, Bom, cl.Id);
                }
            }

            return profileCard;
        }        

        /// <summary>
        /// Hides or shows menu labels to match _menuTextIsShown. Hiding moves Text into HiddenText
        /// and blanks Text, and showing copies it back.
        /// </summary>
        private void UpdateMenuText()
        {
            foreach (MenuItem item in MenuItems)
            {
                if (_menuTextIsShown)
                {
                    if (!string.IsNullOrEmpty(item.HiddenText))
                    {
                        item.Text = item.HiddenText;
                    }
                }
                else
                {
                    // HiddenText is overwritten only by a non-empty Text, so hiding twice in a row
                    // keeps the stored label instead of replacing it with an empty one.
                    if (!string.IsNullOrEmpty(item.Text))
                    {
                        item.HiddenText = item.Text;
                    }
                    
                    item.Text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Handles the view count event. A value of 0 or more is the open view count, and the
        /// negative values -2, -4, -5 and -6 select the other actions below.
        /// </summary>
        private async Task StateProviderOnOnViewCountChange(object sender, int e)
        {
            if (StateProvider.IsMobileDevice)
            {
                if (e > -1)
                {
                    _currentViewCount = e;
                }
                
                // When the last view closes on a mobile device and no AddObjectWindow is open, the
                // start view or first drawer is shown again.
                if (e == 0 && AddObjectWindow.AddObjectWindowCount == 0)
                {
                    await OpenStartViewOrFirstDrawer();

                    await InvokeAsync(StateHasChanged);
                }
                else if (e == -2 && _currentViewCount == 0 && AddObjectWindow.AddObjectWindowCount == 0)
                {
                    // For -2 the start view is reopened only once start views were handled and the
                    // layout is initialised, so it does not compete with startup.
                    if (_startViewsHandled && _isInitialized)
                    {
                        await OpenStartViewOrFirstDrawer();
                    }
                    
                    await InvokeAsync(StateHasChanged);
                }
                else
                {
                    await InvokeAsync(StateHasChanged);
                }
            }
            else if (e == -2)
            {
                await InvokeAsync(StateHasChanged);
            }

            // For -4 the sender's text is shown in the wait window, and for -5 a pending show is
            // cancelled and only the text is updated.
            if (sender != null && _waitWindowView != null && e == -4)
            {
                _waitWindowView.ShowWindow(sender.ToString() ?? string.Empty);
                await InvokeAsync(StateHasChanged);
            }
            else if (sender != null && _waitWindowView != null && e == -5)
            {
                _waitWindowView.CancelShowWindow();
                _waitWindowView.SetText(sender.ToString() ?? string.Empty);
                await InvokeAsync(StateHasChanged);
            }
            else if (sender != null && e == -6)
            {
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Runs a main menu item. Without the Windows behaviour, the menu text and centre menu are
        /// collapsed before the item's command is started and the layout re-renders. With it,
        /// WindowsMainMenuCommand gets a close callback and the command executor.
        /// </summary>
        private async Task MainMenuitemClick(MenuItem itm)
        {
            if (!UseWindowsMainMenuBehavior)
            {
                _menuTextIsShown = false;
                _centerMenuIsShown = false;
                UpdateMenuText();

                if (itm.MenuObject != null)
                {
                    StateProvider.ExecuteCommandAsync(itm, new ExecuteScriptArgs
                    {
                        Command = itm.MenuObject.CommandName, Script = itm.MenuObject.Script
                    });
                }

                this.StateHasChanged();
                return;
            }

            await WindowsMainMenuCommand.ExecuteAsync(
                itm,
                RequestWindowsMainMenuCloseAsync,
                (item, args) => StateProvider.ExecuteCommandAsync(item, args));
        }

        /// <summary>
        /// Entry point for intents from JavaScript. After disposal it completes at once; otherwise
        /// it marshals the intent to the renderer.
        /// </summary>
        [JSInvokable]
        public Task ApplyWindowsMainMenuIntent(WindowsMainMenuIntent intent)
        {
            return _isDisposed
                ? Task.CompletedTask
                : InvokeAsync(() => ApplyWindowsMainMenuIntentOnRenderer(intent));
        }

        private void ApplyWindowsMainMenuIntentOnRenderer(WindowsMainMenuIntent intent)
        {
            // Disposal is checked again here because it can happen between scheduling and running
            // on the renderer.
            if (_isDisposed)
            {
                return;
            }

            if (!UseWindowsMainMenuBehavior)
            {
                return;
            }

            // When the state rejects the intent, nothing is changed or re-rendered.
            if (!_windowsMainMenuState.TryApply(intent))
            {
                return;
            }

            _menuTextIsShown = _windowsMainMenuState.IsOpen;
            // The centre menu is shown only when the menu is open and the layout is not Expanded.
            // Menu text follows the open state alone.
            _centerMenuIsShown = _windowsMainMenuState.IsOpen && !Expanded;
            UpdateMenuText();
            this.StateHasChanged();
        }

        /// <summary>
        /// Asks the JavaScript controller to close the menu. The controller's answer is applied
        /// like any other intent.
        /// </summary>
        private async Task RequestWindowsMainMenuCloseAsync()
        {
            await AttachWindowsMainMenuAsync();

            if (_windowsMainMenuController == null || _isDisposed)
            {
                return;
            }

            WindowsMainMenuIntent intent = await _windowsMainMenuController.InvokeAsync<WindowsMainMenuIntent>("requestClose");
            await ApplyWindowsMainMenuIntent(intent);
        }

        /// <summary>
        /// Handles commands raised through StateProvider. Commands containing "|SWITCHTAB"
        /// (case-sensitive) return at once, and the others first close any open outside-click
        /// element.
        /// </summary>
        private async Task ExecuteCommandHandler(object sender, ExecuteScriptArgs args)
        {
            // Avoid duplicate handling
            if (!string.IsNullOrEmpty(args.Command) && args.Command.IndexOf("|SWITCHTAB", StringComparison.Ordinal) > -1)
                return;

            await HandleOutsideClick();

            string strCommand = string.Empty;

            if (!string.IsNullOrWhiteSpace(args.Command))
            {
                strCommand = !args.Command.StartsWith("execcommand:")
                    ? args.Command.ToUpper()
                    : args.Command[AutoLogoffConfigRetryLimit..].ToUpper();
            }
        }

        /// <summary>
        /// Wires all event handlers before the first render and builds the placeholder menu.
        /// Handlers for later events must be attached before anything can raise them.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            ConfigurationHelper.ToggleMenuRequest += ConfigurationHelper_ToggleMenuRequest;
            ConfigurationHelper.ShowAiWindow += ConfigurationHelper_ShowAiWindow;
            // The feedback handler runs on the renderer through InvokeAsync and does nothing while
            // the dialog reference is not yet set.
            ConfigurationHelper.ShowFeedbackWindow += async (sender, args) =>
            {
                await InvokeAsync(async () =>
                {
                    if (_feedbackDialog != null)
                    {
                        await _feedbackDialog.ShowAsync(args);
                    }
                });
            };
            ConfigurationHelper.ShowLlmSetupWindow += ConfigurationHelper_ShowLlmSetupWindow;
            AuthenticationStateProvider.AuthenticationStateChanged += AuthenticationStateProvider_AuthenticationStateChanged;
            LoginTelemetry.StartViewStateChanged += LoginTelemetry_StartViewStateChanged;
            ConfigurationHelper.MenuItemClicked += CenterMenuCommand_Clicked;

            if (Logger != null)
            {
                Logger.SetLogLevel(LogLevel.Debug);
            }

            StateProvider.Notify += StateProviderOnNotify;
            StateProvider.OnExecuteCommand += ExecuteCommandHandler;
            StateProvider.OnViewCountChange += StateProviderOnOnViewCountChange;

            // A fixed "Date Picker" item with three child items is set as the initial menu.
            MenuItems = new List<MenuItem>
            {
                new MenuItem
                {
                    Text = "Date Picker",
                    Items = new List<MenuItem>
                    {
                        new MenuItem
                        {
                            Text = "Overview",
                        },
                        new MenuItem
                        {
                            Text = "Validation",
                        },
                        new MenuItem
                        {
                            Text = "Events",
                        }
                    }
                },
            };

            // A session restored at start raises no authentication change, so its menus load here
            // (a later sign-in loads them through the change handler).
            if ((await AuthenticationStateProvider.GetAuthenticationStateAsync()).User.Identity?.IsAuthenticated == true)
            {
                await LoadMenus(false);
            }

            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Raised outside the renderer. The re-render is started without awaiting it, disposal is
        /// checked again inside, and any exception is swallowed.
        /// </summary>
        private void LoginTelemetry_StartViewStateChanged()
        {
            if (_isDisposed)
            {
                return;
            }

            _ = InvokeAsync(() =>
            {
                try
                {
                    if (!_isDisposed)
                    {
                        StateHasChanged();
                    }
                }
                catch
                {
                    // ignored
                }
            });
        }

        /// <summary>
        /// Shows a non-empty notify message as a closable info toast with CloseAfter set to 3000.
        /// Null or empty messages and a missing notification component are ignored.
        /// </summary>
        private async Task StateProviderOnNotify(object sender, string e)
        {
            if (_notification != null && !string.IsNullOrEmpty(e))
            {
                _notification?.Show(
                    new NotificationModel
                    {
                        Text = e, ThemeColor = "info", Icon = SvgIcon.InfoCircle, CloseAfter = 3000,
                        Closable = true, ShowIcon = true,
                    });

                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Opens the settings dialog only when asked and the dialog exists, but always re-renders.
        /// </summary>
        private void OptionsHasChanged(bool showWindow)
        {
            if (_optionsDialog != null && showWindow)
            {
                _optionsDialog.ShowSettings();
            }

            StateHasChanged();
        }
    }
}
