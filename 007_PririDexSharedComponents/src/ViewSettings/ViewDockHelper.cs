using System.Globalization;
using System.Text;
using System.Text.Json;
using Telerik.Blazor.Components;
using PririDex.Infrastructure.Service;
using PririDex.Infrastructure.Data;
using PririDex.Common.Requests;
using PririDex.Common.Identity;
using PririDex.Common.Serialization;

namespace PririDex.SharedComponents.ViewSettings
{
    /// <summary>
    /// Envelope stored per view; Version gates whether a stored layout is still used.
    /// </summary>
    public class ViewDockState
    {
        public string? Id { get; set; }
        public string? Version { get; set; }
        public DockManagerState? DockManagerState { get; set; }
    }

    public static class ViewDockHelper
    {
        public const string CurrentVersion = "1";
        private const string StandardPane = "wwwroot/_content/PririDex.SharedComponents/pane_standard.json";

        public static bool IsCurrentVersion(ViewDockState? state)
        {
            return state != null && state.Version == CurrentVersion;
        }

        // get the base dock manager state with pane layout information from the given json file
        public async static Task<ViewDockState?> GetDockManagerStateFromResourceName(IHelperService helperService, string resourceName, string viewName, string id)
        {
            //load the Dock-State from the View
            string json =  await helperService.LoadJsonAsync(resourceName);

            return GetDockManagerStateFromJson(json, viewName, id);
        }
        // get the default docking state
        public async static Task<string?> GetDefaultPaneAsync(IHelperService helperService)
        {
            return await helperService.LoadJsonAsync(StandardPane);
        }
        public async static Task<ViewDockState?> GetDefaultDockManagerStateAsync(IHelperService helperService, string viewName, string id)
        {
            //load the Dock-State from the View
            string json = await helperService.LoadJsonAsync(StandardPane);
            return GetDockManagerStateFromJson(json, viewName, id);
        }

        // read a serialized dock state. Returns null when the json is empty, cannot be deserialized
        // or does not have the current version
        public static ViewDockState? GetDockManagerStateFromJson(string json, string viewName, string id)
        {
            ViewDockState? result = null;
            try
            {
                // Replacement happens on the raw text, so the markers must sit inside JSON
                // strings; the values are JSON-escaped so quotes or backslashes in a name keep the
                // document valid.
                if (!string.IsNullOrEmpty(json))
                {
                    // layouts can contain markers for the view name, the id and the version
                    json = json.Replace("@View", JsonEncodedText.Encode(viewName ?? string.Empty).Value);
                    json = json.Replace("@Id", JsonEncodedText.Encode(id ?? string.Empty).Value);
                    json = json.Replace("@Version", JsonEncodedText.Encode(CurrentVersion).Value);

                    //set the options to allow specific keywords in the serialized json
                    JsonSerializerOptions options = StandardSerializerOptions.GetOptions();

                    //deserialize the json
                    result = JsonSerializer.Deserialize<ViewDockState>(json, options);
                }
            }
            catch (Exception ex)
            {
                // A parse failure leaves result null and the caller gets null, so no exception
                // reaches it.
                LogRejectedState(viewName, $"could not be deserialized and is ignored: {ex.Message}");
            }
            // A state without a version, or with an older one, counts as missing so callers fall
            // back to the default layout.
            if (!IsCurrentVersion(result))
            {
                if (result != null)
                    LogRejectedState(viewName, $"has version '{result.Version}' but version '{CurrentVersion}' is expected and is ignored");
                return null;
            }
            return result;
        }

        private static void LogRejectedState(string viewName, string reason)
        {
            PririDex.Common.Logging.Log4NetLogger.Warn(typeof(ViewDockHelper), $"The dock layout of view '{viewName}' {reason}");
        }

        /// <summary>
        /// Order of sources: local storage, then the server copy, then the standard pane file. The
        /// returned state always gets the given id, except when every source fails.
        /// </summary>
        public async static Task<ViewDockState?> LoadDockManagerStateAsync(IAccountManagement stateProvider, IHelperService helperService, string viewName, string id)
        {
            ViewDockState? dockManagerState = null;

            // An empty view name skips both stores and returns the standard layout directly.
            if (!String.IsNullOrEmpty(viewName))
            {
                try
                {
                    //load the Dock-State from local storage
                    string? dockManagerStateJson = await (stateProvider.GetLocalStorage().GetItemAsync<string>("DockState_" + viewName));

                    //if not exists
                    if (String.IsNullOrEmpty(dockManagerStateJson))
                    {
                        //load the JSON State from API
                        PostData<SaveDockingStateResponse> webData = new PostData<SaveDockingStateResponse>(stateProvider);
                        // Loading uses the same request type as saving, with only the token and
                        // view name filled.
                        SaveDockingStateRequest request = new SaveDockingStateRequest() { Token = stateProvider.GetTokenId(), ViewName = viewName };
                        JsonSerializerOptions options = StandardSerializerOptions.GetOptions();
                        SaveDockingStateResponse? response = await webData.PostDataObject("ViewSettings/LoadDockingState", stateProvider.GetHttpClient(), request, typeof(SaveDockingStateRequest), options);


                        // A missing, failed or empty server answer falls through to the standard
                        // pane file.
                        if (response == null || response.Result != "OK" || response.DockState == null || string.IsNullOrEmpty(response.DockState.DockManagerStateBase64))
                            dockManagerStateJson = await GetDefaultPaneAsync(helperService);
                        else // try to parse the json
                        {
                            // Invalid base64 throws here and is caught locally, so the standard
                            // pane is still tried below.
                            try
                            {
                                // decode the base64 string
                                dockManagerState = GetDockManagerStateFromJson(Encoding.UTF8.GetString(Convert.FromBase64String(response.DockState.DockManagerStateBase64 ?? string.Empty)), viewName, id)
                                                   ?? await GetDefaultDockManagerStateAsync(helperService, viewName, id);
                            }
                            catch (Exception ex)
                            {
                                LogRejectedState(viewName, $"of the server copy could not be decoded and is ignored: {ex.Message}");
                                dockManagerState = null;
                            }
                            if (dockManagerState == null)
                                dockManagerStateJson = await GetDefaultPaneAsync(helperService);
                            else
                            {
                                // The stored id is overwritten so the layout belongs to the
                                // current instance.
                                dockManagerState.Id = id;
                                return dockManagerState;
                            }
                        }
                    }

                    //if found
                    if (!String.IsNullOrEmpty(dockManagerStateJson))
                    {
                        // A stale local copy, or one of another version, is replaced by the
                        // standard layout rather than failing.
                        dockManagerState = GetDockManagerStateFromJson(dockManagerStateJson, viewName, id)
                                           ?? await GetDefaultDockManagerStateAsync(helperService, viewName, id);

                        //set the id unique
                        if (dockManagerState != null)
                            dockManagerState.Id = id;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including local storage access, leaves the result null.
                    LogRejectedState(viewName, $"could not be loaded, the view has no dock layout: {ex.Message}");
                }
            }
            else
            {
                //get the basic docking state if no view is set
                dockManagerState = await GetDefaultDockManagerStateAsync(helperService, viewName, id);
            }

            return dockManagerState;
        }

        //this method returns a DockManagerPaneBase with a specific id if it exist in the panes of the DockState
        public static DockManagerPaneBaseState? FindPaneById(List<DockManagerPaneBaseState>? panes, string id)
        {
            if (panes == null) return null;

            foreach (DockManagerPaneBaseState pane in panes)
            {
                if (pane is DockManagerSplitPaneState splitPane)
                {
                    //It's possible that the pane can't be found so it returns null if that's the case
                    DockManagerPaneBaseState? foundPane = FindPaneById(splitPane.Panes?.ToList(), id);

                    if (foundPane != null)
                    {
                        return foundPane;
                    }
                }
                else
                {
                    DockManagerPaneBaseState? paneById = FindPaneById(pane, id);

                    if (paneById is not null)
                        return paneById;
                }

            }
            return null;
        }
        private static DockManagerPaneBaseState? FindPaneById(DockManagerPaneBaseState pane, string id)
        {
            return pane.Id == id ? pane : null;
        }

        //this method returns the first dockable pane with the ID that begins with the passed in id or
        //it returns null if no panes are found
        public static DockManagerPaneBaseState? FindPaneByType(List<DockManagerPaneBaseState>? panes, string id)
        {
            if (panes == null) return null;

            foreach (DockManagerPaneBaseState pane in panes)
            {
                if (pane is DockManagerSplitPaneState splitPane)
                {
                    //It's possible that the pane can't be found so it returns null if that's the case
                    DockManagerPaneBaseState? foundPane = FindPaneByType(splitPane.Panes?.ToList(), id);

                    if (foundPane != null)
                    {
                        return foundPane;
                    }
                }
                else
                {
                    DockManagerPaneBaseState? dockPane = FindPaneByType(pane, id);

                    if (dockPane is not null)
                        return dockPane;
                }
            }
            return null;
        }

        // Parses a number or a percentage such as "35.00%" into a plain number (percentages become fractions)
        public static bool TryParsePercent(string? input, out double value)
        {
            value = 0;

            if (string.IsNullOrWhiteSpace(input))
                return false;

            input = input.Trim();
            var isPercent = input.EndsWith("%", StringComparison.Ordinal);
            if (isPercent)
                input = input[..^1].Trim();

            // handle values such as "35,00%" (comma as decimal separator)
            input = input.Replace(',', '.');

            // Only a sign and a decimal point are accepted, with no group separators or exponent,
            // e.g. "35,00%" becomes "35.00" and then 0.35, while "1,234.5" fails.
            if (!double.TryParse(input, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed))
                return false;

            value = isPercent ? parsed / 100.0 : parsed;
            return true;
        }

        private static DockManagerPaneBaseState? FindPaneByType(DockManagerPaneBaseState pane, string id)
        {
            // StartsWith without a comparison argument uses the current culture.
            return pane.Id != null && pane.Id.StartsWith(id) ? pane : null;
        }

        //save DockManagerState
        public async static Task SaveDockManagerStateAsync(IAccountManagement stateProvider, string viewName, DockManagerState state, string id)
        {
            if (!String.IsNullOrEmpty(viewName))
            {
                //set the json options
                var options = StandardSerializerOptions.GetOptions();

                //serialize the state to json
                var json = JsonSerializer.Serialize(new ViewDockState { DockManagerState = state, Id = id, Version = CurrentVersion }, options);

                //save the state as a user setting in the local storage
                try
                {
                    await stateProvider.GetLocalStorage().SetItemAsync("DockState_" + viewName, json);
                }
                catch
                {
                    // ignore
                }

                //save the state to the API as a base64 encoded string
                PostData<SaveDockingStateResponse> webData = new PostData<SaveDockingStateResponse>(stateProvider);
                var request = new SaveDockingStateRequest
                {
                    Token = stateProvider.GetTokenId(),
                    ViewName = viewName,
                    DockState = new Common.DisplaySettings.ViewDockState
                    {
                        Id = id,
                        DockManagerStateBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
                    }
                };
                options = StandardSerializerOptions.GetOptions();
                // The server response is not checked, and errors from this call reach the caller.
                await webData.PostDataObject("ViewSettings/SaveDockingState", stateProvider.GetHttpClient(), request, typeof(SaveDockingStateRequest), options);
            }
        }
    }
}
