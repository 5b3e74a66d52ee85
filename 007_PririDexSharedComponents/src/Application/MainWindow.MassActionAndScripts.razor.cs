/*
 * Handles follow-ups to user actions in the main window. Confirmed link deletions are passed on to
 * the delete routine, and background mass actions are confirmed in two dialog steps. Script
 * requests either run a server script or navigate or download. It also finds tree items by value,
 * handles Esc on tabs and reads the table performance setting. Views are loaded with an offline
 * cache, and that cache is also filled by a background prefetch. A pending activated view name is
 * stored in the window and used by one view load only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PririDex.Common.Dialog;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Controls;
using PririDex.Common.Grid;

namespace PririDex.SharedComponents.Application
{
    public partial class MainWindow : IDisposable
    {
        /// <summary>
        /// Runs the link deletion only when the user answered Yes; its result is discarded.
        /// </summary>
        private async Task DeleteLinks(DialogResult result, List<BasicObject> lst)
        {
            if (result == DialogResult.Yes)
            {
                _ = await DeleteLinks(lst);
            }
        }

        /// <summary>
        /// Expects a non-null massActionBox, and at least one selected object when cm is given. For
        /// 3 objects of a class displayed as "Person", the default text is "Massenänderung 3
        /// Objekte (Person)".
        /// </summary>
        private async Task CheckStartMassenaktion(DialogResult result, SmMassActionBox? massActionBox, ClassManager? cm, Func<DialogResult, string, Task>? callback, List<BasicObject> lstSelectedObjects)
        {
            if (result == DialogResult.Yes)
            {
                string sMessage = "Möchten Sie eine Massenaktion im Hintergund für " + lstSelectedObjects.Count.ToString();
                sMessage += " Objekte starten?";
                string sDefaultText = "Massenänderung " + lstSelectedObjects.Count.ToString() + " Objekte";
                if (cm != null)
                {
                    // Only the first selected object's class labels the action, even if the
                    // selection mixes classes.
                    Class? oClass = await cm.GetClassAsync(lstSelectedObjects[0].ClassId);
                    if (oClass != null)
                    {
                        sDefaultText += " (" + oClass.DisplayName + ")";
                    }
                }

                await massActionBox!.ShowMessageBoxAsync(sMessage, MessageType.Info, MessageBoxButtons.YesNo, sDefaultText, null, async (result2, inputText) =>
                {
                    // A confirmed second dialog hands the text the user entered to the callback.
                    if (callback != null && result2 == DialogResult.Yes)
                    {
                        await callback(result2, inputText);
                    }
                    else if (callback != null)
                    {
                        await callback(DialogResult.Yes, string.Empty);
                    }
                });
            }
            else if (callback != null)
                {
                    await callback(result, string.Empty);
                }
        }

        private async Task ExecuteScript(object sender, ExecuteScriptArgs args)
        {
            switch (args.ScriptType)
            {
                // The "/scripts/" check runs before the service prefix is added, so a path already
                // starting with "/" keeps its own location. A path that already contains the
                // execute segment gets no prefix.
                case ScriptType.Execute:
                    string sPath = args.Path;
                    if (!sPath.StartsWith("/"))
                    {
                        sPath = "/scripts/" + sPath;
                    }
                    if (!sPath.Contains("io.seltavan.web2/execute/"))
                    {
                        sPath = "io.seltavan.web2/execute/" + sPath;
                    }
                    await oSeltavanService.ExecuteScriptAsync(sPath, args.ClassId, args.ObjectId, args.HasPrompt, args.Message).ConfigureAwait(false);
                    break;

                case ScriptType.Navigate:
                    // The [HOSTAPP] and [URLPORT] placeholders are filled from the current app
                    // settings.
                    string sSeltavanURL = args.Path.Replace("[HOSTAPP]", AppSettingsFactory.GetCurrentSettings().HostApp)
                        .Replace("[URLPORT]", AppSettingsFactory.GetCurrentSettings().UrlPort);

                    // Without browser navigation the app navigates internally. Otherwise the URL
                    // is fetched through the service as a download, using the given title and the
                    // JS runtime.
                    if (!args.UsingBrowserNavigate)
                    {
                        _nav.NavigateTo(sSeltavanURL);
                    }
                    else
                    {
                        bool bTmp = await oSeltavanService.DownloadFileFromStreamAsync(sSeltavanURL, args.BrowserNavigateTitel, this._jsRuntime);
                    }
                    break;
                // Other script types are ignored.
                default:
                    break;
            }
        }

        /// <summary>
        /// Depth-first search that checks each item before its children and its children before
        /// later siblings. It returns the first match, or null when nothing matches or items is
        /// null.
        /// </summary>
        private TSelectableItem? FindItem(IEnumerable<TSelectableItem>? items, string value) => items?
        .SelectMany(i => i.value == value
            ? new[] { i }
            : FindItem(i.items, value) is { } found
                ? new[] { found }
                : Enumerable.Empty<TSelectableItem>())
        .FirstOrDefault();

        /// <summary>
        /// Returns true only when a resource tab was closed. Otherwise it resets the document's
        /// scan state and returns false, so the caller can go on handling Esc.
        /// </summary>
        private bool HandleEscDown(MyTabModel? t)
        {
            if (t == null || t.Document is null)
                return false;
            // Ressourcenansicht mit Esc schließen
            if (t.Document.Object is Resource)
            {
                // Closing is started without being awaited.
                _ = TryCloseTab(t);
                return true;
            }
            t.Document!.State = AppObject.ScanMode.none;
            return false;
        }

        private async Task<double> GetTablePerformanceTime()
        {
            string sPerformanceTime = AppSettingsFactory.GetCurrentSettings().TablePerformanceTime;
            // Parsed with the current culture. Text that does not parse leaves the value at 0,
            // which is returned unchanged.
            bool bConverted = double.TryParse(sPerformanceTime, out double dPerformanceTime);
            // Only values above 10 are replaced. For "12" an error is shown, "1" is stored, and 1
            // is returned. The message box is not awaited, so the reset goes ahead while it is
            // shown.
            if (dPerformanceTime > 10)
            {
                // Warnung Ausserhalb wertebereich
                _ = _mb.ShowMessageBoxAsync("Der Parameter TablePerformanceTime " + "'" + dPerformanceTime.ToString() + "'" + " liegt ausserhalb des erlaubten Wertebereichs (0<x<10).", MessageType.Error);
                // Default Wert setzen: 1
                await AppSettingsFactory.SetAppSettingsAsync("TablePerformanceTime", "1");
                return dPerformanceTime = 1;
            }
            return dPerformanceTime;
        }

        private async Task<SeltavanView?> LoadView(SeltavanView? sv)
        {
            string sViewName = string.Empty;
            if (sv != null)
            {
                sViewName = sv.ViewNameIntern;
            }
            // A pending activated name overrides the name from sv and is cleared, so it affects
            // only this load.
            if (_sViewNameActivated != string.Empty)
            {
                sViewName = _sViewNameActivated;
                _sViewNameActivated = string.Empty;
            }

            SeltavanView? result = null;
            // Caching applies only to offline accounts running on WebAssembly. All other cases go
            // straight to the service.
            bool caching = Auth.IsOfflineAccount && PlatformService.IsWasmPlatform();
            const int prefetchMax = 15;

            // Helfer: erneut aus DB holen
            async Task<SeltavanView?> LoadFromService()
            {
                // A blank name skips the service call and yields null.
                if (string.IsNullOrWhiteSpace(sViewName))
                    return null;

                return await oSeltavanService.GetViewAsync(sViewName);
            }

            if (caching)
            {
                // 1️⃣ versuchen aus Cache
                result = ViewCacheService.ResolveView(sViewName);

                // 2️⃣ Fallback: aus Kontext holen
                if (result == null && sv != null)
                    result = sv.Context;

                // 3️⃣ Falls nichts vorhanden → fallback auf DB
                if (result == null)
                {
                    // Only views fetched from the service are written to the cache. A view taken
                    // from sv.Context is not written.
                    result = await LoadFromService();

                    if (result != null && !string.IsNullOrWhiteSpace(sViewName))
                        ViewCacheService.Upsert(sViewName, result);
                }

                // 4️⃣ Hintergrund: offline views nachziehen (max 15 total)
                if (result != null)
                {
                    // The prefetch is fire-and-forget, so LoadView returns its result without
                    // waiting for it.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Anzahl aktuell gecachter views
                            int cached = ViewCacheService.Count;

                            if (cached >= prefetchMax)
                                return;

                            // views vom Server holen
                            var resp = await oSeltavanService
                                .GetOfflineViews()
                                .ConfigureAwait(false);

                            if (resp?.Views == null || resp.Views.Count == 0)
                                return;

                            // With 12 views cached, at most 3 more are fetched. Views already
                            // cached and failed fetches do not reduce the remaining count.
                            int remaining = prefetchMax - cached;

                            foreach (var vname in resp.Views)
                            {
                                if (remaining <= 0)
                                    break;

                                if (ViewCacheService.ContainsView(vname))
                                    continue;

                                // <<< exakt wie bei sViewName aufrufen
                                var view =
                                    await oSeltavanService.GetViewAsync(vname?.Trim() ?? string.Empty);

                                if (view != null)
                                {
                                    ViewCacheService.Upsert(vname, view);
                                    remaining--;
                                }
                            }
                        }
                        catch
                        {
                            // bewusst silent
                        }
                    }).ConfigureAwait(false);
                }
            }
            else
            {
                // kein caching → direkt DB
                result = await LoadFromService();
            }

            return result;
        }
    }
}
