using System.Net.Http.Json;
using System.Security.Claims;
using System.Threading.Channels;
using Microsoft.AspNetCore.Components.Authorization;
using PririDex.Common.BaCop;
using PririDex.Common.Identity;
using PririDex.Common.Constants;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Logging;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Loading;
using PririDex.Common.Models;
using MudBlazor;
using System.Runtime.CompilerServices;

namespace PririDex.ClientApp.Identity
{
    public partial class CookieAuthenticationStateProvider : AuthenticationStateProvider, IAccountManagement
    {
        /// <summary>
        /// Asynchronously stores a fetch result into local storage, timed as a login startup phase.
        /// </summary>
        /// <typeparam name="T">Type of FetchData being stored.</typeparam>
        /// <param name="fetchData">FetchData used to store the result.</param>
        /// <param name="result">Result to store.</param>
        /// <param name="telemetry">Login attempt telemetry, if any.</param>
        /// <returns></returns>
        private async Task StoreFetchDataObject<
            T>(FetchData<
            T> fetchData, SeltavanApiResponse<T> result, LoginAttempt? telemetry)
        {
            // The phase scope is disposed when the method returns, including when the store
            // throws, so the timing spans the whole write. With no telemetry the null-conditional
            // leaves it null, and the using skips disposal.
            using var phase = telemetry?.Phase("login.startup_data.store");
            await fetchData.StoreFetchDataObject(result, GetLocalStorage());
        }

        /// <summary>
        /// Keeps the loaded options and writes a storage copy of them to local storage.
        /// </summary>
        /// <param name="loadedOptions">Options that were loaded.</param>
        /// <returns></returns>
        private async Task StoreOptions(OptionModel loadedOptions)
        {
            // The in-memory field keeps the loaded instance itself, while local storage gets the
            // copy made by CreateStorageCopy. The field is set before the await, so it is updated
            // even if the storage write then fails.
            _options = loadedOptions;
            await _localStorage.SetItemAsync<OptionModel>("Options", OptionsRequestScope.CreateStorageCopy(loadedOptions));
        }
    }
}
