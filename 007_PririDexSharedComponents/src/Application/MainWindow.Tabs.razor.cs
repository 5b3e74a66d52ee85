/*
 * Hosts the main window's tab strip, where each tab carries a view that is rendered lazily after
 * the tab is selected. OnInitializedAsync registers the Seltavan callbacks and state-provider
 * events, and OnAfterRenderAsync subscribes further handlers on first render. Each later render
 * pass then shows the selected tab's pending view, consumes queued command requests and activates
 * views that were selected before they existed. Closing and docking are serialized by one
 * semaphore, which the close buttons also read to disable themselves while an operation runs. The
 * StateProvider's CurrentView and view count are kept in step with the tab list after every
 * change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using PririDex.Common.Constants;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Dialog;
using PririDex.Common.Enum;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Admin;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.ProfileCard.Model;
using System.Text.Json;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.LinkList;
using DialogResult = PririDex.Common.Dialog.DialogResult;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Application
{
    public partial class MainWindow : ComponentBase, IDisposable
    {
        /// <summary>
        /// Throws when used before OnInitializedAsync has created the service, for example from a
        /// caller that runs during construction.
        /// </summary>
        private SpeedtestExecutionService SpeedtestService => _speedtestService ?? throw new InvalidOperationException("The speed-test service is not initialized.");
        /// <summary>
        /// With no speed-test window reference the call completes at once and does nothing.
        /// </summary>
        private Task ShowSpeedtestWindowAsync() => _speedtestWindow?.ShowAndRunAsync() ?? Task.CompletedTask;

        /// <summary>
        /// Runs the test through the service without showing the speed-test window.
        /// </summary>
        public Task<SpeedtestResult> RunSpeedtestSilentlyAsync(CancellationToken cancellationToken = default)
        {
            return SpeedtestService.RunAsync(cancellationToken);
        }
        /// <summary>
        /// Öffnet die Papierkorb-Ansicht einer einzelnen Klasse in einem eigenen Tab.
        /// </summary>
        private async Task OpenTrashViewAsync(int classId)
        {
            // Without a class manager or a matching class the method returns silently and opens no
            // tab.
            ClassManager? classManager = StateProvider.GetClassManager();
            if (classManager == null)
            {
                return;
            }

            Class? cls = await classManager.GetClassAsync(classId);
            if (cls == null)
            {
                return;
            }

            // A blank display name falls back to the technical class name.
            string className = string.IsNullOrWhiteSpace(cls.DisplayName) ? cls.Name : cls.DisplayName;
            // Only the literal " - $" is collapsed to " -", so a class shown as "Kunden - $" gives
            // the title "Papierkorb Kunden -".
            string viewTitle = $"Papierkorb {className}".Replace(" - $", " -", StringComparison.Ordinal);
            // The builder produces both the query XML and the view settings that are passed on to
            // the new window below.
            TrashViewQueryDefinition definition = new TrashViewQueryBuilder(classManager).Build(cls);

            // ShowRecycled makes the view list recycled objects rather than the normal ones.
            ViewSettingsObject viewSettingsObject = new()
            {
                ShowRecycled = true
            };
            var viewSettings = definition.ViewSettings;

            // Passing true and the class id marks the window as the trash view of this one class.
            await OpenViewWindowAsync(
                viewTitle,
                null,
                definition.QueryXml,
                1,
                null,
                null,
                string.Empty,
                viewSettings,
                viewSettingsObject,
                true,
                classId);
        }


        // ---------------------------------------------------------------
        // Integrierter KI-Chat
        // ---------------------------------------------------------------

        private Task OnEmbeddedChatRequestedAsync()
        {
            // Runs on the renderer's dispatcher because the event may be raised from outside the
            // component's context.
            return InvokeAsync(async () =>
            {
                if (_aiChatWindow != null)
                {
                    await _aiChatWindow.ShowChatAsync();
                }
            });
        }

        /// <summary>
        /// Öffnet den KI-Chat über den IAiChatWindowService, falls vorhanden;
        /// sonst das eingebettete Chat-Fenster.
        /// </summary>
        private Task OnChatRequestedByHotkeyAsync()
        {
            // Uses the dispatcher as well, so the service call and the fallback window both run in
            // the component's context.
            return InvokeAsync(async () =>
            {
                // A registered chat service takes precedence, and the embedded window is used only
                // when none is registered.
                IAiChatWindowService? aiService = Services.GetService(typeof(IAiChatWindowService)) as IAiChatWindowService;
                if (aiService != null)
                {
                    // The service gets the session token id and the HTTP client's base address, or
                    // an empty string when no base address is set.
                    aiService.OpenChatWindow(StateProvider.GetTokenId(), StateProvider.GetHttpClient().BaseAddress?.AbsoluteUri ?? string.Empty);
                }
                else if (_aiChatWindow != null)
                {
                    await _aiChatWindow.ShowChatAsync();
                }
            });
        }

        private int TabCount { get; set; } = int.MaxValue;
        private TelerikTabStrip TabRef { get; set; }

        /// <summary>
        /// The default height subtracts both header variables from the viewport height, and
        /// BodyStyle may override the main header variable.
        /// </summary>
        [Parameter] public string Style { get; set; } =
            "height: calc(100vh - var(--sm-main-header) - var(--defaultheader));";

        /// <summary>
        /// Order in this list is the display order, and index positions here are what
        /// ActiveTabIndex refers to.
        /// </summary>
        private List<MyTabModel> Tabs { get; set; } = new();

        /// <summary>
        /// Index des aktiv angezeigten Tabs. Der Setter meldet den neuen Index
        /// an <see cref="TelerikTabStrip_ActiveTabChanged"/>.
        /// </summary>
        private int ActiveTabIndex
        {
            // Reads the backing field only, and the getter has no side effects.
            get => _activeTabIndex;
            set
            {
                _activeTabIndex = value;
                // Every assignment notifies the change handler, even when the value is unchanged.
                TelerikTabStrip_ActiveTabChanged(_activeTabIndex);
            }
        }

        /// <summary>
        /// The prefix makes the id differ from the model id, and both ActiveTabId and the overflow
        /// renderer rely on this same format.
        /// </summary>
        private static string GetTabStripId(MyTabModel tab) => $"TabStrip-{tab.Id}";

        /// <summary>
        /// Id des aktiv angezeigten TabStrip-Tabs, abgebildet auf
        /// <see cref="ActiveTabIndex"/>.
        /// </summary>
        private string ActiveTabId
        {
            // Maps the current index into the list of strip ids built from the tabs in their
            // current order.
            get => TabStripTabIds.IdAt(Tabs.Select(GetTabStripId), ActiveTabIndex);
            set
            {
                int index = TabStripTabIds.IndexOf(Tabs.Select(GetTabStripId), value);
                // An id that matches no tab leaves the active index unchanged.
                if (index >= 0)
                {
                    ActiveTabIndex = index;
                }
            }
        }

        private async Task RequestClose(MyTabModel a)
        {
            // Only tabs whose title starts with "Einzel" close on this request, and all others
            // ignore it.
            if (a.Title.StartsWith("Einzel"))
                await CloseViewButton(a.Id, null);
        }

        private static string GetDockButtonClass(MyTabModel? t)
        {
            // The dock button is shown only when the view reports the "show-docking" class, which
            // is the same condition that hides the close button below, so at most one of the two
            // is visible.
            if (t != null && t.View != null && t.View.GetDockClass() == "show-docking") return "sm-mainwindow-dock-button";
            return "sm-mainwindow-dock-button-hidden";
        }

        private static string GetCloseButtonClass(MyTabModel? t)
        {
            // This condition mirrors GetDockButtonClass.
            if (t != null && t.View != null && t.View.GetDockClass() == "show-docking") return "sm-mainwindow-button-hidden";
            return "sm-mainwindow-button";
        }

        // --------------------------------------------------------------- Header-Icon (Kopfleiste)

        /// <summary>
        /// Host der Kopfleiste, falls einer registriert ist; sonst <c>null</c>.
        /// </summary>
        private IWindowChromeHost? ChromeHost => Services.GetService(typeof(IWindowChromeHost)) as IWindowChromeHost;

        /// <summary>True, wenn ein Host der Kopfleiste registriert ist.</summary>
        private bool HasKopfleiste => ChromeHost != null;

        /// <summary>
        /// Setzt die Höhe des Header-Slots auf 0, wenn die Kopfleiste aktiv ist,
        /// und nimmt <c>@Style</c> als Ausgangspunkt.
        /// </summary>
        private string BodyStyle => HasKopfleiste
            ? "--sm-main-header: 0px; " + Style
            : Style;

        /// <summary>
        /// Rendert die Tabs mit Schließ- und Dock-Knöpfen im HeaderTemplate.
        /// </summary>
        private RenderFragment TabStripItems => __builder2 =>
        {
            // Loops over the current tab list on each render, so tabs added or removed since the
            // last pass show up at once.
            for (int tabIndex = 0; tabIndex < Tabs.Count; tabIndex++)
            {
                // The index, title and id are copied into locals per iteration so that the click
                // lambdas below bind to this tab and not to the final loop value.
                int i2 = tabIndex;
                string? title = Tabs[i2].Title;
                string tabId = Tabs[i2].Id;

                if (i2 < Tabs.Count)
                {
                    // The numeric arguments are fixed sequence numbers that Blazor uses to diff
                    // renders, so they must stay constant for each call site.
                    __builder2.OpenComponent<TabStripTab>(167);
                    __builder2.AddComponentParameter(168, "Id", GetTabStripId(Tabs[i2]));
                    __builder2.AddComponentParameter(169, "Title", i2 < Tabs.Count ? Tabs[i2].Title : string.Empty);
                    // Trash views get an extra CSS class so they can be styled apart from normal
                    // tabs.
                    __builder2.AddComponentParameter(170, "Class", i2 < Tabs.Count && Tabs[i2].IsTrashView ? "sm-trash-tab" : string.Empty);
                    __builder2.AddComponentParameter(171, "Disabled", i2 < Tabs.Count && Tabs[i2].Disabled);
                    __builder2.AddComponentParameter(172, "Visible", i2 < Tabs.Count && Tabs[i2].Visible);
                    // The header template replaces the plain title so the loader and the close and
                    // dock buttons can sit next to the text.
                    __builder2.AddAttribute(173, "HeaderTemplate", (RenderFragment)(__builder3 =>
                    {
                        __builder3.AddContent(174, i2 < Tabs.Count ? Tabs[i2].Title : string.Empty);
                        // The spinner appears only while a script runs on the tab, and its tooltip
                        // lists the running script names.
                        if (i2 < Tabs.Count && Tabs[i2].ScriptActivity.IsRunning)
                        {
                            __builder3.OpenElement(175, "span");
                            __builder3.AddAttribute(176, "class", "sm-mainwindow-script-loader");
                            __builder3.AddAttribute(177, "title", Tabs[i2].ScriptActivity.RunningScriptNames);
                            __builder3.OpenComponent<TelerikLoader>(178);
                            __builder3.AddComponentParameter(179, "Size", "sm");
                            __builder3.AddComponentParameter(180, "Type", LoaderType.InfiniteSpinner);
                            __builder3.CloseComponent();
                            __builder3.CloseElement();
                        }
                        __builder3.OpenComponent<TelerikButton>(181);
                        __builder3.AddComponentParameter(182, "Class", i2 < Tabs.Count ? GetCloseButtonClass(Tabs[i2]) : GetCloseButtonClass(null));
                        __builder3.AddComponentParameter(183, "Icon", Telerik.SvgIcons.SvgIcon.X);
                        // The close button is disabled while the semaphore is held, which is
                        // during a close or dock operation on any tab.
                        __builder3.AddComponentParameter(184, "Enabled", _tabsLock.CurrentCount > 0);
                        __builder3.AddComponentParameter(185, "FillMode", "flat");
                        // The id and title are captured when rendering. The close action finds
                        // its tab by id, the dock action by title; with duplicate titles, the
                        // first matching tab is docked.
                        __builder3.AddComponentParameter(186, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, args => CloseViewButton(tabId, args)));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(187, "\r\n                        ");
                        __builder3.OpenComponent<TelerikButton>(188);
                        __builder3.AddComponentParameter(189, "Class", i2 < Tabs.Count ? GetDockButtonClass(Tabs[i2]) : GetDockButtonClass(null));
                        __builder3.AddComponentParameter(190, "Icon", Telerik.SvgIcons.SvgIcon.SetColumnPosition);
                        __builder3.AddComponentParameter(191, "FillMode", "flat");
                        __builder3.AddComponentParameter(192, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, args => ShowDockButton(title, args)));
                        __builder3.CloseComponent();
                    }));
                    // Keying on the tab id lets Blazor keep each tab component tied to its model
                    // when tabs before it are removed.
                    __builder2.SetKey($"TabStrip-" + tabId);
                    __builder2.CloseComponent();
                }
            }
        };

        /// <summary>
        /// Zeigt im Overflow-Menü eines TabStrip-Tabs auch das Trash-Icon
        /// für Einzel-Trash-Ansichten.
        /// </summary>
        private RenderFragment RenderOverflowTabItem(TabStripTab tab)
        {
            // Computed once when the fragment is created, by matching the strip id format from
            // GetTabStripId.
            bool isTrash = Tabs.Any(t => t.IsTrashView && GetTabStripId(t) == tab.Id);

            // The trash icon is rendered in front of the title only for trash views, and other
            // items show the title alone.
            return __builder2 =>
            {
                __builder2.OpenElement(193, "span");
                __builder2.AddAttribute(194, "class", "sm-mainwindow-menu-item");
                if (isTrash)
                {
                    __builder2.OpenComponent<TelerikSvgIcon>(195);
                    __builder2.AddComponentParameter(196, "Icon", Telerik.SvgIcons.SvgIcon.Trash);
                    __builder2.CloseComponent();
                }

                __builder2.AddContent(197, tab.Title);
                __builder2.CloseElement();
            };
        }

        /// <summary>
        /// The count starts at one, so only one close or dock operation can run at a time.
        /// </summary>
        private readonly SemaphoreSlim _tabsLock = new(1, 1);

        // ---------------------------------------------------------------
        // Konstruktor / Initialize
        // ---------------------------------------------------------------

        public MainWindow()
        {
            // The callbacks are kept in fields and registered with the Seltavan client in
            // OnInitializedAsync.
            this._executeCommandCallback = this.ExecuteCommand;
            this._databaseParameterChangedCallback = this.DatabaseParameterChanged;
        }

        protected override async Task OnInitializedAsync()
        {
            // Created here so that SpeedtestService works from this point on.
            this._speedtestService = new SpeedtestExecutionService(this.StateProvider);
            // ConfigureAwait(true) keeps the continuation on the component's context for the event
            // subscriptions that follow.
            await this.SeltavanClient.RegisterCallBackMethod("ExecuteCommand", this._executeCommandCallback).ConfigureAwait(true);
            await this.SeltavanClient.RegisterCallBackMethod("DatabaseParameterChanged", this._databaseParameterChangedCallback).ConfigureAwait(true);

            // KI-Chat: Handler für das eingebettete Chat-Fenster und den Hotkey registrieren.
            AiChatWindowContext.EmbeddedChatRequested += OnEmbeddedChatRequestedAsync;
            // Both chat handlers dispatch through InvokeAsync themselves, so the event may be
            // raised from any thread.
            AiChatWindowContext.ChatRequestedByHotkey += OnChatRequestedByHotkeyAsync;

            // The view-count event also carries negative signal codes, which the handler below
            // interprets.
            this.StateProvider.OnViewCountChange += this.StateProviderOnOnViewCountChange;
            this.AttachGridPrintInvalidation();

            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Codes other than -2 and -3 are ignored here, including the real tab counts sent by
        /// ChangeViewCountAsync.
        /// </summary>
        private async Task StateProviderOnOnViewCountChange(object? sender, int e)
        {
            // Negative values are used as commands, not as counts.
            switch (e)
            {
                // ---- Kopfleiste aktualisieren (Senders "HEADERICON") ----
                case -2:
                    // A -2 rerenders only when the sender's string form is exactly "HEADERICON",
                    // and -2 signals from other senders are dropped.
                    string? iconSendersName = sender != null ? sender.ToString() : null;
                    if (iconSendersName == "HEADERICON")
                    {
                        await InvokeAsync(StateHasChanged);
                    }
                    break;
                // ---- Header-Statustext (Kopfleiste / Statusleiste) ----
                case -3:
                    // The popover is preferred, and the status bar gets the header text only when
                    // no popover exists. With neither present nothing happens.
                    if (this._infoPopover != null || this._statusBar != null)
                    {
                        if (this._infoPopover != null)
                        {
                            await this._infoPopover.ShowForAsync(5000);
                        }
                        else if (this._statusBar != null)
                        {
                            StatusBar statusBar = this._statusBar;
                            string headerText = await this.GetHeaderTextAsync();
                            await statusBar.ShowTextForAsync(5000, headerText);
                        }

                        await this.InvokeAsync(this.StateHasChanged);
                    }

                    break;
            }
        }

        // ---------------------------------------------------------------
        // AfterRender: Callbacks, View-Rendering, Mandant-Refresh
        // ---------------------------------------------------------------

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // When the flag is set, every render pass throws before any other work is done.
            if (this._throwException)
            {
                throw new Exception("Fehler wurde mit Absicht erzeugt.");
            }

            // These handlers are subscribed once, on the first render, after the tab strip exists.
            if (firstRender)
            {
                this.StateProvider.OnExecuteCommand += this.ExecuteCommandHandler;
                this.StateProvider.OnChangeViewControlType += this.ChangeViewControlTypeHandler;
                this.StateProvider.OpenViewRequest += this.StateProviderOnOpenViewRequest;

                // Replaces any handler assigned before, so only this window reacts to mandant
                // changes.
                MandantSelectionWindowsHandling.OnChange = _ =>
                {
                    MandantSelectionHasChanged(_);
                };
            }

            // Only the selected tab's view is rendered lazily here, and other tabs wait until they
            // are selected.
            MyTabModel? selTab = this.GetSelectedTab();
            // Link views are shown by class and parent class, and a missing manager or class ends
            // the whole render pass early, skipping the command and password steps below for this
            // pass.
            if (selTab != null && selTab.IsLinkView && !selTab.LinkViewRendered)
            {
                SeltavanView? view = selTab.View;
                if (selTab.LinkView != null && view != null)
                {
                    // The class manager lookup can return null, and the pass stops in that case.
                    ClassManager? manager = this.StateProvider.GetClassManager();
                    if (manager is null)
                    {
                        return;
                    }
                    Class? el1 = manager.GetClass(@selTab.LinkView.ClassId);
                    if (el1 is null)
                    {
                        return;
                    }
                    Class? el2 = manager.GetClass(@selTab.LinkView.ParentClassId);
                    if (el2 is null)
                    {
                        return;
                    }
                    if (view != null)
                    {
                        // The flag is set before awaiting ShowViewAsync so that a rerender during
                        // the await does not show the view a second time.
                        selTab.LinkViewRendered = true;
                        await view.ShowViewAsync(@selTab.LinkView.BaseViewName, string.Empty, el1, el2,
    @selTab.LinkView.ObjectId);
                        await this.InvokeAsync(this.StateHasChanged);
                        this.StateProvider.CurrentView = view;
                        await this.StateProvider.ChangeViewCountAsync(this, this.Tabs.Count);
                    }
                }
            }
            else if (selTab != null && !selTab.ViewRendered && !string.IsNullOrWhiteSpace(selTab.ViewQuery))
            {
                // Non-link views are shown only when a query is present, using the tab's name,
                // type, basic object and settings.
                SeltavanView? view = selTab.View;
                if (view != null)
                {
                    // Set before the await for the same reason as LinkViewRendered.
                    selTab.ViewRendered = true;
                    await view.ShowViewAsync(@selTab.ViewName, selTab.ViewQuery, null, null, null,
    CancellationToken.None, @selTab.ViewType, @selTab.BasicObject, selTab.ViewSettings,
        @selTab.ViewSettingsObject);
                    await this.InvokeAsync(this.StateHasChanged);
                    this.StateProvider.CurrentView = view;
                    await this.StateProvider.ChangeViewCountAsync(this, this.Tabs.Count);
                }
            }

            // A request stored by ExecuteCommand is consumed on the next render pass.
            if (this._commandRequest != null)
            {
                string? command = this._commandRequest.Command;
                List<RequestValue>? values = this._commandRequest.Values;
                // Cleared before executing, so a rerender triggered by the command does not run it
                // again.
                this._commandRequest = null;
                if (!string.IsNullOrWhiteSpace(command))
                {
                    ExecuteScriptArgs args = new()
                    {
                        Command = command,
                        Script = string.Empty,
                    };
                    // Without values, Vars is left unset instead of being an empty dictionary.
                    if (values != null && values.Count > 0)
                    {
                        args.Vars = new Dictionary<string, object>();

                        foreach (var requestValue in values)
                        {
                            // A duplicate key keeps its first value, and a null key or value
                            // becomes an empty string, so at most one entry has an empty key.
                            if (!args.Vars.ContainsKey(requestValue.Key ?? string.Empty))
                            {
                                args.Vars.Add(requestValue.Key ?? string.Empty, requestValue.Value ?? string.Empty);
                            }

                        }
                    }

                    await this.ExecuteCommandHandler(string.Empty, args);
                    await this.InvokeAsync(this.StateHasChanged);

                }
            }

            // The stored script stays pending until the active tab has a profile card that is not
            // in update mode, so it may wait over several renders.
            if (!string.IsNullOrEmpty(this._executeCommandAfterRender))
            {
                MyTabModel? activeTab = this.GetActiveTab();
                // The profile card and its object data model must both exist for the script to
                // run.
                if (activeTab != null && activeTab.View != null && activeTab.View.ProfileCard != null)
                {
                    ProfileCardModel? profile = activeTab.View?.ProfileCard?.ProfileCardModel;
                    if (profile != null
                    && !profile.IsInUpdateMode)
                    {
                        var basicObject = profile.ObjDataModel?.GetBasicObject();
                        if (basicObject != null && profile.ObjDataModel != null)
                        {
                            // The field is cleared before running so the script executes once, and
                            // the first 11 characters of the stored string are dropped to form the
                            // script.
                            string script = this._executeCommandAfterRender;
                            this._executeCommandAfterRender = null;
                            ExecuteScriptArgs args = new()
                            {
                                Sender = basicObject,
                                Script = script[11..],
                            };
                            // After the script runs, the tab titled "Einzelansicht Users" is
                            // closed.
                            await profile.ObjDataModel.ExecuteScript(args, profile.CallBackId);
                            await this.CloseView(@"Einzelansicht Users");
                        }

                    }
                }
            }

            // The password window is shown on every render pass while the reset flag stays set.
            if (this._updatePassword != null && this.StateProvider.PasswordNeedsReset)
            {
                await this._updatePassword.ShowWindow();
            }

            // Runs after the lazy view rendering above, so a view created during this pass can
            // become current.
            await ActivatePendingSelectedViewAsync();

            await base.OnAfterRenderAsync(firstRender).ConfigureAwait(false);
        }

        private void MandantSelectionHasChanged(bool showWindow)
        {
            // The settings window opens only when the change asks for it, but the component
            // rerenders either way.
            if (this._mandantDialog != null && showWindow)
            {
                this._mandantDialog.ShowSettings();

            }

            this.StateHasChanged();

        }

        /// <summary>
        /// Runs as the Seltavan "ExecuteCommand" callback and only stores the request, and
        /// OnAfterRenderAsync executes it later.
        /// </summary>
        private async Task<string> ExecuteCommand(string sender, string commandRequestContent)
        {
            this._commandRequest = null;
            // Deserialization runs on the thread pool, and invalid JSON makes JsonSerializer
            // throw, which propagates out of this callback.
            string result = await Task.Run(() =>
            {
                string messageBoxId = Guid.NewGuid().ToString();

                var serializerOptions = new System.Text.Json.JsonSerializerOptions()
                {
                    WriteIndented = true,
                    Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() },
                };

                #pragma warning disable IL2026
                // The Seltavan type converter is added so values in the request are read with
                // their intended types.
                this._commandRequest = JsonSerializer.Deserialize<ExecuteCommandRequest>(commandRequestContent, serializerOptions);
                #pragma warning restore IL2026
                // A JSON literal null gives a null request, and the empty id returned then signals
                // that nothing was queued.
                if (this._commandRequest == null)
                {
                    messageBoxId = string.Empty;
                }

                return messageBoxId;
            });

            // A render is requested only when a request was queued, so that OnAfterRenderAsync
            // picks it up.
            if (!string.IsNullOrWhiteSpace(result))
            {
                await InvokeAsync(StateHasChanged);
            }

            return result;
        }

        /// <summary>
        /// The reload is triggered by the Seltavan "DatabaseParameterChanged" callback, and the
        /// sender and data arguments are not read.
        /// </summary>
        private async Task<string> DatabaseParameterChanged(string sender, string data)
            {
                try
                {
                    await this.StateProvider.ReloadDatabaseParameterAsync();
                }
                catch (Exception ex)
                {
                    // Reload failures are only logged at debug level and never reach the caller.
                    Log4NetLogger.Debug(typeof(MainWindow), "DatabaseParameterChanged reload failed", ex, 0);
                }

                // The callback answers with an empty string whether or not the reload succeeded.
                return string.Empty;
            }

            // ---------------------------------------------------------------
            // Tab-Operationen
            // ---------------------------------------------------------------

            public async Task CloseView(string viewName)
            {
                // Only the first tab whose title matches exactly is closed.
                for (int i = 0; i < this.Tabs.Count; i++)
                {
                    if (this.Tabs[i].Title == viewName)
                    {
                        // Grid state is saved before removal while the view is still reachable.
                        if (this.Tabs[i].View != null && this.Tabs[i].View!.Grid != null)
                        {
                            await this.Tabs[i].View?.Grid!.SaveGridStateAsync();
                        }

                        this.Tabs.RemoveAt(i);
                        // Stepping back selects the previous tab: closing B in [A, B, C] selects
                        // A, and closing A at index 0 gives -1, which is clamped to 0 and selects
                        // B.
                        i--;
                        if (Tabs.Count > 0)
                        {
                            // After the step back, the index can only be -1 or still in range, so
                            // the upper check never changes it here.
                            if (i < 0)
                            {
                                i = 0;
                            }

                            if (i >= Tabs.Count)
                            {
                                i = 0;
                            }
                            SetSelectedTab(Tabs[i]);
                            ActiveTabIndex = i;
                        }
                        break;
                    }
                }

                // The view count is published even when no tab matched.
                await this.StateProvider.ChangeViewCountAsync(this, this.Tabs.Count);
                await this.InvokeAsync(this.StateHasChanged);
            }

            /// <summary>
            /// Looks up the tab by id first and falls back to the first tab with an equal title, so
            /// both the tab buttons (id) and callers holding a title can use it.
            /// </summary>
            public async Task CloseViewButton(string tabIdOrTitle, MouseEventArgs? args = null)
            {
                // Held for the whole close, including the dispose steps, so a second close or dock
                // waits for this one to finish.
                await this._tabsLock.WaitAsync();
                try
                {
                    int index = this.Tabs.FindIndex(t => t.Id == tabIdOrTitle);
                    for (int i = 0; index < 0 && i < this.Tabs.Count; i++)
                    {
                        if (this.Tabs[i].Title == tabIdOrTitle)
                        {
                            index = i;
                            break;
                        }
                    }

                    if (index >= 0)
                    {
                        MyTabModel tabToClose = this.Tabs[index];
                        // The previous neighbour is shown afterwards: closing index 2 of three
                        // tabs shows index 1, closing index 0 shows the new index 0, and closing
                        // the last remaining tab shows nothing.
                        int showIndexAfterRemoval = -1;
                        if (this.Tabs.Count > 1)
                        {
                            showIndexAfterRemoval = index > 0 ? index - 1 : 0;
                        }

                        if (tabToClose.View != null)
                        {
                            // Any failure while checking update mode or saving state is swallowed,
                            // and the close then continues.
                            try
                            {
                                // A view in update mode is not closed here. The user is asked
                                // instead, and AskForSave's callback calls this method again once
                                // the object is saved.
                                if (tabToClose.View.IsInUpdateMode())
                                {
                                    await this.AskForSave(tabToClose, tabIdOrTitle);
                                    return;
                                }

                                await tabToClose.View.SaveStateAsync();
                            }
                            catch
                            {
                            }
                        }

                        // A grid print belonging to the selected tab is cancelled before its tab
                        // disappears.
                        if (tabToClose.Selected)
                        {
                            this.CancelGridPrint();
                        }

                        this.Tabs.RemoveAt(index);

                        // The view is detached from the tab and its disposal started, but the
                        // final dispose waits until after the rerender below.
                        SeltavanView? viewToDispose = null;
                        if (tabToClose.View != null)
                        {
                            viewToDispose = tabToClose.View;
                            tabToClose.View = null;
                            await viewToDispose.StartDisposeAsync();
                        }

                        // Rerendering and yielding let the strip drop the removed tab before the
                        // view is disposed.
                        await this.InvokeAsync(this.StateHasChanged);
                        await Task.Yield();
                        await Task.Delay(1);

                        if (viewToDispose != null)
                        {
                            // CurrentView is cleared only if it still points at this view, and a
                            // newer current view is left alone.
                            if (ReferenceEquals(this.StateProvider.CurrentView, viewToDispose))
                            {
                                this.StateProvider.CurrentView = null;
                            }

                            await viewToDispose.DisposeAsync();
                        }

                        // The bounds check guards against the list having changed during the
                        // awaits above.
                        if (showIndexAfterRemoval >= 0 && showIndexAfterRemoval < this.Tabs.Count)
                        {
                            var tab = this.Tabs[showIndexAfterRemoval];
                            this.SetSelectedTab(tab);
                            this.ActiveTabIndex = showIndexAfterRemoval;
                        }

                        await this.StateProvider.ChangeViewCountAsync(this, this.Tabs.Count);
                        await this.InvokeAsync(this.StateHasChanged);
                    }
                }
                finally
                {
                    // The release happens in finally, so an exception does not leave the close and
                    // dock buttons disabled.
                    this._tabsLock.Release();
                    await this.InvokeAsync(this.StateHasChanged);

                }
            }

            /// <summary>
            /// The dialog is shown only when the message box handler is an SmMessageBox, and
            /// otherwise the tab simply stays open.
            /// </summary>
            private async Task AskForSave(MyTabModel tab, string tabIdOrTitle)
            {
                if (this.StateProvider.GetMessageBoxHandler() is SmMessageBox sm)
                {
                    // Message 56 is shown with Yes and No buttons, and the answer is passed to the
                    // overload below.
                    await sm.ShowMessageBoxAsync(56, MessageType.YesNo, MessageBoxButtons.YesNo,
                        null,
                        async dialogResult =>
                        {
                            await this.AskForSave(dialogResult, tab, tabIdOrTitle);
                        });
                }
            }

            /// <summary>
            /// Yes saves the object and No calls SaveObjectAsync with true, and any other result
            /// leaves the tab open.
            /// </summary>
            private async Task AskForSave(DialogResult result, MyTabModel tab, string tabIdOrTitle)
            {
                if ((result == DialogResult.Yes || result == DialogResult.No) && tab.View != null)
                {
                    // The tab is closed only when the save call returns true, and false leaves it
                    // open with its changes.
                    switch (await tab.View.SaveObjectAsync(result == DialogResult.No))
                    {
                        case true:
                            await this.CloseViewButton(tabIdOrTitle, null);
                            break;
                    }
                }
            }

            /// <summary>
            /// Finds the tab by title, so with duplicate titles the first one gets the docking
            /// modes.
            /// </summary>
            public async Task ShowDockButton(string title, MouseEventArgs args)
            {
                // Shares the close lock so that docking and closing never overlap.
                await this._tabsLock.WaitAsync();
                try
                {
                    int index = -1;
                    for (int i = 0; i < this.Tabs.Count; i++)
                    {
                        if (this.Tabs[i].Title == title)
                        {
                            index = i;
                            break;
                        }
                    }

                    if (index >= 0)
                    {
                        MyTabModel tabToClose = this.Tabs[index];
                        if (tabToClose.View != null)
                        {
                            try
                            {
                                // Errors while showing the docking modes are ignored, and the view
                                // count and render still follow.
                                await tabToClose.View.ShowDockingModesAsync();
                            }
                            catch { }
                        }

                        await this.StateProvider.ChangeViewCountAsync(this, this.Tabs.Count);
                        await this.InvokeAsync(this.StateHasChanged);
                    }
                }
                finally
                {
                    this._tabsLock.Release();
                    await this.InvokeAsync(this.StateHasChanged);
                }
            }

            /// <summary>
            /// Exactly one tab ends up selected, or none if the given tab is not in the list.
            /// </summary>
            private void SetSelectedTab(MyTabModel t)
            {
                // A grid print is cancelled only when a different tab was selected before.
                if (this.Tabs.Any(tab => tab.Selected && tab != t))
                {
                    this.CancelGridPrint();
                }

                foreach (var tab in this.Tabs)
                {
                    tab.Selected = tab == t;
                    if (tab.Selected)
                    {
                        this.StateProvider.CurrentView = tab.View;
                        // A selected tab whose view does not exist yet is remembered so
                        // ActivatePendingSelectedViewAsync can make that view current after it is
                        // created.
                        _pendingCurrentViewActivationTabId = tab.View == null ? tab.Id : null;
                    }
                }
            }

            /// <summary>
            /// Called after each render to finish a selection whose view was still null when the
            /// tab was selected.
            /// </summary>
            private async Task ActivatePendingSelectedViewAsync()
            {
                if (string.IsNullOrEmpty(_pendingCurrentViewActivationTabId))
                {
                    return;
                }

                MyTabModel? selectedTab = this.GetSelectedTab();
                // The pending id is dropped if the selection has moved to another tab in the
                // meantime.
                if (selectedTab?.Id != _pendingCurrentViewActivationTabId)
                {
                    _pendingCurrentViewActivationTabId = null;
                    return;
                }

                // The pending id is kept while the view is still null, so the check repeats on the
                // next render.
                if (selectedTab.View == null)
                {
                    return;
                }

                // The pending id is cleared before the CurrentView check, so activation is tried
                // at most once after the view exists.
                _pendingCurrentViewActivationTabId = null;
                // A current view set elsewhere, for example by the lazy rendering in
                // OnAfterRenderAsync, is not replaced.
                if (this.StateProvider.CurrentView != null)
                {
                    return;
                }

                this.StateProvider.CurrentView = selectedTab.View;
                // -6 is sent as a signal code, not as a count, to announce the new current view.
                await this.StateProvider.ChangeViewCountAsync(this, -6);
            }

            /// <summary>
            /// Returns the first selected tab, which SetSelectedTab keeps to at most one.
            /// </summary>
            private MyTabModel? GetSelectedTab()
            {
                foreach (var tab in this.Tabs)
                {
                    if (tab.Selected)
                    {
                        return tab;
                    }
                }

                return null;
            }

            /// <summary>
            /// Returns true only when no link page is given, the resolved name does not start with
            /// "Einzelansicht" and some tab has exactly that view name. Single views and link pages
            /// therefore always get false.
            /// </summary>
            private async Task<bool> HasViewAsync(string viewName, LinkListTabPages? lnkPage = null, string? viewQuery = null, int? viewType = default, string? basicObjectKey = null, FullTextSearchRequest? fullTextSearch = null, string path = "")
            {
                {
                    bool result = false;
                    // For link pages the view name is replaced by the name derived from the page's
                    // class.
                    if (lnkPage != null)
                    {
                        var manager = this.StateProvider.GetClassManager();
                        if (manager is not null)
                        {
                            Class? el1 = manager.GetClass(lnkPage.ClassId);
                            viewName = SmGridHelper.GetViewName(viewName, el1);
                        }
                    }

                    // With a link page given and any link tab open, the answer is false at once.
                    for (int i = 0; i < this.Tabs.Count; i++)
                    {
                        if (this.Tabs[i].IsLinkView && lnkPage != null)
                        {
                            // link pages (masks as well as 1:m-lists) are not addressed by name
                            return false;
                        }
                    }

                    // A matching single view returns false, and a non-matching one also ends as
                    // false in the loop below, so single views never count as open.
                    if (viewName.StartsWith("Einzelansicht"))
                    {
                        for (int i = 0; i < this.Tabs.Count; i++)
                        {
                            if (this.Tabs[i].ViewName == viewName && lnkPage == null)
                            {
                                return false;
                            }
                        }
                    }

                    // The lnkPage check makes a link page unable to match here, so only plain
                    // named views are found.
                    for (int i = 0; i < this.Tabs.Count; i++)
                    {
                        if (this.Tabs[i].ViewName == viewName && lnkPage == null)
                        {
                            return true;
                        }
                    }

                    return result;

                }
            }
        }
}
