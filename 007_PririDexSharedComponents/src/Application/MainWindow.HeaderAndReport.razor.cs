/*
 * Builds the header line for the main window and prints grid rows as a report through a script.
 * The header part with user, client name and database info is assembled once and cached in
 * _headerText, while the HTTP/3 note is worked out again on every call. Report creation checks the
 * print context, registers an export operation with GridExportHolder and collects the grid rows.
 * It then checks the connection and client again just before running the script, and it detaches
 * its handlers and ends the progress display on every exit once the operation has started.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using PririDex.Common.Database;
using PririDex.Common.Enum;
using PririDex.Common.Http;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Services;
using PririDex.Common.Settings;
using PririDex.Infrastructure;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.ProfileCard.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace PririDex.SharedComponents.Application
{
    public partial class MainWindow : ComponentBase, IDisposable
    {
        /// <summary>
        /// Stellt den aktuellen Benutzername auf die HeaderZeile
        /// Und gibt diese zurück
        /// </summary>
        private async Task<string> GetHeaderTextAsync()
        {
            // The header part is built only while _headerText is null, so later calls reuse the
            // cached string and send no further server request.
            if (_headerText == null)
            {
                _headerText = String.Empty;
                // With no user set, the null-conditional access adds nothing after the prefix, so
                // the line still starts with the bold user label.
                _headerText += "<b>User: </b>" + StateProvider.GetUser()?.Login;
                // Comparing with true treats a missing user the same as a login without a client.
                if (StateProvider.GetUser()?.MandantLogin == true)
                {
                    // bei einem Mandantenlogin wird der Mandantenname festgestellt
                    var mandant = StateProvider.GetDatabaseParameter().GetSettingsValue(
                        "IXVONIXClient",                      // Programm
                        "Application",                      // Applikation
                        "eANVTyp",                          // Mandantenname
                        true);                              // Legacy
                    // The client segment is added only when the setting returns a non-empty value.
                    if (!string.IsNullOrEmpty(mandant))
                    {
                        _headerText += " <b>Mandant: </b>" + mandant;
                    }
                }

                // um die Datenbank zu ermitteln wird ein eigener Request an den Server gesendet
                var httpClient = StateProvider.GetHttpClient();
                var data = new PostData<DbInfoResponse>(StateProvider);
                var dbRequest = new DbInfoRequest { Token = StateProvider.GetTokenId() };

                var options = PririDex.Common.Serialization.StandardSerializerOptions.GetOptions();

                var dbInfo = await data.PostDataObject("Datamodel/GetDbInfo", httpClient, dbRequest, typeof(DbInfoRequest), options);

                // The database info sits under Request in the response, and a null at any level
                // skips the database segment, leaving only user and client.
                if (dbInfo != null && dbInfo.Request != null && dbInfo.Request.DbInfo != null)
                {
                    // With Database "Main" and DataSource "srv01" this produces " <b> DB:
                    // </b>Main.srv01".
                    _headerText += " <b> DB: </b>" + dbInfo.Request.DbInfo.Database;    //Datenbank
                    _headerText += "." + dbInfo.Request.DbInfo.DataSource;//Server
                    // The version is shown only when both ServerVersion and BuildDate are filled,
                    // though only ServerVersion is printed.
                    if (string.IsNullOrEmpty(dbInfo.Request.DbInfo.ServerVersion) == false
                        && string.IsNullOrEmpty(dbInfo.Request.DbInfo.BuildDate) == false)
                    {
                        _headerText += " <b> Version: </b>";
                        _headerText += dbInfo.Request.DbInfo.ServerVersion;
                    }
                }
            }

            // solange der HTTP/3-Modus noch ermittelt wird, bis zu 3 s darauf warten
            if (Http3State.Mode == Http3Mode.AdaptiveProbing)
            {
                await Http3State.WaitForResolutionAsync(TimeSpan.FromSeconds(3));
            }
            // The HTTP/3 note is added to a local copy and not to the cache, so it follows the
            // current mode and never piles up over repeated calls.
            var result = _headerText ?? string.Empty;
            var mode = Http3State.Mode;
            // Only AutoFallback and ForcedDraft are reported as disabled, so a mode still probing
            // after the three-second wait adds nothing.
            if (mode == Http3Mode.AutoFallback || mode == Http3Mode.ForcedDraft)
            {
                result += " <b> HTTP/3: </b>deaktiviert";
            }
            return result;
        }

        /// <summary>
        /// Druckt die Zeilen des Grids über das angegebene Skript als Bericht.
        /// Vor dem Start werden Kontext, Verbindung und Client-Bereitschaft geprüft.
        /// </summary>
        public async Task CreateReport(SmGrid grid, string script)
        {
            var activeTab = GetActiveTab();
            var profileCard = GetCurrentProfileCard()?.ProfileCardModel;
            // Only an explicit false counts as offline.
            bool isOnline = StateProvider.IsOnline != false,
                 isMobile = StateProvider.DeviceMode is
                    PririDex.Common.Enum.DeviceClass.Phone or PririDex.Common.Enum.DeviceClass.Tablet,
                 isTrash = grid.IsTrashView || activeTab?.IsTrashView == true,
                 isInUpdate = profileCard?.IsInUpdateMode == true;
            // This stamp of tab, card and grid export version is taken before the awaited client
            // check and compared afterwards, to notice that the user switched context meanwhile.
            var initialContext = new GridPrintContextStamp(
                activeTab?.Id, profileCard, grid.ExportContextVersion);
            var clientReady = true;
            // The client probe runs only when no other condition already blocks printing, so
            // clientReady stays true and the guard reports the real reason instead of a missing
            // client.
            if (isOnline && !isTrash && profileCard is not null && !isInUpdate && !isMobile)
            {
                clientReady = await HasClientCoreAsync(CancellationToken.None);
                // Während des Wartens darf sich der Druckkontext nicht geändert haben.
                var currentContext = new GridPrintContextStamp(
                    GetActiveTab()?.Id, GetCurrentProfileCard()?.ProfileCardModel, grid.ExportContextVersion);
                // A changed context ends the call without any message.
                if (!GridPrintRules.IsSameContext(initialContext, currentContext)) return;
                isOnline = StateProvider.IsOnline != false;
                isMobile = StateProvider.DeviceMode is
                    PririDex.Common.Enum.DeviceClass.Phone or PririDex.Common.Enum.DeviceClass.Tablet;
                isTrash = grid.IsTrashView || activeTab?.IsTrashView == true;
                isInUpdate = profileCard?.IsInUpdateMode == true;
            }
            // Evaluate reduces all flags to one guard, and None lets printing go on; a guard whose
            // message is null stops without notifying.
            var guard = GridPrintRules.Evaluate(
                new GridPrintContext(isTrash, profileCard is not null, isInUpdate,
                    isMobile, isOnline, clientReady, GridExportHolder.IsBusy));
            if (guard != GridPrintGuard.None)
            {
                var message = GridPrintRules.GetMessage(guard);
                if (message != null) await StateProvider.NotifyAsync(this, message);
                return;
            }

            // Ohne Objekt der Karteikarte kann außerhalb einer Linkliste nicht gedruckt werden.
            var basicObject = profileCard.GetBasicObject();
            // Inside a link list the exported rows supply the reference object, so a missing card
            // object blocks printing only outside one.
            bool isReportScope = grid.IsUsedInLinkList;
            if (!isReportScope && basicObject is null)
            { await StateProvider.NotifyAsync(this, GridPrintRules.GetMessage(GridPrintGuard.NoProfileCard)); return; }

            // Outside a link list the operation is tied to the key of the card object, while in
            // report scope no key is passed.
            var operation = new GridExportOperation(
                profileCard.CallBackId, grid, isReportScope ? null : basicObject.GetKey());
            if (!GridExportHolder.TryStart(operation))
            { await StateProvider.NotifyAsync(this, GridPrintRules.GetMessage(GridPrintGuard.ExportRunning)); return; }
            // These handlers are removed in the finally block, which is reached only after
            // TryStart succeeded, so the early returns above leave nothing attached.
            grid.ExportContextChanged += OnExportContextChanged;

            var reportEnded = false;
            operation.ProgressChanged += OnExportProgressChanged;
            Exception? exportFailure = null;
            try
            {
                try
                {
                // A null result ends the method through the cleanup without a message, and so does
                // SetRows returning false.
                var baumExport = await grid.CollectExportRowsAsync(operation.CancellationToken);
                if (baumExport != null)
                {
                    if (operation.SetRows(
                        baumExport.Value.Captions,
                        baumExport.Value.Rows,
                        baumExport.Value.Keys,
                        baumExport.Value.RowIds))
                    {
                        // In report scope the first exported key picks the sender, so keys
                        // ["A","B"] run the script with the object of "A".
                        var rootKey = operation.Keys.FirstOrDefault();
                        BasicObject referenceObject = isReportScope
                            ? (rootKey == null ? null! : Bom.GetBasicObject(rootKey)!)
                            : basicObject;
                        if (referenceObject is null)
                            throw new InvalidOperationException(
                                "The object of the first exported row is not available, so the report cannot start.");
                        // The export id goes to the script as a variable under
                        // GridExportIdVariable.
                        var args = new ExecuteScriptArgs
                        {
                            Command = script,
                            Sender = referenceObject,
                            Vars = new Dictionary<string, object>
                            {
                                [GridExportIdVariable] = operation.ExportId,
                            },
                        };

                        // Verbindung und Client werden unmittelbar vor dem Start erneut geprüft.
                        bool isOnlineBeforeDispatch = StateProvider.IsOnline != false;
                        // The client is probed only when online, and the operation's token lets a
                        // cancelled export abort this wait.
                        bool clientReadyBeforeDispatch = isOnlineBeforeDispatch
                            && await HasClientCoreAsync(operation.CancellationToken);
                        // A cancellation during the probe surfaces here and is handled as a
                        // cancel, not as a failure.
                        operation.CancellationToken.ThrowIfCancellationRequested();
                        var issue = GridPrintRules.EvaluateBeforeDispatch(
                            isOnlineBeforeDispatch, clientReadyBeforeDispatch);
                        // There are three outcomes before start: a blocking issue fails with its
                        // message, a card now in update mode or showing another object cancels
                        // quietly, and a card object missing from the exported keys fails with
                        // CardOutsideSelection.
                        if (issue != GridPrintGuard.None)
                        {
                            GridExportHolder.Fail(operation);
                            await StateProvider.NotifyAsync(this, GridPrintRules.GetMessage(issue));
                        }
                        else if (profileCard.IsInUpdateMode ||
                            (!isReportScope && profileCard.GetBasicObject()?.GetKey() != basicObject.GetKey()))
                            GridExportHolder.Cancel(operation);
                        else if (!isReportScope &&
                            !operation.Keys.Contains(basicObject.GetKey(), StringComparer.Ordinal))
                        {
                            GridExportHolder.Fail(operation);
                            await StateProvider.NotifyAsync(
                                this, GridPrintRules.GetMessage(GridPrintGuard.CardOutsideSelection));
                        }
                        else
                        {
                            // The legacy job mark is ended in the catch if starting the script
                            // throws, and otherwise by the continuation when the script task
                            // finishes, even if waiting for it is cancelled.
                            var legacyJob = GridExportHolder.MarkLegacyJobStarted();
                            Task<string?> scriptTask;
                            try
                            {
                                scriptTask = isReportScope
                                    ? referenceObject.ExecuteScript(args, profileCard.CallBackId)
                                    : profileCard.ObjDataModel.ExecuteScript(args, profileCard.CallBackId);
                            }
                            catch
                            {
                                GridExportHolder.MarkLegacyJobEnded(legacyJob);
                                throw;
                            }
                            _ = scriptTask.ContinueWith(_ => GridExportHolder.MarkLegacyJobEnded(legacyJob),
                                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                                TaskScheduler.Default);
                            await WaitForScriptAsync(scriptTask, operation.CancellationToken);
                            // Complete is reached only when waiting for the script returns without
                            // an exception.
                            GridExportHolder.Complete(operation);
                        }
                    }
                }
                }
                catch (OperationCanceledException)
                {
                    GridExportHolder.Cancel(operation);
                }
                catch (Exception ex)
                {
                    // Other exceptions are kept here and handled after the catch blocks, where the
                    // operation is failed and the error is shown in the grid.
                    exportFailure = ex;
                }
                if (exportFailure is not null)
                {
                    GridExportHolder.Fail(operation);
                    await grid.ShowExportErrorAsync(exportFailure);
                }
            }
            finally
            {
                grid.ExportContextChanged -= OnExportContextChanged;
                operation.ProgressChanged -= OnExportProgressChanged;
                // Die Fortschrittsanzeige wird unabhängig von Erfolg oder Fehler abgebaut.
                reportEnded = true;
                // Being in finally, the progress display is also removed after a cancellation or
                // an error.
                await grid.EndReportProgressAsync();
                // Cancel is called on every exit from the try block, including after Complete or
                // Fail.
                GridExportHolder.Cancel(operation);
            }
        }
    }
}
