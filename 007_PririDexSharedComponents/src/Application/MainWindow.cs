/*
 * Routes a text command to the matching main-window action: opening views, running scripts on a
 * selected or displayed object, check-in and check-out requests through BacopHelper, tab handling,
 * dialogs and offline view caching. ExecuteCommandHandler first normalizes the command: a script
 * takes precedence, EXECSCRIPT and GENERIK OPENVIEW forms become view commands, and help requests
 * are rewritten. It then applies the trash-view guard and the grid-print shortcut, and dispatches
 * through a long if/else chain where the first matching branch wins. Most branches use the view
 * and profile card captured at the start and stop silently when either is missing. The shared
 * state it changes includes Tabs, ActiveTabIndex, _executeCommandAfterRender, _throwException and
 * the dialog fields, and it queues re-renders through InvokeAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using PririDex.Common;
using PririDex.Common.BaCop;
using PririDex.Common.Dialog;
using PririDex.Common.Enum;
using PririDex.Common.Generic;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Models;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Menu;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Settings;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.HelpFunctions;
using PririDex.SharedComponents.Menu;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Tree;
using Sentry;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.JavaScript;
using System.Text.Json;
using ZXing.Common;
using DialogResult = PririDex.Common.Dialog.DialogResult;

namespace PririDex.SharedComponents.Application
{
    public partial class MainWindow : ComponentBase, IDisposable
    {
        /// <summary>
        /// Handles the execute command handler operation.
        /// </summary>
        /// <param name="sender">Source object for the event.</param>
        /// <param name="args">The args used by this method.</param>
        public async Task ExecuteCommandHandler(object? sender = null, ExecuteScriptArgs args = null)
        {
            // Commands arrive from several surfaces. A provided args.Script takes
            // precedence over args.Command and is routed as a script command.
            string command = args.Command;
            // When args.Script is set, Command is discarded. For example, Script
            // "a|OpenView|Kunden" becomes "execscript:a|OpenView|Kunden", and the block below
            // turns that into "execview:Kunden".
            if (!string.IsNullOrEmpty(args.Script))
            {
                command = "execscript:" + args.Script;
            }
            // The prefix test trims and uppercases, so "ExecScript" in any casing matches. A null
            // or empty command skips both rewrites.
            if (!string.IsNullOrEmpty(command) && command.Trim().ToUpper().StartsWith("EXECSCRIPT"))
            {
                // The first 11 characters, the length of "execscript:", are removed and the rest
                // is split on '|'. Only the third field becomes the view name, and any further
                // fields are ignored. With fewer than three fields, or a second field other than
                // OPENVIEW, the command is left unchanged.
                string[] parts = command.Substring(11).Split("|".ToCharArray());
                if (parts.Length > 2 && parts[1].Trim().ToUpper() == "OPENVIEW")
                {
                    command = "execview:" + parts[2];
                }
            }
            else if (!string.IsNullOrEmpty(command) && command.Trim().ToUpper().StartsWith("GENERIK:"))
            {
                // The same rewrite applies to GENERIK: commands, but it drops 8 characters, the
                // length of "GENERIK:". For example, "GENERIK:x|OpenView|Kunden" yields
                // "execview:Kunden".
                string[] parts = command.Substring(8).Split("|".ToCharArray());
                if (parts.Length > 2 && parts[1].Trim().ToUpper() == "OPENVIEW")
                {
                    command = "execview:" + parts[2];
                }
            }

            // The profile card and view are captured once, before any branch runs. Branches that
            // open new tabs or views later still use these references.
            PririDex.SharedComponents.ProfileCard.ProfileCard profileCard = GetCurrentProfileCard();
            var view = GetCurrentView();

            // The guard sees the already rewritten command. When GetActiveTab returns null, the
            // null-conditional comparison is false and no restriction applies.
            if ((GetActiveTab()?.IsTrashView == true) && IsTrashRestrictedCommand(command))
            {
                await StateProvider.NotifyAsync(this, "Objekte im Papierkorb sind schreibgeschützt.");
                // Restricted commands are rejected while the active tab shows the trash.
                return;
            }

            // Besides rewriting the command, this replaces sender with StateProvider. The later
            // execscript branch therefore checks its sender test against StateProvider, not
            // against the original caller.
            if (IsHelpContentsCommand(command))
            {
                command = "execscript:execcommand:STD.HELPCONTENTS";
                sender = StateProvider;
            }
            // args.Sender is preferred over sender when both are grids. Printing is taken here
            // only with a grid and a command that GridPrintRules accepts. Otherwise, for example
            // std.PrintObject without a grid, the command continues to the download branch further
            // down.
            var grid = (args.Sender as SmGrid) ?? (sender as SmGrid);
            if (grid != null && GridPrintRules.TryParsePrintObjects(command, out string printTarget))
            {
                // Object-grid printing is decided before generic std.PrintObject parsing.
                await CreateReport(grid, printTarget);
                return;
            }
            // "execview:" is 9 characters long, so "execview:Kunden" opens the view "Kunden".
            if (command.StartsWith("execview:"))
            {
                string viewName = command.Substring(9);
                // The logger starts only when HasViewAsync reports the view as absent. When the
                // view already exists, the window is opened directly without logging.
                bool foundProfileView = await HasViewAsync(viewName);
                if (!foundProfileView)
                {
                    string[] lflArr;
                    if (viewName == "ud.CmdArbeitszeiteinteilung")
                    {
                        // Special case to provide better support:
                        lflArr = new[] { "span.Sm-Schicht-Planer" };
                    }
                    else
                    {
                        // For all other views the logger receives two CSS selectors: an element
                        // whose sm-viewname attribute equals the view name, and the loading
                        // indicator span. The name is inserted verbatim between double quotes.
                        lflArr = new[] { "div[sm-viewname=\"" + viewName + "\"]", "span.loadingindicator" };
                    }
                    await LoggingHelper.StartLoggerAsync(Logger, StateProvider, SeltavanClient,
                              "*View öffnen '" + viewName + "'", lflArr);
                }
                // The window opens whether or not a logger was started. The re-render is then
                // queued through InvokeAsync so it runs on the component's renderer context.
                await OpenViewWindowAsync(viewName);
                await InvokeAsync(() => StateHasChanged());
                return;
            }

            // Script commands are handled here only when they come from an IAccountManagement or a
            // menu item. From any other sender, an execscript: command also fails the later prefix
            // test and ends without any action.
            if (command.StartsWith("execscript:") && (sender is IAccountManagement || sender is PririDex.SharedComponents.Menu.MenuItem))
            {
                MyTabModel? tabModel = GetActiveTab();
                string script = command.Substring(11);
                // Each link of the null-conditional chain may be missing: no tab, no view, no card
                // or no data model. Any missing link leaves model and cardObject null.
                ProfileCardModel model = tabModel?.View?.ProfileCard?.ProfileCardModel;
                BasicObject cardObject = model?.ObjDataModel?.GetBasicObject();
                bool hasProfileCard = tabModel != null && tabModel.View?.ProfileCard != null;
                BasicObject target = null;
                // A grid or tree sender supplies its own first selected object. Without such a
                // sender, the active tab's grid is used, or its tree when the grid is null, but
                // only when the tab has no profile card.
                if ((args.Sender is SmGrid) || (args.Sender is SmTree))
                {
                    target = GetFirstSelectedObject(args.Sender);
                }
                else if (!hasProfileCard && tabModel?.View != null)
                {
                    target = GetFirstSelectedObject(tabModel.View.Grid ?? (object)tabModel.View.Tree);
                }

                // ResolveTarget receives four inputs: whether the sender was a grid or tree, the
                // selected key, whether a card exists, and the card object's key. It picks one of
                // the targets below. A Selection result with a null target matches no case, so
                // nothing runs.
                switch (MenuScriptRules.ResolveTarget(args.Sender is SmGrid || args.Sender is SmTree,
                    target?.GetKey(), hasProfileCard, cardObject?.GetKey()))
                {
                    case MenuScriptTarget.Selection when target != null:
                    {
                        // The selected object receives the raw script, together with the active
                        // tab's view so the helper can act on that view.
                        await ExecuteSelectionScriptAsync(target, script, tabModel?.View);
                        break;
                    }
                    case MenuScriptTarget.ProfileCard:
                    {
                        // Nothing runs while the card is in update mode, or when it lacks its
                        // object or data model.
                        if (model == null || model.IsInUpdateMode || cardObject == null || model.ObjDataModel == null)
                            break;
                        // The script is converted by MenuScriptRules.ToBridgeScript. The data
                        // model then executes it under the model's CallBackId.
                        ExecuteScriptArgs executeArgs = new ExecuteScriptArgs()
                        {
                            // The scripted command receives the current object as its caller.
                            Sender = cardObject,
                            Script = MenuScriptRules.ToBridgeScript(script)
                        };
                        await model.ObjDataModel.ExecuteScript(executeArgs, model.CallBackId);
                        // The refresh afterwards receives the original, unconverted script text
                        // and the same card object.
                        await RefreshViewAfterScriptAsync(script, tabModel?.View, cardObject);
                        break;
                    }
                    case MenuScriptTarget.CurrentUser:
                    {
                        // The current user is mapped to a BasicObject in two steps: first the
                        // class named "Users" is looked up, then the object with the user's Id in
                        // that class. If the class manager, user, class or object is missing,
                        // nothing happens.
                        User user = StateProvider.GetUser();
                        ClassManager? classManager = StateProvider.GetClassManager();
                        if (classManager != null && user != null)
                        {
                            Class? userClass = await classManager.GetClassByClassNameAsync("Users");
                            if(userClass != null)
                            {
                                BasicObject obj = Bom.GetBasicObject(userClass.Id, user.Id);
                                if(obj != null)
                                {
                                    // A separate view is opened for the user object. Three flags
                                    // are passed before the object, the same ones the
                                    // std.OpenSeparateView command uses.
                                    await OpenSepView(false, true, false, obj);
                                    // The command is executed after the new tab has rendered.
                                    _executeCommandAfterRender = command;
                                    await InvokeAsync(() => StateHasChanged());
                                }
                            }
                        }
                        break;
                    }
                }

                // Every execscript: command from these senders ends here, whether or not a target
                // was resolved.
                return;
            }

            // This block handles explicit execcommand: prefixes as well as bare STD. and UD. names
            // in any casing. A branch that does not return, or a command that matches no branch,
            // reaches the end of the method without further action.
            if (command.StartsWith("execcommand:") || command.ToUpper().StartsWith("STD.") || command.ToUpper().StartsWith("UD."))
            {
                if (command.StartsWith("execcommand:"))
                {
                    // "execcommand:" is 12 characters long, so "execcommand:std.SelectAll" becomes
                    // "std.SelectAll".
                    command = command.Substring(12);
                }
                // Both spellings, with and without the second C, lead to the same restore of the
                // active tab's trash objects.
                if (string.Equals(command, "STD.UNRECYCLEOBJECT", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(command, "STD.UNRECYLEOBJECT", StringComparison.OrdinalIgnoreCase))
                {
                    await RestoreTrashObjectsAsync(GetActiveTab());
                    return;
                }

                // An update needs a card that is not already in update mode.
                // PrepareUpdateFocusAsync is told whether the command came from the card itself.
                if (command.ToUpper() == "STD.UPDATEOBJECT")
                {
                    if (profileCard == null)
                        return;
                    PririDex.SharedComponents.ProfileCard.Model.ProfileCardModel model = profileCard.ProfileCardModel;
                    if (model == null || model.IsInUpdateMode)
                        return;
                    await profileCard.PrepareUpdateFocusAsync(sender == profileCard);
                    List<PririDex.Common.Objects.Seltavan.BasicObject> list = view?.GetSelectedObjects();
                    // The captured view's selection is passed on. It may be null when there is no
                    // view. The overload receives CanUpdateObjects itself as its callback.
                    await CanUpdateObjects(list, CanUpdateObjects);
                    return;
                }
                else if (command.ToUpper() == "STD.THROWEXCEPTION")
                {
                    // Only the flag is set and a re-render queued. This method throws nothing
                    // itself.
                    _throwException = true;
                    await InvokeAsync(() => StateHasChanged());
                    return;
                }
                else if (PririDex.Common.Hotkeys.DefaultHotkeys.Is(command, "std.AICHAT.HOTKEY"))
                {
                    // Commands that DefaultHotkeys matches to the chat hotkey entry are logged at
                    // Debug level and dropped.
                    Logger.Log(LogLevel.Debug, $"Chat command '{command}' ignored: the chat opens only with Shift+6.");
                    return;
                }
                // Any casing of this name is normalized to the exact spelling before HasViewAsync
                // and OpenViewWindowAsync see it. The logger gets the same shift-planner selector
                // as in the execview: branch.
                if (command.ToUpper() == "ud.CmdArbeitszeiteinteilung".ToUpper())
                {
                    command = "ud.CmdArbeitszeiteinteilung";
                    // Logging to test for success or failure
                    bool foundView = await HasViewAsync(command);

                    if (!foundView)
                    {
                        string[] lflArr = new[] { "span.Sm-Schicht-Planer" };
                        await LoggingHelper.StartLoggerAsync(Logger, StateProvider, SeltavanClient,
                                  "*View öffnen '" + command + "'", lflArr);
                    }
                    await OpenViewWindowAsync(command);
                    await InvokeAsync(() => StateHasChanged());
                    return;
                }
                else if (command.ToUpper() == "std.AddObjectAsCopy".ToUpper())
                {
                    // Copying needs a view, a card that is not in update mode, and at least one
                    // selected object. A null or empty selection ends the command.
                    if (view == null || profileCard == null)
                        return;
                    if (profileCard.ProfileCardModel == null || profileCard.ProfileCardModel.IsInUpdateMode)
                        return;
                    List<BasicObject> selObjs = view.GetSelectedObjects();
                    if (selObjs == null || selObjs.Count <= 0)
                        return;
                    // Only the first selected object is copied. Its key fills both CurrentObject
                    // and CopyObject, and every option flag is false.
                    string klUuid = selObjs[0].GetKey();
                    AddObject addObject = new AddObject
                    {
                        Name = "AddObject",
                        CurrentObject = klUuid,
                        Read = string.Empty,
                        Write = string.Empty,
                        ReadNewObj = string.Empty,
                        WriteCurObj = string.Empty,
                        ShowNewObjInView = false,
                        GetLoglinks = false,
                        GetHlinks = false,
                        LinkClsName = string.Empty,
                        CopyLinks = false,
                        Foto = false,
                        DarkMode = false,
                        HLink = false,
                        CurObjAsParent = false,
                        LogLink = false,
                        CopyObject = klUuid
                    };
                    // If the class manager or the class for the object's ClassId cannot be found,
                    // the copy is abandoned, because ClassName has to be filled from it.
                    Class cl = StateProvider.GetClassManager()?.GetClass(selObjs[0].ClassId);
                    if (cl == null)
                        return;
                    addObject.ClassName = cl.Name;
                    // The custom TypeConverter is registered before serializing. The JSON travels
                    // in ExecuteScriptArgs.Generic, with the source object as sender.
                    JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true };
                    options.Converters.Add(new PririDex.Common.Objects.Seltavan.TypeConverter());
                    ExecuteScriptArgs exArgs = new ExecuteScriptArgs
                    {
                        Sender = selObjs[0],
                        Generic = JsonSerializer.Serialize(addObject, options)
                    };
                    await StateProvider.ExecuteCommandAsync(selObjs[0], exArgs);
                    return;
                }
                else if (string.Equals(command, "STD.CHECKINOBJECT", StringComparison.CurrentCultureIgnoreCase) || string.Equals(command, "std.SaveDocument", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Check-in acts on the object shown in the profile card, not on the grid
                    // selection.
                    if (profileCard == null)
                        return;
                    PririDex.SharedComponents.ProfileCard.Model.ProfileCardModel model = profileCard.ProfileCardModel;
                    if (model == null || model.IsInUpdateMode)
                        return;
                    int objId = model.ObjectId;
                    int clId = model.ClassId;

                    // Show waiting indicator
                    await StateProvider.SetShowWaitingIndicator(true);
                    // SendMessage receives the message name, the key as "classId,objectId", and a
                    // tag made of a fixed prefix, '|' and the same key. Class 12 with object 345
                    // gives "12,345" and "<prefix>|12,345".
                    string checkinResult = await BacopHelper.SendMessage(StateProvider, SeltavanClient,
                        "CheckInBasicObject",
                        clId.ToString() + "," + objId.ToString(),
                        "98cd2bc9e3544a9c91ec50d1c099fbb7|" + clId.ToString() + "," + objId.ToString());
                    string result = checkinResult;

                    // A reply starting with "ERR:" carries the text after those four characters as
                    // its message. Any other reply, including null or empty, counts as success and
                    // gives no feedback.
                    if (!string.IsNullOrEmpty(result) && result.StartsWith("ERR:"))
                    {
                        var messageBoxHandler = StateProvider.GetMessageBoxHandler();
                        if (messageBoxHandler is PririDex.SharedComponents.Controls.SmMessageBox messageBox)
                        {
                            // On error the indicator is hidden before the box appears. The hide
                            // call after the if block repeats this on every path, including
                            // success and a missing SmMessageBox handler.
                            await StateProvider.SetShowWaitingIndicator(false);
                            await messageBox.ShowMessageBoxAsync(result.Substring(4), MessageType.Error, MessageBoxButtons.OK);
                        }
                    }
                    // Hide waiting indicator
                    await StateProvider.SetShowWaitingIndicator(false);
                    return;
                }
                else if (string.Equals(command, "std.OpenObjectOriginal", StringComparison.CurrentCultureIgnoreCase)
                    || string.Equals(command, "std.PrintObject", StringComparison.CurrentCultureIgnoreCase)
                    || string.Equals(command, "std.OpenObject", StringComparison.CurrentCultureIgnoreCase))
                {
                    // These three commands share one download of the card's object. Unlike
                    // check-in, no waiting indicator is shown. std.PrintObject only reaches here
                    // when the earlier grid-print check did not take it.
                    if (view == null || profileCard == null)
                        return;
                    if (profileCard.ProfileCardModel == null || profileCard.ProfileCardModel.IsInUpdateMode)
                        return;
                    int objId = profileCard.ProfileCardModel.ObjectId;
                    int clId = profileCard.ProfileCardModel.ClassId;

                    string dwlResult = await BacopHelper.SendMessage(StateProvider, SeltavanClient,
                        "DownloadBasicObject",
                        clId.ToString() + "," + objId.ToString(),
                        "fcdd07b9e73949f0afc6c1e8e6d37b53|" + clId.ToString() + "," + objId.ToString());
                    string result = dwlResult;
                    // Error handling (prefixed with "ERR:"):
                    if (!string.IsNullOrEmpty(result) && result.StartsWith("ERR:"))
                    {
                        var messageBoxHandler = StateProvider.GetMessageBoxHandler();
                        if (messageBoxHandler is PririDex.SharedComponents.Controls.SmMessageBox messageBox)
                        {
                            // Errors are shown exactly as in check-in. With no handler registered,
                            // the error is dropped.
                            await messageBox.ShowMessageBoxAsync(result.Substring(4), MessageType.Error, MessageBoxButtons.OK);
                        }
                    }
                    return;
                }
                else if (string.Equals(command, "std.OpenObjectFor", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (view == null || profileCard == null)
                        return;
                    if (profileCard.ProfileCardModel == null || profileCard.ProfileCardModel.IsInUpdateMode)
                        return;
                    int objId = profileCard.ProfileCardModel.ObjectId;
                    int clId = profileCard.ProfileCardModel.ClassId;

                    // Show waiting indicator
                    await StateProvider.SetShowWaitingIndicator(true);
                    // The first attempt uses OpenObjectForBasicObject with the usual key and tag.
                    string openResult = await BacopHelper.SendMessage(StateProvider, SeltavanClient,
                        "OpenObjectForBasicObject",
                        clId.ToString() + "," + objId.ToString(),
                        "46d25805f5b342f4a816afbb7965f48f|" + clId.ToString() + "," + objId.ToString());
                    string result = openResult;
                    
                    // An empty or null reply triggers a second request, EditDownloadBasicObject,
                    // with the same key and tag. An "ERR:" reply is not retried and goes straight
                    // to the error box.
                    if (string.IsNullOrEmpty(result))
                    {
                        // Fallback: Try to fetch link
                        string fallbackResult = await BacopHelper.SendMessage(StateProvider, SeltavanClient,
                            "EditDownloadBasicObject",
                            clId.ToString() + "," + objId.ToString(),
                            "46d25805f5b342f4a816afbb7965f48f|" + clId.ToString() + "," + objId.ToString());
                        result = fallbackResult;
                    }
                    
                    if (!string.IsNullOrEmpty(result) && result.StartsWith("ERR:"))
                    {
                        var messageBoxHandler = StateProvider.GetMessageBoxHandler();
                        if (messageBoxHandler is PririDex.SharedComponents.Controls.SmMessageBox messageBox)
                        {
                            await StateProvider.SetShowWaitingIndicator(false);
                            await messageBox.ShowMessageBoxAsync(result.Substring(4), MessageType.Error, MessageBoxButtons.OK);
                        }
                    }
                    // Hide waiting indicator
                    await StateProvider.SetShowWaitingIndicator(false);
                    return;
                }
                else if (command.ToUpper() == "STD.CHECKOUTOBJECT")
                {
                    if (view == null || profileCard == null)
                        return;
                    PririDex.SharedComponents.ProfileCard.Model.ProfileCardModel model = profileCard.ProfileCardModel;
                    if (model == null || model.IsInUpdateMode)
                        return;
                    await StateProvider.SetShowWaitingIndicator(true);
                    int objId = model.ObjectId;
                    int clId = model.ClassId;
                    // Check-out sends EditDownloadBasicObject, the same message the open-for
                    // fallback uses, and reports errors the same way.
                    string dwlResult = await BacopHelper.SendMessage(StateProvider, SeltavanClient,
                        "EditDownloadBasicObject",
                        clId.ToString() + "," + objId.ToString(),
                        "46d25805f5b342f4a816afbb7965f48f|" + clId.ToString() + "," + objId.ToString());
                    string result = dwlResult;
                    // Error handling (prefixed with "ERR:"):
                    if (!string.IsNullOrEmpty(result) && result.StartsWith("ERR:"))
                    {
                        var messageBoxHandler = StateProvider.GetMessageBoxHandler();
                        if (messageBoxHandler is PririDex.SharedComponents.Controls.SmMessageBox messageBox)
                        {
                            await StateProvider.SetShowWaitingIndicator(false);
                            await messageBox.ShowMessageBoxAsync(result.Substring(4), MessageType.Error, MessageBoxButtons.OK);
                        }
                    }
                    await StateProvider.SetShowWaitingIndicator(false);
                    return;
                }
                else if (command.ToUpper() == "STD.UNDOCHECKOUTOBJECT")
                {
                    // Undo Check-out operation
                    if (view == null || profileCard == null)
                        return;
                    PririDex.SharedComponents.ProfileCard.Model.ProfileCardModel model = profileCard.ProfileCardModel;
                    if (model == null || model.IsInUpdateMode)
                        return;
                    await StateProvider.SetShowWaitingIndicator(true);
                    int objId = model.ObjectId;
                    int clId = model.ClassId;
                    
                    // Get local file information first
                    string fileNameResult = await BacopHelper.SendMessage(StateProvider, SeltavanClient,
                        "GetFileNameBasicObject",
                        clId.ToString() + "," + objId.ToString(),
                        string.Empty,
                        false);
                    
                    string fileInfoResult = fileNameResult;
                    // A blank reply shows a fixed German message, while an "ERR:" reply shows its
                    // own text after the prefix. In both cases the indicator is hidden first and
                    // no undo is attempted.
                    if (string.IsNullOrWhiteSpace(fileInfoResult) || fileInfoResult.StartsWith("ERR:"))
                    {
                        await StateProvider.SetShowWaitingIndicator(false);
                        string message = "Die lokale Datei konnte nicht gefunden werden.";
                        if (fileInfoResult != null && fileInfoResult.StartsWith("ERR:"))
                        {
                            message = fileInfoResult.Substring(4);
                        }
                        var messageBoxHandler = StateProvider.GetMessageBoxHandler();
                        if (messageBoxHandler is PririDex.SharedComponents.Controls.SmMessageBox messageBox)
                        {
                            await messageBox.ShowMessageBoxAsync(message, MessageType.Error, MessageBoxButtons.OK);
                        }
                        return;
                    }
                    
                    // Get file accessible
                    FileInformation fileInfo = new FileInformation()
                    {
                        FileName = fileInfoResult
                    };
                    // The request works on fileInfo. Afterwards the code reads its FileName,
                    // IsAccessible, FilePath and ErrorMessage.
                    await PririDex.Common.Models.Identity.ConfigurationHelper.InvokeFileAccessibleRequest(fileInfo);
                    
                    // Undo the checkout unless a known local file is not accessible
                    bool hasFileInfo = !string.IsNullOrWhiteSpace(fileInfo.FileName);
                    // The undo runs when FileName is blank after the request, or when the file is
                    // accessible. A known file that is not accessible blocks it: FileName "a.docx"
                    // with IsAccessible false goes to the ErrorMessage branch instead.
                    if (!hasFileInfo || fileInfo.IsAccessible)
                    {
                        string result = await BacopHelper.SendMessage(StateProvider, SeltavanClient,
                            "UndoCheckOutBasicObject",
                            clId.ToString() + "," + objId.ToString(),
                            "ab4a3112313e4bf5b08c8de147296ee9|" + clId.ToString() + "," + objId.ToString());

                        // An empty reply counts as neither error nor success, so no message is
                        // shown and no file is deleted.
                        if (!string.IsNullOrEmpty(result))
                        {
                            if (result.StartsWith("ERR:"))
                            {
                                var messageBoxHandler = StateProvider.GetMessageBoxHandler();
                                if (messageBoxHandler is PririDex.SharedComponents.Controls.SmMessageBox messageBox)
                                {
                                    await StateProvider.SetShowWaitingIndicator(false);
                                    await messageBox.ShowMessageBoxAsync(result.Substring(4), MessageType.Error, MessageBoxButtons.OK);
                                }
                            }
                            else if (hasFileInfo && !string.IsNullOrWhiteSpace(fileInfo.FilePath))
                            {
                                // Only delete the local file after the command succeeds.
                                string path = System.IO.Path.Combine(fileInfo.FilePath, fileInfo.FileName);
                                // The local copy at FilePath joined with FileName is removed. Any
                                // exception from the existence check or the delete is swallowed,
                                // so the undo result stands.
                                try
                                {
                                    if (System.IO.File.Exists(path))
                                        System.IO.File.Delete(path);
                                }
                                catch { }
                            }
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(fileInfo.ErrorMessage))
                    {
                        // File is not accessible - show error message
                        var messageBoxHandler = StateProvider.GetMessageBoxHandler();
                        // When the file is not accessible and ErrorMessage is blank, no message is
                        // shown; only the indicator is hidden below.
                        if (messageBoxHandler is PririDex.SharedComponents.Controls.SmMessageBox messageBox)
                        {
                            await StateProvider.SetShowWaitingIndicator(false);
                            await messageBox.ShowMessageBoxAsync(fileInfo.ErrorMessage, MessageType.Error, MessageBoxButtons.OK);
                        }
                    }
                    // Every path past the file-name check ends here, so the indicator set at the
                    // start of this branch is cleared.
                    await StateProvider.SetShowWaitingIndicator(false);
                    return;
                }
                else if (command.ToUpper() == "STD.ADDOBJECT")
                {
                    if (view == null || profileCard == null)
                        return;
                    PririDex.SharedComponents.ProfileCard.Model.ProfileCardModel model = profileCard.ProfileCardModel;
                    if (model != null)
                    {
                        // On phone and tablet layouts the profile card is brought to the front
                        // before the new-object window opens.
                        if (StateProvider.DeviceMode is DeviceClass.Mobile or DeviceClass.Tablet)
                        {
                            MyTabModel? currentTab = GetSelectedTab();
                            if (currentTab?.View != null)
                                await currentTab.View.SetCurrentSelectedControl(ViewControlType.ProfileCard);
                        }

                        // If _newObjectWindow is not set, the command does nothing. A grid or
                        // MenuObject sender and all other senders pass different third and fourth
                        // arguments, along with the card's class, object and model.
                        if (_newObjectWindow != null)
                        {
                            if (args.Sender is SmGrid or MenuObject)
                                await _newObjectWindow.ShowWindow(model.ClassId, model.GetBasicObject(), 0, true, model);
                            else
                                await _newObjectWindow.ShowWindow(model.ClassId, model.GetBasicObject(), 1, false, model);
                        }
                    }
                    else
                    {
                        // Without a card model, the user is asked to choose an object from the
                        // list.
                        var messageBoxHandler = StateProvider.GetMessageBoxHandler() as PririDex.SharedComponents.Controls.SmMessageBox;
                        if (messageBoxHandler != null)
                        {
                            await messageBoxHandler.ShowMessageBoxAsync("Bitte wählen Sie ein Objekt aus der Liste aus.",
                                                MessageType.Error,
                                                MessageBoxButtons.OK);
                        }
                        // Switch the output back to the grid.
                        if (StateProvider.DeviceMode == DeviceClass.Mobile || StateProvider.DeviceMode == DeviceClass.Tablet)
                        {
                            MyTabModel? tabModel = GetSelectedTab();
                            if (tabModel != null && tabModel.View != null)
                                await tabModel.View.SetCurrentSelectedControl(ViewControlType.Grid);
                        }
                    }
                    return;
                }
                else if (command.ToUpper() == "STD.SHOWVIEWASGRID")
                {
                    if (view == null)
                        return;
                    // RequestViewChangeAsync gets false for the grid layout here, and true for the
                    // tree layout in the next branch.
                    await view.RequestViewChangeAsync(false);
                    return;
                }
                else if (command.ToUpper() == "STD.SHOWVIEWASTREE")
                {
                    if (view == null)
                        return;
                    await view.RequestViewChangeAsync(true);
                    return;
                }
                else if (command.ToUpper() == "STD.DELETEOBJECT")
                {
                    if (view == null || profileCard == null)
                        return;
                    // Deletion always goes through a confirmation. The list is captured now, so
                    // the callback deletes this selection, not whatever is selected when the user
                    // answers.
                    List<PririDex.Common.Objects.Seltavan.BasicObject> lst = view.GetSelectedObjects();
                    var messageBoxHandler = StateProvider.GetMessageBoxHandler() as PririDex.SharedComponents.Controls.SmMessageBox;
                    if (messageBoxHandler != null && lst != null && lst.Count > 0)
                    {
                        // With two or more objects the box uses message 109 with the count. A
                        // single object uses message 108 with one empty argument. Only OK triggers
                        // DeleteObjects, which then receives DialogResult.Yes.
                        if (lst.Count > 1)
                        {
                            // 'lst.Count' will be inserted at location {0} in string {109}
                            await messageBoxHandler.ShowMessageBoxAsync(109,
                              MessageType.Warning,
                              MessageBoxButtons.OKCancel,
                              new string[] { lst.Count.ToString() },
                              async (result) => { if(result == DialogResult.OK)await DeleteObjects(DialogResult.Yes, lst); });
                        }
                        else
                        {
                            await messageBoxHandler.ShowMessageBoxAsync(108,
                                                      MessageType.Warning,
                                                      MessageBoxButtons.OKCancel, new string[] { "" },
                                                      async (result) => { if (result == DialogResult.OK) await DeleteObjects(DialogResult.Yes, lst); } );
                        }
                    }
                    return;
                }
                else if (command.ToUpper() == "std.DeleteLink".ToUpper())
                {
                    if (view == null || profileCard == null)
                        return;
                    // Links come from GetSelectedLink. The confirmation, and with it DeleteLinks,
                    // appears only when more than one link is selected. With zero or one link, the
                    // command ends without action.
                    List<BasicObject> lst = view.GetSelectedLink();
                    var messageBoxHandler = StateProvider.GetMessageBoxHandler() as PririDex.SharedComponents.Controls.SmMessageBox;
                    if (messageBoxHandler != null && lst != null && lst.Count > 1)
                    {
                        await messageBoxHandler.ShowMessageBoxAsync(110,
                                          MessageType.Warning,
                                          MessageBoxButtons.OKCancel, new string[] { "" },
                                          async (result) => { if (result == DialogResult.OK) await DeleteLinks(DialogResult.Yes, lst); });
                    }
                    return;
                }
                else if (command.ToUpper() == "STD.REFRESHVIEWPART")
                {
                    // This branch and the next two have no explicit return. The method ends after
                    // them because nothing follows the if/else chain.
                    if (view == null)
                        return;
                    await view.RefreshViewAsync();
                }
                else if (command.ToUpper() == "STD.EXPORTTO")
                {
                    if (view == null)
                        return;
                    await view.ExportView();
                }
                else if (command.ToUpper() == "STD.SELECTALL")
                {
                    if (view == null)
                        return;
                    await view.SelectAll();
                }
                else if (command.ToUpper() == "STD.RESETVIEWPROPERTIES")
                {
                    var v = view;
                    if (v == null)
                        return;

                    // ResetViewSettingsAsync receives the view name and the grid's database view
                    // name, which is null when the view has no grid. Only a true result triggers
                    // HardRefreshViewAsync(false); false shows an information box.
                    bool isSaved = await Grid.SmGridHelper.ResetViewSettingsAsync(StateProvider, v.ViewName, v.Grid?.DatabaseViewName);
                    if (isSaved)
                        await v.HardRefreshViewAsync(false);
                    else
                    {
                        var messageBoxHandler = StateProvider.GetMessageBoxHandler() as PririDex.SharedComponents.Controls.SmMessageBox;
                        if (messageBoxHandler != null)
                        {
                            await messageBoxHandler.ShowMessageBoxAsync("Die Ansichtseinstellungen konnten nicht zurückgesetzt werden.",
                                                        MessageType.Information,
                                                        MessageBoxButtons.OK);
                        }
                    }
                    return;
                }
                else if (command.ToUpper() == "std.ViewGridProperty".ToUpper() || command.ToUpper() == "std.ViewTreeProperty".ToUpper())
                {
                    // A grid sender opens the settings for its own view name, ahead of the
                    // captured tab view. Exceptions from the tab view's dialog are swallowed;
                    // those from the grid sender's dialog are not.
                    if (args.Sender is SmGrid senderGrid)
                    {
                        await senderGrid.ShowDisplaySettingsAsync(senderGrid.ViewName);
                        return;
                    }
                    if (view == null)
                        return;
                    try
                    {
                        string viewName = view.ViewName;
                        await view.ShowDisplaySettingsAsync(viewName);
                    }
                    catch { }
                    return;
                }
                else if (command.ToUpper() == "std.TreeIndexUp".ToUpper())
                {
                    // The tree index moves act only on the active view's grid. A missing grid or
                    // any exception turns them into no-ops. The down branch below behaves the same
                    // way.
                    try
                    {
                        if (view != null && view.Grid != null)
                            await view.Grid.TreeIndexUpAsync();
                    }
                    catch { }
                    return;
                }
                else if (command.ToUpper() == "std.TreeIndexDown".ToUpper())
                {
                    try
                    {
                        if (view != null && view.Grid != null)
                            await view.Grid.TreeIndexDownAsync();
                    }
                    catch { }
                    return;
                }
                else if (command.ToUpper() == "std.ViewOptions".ToUpper())
                {
                    OptionsWindowHandling.Show();
                    return;
                }
                else if (command.ToUpper() == "std.RefreshAll".ToUpper())
                {
                    // Tabs are refreshed one after another, each awaited before the next. An
                    // exception in one tab stops the loop for the remaining tabs.
                    for (int i = 0; i < Tabs.Count; i++)
                    {
                        await Tabs[i].View.HardRefreshViewAsync(true);
                    }
                    return;
                }
                else if (command.ToUpper() == "std.CloseAll".ToUpper())
                {
                    // All tabs are removed, and StateProvider is told the new count, which is 0,
                    // before the re-render.
                    Tabs.Clear();
                    await StateProvider.ChangeViewCountAsync(this, Tabs.Count);
                    await InvokeAsync(() => StateHasChanged());
                    return;
                }
                else if (command.ToUpper().StartsWith("std.CloseView".ToUpper()))
                {
                    // Close the view with the specified name
                    string viewName = command.Substring(13);
                    // The view name is everything after the first 13 characters, the length of
                    // "std.CloseView", so "std.CloseViewKunden" closes the tab "Kunden". Only the
                    // first tab whose ViewName matches exactly is removed.
                    for (int i = 0; i < Tabs.Count; i++)
                    {
                        if (Tabs[i].ViewName == viewName)
                        {
                            bool wasActive = Tabs[i].Selected;
                            Tabs.RemoveAt(i);
                            // When the active tab was closed, pick the tab before it;
                            // otherwise keep the tab that is still selected.
                            int newSel = wasActive
                                ? Math.Max(0, i - 1)
                                : Tabs.FindIndex(tab => tab.Selected);
                            // Example: with tabs A, B, C and B active, closing B removes index 1
                            // and selects index 0, which is A. Closing C while B is active keeps B
                            // through FindIndex. Closing the only tab gives newSel 0 with no tabs
                            // left, so nothing is selected and ActiveTabIndex is unchanged.
                            if (newSel >= 0 && newSel < Tabs.Count)
                            {
                                if (wasActive)
                                    SetSelectedTab(Tabs[newSel]);
                                ActiveTabIndex = newSel;
                            }
                            // Unlike std.CloseAll, this count update is made without passing this
                            // as sender.
                            await StateProvider.ChangeViewCountAsync(Tabs.Count);
                            await InvokeAsync(() => StateHasChanged());
                            return;
                        }
                    }
                    // When no tab matches, nothing changes and no render is queued.
                    return;
                }
                else if (command.ToUpper() == "std.MandantSelection".ToUpper())
                {
                    MandantSelectionWindowsHandling.Show();
                    return;
                }
                else if (command.ToUpper() == "STD.EXPORTOBJECTFILE".ToUpper() && _fileSelection != null)
                {
                    if (view == null)
                        return;
                    try
                    {
                        List<BasicObject> lst = view.GetSelectedObjects();
                        // Only a non-empty selection is handed to SelectFolder. Any exception,
                        // including one from a null list, is swallowed.
                        if (lst.Count > 0)
                            _fileSelection?.SelectFolder(lst);
                    }
                    catch { }
                    return;
                }
                else if (command.ToUpper() == "std.AboutSession".ToUpper() && _aboutDialog != null)
                {
                    await _aboutDialog.ShowDialog();
                    return;
                }
                else if (PririDex.Common.Hotkeys.DefaultHotkeys.Is(command, "std.ConnectionTest") && _speedtestWindow != null)
                {
                    await ShowSpeedtestWindowAsync();
                    return;
                }
                else if (PririDex.Common.Hotkeys.DefaultHotkeys.Is(command, "std.ShowHotkeys"))
                {
                    // On mobile devices a notice is shown. On other devices this branch does
                    // nothing.
                    if (StateProvider.IsMobileDevice)
                    {
                        await StateProvider.NotifyAsync(this, "Tastenkürzel sind auf diesem Gerät nicht verfügbar.");
                    }
                    return;
                }
                else if (command.ToUpper() == "STD.SHOWOBJECTLOCK")
                {
                    if (_lockDialog == null || view == null || profileCard == null)
                        return;
                    // A missing model yields -1, and any id of -1 or below stops the command. The
                    // class id is read from the card itself, not from its model.
                    int objId = profileCard.ProfileCardModel?.ObjectId ?? -1;
                    if (objId <= -1)
                        return;
                    int clId = profileCard.ClassId;
                    await _lockDialog.ShowDialog(clId, objId);
                    return;
                }
                else if (PririDex.Common.Hotkeys.DefaultHotkeys.Is(command, "std.GotoObjectKey") && DeveloperCommandPolicy.CanUse(StateProvider.GetUser()) && _gotoObjectWindow != null)
                {
                    await _gotoObjectWindow.ShowWindow();
                    return;
                }
                else if (PririDex.Common.Hotkeys.DefaultHotkeys.Is(command, "std.OpenViewByName") && DeveloperCommandPolicy.CanUse(StateProvider.GetUser()) && _openViewByNameWindow != null)
                {
                    await _openViewByNameWindow.ShowWindow();
                    return;
                }
                else if (PririDex.Common.Hotkeys.DefaultHotkeys.Is(command, "std.ShowTrashBin"))
                {
                    if (StateProvider.IsMobileDevice)
                    {
                        await StateProvider.NotifyAsync(this, "Papierkorb ist auf mobilen Geräten nicht verfügbar.");
                        return;
                    }
                    // The recycle-bin parameter defaults to "F". After trimming, a value starting
                    // with T in any casing enables it, so "T" or " true" open the window, while
                    // "F" or "yes" do not.
                    var recycleSetting = Common.Objects.Seltavan.DatabaseParameter.GetParameterValue(StateProvider, "IXVONIXClient", "Version7", "RecycleBin", "F");
                    if (!recycleSetting.Trim().StartsWith("T", StringComparison.OrdinalIgnoreCase))
                    {
                        await StateProvider.NotifyAsync(this, "Papierkorb ist nicht aktiviert.");
                        return;
                    }
                    if (_trashBinWindow != null)
                        await _trashBinWindow.ShowWindow();
                    return;
                }
                else if (command.ToUpper() == "STD.EXIT" && PririDex.Common.Models.Identity.ConfigurationHelper.ApplicationExitRegistered())
                {
                    await PririDex.Common.Models.Identity.ConfigurationHelper.InvokeRequestApplicationExit(this, "STD.EXIT");
                    return;
                }
                else if (command.ToUpper() == "STD.LOGIN" || command.ToUpper() == "STD.EXIT")
                {
                    await StateProvider.LogoutAsync();
                    return;
                }
                else if (command.ToUpper() == "std.UserSecurity".ToUpper())
                {
                    // args.Command is overwritten on the caller's object, and the handler
                    // re-enters with it. The recursion reaches the execview: branch only when
                    // args.Script is empty, because a script replaces Command at the top.
                    args.Command = "execview:Mitarbeiter";
                    await ExecuteCommandHandler(sender, args);
                    return;
                }
                else if (command.ToUpper() == "STD.CLASSRIGHT" || command.ToUpper() == "STD.OPENLICENCEMONITOR" || command.ToUpper() == "STD.FORMDESIGNER" || command.ToUpper() == "STD.SEQUENCEDESIGNER" || command.ToUpper() == "STD.IMPORT" || command.ToUpper() == "STD.LOOKUPTABLES")
                {
                    // These six commands only produce a German "not available" error box, and only
                    // when an SmMessageBox handler exists.
                    var messageBoxHandler = StateProvider.GetMessageBoxHandler() as PririDex.SharedComponents.Controls.SmMessageBox;
                    if (messageBoxHandler != null)
                        await messageBoxHandler.ShowMessageBoxAsync("Die Leistung ist nicht verfügbar.",
                                                MessageType.Error,
                                                MessageBoxButtons.OK);
                    return;
                }
                else if (command.ToUpper() == "STD.SWITCHUSER" && args.Vars != null && args.Vars.ContainsKey("USER"))
                {
                    // The branch needs a Vars dictionary holding USER, and an empty user name ends
                    // the command. PWD is optional and is passed as null when missing or null.
                    string userName = args.Vars["USER"].ToString();
                    if (string.IsNullOrEmpty(userName))
                        return;

                    string password = args.Vars.TryGetValue("PWD", out object passwordValue) ? passwordValue?.ToString() : null;

                    await PririDex.Common.Models.Identity.ConfigurationHelper.InvokeSwitchUser(StateProvider, userName, password);
                    return;
                }
                else if (_searchWindow != null && (command.ToUpper() == "STD.SWITCHFULLTEXTSEARCH" || command.ToUpper() == "STD.DATABASESEARCH" || command.ToUpper() == "STD.FINDOBJECT" || command.ToUpper() == "STD.SEARCHREPLACE"))
                {
                    // Without a profile card, -1 is passed as the class id. With a card, its
                    // ClassId goes to the search window. All four search commands open the same
                    // window.
                    int clId = -1;
                    if (profileCard != null)
                        clId = profileCard.ClassId;
                    await _searchWindow.ShowWindow(clId);
                    return;
                }
                else if (command.ToUpper() == "std.OpenTopDownTreeView".ToUpper())
                {
                    // Open separate top down view
                    await OpenSepView(false, true, true);
                    return;
                }
                else if (command.ToUpper() == "std.OpenBottomUpTreeView".ToUpper())
                {
                    // Open separate bottom up view
                    await OpenSepView(false, false, true);
                    return;
                }
                else if (command.ToUpper() == "std.OpenSeparateView".ToUpper())
                {
                    // Open separate view
                    await OpenSepView(true, true, false);
                    return;
                }
                else if (command.ToUpper() == "STD.WARENKORB")
                {
                    // The cart window needs three things: a card model, that model's current
                    // object, and at least one selected object. The selection keys are converted
                    // with BasicObject.ConvertToStringList and passed along with the current cart
                    // items.
                    if (view == null || profileCard == null || _objectCartWindow == null)
                        return;
                    PririDex.SharedComponents.ProfileCard.Model.ProfileCardModel model = profileCard.ProfileCardModel;
                    if (model == null)
                        return;

                    List<PririDex.Common.Objects.Seltavan.BasicObject> objList = new List<PririDex.Common.Objects.Seltavan.BasicObject>();
                    if (view != null)
                    {
                        objList = view.GetSelectedObjects();
                    }

                    if (StateProvider.DeviceMode == DeviceClass.Mobile || StateProvider.DeviceMode == DeviceClass.Tablet)
                    {
                        MyTabModel? tabModel = GetSelectedTab();
                        if (tabModel != null && tabModel.View != null)
                            await tabModel.View.SetCurrentSelectedControl(ViewControlType.ProfileCard);
                    }

                    BasicObject? actObj = model.GetBasicObject();
                    if (actObj != null && objList.Count > 0)
                        await _objectCartWindow.ShowWindow(actObj, BasicObject.ConvertToStringList(objList), StateProvider.GetCartItems());
                    return;
                }
                else if (command.ToUpper() == "STD.CREATELINK")
                {
                    if (view == null || profileCard == null)
                        return;

                    PririDex.SharedComponents.ProfileCard.Model.ProfileCardModel model = profileCard.ProfileCardModel;
                    if (model != null)
                    {
                        List<PririDex.Common.Objects.Seltavan.BasicObject> objList = new List<PririDex.Common.Objects.Seltavan.BasicObject>();
                        if (view != null)
                        {
                            objList = view.GetSelectedObjects();
                        }
                        if (StateProvider.DeviceMode == DeviceClass.Mobile || StateProvider.DeviceMode == DeviceClass.Tablet)
                        {
                            MyTabModel? tabModel = GetSelectedTab();
                            if (tabModel != null && tabModel.View != null)
                                await tabModel.View.SetCurrentSelectedControl(ViewControlType.ProfileCard);
                        }

                        // Each selected object's key is added to the cart list in turn, but only
                        // when the card model has a current object. This branch never opens the
                        // cart window.
                        if (model.GetBasicObject() != null && objList.Count > 0)
                        {
                            for (int i = 0; i < objList.Count; ++i)
                            {
                                await StateProvider.AddItemToCartList(objList[i].GetKey());
                            }
                        }
                    }
                    else
                    {
                        var messageBoxHandler = StateProvider.GetMessageBoxHandler() as PririDex.SharedComponents.Controls.SmMessageBox;
                        if (messageBoxHandler != null)
                        {
                            await messageBoxHandler.ShowMessageBoxAsync("Bitte wählen Sie ein Objekt aus der Liste aus.",
                                                MessageType.Error, MessageBoxButtons.OK);
                        }
                        if (StateProvider.DeviceMode == DeviceClass.Mobile || StateProvider.DeviceMode == DeviceClass.Tablet)
                        {
                            MyTabModel? tabModel = GetSelectedTab();
                            if (tabModel != null && tabModel.View != null)
                                await tabModel.View.SetCurrentSelectedControl(ViewControlType.Grid);
                        }
                    }
                    return;
                }
                else if (string.Equals(command, "std.DefineView", StringComparison.CurrentCultureIgnoreCase))
                {
                    // The call sends a SeltavanClientHeader whose Method is "OpenViewSettings",
                    // with the literal payload "DUMMY".
                    await StateProvider.CallMethod(new SeltavanClientHeader { Method = "OpenViewSettings" }, "DUMMY");
                    return;
                }
                else if (string.Equals(command, "std.TileHorizontally", StringComparison.CurrentCultureIgnoreCase) || string.Equals(command, "std.TileVertically", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Docking commands are ignored on phone and tablet. Tiling passes the command
                    // name itself to SwitchDockingModeToAsync, so both tile directions share this
                    // one call.
                    if (StateProvider.DeviceMode == DeviceClass.Mobile || StateProvider.DeviceMode == DeviceClass.Tablet)
                        return;
                    MyTabModel? tabModel = GetSelectedTab();
                    if (tabModel != null && tabModel.View != null)
                        await tabModel.View.SwitchDockingModeToAsync(command);
                    return;
                }
                else if (string.Equals(command, "std.WindowsList", StringComparison.CurrentCultureIgnoreCase) || string.Equals(command, "std.Cascade", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (StateProvider.DeviceMode == DeviceClass.Mobile || StateProvider.DeviceMode == DeviceClass.Tablet)
                        return;
                    MyTabModel? tabModel = GetSelectedTab();
                    // Windows-list and cascade both call SwitchDockingModeAsync without arguments.
                    if (tabModel != null && tabModel.View != null)
                        await tabModel.View.SwitchDockingModeAsync();
                    return;
                }
                else if (string.Equals(command, "std.SendToEmailRecipient", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (StateProvider.DeviceMode == DeviceClass.Mobile || StateProvider.DeviceMode == DeviceClass.Tablet)
                        return;
                    MyTabModel? tabModel = GetSelectedTab();
                    if (tabModel == null)
                        return;
                    var v = tabModel.View;
                    if (v == null)
                        return;
                    PririDex.SharedComponents.ProfileCard.ProfileCard? card = v.ProfileCard;
                    if (card == null || card.ProfileCardModel == null)
                        return;
                    // The object comes from the card's data model; without one, no command is
                    // sent. The fixed command string runs through StateProvider with the object as
                    // sender, and exceptions are swallowed.
                    BasicObject basicObject = null;
                    if (tabModel.View.ProfileCard.ProfileCardModel.ObjDataModel != null)
                        basicObject = tabModel.View.ProfileCard.ProfileCardModel.ObjDataModel.GetBasicObject();
                    try
                    {
                        if (basicObject != null)
                            await StateProvider.ExecuteCommandAsync(basicObject, new ExecuteScriptArgs() { Command = "MsExcel_Drucken.ixvonix [ExcelPdf]" });
                    }
                    catch { }
                    return;
                }
                else if (string.Equals(command, "STD.SENDTOCLB", StringComparison.CurrentCultureIgnoreCase))
                {
                    MyTabModel? tabModel = GetSelectedTab();
                    if (tabModel == null)
                        return;
                    var v = tabModel.View;
                    if (v == null)
                        return;
                    PririDex.SharedComponents.ProfileCard.ProfileCard? card = v.ProfileCard;
                    if (card == null || card.ProfileCardModel == null)
                        return;
                    // On phone and tablet only a German notice appears. On desktop the card's
                    // object receives a different fixed command string than the e-mail branch
                    // sends, again with exceptions swallowed.
                    if (StateProvider.DeviceMode == DeviceClass.Mobile || StateProvider.DeviceMode == DeviceClass.Tablet)
                    {
                        try
                        {
                            var messageBoxHandler = StateProvider.GetMessageBoxHandler() as PririDex.SharedComponents.Controls.SmMessageBox;
                            if (messageBoxHandler != null)
                            {
                                await messageBoxHandler.ShowMessageBoxAsync("Die Leistung ist auf mobilen Plattformen nicht verfügbar. Microsoft hat das Versenden von Links aus Gründen der Sicherheit entfernt.",
                                                                            MessageType.Error, MessageBoxButtons.OK);
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        BasicObject? basicObject = null;
                        if (tabModel.View.ProfileCard.ProfileCardModel.ObjDataModel != null)
                            basicObject = tabModel.View.ProfileCard.ProfileCardModel.ObjDataModel.GetBasicObject();
                        try
                        {
                            if (basicObject != null)
                                await StateProvider.ExecuteCommandAsync(basicObject, new ExecuteScriptArgs() { Command = "MsExcel_Drucken.ixvonix [Excel3]" });
                        }
                        catch { }
                    }
                    return;
                }
                else if (string.Equals(command, "std.ChangePassword", StringComparison.CurrentCultureIgnoreCase))
                {
                    // The password window opens with true as its argument, and only when
                    // _updatePassword has been set.
                    if (_updatePassword != null)
                        await _updatePassword.ShowWindow(true);
                    return;
                }
                else if (PririDex.Common.Hotkeys.DefaultHotkeys.Is(command, "std.JoinMobileApp"))
                {
                    if (_qrLoginWindow != null)
                        await _qrLoginWindow.ShowWindow();
                    return;
                }
                else if (string.Equals(command, "std.RedCloud", StringComparison.CurrentCultureIgnoreCase))
                {
                    try
                    {
                        // The splash is shown with a status text, and a render is queued so it
                        // appears before the network request starts.
                        if (SplashHandler != null)
                        {
                            SplashHandler.Show();
                            SplashHandler.SplashText = "Überprüfe offline Views ...";
                            await InvokeAsync(() => StateHasChanged());
                        }

                        var options = PririDex.Common.Serialization.StandardSerializerOptions.GetOptions();
                        GetOfflineViewsRequest offReq = new GetOfflineViewsRequest() { Token = StateProvider.GetTokenId() };
                        PostData<GetOfflineViewsResponse> post = new PostData<GetOfflineViewsResponse>(StateProvider);
                        // The request posts the session token to OpenViewAdvanced/GetOfflineViews
                        // with the standard serializer options. A null reply or a null name list
                        // skips everything up to the finally block.
                        GetOfflineViewsResponse? offResp = await post.PostDataObject("OpenViewAdvanced/GetOfflineViews",
                                            StateProvider.GetHttpClient(), offReq, typeof(GetOfflineViewsRequest), options);
                        if (offResp != null && offResp.OfflineViewNames != null)
                        {
                            // This method only ever sets OfflineModeAvailable to true. An empty
                            // list leaves its previous value unchanged.
                            if (offResp.OfflineViewNames.Count > 0)
                            {
                                OfflineModeHelper.OfflineModeAvailable = true;
                            }
                            // Also delete all remaining views, if there are some cached yet
                            await StateProvider.ClearStoredViews();

                            // Stored views have already been cleared, even when the list is empty.
                            // Each name is cached, stored and has its objects fetched, one at a
                            // time; names that do not end up in the cache are skipped.
                            foreach (string name in offResp.OfflineViewNames)
                            {
                                await CacheView(name);
                                PririDex.Common.Grid.ViewCacheEntry cachedView;
                                if (StateProvider.TryGetViewFromCache(name, out cachedView))
                                {
                                    await StateProvider.StoreView(cachedView);

                                    await StateProvider.GetCachedViewObjects(cachedView);
                                }
                            }
                            // Load all if there are some cached yet

                            if (new List<string>(StateProvider.GetCachedViewNames()).Count > 0)
                                await StateProvider.LoadStoredViews();
                        }
                    }
                    finally
                    {
                        // The splash closes in finally, so it also closes when a request throws.
                        // The exception itself still propagates to the caller.
                        if (SplashHandler != null)
                        {
                            SplashHandler.Close();
                            await InvokeAsync(() => StateHasChanged());
                        }
                    }
                    return;
                }
            }
        }
    }
}
