/*
 * Persists a per-view profile card flyout state as versioned JSON, with one copy in browser local
 * storage and one on the server. Saving stamps the current version, writes local storage first,
 * then posts the same JSON to the server as Base64. Loading prefers the local copy and asks the
 * server only when the local entry is missing or empty. Both load paths end in Deserialize, which
 * discards payloads whose version differs. All three methods turn failures into null or a silent
 * return rather than throwing.
 */
using System.Text;
using System.Text.Json;
using PririDex.Common.Identity;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Infrastructure.Data;

namespace PririDex.SharedComponents.ProfileCard;

/// <summary>
/// Simple Read/Write interface for the flyout persistence state. Uses standard local storage.
/// </summary>
public static class ProfileCardFlyoutStateStore
{
    /// <summary>
    /// Deserialize rejects any stored state whose Version differs from this value, so changing it
    /// discards every saved state, local and server-side.
    /// </summary>
    public const string CurrentVersion = "1";

    /// <summary>
    /// Combined with the view name to make one local storage key per view, e.g. view "Main" is
    /// stored under "ProfileCardFlyout_Main".
    /// </summary>
    private const string StorageKeyPrefix = "ProfileCardFlyout_";

    public static async Task<ProfileCardFlyoutPersistentState?> LoadAsync(
        IAccountManagement? stateProvider,
        string viewName)
    {
        if (stateProvider == null || string.IsNullOrWhiteSpace(viewName))
            return null;

        try
        {
            // A failed local read jumps to the catch below and returns null without trying the
            // server.
            var json = await stateProvider.GetLocalStorage().GetItemAsync<string>(StorageKeyPrefix + viewName);

            // Если в браузере ничего нет, пробуем загрузить состояние с сервера (Server Fallback)
            if (string.IsNullOrEmpty(json))
            {
                var loadPost = new PostData<SaveProfileCardFlyoutStateResponse>(stateProvider);
                // The load call reuses the save request type and sends only the token and the view
                // name.
                var loadRequest = new SaveProfileCardFlyoutStateRequest
                {
                    Token = stateProvider.GetTokenId(),
                    ViewName = viewName
                };
                var serializerOptions = StandardSerializerOptions.GetOptions();
                var loadResult = await loadPost.PostDataObject(
                    "ViewSettings/LoadProfileCardFlyoutState",
                    stateProvider.GetHttpClient(),
                    loadRequest,
                    typeof(SaveProfileCardFlyoutStateRequest),
                    serializerOptions);

                // Anything other than an "OK" result with a non-empty payload leaves json empty,
                // and Deserialize then returns null. The server copy is not written back to local
                // storage here.
                if (loadResult != null && loadResult.Result == "OK" && !string.IsNullOrEmpty(loadResult.FlyoutStateBase64))
                {
                    // Invalid Base64 throws here, and the catch below turns that into null.
                    json = Encoding.UTF8.GetString(Convert.FromBase64String(loadResult.FlyoutStateBase64));
                }
            }

            return Deserialize(json);
        }
        catch
        {
            return null;
        }
    }

    public static async Task SaveAsync(
        IAccountManagement? stateProvider,
        string viewName,
        ProfileCardFlyoutPersistentState? state)
    {
        if (stateProvider == null || string.IsNullOrWhiteSpace(viewName) || state == null)
            return;

        try
        {
            var serializerOptions = StandardSerializerOptions.GetOptions();
            // Stamping the version on a copy leaves the caller's record unchanged and ensures
            // Deserialize accepts what was written.
            var toStore = state with { Version = CurrentVersion };
            var json = JsonSerializer.Serialize(toStore, serializerOptions);

            // 1. Сохраняем локально в браузере
            try
            {
                // Wrapped separately so a local storage failure still lets the server save run.
                await stateProvider.GetLocalStorage().SetItemAsync(StorageKeyPrefix + viewName, json);
            }
            catch
            {
                // ignore local storage failures
            }

            // 2. Тихо отправляем состояние на сервер (Web Service)
            var savePost = new PostData<SaveProfileCardFlyoutStateResponse>(stateProvider);
            var request = new SaveProfileCardFlyoutStateRequest
            {
                Token = stateProvider.GetTokenId(),
                ViewName = viewName,
                FlyoutStateBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
            };

            // The response is discarded, so callers cannot tell a failed or rejected save from a
            // successful one.
            _ = await savePost.PostDataObject(
                "ViewSettings/SaveProfileCardFlyoutState",
                stateProvider.GetHttpClient(),
                request,
                typeof(SaveProfileCardFlyoutStateRequest),
                serializerOptions);
        }
        catch
        {
            // ignore.
        }
    }

    public static ProfileCardFlyoutPersistentState? Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            var serializerOptions = StandardSerializerOptions.GetOptions();
            var state = JsonSerializer.Deserialize<ProfileCardFlyoutPersistentState>(json, serializerOptions);
            // A missing or older Version, e.g. "0", yields null so callers start from a cold
            // state.
            if (state == null || state.Version != CurrentVersion)
                return null;

            return state;
        }
        catch
        {
            // Incompatible/corrupt payload: fall back to cold start.
            return null;
        }
    }
}
