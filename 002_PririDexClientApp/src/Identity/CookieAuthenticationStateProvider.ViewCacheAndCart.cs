/*
 * Caches profile-card data for the objects on a view's current page in local storage, together
 * with the lookup lists those cards use, and also relays notifications, commands and view-type
 * changes through async events and keeps an in-memory cart list. GetCachedViewObjects decodes the
 * page, groups object ids by class and loads each class's profile card. It then stores the card's
 * lookup tables, requests display data per class and writes one serialized record per object plus
 * a pipe-separated index. Lookup lists are fetched from the OpenLookup endpoint through
 * LookupRequestGate and saved under "Lookup$" keys.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components.Authorization;
using Sentry;
using PririDex.Common;
using PririDex.Common.Enum;
using PririDex.Common.Grid;
using PririDex.Common.Helpers;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using Exception = System.Exception;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Delegates;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.ProfileCard.Model;

namespace PririDex.ClientApp.Identity;
public partial class CookieAuthenticationStateProvider : AuthenticationStateProvider, IAccountManagement
{
    private static readonly TimeSpan CachedTokenValidationTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Works in two passes: first it collects object ids per class and loads profile cards, then it
    /// fetches and stores card data for each class that has a card.
    /// </summary>
    public async Task GetCachedViewObjects(ViewCacheEntry? viewCacheEntry)
    {
        #region Check Parameter
        // Null input or a missing DataResult returns without touching storage.
        if (viewCacheEntry == null) return;
        if (viewCacheEntry.DataResult == null) return;
        #endregion

        // Keyed by class id; a class enters only when its card was found, and the second pass
        // handles only these classes.
        var profileCards = new Dictionary<int, PririDex.Common.Objects.ProfileCard.ProfileCard>();
        if (viewCacheEntry.DataResult is Data dataRes)
        {
            if (dataRes.DataEnvelope != null && dataRes.DataEnvelope.CurrentPageData != null)
            {
                // CurrentPageData holds bytes, decoded as UTF-8 text before deserializing.
                var values = System.Text.Encoding.UTF8.GetString(dataRes.DataEnvelope.CurrentPageData);
                var data = Converter.DeserializeSingeObjectData(values, null);

                // Ids are appended without a duplicate check, so an object listed twice yields two
                // entries, e.g. class 12 → [5, 5].
                var objectsByClass = new Dictionary<int, List<int>>();
                ISyncLocalStorageService? store = GetLocalStorage();
                foreach (var d in data)
                {
                    // Any exception here silently skips the rest of this data row's objects.
                    try
                    {
                        var o = DataConverter.ConvertToObjectItem(this, d.Data, CancellationToken.None);
                        foreach (var i in o)
                        {
                            int clsId = i.GetClassId();
                            int objId = i.GetObjectId();

                            // If GetProfileCard returns null the class is not recorded, so the
                            // next object of that class asks again.
                            if (!profileCards.ContainsKey(clsId))
                            {
                                var profileCard = await PririDex.SharedComponents.ProfileCard.ProfileCard.GetProfileCard(this, clsId);
                                if (profileCard != null)
                                {
                                    var lookupTables = profileCard.GetLookupTables();
                                    // Lookup tables are stored before the card is registered; if
                                    // storing throws, the card is not added and the class is
                                    // skipped in the second pass.
                                    await StoreLookupTables(lookupTables, clsId);

                                    profileCards.Add(clsId, profileCard);
                                    // Marks in storage that a card exists for this class, e.g. key
                                    // "HasProfileCard$12" = "TRUE".
                                    await store.SetItemAsync($"HasProfileCard${clsId}", "TRUE");
                                }
                            }

                            List<int> ids = new ();
                            if (objectsByClass.ContainsKey(clsId))
                                ids = objectsByClass[clsId];
                            else
                                objectsByClass.Add(clsId, ids);
                            
                            ids.Add(objId);
                        }
                    }
                    catch { }
                }

                // A failure for one class is swallowed, so the remaining classes are still
                // processed.
                foreach (var objPair in objectsByClass)
                {
                    try
                    {
                        if (profileCards.TryGetValue(objPair.Key, out PririDex.Common.Objects.ProfileCard.ProfileCard? profileCard))
                        {
                            // Requests display data for all collected ids of the class in one call
                            // and gets JSON back.
                            var pcJson = await ProfileCardModel.DisplayObjectDataAsync(this, objPair.Key, objPair.Value, CancellationToken.None, profileCard.ScreenName);
                            if (!string.IsNullOrEmpty(pcJson))
                            {
                                List<ObjectData>? pcData = null;
                                try
                                {
                                    pcData = Converter.DeserializeSingeObjectData(pcJson, null);
                                }
                                catch (Exception ex)
                                {
                                    Log4NetLogger.Debug(typeof(CookieAuthenticationStateProvider), "GetCachedViewObjects failed", ex);
                                }
                                // Unparsable JSON skips this class only.
                                if (pcData == null) continue;
                                foreach (var itemData in pcData)
                                {
                                    int objId;
                                    // objId here is a row index within itemData.Data; the real
                                    // object id is read from the row's OBJECT_ID field below.
                                    for (objId = 0; objId < itemData.Data.Count; objId++)
                                    {
                                        var dataItem = itemData.Data[objId];
                                        if (dataItem != null)
                                        {
                                            var lst = new List<ObjectData>();
                                            // Each row is wrapped in its own ObjectData with a
                                            // copy of the columns, so it can be serialized and
                                            // stored on its own.
                                            var profilCardItemData = new ObjectData() { Columns = itemData.Columns.ToList(), Data = new List<object>() };
                                            profilCardItemData.Data.Add(dataItem);
                                            lst.Add(profilCardItemData);

                                            string doc = Converter.SerializeSingeObjectData(lst);
                                            // The index is re-read for every row, so entries added
                                            // by earlier rows are seen.
                                            string index = await store.GetItemAsync<string>("ProfileCardData$");
                                            if (string.IsNullOrEmpty(index))
                                            {
                                                index = string.Empty;
                                            }

                                            // Both ids start at -1; a missing field, or a value
                                            // TryParse rejects (which yields 0), fails the
                                            // greater-than-zero check and nothing is stored.
                                            int clsId = -1;
                                            int objId2 = -1;
                                            var itemDict = dataItem as IDictionary<string, object?>;
                                            if (itemDict != null)
                                            {
                                                if (itemDict.TryGetValue("OBJECT_ID", out var v)) { int.TryParse(v.ToString(), out objId2); }
                                                if (itemDict.TryGetValue("CLASS_ID", out var c)) { int.TryParse(c.ToString(), out clsId); }
                                            }
                                            if (clsId > 0 && objId2 > 0)
                                            {
                                                // Entries take the form "cls,obj|"; prefixing "|"
                                                // lets the first entry match too. For index
                                                // "12,5|12,50|", searching "|12,5|" in
                                                // "|12,5|12,50|" succeeds, while "|2,5|" does not
                                                // falsely match.
                                                if (("|" + index).IndexOf($"|{clsId},{objId2}|", StringComparison.Ordinal) < 0)
                                                {
                                                    index = $"{index}{clsId},{objId2}|";
                                                    await store.SetItemAsync("ProfileCardData$", index);
                                                }

                                                // Written even when the index already holds the
                                                // entry, so newer data replaces the older record.
                                                await store.SetItemAsync($"ProfileCardData${clsId},{objId2}", doc);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
        }
    }

    /// <summary>
    /// Only LookupCombo and Combobox controls are stored; other control types are ignored.
    /// </summary>
    private async Task StoreLookupTables(List<PcControl> lookupTables, int clsId)
    {
        foreach (var l in lookupTables)
        {
            if (l.Type == (int)Common.Objects.ProfileCard.Enum.ControlType.LookupCombo)
                await StoreLookupCombo(l);
            else if (l.Type == (int)Common.Objects.ProfileCard.Enum.ControlType.Combobox)
                await StoreLookup(l, clsId);
        }
    }

    /// <summary>
    /// Resolves the class column named by the control, follows its RefClassId to the lookup class
    /// and caches that class's items under "Lookup$" plus the class name.
    /// </summary>
    private async Task StoreLookup(PcControl lookupTable, int clsId)
    {
        var cm = GetClassManager();
        if (cm == null)
            return;

        var cls = await cm.GetClassAsync(clsId);
        if (cls != null)
        {
            if (cm.HasColumn(cls, lookupTable.ColumnName))
            {
                var col = cm.GetColumn(cls, lookupTable.ColumnName);
                if (col != null)
                {
                    var lkpClass = await cm.GetClassAsync(col.RefClassId);
                    if (lkpClass != null)
                    {
                        var lst = await this.LookupItems(string.Empty, lkpClass.Name, lkpClass, cm);
                        if (lst != null)
                        {
                            await this.GetLocalStorage().SetItemAsync($"Lookup${lkpClass.Name}", lst);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fetches the named lookup with the URL-encoded session token. Returns null on a request
    /// error, a non-success status or an empty result, and otherwise returns converted items.
    /// </summary>
    private async Task<List<PririDex.SharedComponents.ProfileCard.Model.LookupComboItemModel>?> LookupItems(string token, string name, Class lkpClass, ClassManager cm)
    {
        List<PririDex.SharedComponents.ProfileCard.Model.LookupComboItemModel>? lst = null;
        string url = $"{GetHttpClient().BaseAddress}OpenLookup/GetLookupByName?lookupName={System.Web.HttpUtility.UrlEncode(name)}&token={System.Web.HttpUtility.UrlEncode(GetTokenId())}";
        SeltavanObjects? samObjData = null;
        // Network and JSON errors are swallowed; samObjData stays null and the method returns
        // null.
        try
        {
            HttpResponseMessage response = await LookupRequestGate.GetAsync(GetHttpClient(), url);

            if (response.IsSuccessStatusCode)
            {
                samObjData = await response.Content.ReadFromJsonAsync<SeltavanObjects>();
            }
        }
        catch { }

        if (samObjData != null)
        {
            if (samObjData.Objects.Any())
            {
                var lkpItems = PririDex.SharedComponents.Api.Objects.DataConverter.ConvertToLookupItems(await PririDex.SharedComponents.Api.Objects.DataConverter.ConvertToDataTable(samObjData, cm), cm);
                for (int j = 0; j < lkpItems.Count; j++)
                {
                    // Non-SVG images are replaced by a 16-pixel image URL built from the class id
                    // and item key; the check is case-insensitive, so "icon.svg" keeps its value.
                    if (!string.IsNullOrWhiteSpace(lkpItems[j].Image) && !lkpItems[j].Image.ToUpper().EndsWith(".SVG"))
                    {
                        var iUrl = PririDex.SharedComponents.NavBar.MenuLoader.GetLookupImageUrl(this._imgCacheService, this, 16, lkpClass.Id, true, lkpItems[j].KeyText);
                        lkpItems[j].Image = iUrl;
                    }
                }

                // Puts an entry with a null Id at the top so the list offers an empty choice
                // first; StoreLookupCombo adds no such entry.
                lkpItems.Insert(0, new PririDex.SharedComponents.ProfileCard.Model.LookupComboItemModel() { DisplayText = "(Leer)", Id = null, Image = string.Empty, KeyText = "(Leer)" });
                return lkpItems;
            }
        }
        return lst;
    }

    /// <summary>
    /// The lookup name comes from the control's NumberFormat; a blank value stores nothing.
    /// </summary>
    private async Task StoreLookupCombo(PcControl lookupTable)
    {
        if (string.IsNullOrWhiteSpace(lookupTable.NumberFormat))
            return;

        string name = lookupTable.NumberFormat;
        var cm = GetClassManager();
        if (cm == null)
            return;

        string url = $"{GetHttpClient().BaseAddress}OpenLookup/GetLookupByName?lookupName={System.Web.HttpUtility.UrlEncode(name)}&token={System.Web.HttpUtility.UrlEncode(GetTokenId())}";
        SeltavanObjects? samObjData = null;
        try
        {
            HttpResponseMessage response = await LookupRequestGate.GetAsync(GetHttpClient(), url);

            if (response.IsSuccessStatusCode)
            {
                samObjData = await response.Content.ReadFromJsonAsync<SeltavanObjects>();
            }
        }
        catch { }

        if (samObjData != null)
        {
            if (samObjData.Objects.Any())
            {
                var store = GetLocalStorage();
                var lkpItems = PririDex.SharedComponents.Api.Objects.DataConverter.ConvertToLookupItems(await PririDex.SharedComponents.Api.Objects.DataConverter.ConvertToDataTable(samObjData, cm), cm);
                // Items are stored as converted, without the image rewriting or the empty entry
                // that LookupItems adds.
                await store.SetItemAsync($"Lookup${name}", lkpItems);
            }
        }
    }
    public event AsyncEventHandler<string>? Notify;
    /// <summary>
    /// Does nothing when no handler is attached.
    /// </summary>
    public async Task NotifyAsync(object? sender, string message)
    {
        if (Notify != null)
            await Notify(sender, message);
    }
    public event AsyncEventHandler<ExecuteScriptArgs>? OnExecuteCommand;
    public async Task ExecuteCommandAsync(object? sender, ExecuteScriptArgs command)
    {
        // The sender is remembered weakly, so it is not kept alive, and this happens even when no
        // handler is attached.
        _lastSender = new WeakReference(sender);
        if (OnExecuteCommand != null)
            await OnExecuteCommand(sender, command);
    }
    public event AsyncEventHandler<ViewControlType>? OnChangeViewControlType;
    public async Task ChangeViewControlTypeAsync(ViewControlType vct)
    {
        // Re-entry guard: a handler that triggers another change while one is running gets an
        // immediate return, and that nested change is dropped.
        if (_isChangingViewControlType)
        {
            return;
        }

        _isChangingViewControlType = true;
        try
        {
            if (OnChangeViewControlType != null)
                await OnChangeViewControlType.Invoke(null, vct);
        }
        finally
        {
            // Reset in finally so a throwing handler does not block later changes.
            _isChangingViewControlType = false;
        }
    }

    /// <summary>
    /// The cart acts as a set: adding a value already present does nothing and raises no event;
    /// otherwise handlers receive the new count.
    /// </summary>
    public async Task AddItemToCartList(string value)
    {
        if (!_objectCartList.Contains(value))
        {
            _objectCartList.Add(value);
            if (CartItemsChanged != null)
                await CartItemsChanged.Invoke(this, _objectCartList.Count);
        }
    }

    /// <summary>
    /// Removing an absent value neither changes the list nor raises CartItemsChanged.
    /// </summary>
    public async Task RemoveItemFromCartList(string value)
    {
        if (_objectCartList.Contains(value))
        {
            _objectCartList.Remove(value);
            if (CartItemsChanged != null)
                await CartItemsChanged.Invoke(this, _objectCartList.Count);
        }
    }

    public int GetCartListCount()
    {
        return _objectCartList.Count;
    }

    /// <summary>
    /// Attaches login, email and user id to the Sentry scope; with no current user the scope is
    /// left unchanged.
    /// </summary>
    private void ConfigureSentryScope(Scope scope)
    {
        if (_currentUser != null)
        {
            scope.User = new SentryUser
            {
                Username = _currentUser.Login,
                Email = _currentUserEmail,
                Other = { ["user_id"] = _currentUser.Id.ToString() }
            };
        }
    }

    /// <summary>
    /// Pairs a token validation outcome with the response body, which may be null.
    /// </summary>
    private readonly record struct TokenValidationResult(TokenValidation Kind, string? Body);

    /// <summary>
    /// Plain holder for claim fields, all nullable strings.
    /// </summary>
    public class RoleClaim
    {
        public string? Issuer { get; set; }
        public string? OriginalIssuer { get; set; }
        public string? Type { get; set; }
        public string? Value { get; set; }
        public string? ValueType { get; set; }
    }
}
