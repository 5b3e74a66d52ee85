/*
 * Keeps the main window's open views as tab models and handles the actions users start on objects
 * in those views. Each tab is a MyTabModel, and its Selected and Visible flags decide whether its
 * style hides it. Tab strip clicks select an existing tab, while link-view and open-view requests
 * open new ones through OpenViewWindowAsync. Mass updates run in two stages: the list-based
 * CanUpdateObjects checks configured limits and asks the user, then its callback, such as the
 * DialogResult-based overload, puts the current profile card into update mode. Delete handlers act
 * only on Yes, and Dispose detaches the handlers and client callbacks this component subscribed.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common;
using PririDex.Common.BaCop;
using PririDex.Common.Dialog;
using PririDex.Common.Enum;
using PririDex.Common.Icons;
using PririDex.Common.Models;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Serialization;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Query;
using PririDex.Common.Requests;
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using PririDex.Common.Helpers;
using PririDex.Common.Services;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.LinkList;
using PririDex.SharedComponents.HelpFunctions;
using PririDex.SharedComponents.Services;
using PririDex.SharedComponents.Views;

using PririDex.SharedComponents.Grid;

using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using Telerik.Documents.Flow.FormatProviders.Html;
using PririDex.Common.Constants;
using PririDex.Common.Grid;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;
using DialogResult = PririDex.Common.Dialog.DialogResult;

namespace PririDex.SharedComponents.Application
{
    

    public partial class MainWindow : ComponentBase, IDisposable
    {
        /// <summary>
        /// State of one open view tab: its display flags, the link list it shows and the query,
        /// settings and view object it was opened with.
        /// </summary>
        public class MyTabModel
        {
            /// <summary>
            /// Each new instance gets a fresh GUID string, so two tabs opened with the same view
            /// name still have distinct ids.
            /// </summary>
            public string Id { get; set; } = Guid.NewGuid().ToString();

            public string Title
            {
                get => _title;
                // The stored title is always passed through GetViewTitle, so reading Title can
                // return a shorter string than the one assigned.
                set => _title = GetViewTitle(value);
            }

            private string _title = string.Empty;

            public string ViewName { get; set; } = string.Empty;

            public string Style { get; set; } = string.Empty;

            public bool Disabled { get; set; } = false;

            public bool Visible { get; set; } = true;

            public bool Selected { get; set; }

            public bool IsLinkView { get; set; }

            public bool IsPlaner { get; set; }
            
            public bool IsTrashView { get; set; }

            public int TrashClassId { get; set; }

            public LinkListTabPages? LinkView { get; set; }

            public bool LinkViewRendered { get; set; } = false;

            public bool ViewRendered { get; set; }

            /// <summary>
            /// DateTime.MinValue marks a tab that has no open time recorded yet.
            /// </summary>
            public DateTime LastOpened { get; set; } = DateTime.MinValue;

            /// <summary>
            /// Hides a tab by appending a CSS rule to its own style rather than by clearing the
            /// style. An invisible tab or an unselected tab both get " display: none;", so only a
            /// tab that is visible and selected keeps its plain Style.
            /// </summary>
            public string GetDisplayStyle()
            {
                var displayStyle = Style;

                if (!Visible || !Selected)
                    displayStyle += " display: none;";

                return displayStyle;
            }

            /// <summary>
            /// Nullable and false by default; OpenLinkViewRequested copies the request's value here
            /// after the tab opens.
            /// </summary>
            public bool? OpenLinkList { get; set; } = false;

            public string ViewQuery { get; set; }
            public List<GridViewColumn> ViewSettings { get; set; }
            public ViewSettingsObject ViewSettingsObject { get; set; }
            public int? ViewType { get; set; }
            public string BasicObject { get; set; }
            public FullTextSearchRequest FullTextSearch { get; set; }
            public string Path { get; set; }
            public SeltavanView View { get; set; }

            /// <summary>
            /// Created once per tab and exposed read-only, so the tab keeps the same activity
            /// object for its whole life.
            /// </summary>
            public ViewScriptActivity ScriptActivity { get; } = new ViewScriptActivity();
        }

        [Inject]
        private IAccountManagement StateProvider { get; set; }

        [Inject]
        private IServiceProvider Services { get; set; }

        [Inject]
        private SplashScreenHandler SplashHandler { get; set; }

        [Inject]
        private IImageCacheService ImageCacheService { get; set; }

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
        private PririDex.SharedComponents.Services.ClipboardService ClipboardService { get; set; }

        [Inject]
        private BasicObjectManager Bom { get; set; }

        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; }

        [Inject]
        private IJSRuntime Js { get; set; }

        private static readonly TimeSpan PeerCheckTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Decides whether an update of the selected objects may start and reports the answer
        /// through callback. Null lists and single objects pass straight through with Yes. Larger
        /// lists are checked against the settings MaxUpdatedObjects, MaxUpdateableObjects and
        /// MaxUpdateableObjectsByClass, and the user may be asked to confirm or to hand the work to
        /// a mass action. When the count is over the limit, only an error box is shown and callback
        /// is not invoked.
        /// </summary>
        private async Task CanUpdateObjects(List<BasicObject> lstSelectedObjects, Func<DialogResult, string, Task> callback)
        {
            if (lstSelectedObjects == null)
            {
                if (callback != null)
                    await callback.Invoke(DialogResult.Yes, string.Empty);
                return;
            }
            else if (lstSelectedObjects.Count == 1)
            {
                if (callback != null)
                    await callback.Invoke(DialogResult.Yes, string.Empty);
                return;
            }

            // Without database parameters no limits can be read, so the update is allowed with
            // Yes.
            DatabaseParameter dbParam = StateProvider.GetDatabaseParameter();

            if(dbParam == null)
            {
                if (callback != null)
                    await callback.Invoke(DialogResult.Yes, string.Empty);

                return;
            }

            // MaxUpdatedObjects is the threshold below which an update goes ahead without a
            // question. A missing or unparsable value gives 0, and then no count passes the check
            // at the next test.
            SettingsParameter departmentParameter = dbParam.GetSetting("IXVONIXClient", "Application", "MaxUpdatedObjects", true);

            int maxUpdatedObject = 0;

            if (departmentParameter != null)
            {
                if (!int.TryParse(departmentParameter.Value ?? "0", out maxUpdatedObject))
                    maxUpdatedObject = 0;
            }

            bool bUnlimitedUpdate = false;

            // Strictly less than: with MaxUpdatedObjects set to 10, nine objects skip the question
            // but ten do not.
            if (lstSelectedObjects.Count < maxUpdatedObject)
                bUnlimitedUpdate = true;

            // The same variable is reused for the hard limit. If MaxUpdateableObjects is missing,
            // the value from MaxUpdatedObjects stays as the limit. An unparsable value falls back
            // to 1.
            departmentParameter = dbParam.GetSetting("IXVONIXClient", "Application", "MaxUpdateableObjects", true);

            if (departmentParameter != null)
            {
                if (!int.TryParse(departmentParameter.Value ?? "1", out maxUpdatedObject))
                    maxUpdatedObject = 1;
            }

            departmentParameter = dbParam.GetSetting("IXVONIXClient", "Application", "MaxUpdateableObjectsByClass", true);

            // Per-class limits only look at the class of the first selected object. For example,
            // "ClassA,200;ClassB,30" with a first object of ClassB sets the limit to 30. Blank
            // entries and entries that do not have exactly two comma parts are skipped. The first
            // matching entry wins because of the break.
            if(departmentParameter != null && departmentParameter.Value != null)
            {
                //ObjektKlasse1,MaxAnzahl1;ObjektKlasse2,MaxAnzahl2;...
                string[] settings = departmentParameter.Value.Split(";");

                for( int i = 0; i < settings.Length; i++)
                {
                    if (!string.IsNullOrEmpty(settings[i].Trim()))
                    {
                        string[] values = settings[i].Split(",");

                        if (values.Length == 2)
                        {
                            int classId = lstSelectedObjects[0].ClassId;

                            Class cl = StateProvider.GetClassManager()?.GetClassByClassName(values[0]);

                            if (cl != null && cl.Id == classId && int.TryParse(values[1], out int specialNo))
                            {
                                maxUpdatedObject = specialNo;

                                break;
                            }
                        }
                    }
                }
            }

            // With MaxUpdatedObjects 10 and MaxUpdateableObjects 50: five objects get Yes at once,
            // twenty lead to a question, and sixty get the error box showing 50 as its argument.
            if (lstSelectedObjects.Count > maxUpdatedObject)
            {
                // The error box is shown only when a callback was given, and its own result
                // handler does nothing, so the caller never learns of the refusal through
                // callback.
                if (StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox)
                    if(callback != null)
                        await messageBox.ShowMessageBoxAsync(123, MessageType.Error, MessageBoxButtons.Ok, new string[] { maxUpdatedObject.ToString() }, (result) =>
                        {
                            return Task.CompletedTask;
                        });
            }
            else
            {

                if (bUnlimitedUpdate)
                {
                    if (callback != null)
                        await callback.Invoke(DialogResult.Yes, string.Empty);
                }
                else
                {
                    // If either the message box or the mass action box handler is not of the
                    // expected type, nothing is shown and callback is not invoked.
                    if (StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox && StateProvider.GetMassActionBoxHandler() is SmMassActionBox massActionBox)
                    {
                        // Lists of one and null lists returned earlier, so the else branch of this
                        // test is reached only by an empty list.
                        if (lstSelectedObjects.Count > 1)
                        {
                            bool bgJobClassExists = false;

                            ClassManager cm = StateProvider.GetClassManager();

                            // The mass action route is offered only when a class named
                            // BackgroundJob exists.
                            if(cm != null)
                                bgJobClassExists = (await cm.GetClassByClassNameAsync("BackgroundJob")) != null;

                            if (bgJobClassExists)
                            {
                                // Cancel is reported to the caller as OK, not as Cancel. Yes hands
                                // the objects to the mass action box, which forwards its own
                                // result and text to callback. No continues as an ordinary update
                                // with Yes.
                                await messageBox.ShowMessageBoxAsync(47, MessageType.Question, MessageBoxButtons.YesNoCancel, new string[] { lstSelectedObjects.Count.ToString() }, async (result) =>
                                {
                                    if (result == DialogResult.Cancel)
                                    {
                                        if (callback != null)
                                            await callback.Invoke(DialogResult.OK, string.Empty);

                                        return;
                                    }

                                    if (result == DialogResult.Yes)
                                    {
                                        await massActionBox.SubmitAsync(lstSelectedObjects, async (dlgResult, text) =>
                                        {
                                            if (callback != null)
                                                await callback.Invoke(dlgResult, text);
                                        });
                                    }
                                    else
                                    {
                                        if (callback != null)
                                            await callback.Invoke(DialogResult.Yes, string.Empty);
                                    }
                                });
                            }
                            else
                            {
                                // Without a BackgroundJob class, the user's answer is passed on
                                // unchanged, so the caller gets Yes, No or Cancel itself.
                                if(callback != null)
                                    await messageBox.ShowMessageBoxAsync(47, MessageType.Question, MessageBoxButtons.YesNoCancel, new string[] { lstSelectedObjects.Count.ToString() }, async (result) =>
                                    {
                                        //macht jetzt immer mit reduzierten Objekten weiter
                                        if (result == DialogResult.Cancel)
                                        {
                                                await callback.Invoke(result, string.Empty);

                                            return;
                                        }

                                        if (result == DialogResult.Yes)
                                        {
                                            await callback.Invoke(result, string.Empty);
                                        }
                                        else
                                        {
                                            await callback.Invoke(result, string.Empty);
                                        }
                                    });
                            }
                        }
                        else
                        {
                            // Any answer other than Yes is reported as Cancel.
                            if(callback != null)
                                await messageBox.ShowMessageBoxAsync(48, MessageType.Question, MessageBoxButtons.YesNoCancel, null, async (result) =>
                                {
                                    if (result != DialogResult.Yes)
                                    {
                                        if (callback != null)
                                            await callback.Invoke(DialogResult.Cancel, string.Empty);

                                        return;
                                    }

                                    if (callback != null)
                                        await callback.Invoke(DialogResult.Yes, string.Empty);
                                });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Callback target for the list-based CanUpdateObjects and the mass action box. It only
        /// acts on Yes, and only when the current profile card is not already in update mode. text
        /// is the mass action's text, and an empty string is passed to SetUpdateModeAsync as null.
        /// </summary>
        private async Task CanUpdateObjects(DialogResult dlgResult, string text)
        {
            if (dlgResult != DialogResult.Yes)
                return;

            var profileCard = GetCurrentProfileCard();
            var seltavanView = GetCurrentView();

            if(profileCard != null)
            {
                var model = profileCard.ProfileCardModel;

                if (model != null && !model.IsInUpdateMode)
                {
                    // The selected objects come from the current view, not from the list that was
                    // checked before, so the selection at confirm time is what gets updated.
                    var lstSelectedObjects = seltavanView?.GetSelectedObjects();

                    if (lstSelectedObjects != null && lstSelectedObjects.Count > 0)
                    {
                        // Only with a non-empty selection: the user switch runs first, then the
                        // server is asked to check BeforeUpdate scripts for the first object's
                        // class.
                        await SwitchUserHelper.ExecuteSwitchUserAsync(StateProvider, model);

                        var options = StandardSerializerOptions.GetOptions();

                        var req = new CheckClassScriptRequest()
                        {
                            ClassId = lstSelectedObjects[0].ClassId,
                            EventTypes = new string[]
                            {
                                "BeforeUpdate"
                            }
                        };

                        var request = JsonSerializer.Serialize(req, options);
                        await BacopHelper.SendMessage(StateProvider, SeltavanClient, "CheckScriptMethods", request, string.Empty, false);
                    }

                    // Called even when the selection is null or empty, so the model decides what
                    // update mode means without objects.
                    await model.SetUpdateModeAsync(lstSelectedObjects, text == string.Empty ? null : text);

                    var lastErrors = model.ObjDataModel?.GetBasicObject()?.GetLastError();

                    // Update mode not being active after the call, together with a last error on
                    // the model's basic object, is treated as a failed start. An "EXC:" prefix is
                    // cut off before the error is shown, together with "UPDATE" and the class
                    // display name.
                    if (model != null && !model.IsInUpdateMode && !string.IsNullOrEmpty(lastErrors) && StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox)
                    {
                        if (lastErrors.StartsWith("EXC:"))
                        {
                            lastErrors = lastErrors.Substring(4);
                        }

                        if(StateProvider.GetClassManager() is ClassManager cm)
                        {
                            // -1 is used as the class id when no basic object is present; a null
                            // class then shows an empty display name.
                            var cls = await cm.GetClassAsync(model.ObjDataModel?.GetBasicObject()?.ClassId ?? -1);

                            await messageBox.ShowMessageBoxAsync(69, MessageType.Error, MessageBoxButtons.Ok, new[] { "UPDATE", cls?.DisplayName ?? string.Empty, lastErrors }, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every object in lst with one call on the first object, passing all keys. On
        /// success it waits two seconds and then runs STD.REFRESHVIEWPART. On failure it shows the
        /// returned message only if there is one. An empty or null list does nothing.
        /// </summary>
        private async Task DeleteObjects(DialogResult result, List<BasicObject> lst)
        {
            if (result == DialogResult.Yes)
            {
                if (lst != null)
                {
                    List<string> lstObjectIds = new List<string>();

                    for (int i = 0; i < lst.Count; i++)
                    {
                        lstObjectIds.Add(lst[i].GetKey());
                    }

                    if (lstObjectIds.Count > 0)
                    {
                        var deleteResult = await lst[0].DeleteObjectWithResult(lstObjectIds);

                        if (deleteResult.Success)
                        {
                            await Task.Delay(new TimeSpan(0, 0, 2));

                            await StateProvider.ExecuteCommandAsync(this, new ExecuteScriptArgs() { Command = "STD.REFRESHVIEWPART", Script = string.Empty });
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(deleteResult.DeleteMessage) && StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox)
                                await messageBox.ShowMessageBoxAsync(deleteResult.DeleteMessage, MessageType.Error, MessageBoxButtons.Ok);
                        }
                    }


                }
            }
        }

        /// <summary>
        /// Removes the link between exactly two objects, from lst[0] to lst[1]. Any other count is
        /// ignored. Success refreshes the view part after two seconds, the same way DeleteObjects
        /// does.
        /// </summary>
        private async Task DeleteLinks(DialogResult result, List<BasicObject> lst)
        {
            if (result == DialogResult.Yes)
            {
                if (lst?.Count == 2)
                {
                    if (await lst[0].DeleteLink(lst[1]))
                    {
                        await Task.Delay(new TimeSpan(0, 0, 2));

                        await StateProvider.ExecuteCommandAsync(this, new ExecuteScriptArgs() { Command = "STD.REFRESHVIEWPART", Script = string.Empty });
                    }
                    else
                    {
                        if(StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox)
                            await messageBox.ShowMessageBoxAsync("Die Verknüpfung konnte nicht gelöscht werden.", MessageType.Error, MessageBoxButtons.Ok);
                    }
                }
            }
        }

        /// <summary>
        /// Alle Eventhandler müssen auch entfernt werden!
        /// </summary>
        public void Dispose()
        {
            // Each -= must name the same method that was subscribed, otherwise the handler stays
            // attached and keeps this disposed component reachable from the state provider.
            AiChatWindowContext.EmbeddedChatRequested -= OnEmbeddedChatRequestedAsync;
            AiChatWindowContext.ChatRequestedByHotkey -= OnChatRequestedByHotkeyAsync;
            StateProvider.OnViewCountChange -= StateProviderOnOnViewCountChange;
            StateProvider.OnExecuteCommand -= ExecuteCommandHandler;
            StateProvider.OnChangeViewControlType -= ChangeViewControlTypeHandler;;
            StateProvider.OpenViewRequest -= StateProviderOnOpenViewRequest;

            // OnChange is a single delegate shared with other components, so it is cleared only
            // when it still points at this instance. A handler set later by someone else stays in
            // place.
            if (MandantSelectionWindowsHandling.OnChange?.Target == this)
                MandantSelectionWindowsHandling.OnChange = null;

            // The same delegate instances that were registered must be passed back, which is why
            // they are kept in fields rather than created anew.
            SeltavanClient.UnRegisterCallBackMethod("ExecuteCommand",
                _executeCommandCallback);
            SeltavanClient.UnRegisterCallBackMethod("DatabaseParameterChanged",
                _databaseParameterChangedCallback);

            DetachGridPrintInvalidation();
        }

        /// <summary>
        /// Cuts a view name at the first " - $", so "Orders - $x1" becomes "Orders". Names without
        /// that marker pass through unchanged, except one fixed view name that is mapped to a fixed
        /// title.
        /// </summary>
        private static string GetViewTitle(string viewName)
        {
            if (viewName.IndexOf(" - $", StringComparison.Ordinal) >= 0)
            {
                viewName = viewName.Substring(0, viewName.IndexOf(" - $", StringComparison.Ordinal));
            }
            else if (viewName == "ud.CmdArbeitszeiteinteilung")
            {
                viewName = "Schichtplaner";
            }

            return viewName;
        }

        /// <summary>
        /// Ignores indexes outside Tabs and clicks on the tab that is already selected, so
        /// reselecting does not trigger a render or a view-count change.
        /// </summary>
        private void TelerikTabStrip_ActiveTabChanged(int tabIndex)
        {
            if (tabIndex >= 0 && tabIndex < Tabs.Count && !Tabs[tabIndex].Selected)
            {
                SetSelectedTab(Tabs[tabIndex]);

                StateHasChanged();

                //Das Ändern im Stateprovider ist wichtig, damit die ProfileCard geupdated wird
                StateProvider.ChangeViewCountAsync(this, -2);
            }
        }

        /// <summary>
        /// async void, so the catch is the only place an exception from opening the link view can
        /// be handled. Any exception is swallowed and no tab opens.
        /// </summary>
        private async void OpenLinkViewRequested(LinkViewRequest lvRq)
        {
            try
            {
                LinkListTabPages lvTabPage = lvRq.LinkTab;

                if (lvTabPage != null)
                {
                    // Adds the "Einzelansicht " prefix only once, even when the request already
                    // carries it.
                    if (!lvTabPage.BaseViewName.StartsWith("Einzelansicht"))
                        lvTabPage.BaseViewName = "Einzelansicht " + lvTabPage.BaseViewName;

                    MyTabModel tab = await OpenViewWindowAsync(lvTabPage.BaseViewName, lvTabPage, null, null, null, null,
                        string.Empty);

                    // OpenViewWindowAsync may return null, and then the OpenLinkList flag is not
                    // stored.
                    if (tab != null)
                        tab.OpenLinkList = lvRq.OpenLinkList;

                    // InvokeAsync runs the re-render on the component's dispatcher, because this
                    // method can be reached from outside the UI context.
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch
            {
                //Exception hier fangen, wenn der Link selbst ungültig ist
            }
        }

        /// <summary>
        /// Requests with a blank view name are ignored. When a path is given, a close command for
        /// the view of that name runs first, so the view is opened again instead of an existing tab
        /// being reused.
        /// </summary>
        private async Task OpenWindow_Requested(MdiFrameOpenViewRequest obj)
        {
            if (!string.IsNullOrWhiteSpace(obj.ViewName))
            {
                if (!string.IsNullOrEmpty(obj.Path))
                    await StateProvider.ExecuteCommandAsync(new ExecuteScriptArgs()
                        { Command = "execcommand:std.CloseView" + obj.ViewName });

                await OpenViewWindowAsync(obj.ViewName, null, obj.ViewQuery,
                    obj.ViewTypeBySettings == true ? null : obj.ViewType, obj.BasicObject, obj.FullTextSearch, obj.Path,
                    obj.ViewSettings, obj.ViewSettingsObject);
            }
        }

        /// <summary>
        /// Handler for the state provider's OpenViewRequest event. The view is opened first, and
        /// only then is a render requested on the dispatcher.
        /// </summary>
        private async Task StateProviderOnOpenViewRequest(object sender, MdiFrameOpenViewRequest e)
        {
            await OpenWindow_Requested(e);
            await InvokeAsync(StateHasChanged);
        }

        private async Task OnStatusBarInfoClicked(string obj)
        {
            await StateProvider.ExecuteCommandAsync(this, new ExecuteScriptArgs()
            {
                Command = "std.AboutSession",
                Script = string.Empty,
            });
        }

        /// <summary>
        /// Clearing the header text comes before the view-count change, so any render it causes no
        /// longer shows the closed mandant's header.
        /// </summary>
        private async Task OnMandantClosed()
        {
            _headerText = null;

            await StateProvider.ChangeViewCountAsync(-3);
        }
    }
}
