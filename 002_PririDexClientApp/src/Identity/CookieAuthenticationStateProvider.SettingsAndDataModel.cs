/*
 * Loads and caches the client's startup data: database parameters, the BaCop mapping,
 * translations, lookups and the class manager. Each is read from local storage where possible and
 * then requested from the server with the cached version or hash, and the cached copy is kept when
 * the request fails. A generation number is captured before each request and compared with
 * `_authenticationGeneration` before results are stored or applied, so data fetched under an
 * earlier sign-in is dropped. The file also loads, saves and reloads options, tracks the tree icon
 * size, and extracts or downloads startup packages.
 */
using Microsoft.AspNetCore.Components.Authorization;
using PririDex.Common;
using PririDex.Common.BaCop;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using Exception = System.Exception;
using PririDex.Common.Models;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Grid;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.LinkList;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Infrastructure;
using PririDex.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace PririDex.ClientApp.Identity
{
	public partial class CookieAuthenticationStateProvider : AuthenticationStateProvider, IAccountManagement
	{
		#region DB Parameter
		/// <summary>
		/// Returns the cached parameters directly when `onlyReadLocal` is set and a copy exists.
		/// Otherwise it asks the server, sending version "X" when nothing is cached or the settings
		/// hash otherwise. A returned parameter set replaces the cached one and is optionally
		/// persisted; on failure the cached copy is returned, or null if there is none. With
		/// `forceReload`, the cache is never read, so the version is always "X", "force=true" is
		/// added, and a failed request yields null.
		/// </summary>
		async Task<DatabaseParameter> GetDatabaseParameter(string token, bool onlyReadLocal, long authenticationGeneration, bool forceReload = false, bool persistResult = true)
		{
			DatabaseParameter result = null;
			DatabaseParameter oldParameter = null;
			string sItem = "DbParameter";
			bool storeResult = false;

			// Skipping the read leaves `oldParameter` null, which also disables the
			// `onlyReadLocal` shortcut and the fallback below.
			if (!forceReload)
			{
				oldParameter = await _localStorage.GetItemAsync<DatabaseParameter>(sItem);
			}
			if (onlyReadLocal && oldParameter != null)
			{
				return oldParameter;
			}

			// With no `BaseAddress` the URL becomes the relative path
			// "Datamodel/DatabaseParameter".
			string strRequest = _httpBasicClient.BaseAddress?.ToString() + "Datamodel/DatabaseParameter";
			strRequest += "?token=" + token;

			if (oldParameter == null)
			{
				strRequest += "&version=X";
			}
			else
			{
				strRequest += "&version=" + oldParameter.GetSettingsHash();
			}

			if (forceReload)
			{
				strRequest += "&force=true";
			}

			// Network and deserialisation errors are only logged at debug level, so the method
			// falls through to the cached value.
			try
			{
				var response = await _httpBasicClient.GetAsync(strRequest);

				if (response.IsSuccessStatusCode)
				{
					var dbParameterResponse = await response.Content.ReadFromJsonAsync<DatabaseParameterResponse>();
					if (dbParameterResponse != null && dbParameterResponse.DatabaseParameter != null)
					{
						result = dbParameterResponse.DatabaseParameter;
						storeResult = true;
					}
				}
			}
			catch (Exception ex)
			{
				Log4NetLogger.Debug(typeof(CookieAuthenticationStateProvider), "GetDatabaseParameter failed", ex);
			}

			// A successful status with an empty body also counts as failure and falls back to
			// `oldParameter`.
			if (result != null && storeResult)
			{
				// `ReloadEffectiveOptions` passes false here so it can store the parameters
				// itself, after the options reply has been accepted.
				if (persistResult)
				{
					await StoreDatabaseParameterAsync(result, authenticationGeneration);
				}
			}
			else if (oldParameter != null)
			{
				result = oldParameter;
			}

			return result;
		}

		/// <summary>
		/// Writes the parameters under `_startupStorageGate`, and only if the generation captured
		/// by the caller is still current. Every exception, including one from waiting on the gate,
		/// is swallowed, so a storage failure never reaches the caller.
		/// </summary>
		async Task StoreDatabaseParameterAsync(DatabaseParameter parameter, long authenticationGeneration)
		{
			try
			{
				await _startupStorageGate.WaitAsync();
				try
				{
					if (authenticationGeneration == Interlocked.Read(ref _authenticationGeneration))
					{
						await _localStorage.SetItemAsync<DatabaseParameter>("DbParameter", parameter);
					}
				}
				finally
				{
					// Releasing in `finally` keeps the gate usable when `SetItemAsync` throws.
					_startupStorageGate.Release();
				}
			}
			catch
			{
			}
		}

		#endregion

		#region BaCop Mapping

		/// <summary>
		/// Follows the same cache-then-server pattern as `GetDatabaseParameter`, but always reads
		/// the cache and sends `GetHash()` as the version. It stores a fresh result through
		/// `RunStartupDataActionAsync` rather than directly.
		/// </summary>
		async Task<BaCopMapInstance> GetBaCopMappingAsync(string token, bool onlyReadLocal, long authenticationGeneration)
		{
			BaCopMapInstance result = null;
			string storageKey = "BaCopMapInstance";
			bool storeResult = false;

			var oldParameter = await _localStorage.GetItemAsync<BaCopMapInstance>(storageKey);

			if (onlyReadLocal && oldParameter != null)
			{
				return oldParameter;
			}

			var strRequest = _httpBasicClient.BaseAddress?.ToString() + "Datamodel/BacopMapping";
			strRequest += "?token=" + token;

			if (oldParameter == null)
			{
				strRequest += "&version=X";
			}
			else
			{
				strRequest += "&version=" + oldParameter.GetHash();
			}

			try
			{
				var response = await _httpBasicClient.GetAsync(strRequest);

				if (response.IsSuccessStatusCode)
				{
					var dbParameterResponse = await response.Content.ReadFromJsonAsync<BacopMappingResponse>();
					if (dbParameterResponse != null && dbParameterResponse.Instance != null)
					{
						result = dbParameterResponse.Instance;
						storeResult = true;
					}
				}
			}
			catch (Exception ex)
			{
				Log4NetLogger.Debug(typeof(CookieAuthenticationStateProvider), "GetBaCopMappingAsync failed", ex);
			}

			if (result != null && storeResult)
			{
				try
				{
					// Any exception from the store is ignored; the freshly fetched `result` is
					// still returned.
					await RunStartupDataActionAsync(authenticationGeneration, async () =>
					{
						await _localStorage.SetItemAsync(storageKey, result);
					});
				}
				catch
				{
				}
			}
			else if (oldParameter  != null)
			{
				result = oldParameter;
			}

			return result;
		}

		#endregion

		#region Translation

		/// <summary>
		/// Delegates caching and version handling to `FetchData` under storage key "LanguageData".
		/// The `{Version}` placeholder is left in the URL for `FetchData` to use. No store callback
		/// is passed here, unlike the lookup and class manager loaders.
		/// </summary>
		async Task<LanguageData?> GetLanguageItems(string token, bool onlyGetLocalData = false)
		{
			string sUrl = "GetLanguageItems?version={Version}&token=" + HttpUtility.UrlEncode(token);

			FetchData<LanguageData> fetch = new FetchData<LanguageData>("LanguageData", null);

			var translationItems = await fetch.FetchDataObjectGet(sUrl, GetLocalStorage(), GetHttpClient(), onlyGetLocalData, null);

			return translationItems;
		}

		#endregion

		#region Lookups
		/// <summary>
		/// Same `FetchData` pattern as the language items, but the store step is routed through
		/// `RunStartupDataActionAsync` with the caller's generation.
		/// </summary>
		private async Task<LookupClassManager> GetLookupItems(string token, bool onlyGetLocalData, long authenticationGeneration)
		{
			string sUrl = "GetLookupItems?version={Version}&token=" + HttpUtility.UrlEncode(token);
			FetchData<LookupClassManager> fetchMenu = new FetchData<LookupClassManager>("GetLookupItems", null);
			var lookupItems = await fetchMenu.FetchDataObjectGet(sUrl, GetLocalStorage(), GetHttpClient(), onlyGetLocalData, action => RunStartupDataActionAsync(authenticationGeneration, action));

			return lookupItems;
		}
		#endregion

		#region IdentityProvider
		/// <summary>
		/// Only the exact stored string "1" enables debug mode; a missing key or any other value
		/// gives false.
		/// </summary>
		public async Task<bool> IsDebugMode()
		{
			bool result = false;
			string sValue = await _localStorage.GetItemAsync<string>("DebugMode");
			if (!String.IsNullOrEmpty(sValue) && sValue == "1")
			{
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Defaults to showing cards; only the exact stored string "0" turns them off.
		/// </summary>
		public async Task<bool> ShowProfileCards()
		{
			bool result = true;
			string sValue = await _localStorage.GetItemAsync<string>("ShowProfileCard");
			if (!String.IsNullOrEmpty(sValue) && sValue == "0")
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Returns "OK" after a status of "200" and clears `PasswordNeedsReset`. Returns "E:"
		/// followed by the server message when one is given. Returns an empty string when there is
		/// no response or no error message.
		/// </summary>
		public async Task<String> UpdatePassword(bool checkOldPassword, string oldPassword, string password)
		{
			String result = String.Empty;
			JsonSerializerOptions options = PririDex.Common.Serialization.StandardSerializerOptions.GetOptions();
			PostData<AuthenticationToken> postPdwExpire = new PostData<AuthenticationToken>(this);
			PasswordChangeRequest request = new PasswordChangeRequest
			{
				Token = GetTokenId(),
				CheckOPassword = checkOldPassword,
				NPassword = password,
				OPassword = oldPassword
			};
			await postPdwExpire.PostDataObject("ChangePassword", GetHttpClient(), request, typeof(PasswordChangeRequest), options);
			var resp = postPdwExpire.GetLastResponse();
			// The status code is compared as the string "200", not as a number.
			if (resp != null && resp.StatusCode == "200")
			{
				this.PasswordNeedsReset = false;
				result = "OK";
			}
			else if (resp != null && resp.ErrorMessage != null)
			{
				result = "E:" + resp.ErrorMessage;
			}
			return result;
		}

		#endregion

		#region Unzip

		/// <summary>
		/// Deserialises the "startup.json" entry of the archive with case-insensitive property
		/// names. It throws when either the file or that entry is missing.
		/// </summary>
		private static async Task<T?> ExtractStartupJsonAsync<T>(string zipFilePath)
		{
			if (!File.Exists(zipFilePath))
			{
				throw new FileNotFoundException("ZIP file not found.", zipFilePath);
			}

			await using var zipStream = File.OpenRead(zipFilePath);
			using var zip = new ZipArchive(zipStream, ZipArchiveMode.Read);

			var entry = zip.GetEntry("startup.json");
			if (entry == null)
			{
				throw new InvalidDataException("startup.json not found in zip archive.");
			}

			await using var entryStream = await entry.OpenAsync();

			return await JsonSerializer.DeserializeAsync<T>(
				entryStream,
				new JsonSerializerOptions
				{
					PropertyNameCaseInsensitive = true
				}
			);
		}

		/// <summary>
		/// Has two modes. With a blank zip path, it asks `ConfigurationHelper` to place
		/// "AllIcons.bin" in `destinationFolder` and returns that path, or an empty string if no
		/// file appeared. With a zip path, it extracts only that entry, overwriting any existing
		/// file, and returns null when the archive lacks it.
		/// </summary>
		private static async Task<string?> ExtractAllIconsAsync(
			string? zipFilePath,
			string destinationFolder)
		{
			if (string.IsNullOrWhiteSpace(zipFilePath))
			{
				await ConfigurationHelper.InvokeRequestResource(null, new PririDex.Common.Infrastructure.ResourceRequest { ResourceName = "AllIcons.bin", Destination = destinationFolder } );
				var strResult = Path.Combine(destinationFolder, "AllIcons.bin");
				if (!File.Exists(strResult))
				{
					strResult = string.Empty;
				}
				return strResult;
			}

			if (!File.Exists(zipFilePath))
			{
				throw new FileNotFoundException("ZIP file not found.", zipFilePath);
			}

			// `destinationFolder` is validated only on the zip branch; the resource branch above
			// uses it unchecked.
			if (string.IsNullOrWhiteSpace(destinationFolder))
			{
				throw new ArgumentException("Destination folder is invalid.", nameof(destinationFolder));
			}

			Directory.CreateDirectory(destinationFolder);

			await using var zipStream = File.OpenRead(zipFilePath);
			using var zip = new ZipArchive(zipStream, ZipArchiveMode.Read);

			// Only extract icon data.
			var entry = zip.GetEntry("AllIcons.bin");

			if (entry == null)
			{
				return null;
			}

			string destinationFile = Path.Combine(destinationFolder, "AllIcons.bin");

			if (File.Exists(destinationFile))
			{
				File.Delete(destinationFile);
			}

			await using var entryStream = await entry.OpenAsync();

			await using var outputStream = File.Create(destinationFile);

			await entryStream.CopyToAsync(outputStream);
			
			return destinationFile;
		}

		#region Download

		/// <summary>
		/// Posts the JSON-serialised `StartUpRequest` and streams the response body to
		/// `targetFilePath` in 64 KiB chunks. Progress is reported after each chunk. A non-success
		/// status throws before the file is created.
		/// </summary>
		static async Task DownloadWithProgressAsync(HttpClient client,
										  string url,
										  string targetFilePath,
										  StartUpRequest request,
										  JsonSerializerOptions? serializerOptions = null,
										  IProgress<(long bytesRead, long? totalBytes, double? percentage)>? progress = null,
										  CancellationToken ct = default)
		{
			if (serializerOptions == null)
			{
				serializerOptions = StandardSerializerOptions.GetOptions();
			}

			var content = new StringContent(JsonSerializer.Serialize(request, serializerOptions), Encoding.UTF8, "application/json");

			using var response = await client.PostAsync(url, content, ct);

			response.EnsureSuccessStatusCode();

			// `ContentLength` is null when the server does not send a length, in which case every
			// percentage reported below is null.
			long? totalBytes = response.Content.Headers.ContentLength;

			await using var responseStream = await response.Content.ReadAsStreamAsync(ct);
			await using var fileStream = new FileStream(
				targetFilePath,
				FileMode.Create,
				FileAccess.Write,
				FileShare.None,
				65536,
				FileOptions.Asynchronous);

			var buffer = new byte[65536];
			long totalRead = 0;

			while (true)
			{
				int read = await responseStream.ReadAsync(buffer, 0, buffer.Length, ct);
				if (read == 0) break;

				await fileStream.WriteAsync(buffer, 0, read, ct);
				totalRead += read;

				// For example, 32768 bytes read of 131072 gives 25.0. Without a positive total the
				// percentage stays null.
				double? pct = totalBytes.HasValue && totalBytes.Value > 0
					? (double)totalRead / totalBytes.Value * 100.0
					: null;

				progress?.Report((totalRead, totalBytes, pct));
			}

			progress?.Report((totalRead, totalBytes, 99)); // Indicate end of download but do not trigger page load

			// `FlushAsync` runs after the final 99 report, so listeners may see that report
			// slightly before the data is fully flushed.
			await fileStream.FlushAsync(ct);
		}

		/// <summary>
		/// Builds fresh standard options each time and adds `IntOrStringEnumConverter` for the tab
		/// setting, tab text style and icon size enums used by option requests and replies.
		/// </summary>
		static JsonSerializerOptions CreateOptionsSerializerOptions()
		{
			var serializerOptions = StandardSerializerOptions.GetOptions();
			serializerOptions.Converters.Add(new IntOrStringEnumConverter<TabSettingsEnum>());
			serializerOptions.Converters.Add(new IntOrStringEnumConverter<TabTextStyleEnum>());
			serializerOptions.Converters.Add(new IntOrStringEnumConverter<IconSizeEnum>());
			return serializerOptions;
		}

		/// <summary>
		/// `Interlocked.Read` gives an atomic read of the 64-bit counter.
		/// </summary>
		bool IsAuthenticationCurrent(long authenticationGeneration)
		{
			return authenticationGeneration == Interlocked.Read(ref _authenticationGeneration);
		}

		/// <summary>
		/// Returns null for an empty token, for any exception, or when the generation changed while
		/// the request was running. Otherwise the reply's options go through
		/// `OptionsRequestScope.AcceptReply`.
		/// </summary>
		async Task<OptionModel?> PostOptionsRequestAsync(string endpoint, OptionModel requestOptions, string token, long authenticationGeneration)
		{
			if (string.IsNullOrEmpty(token))
			{
				return null;
			}

			try
			{
				var postData = new PostData<OptionsResponse>(this);
				var request = new OptionsRequest
				{
					Token = token,
					Options = requestOptions
				};
				var response = await postData.PostDataObject(endpoint, GetHttpClient(), request, typeof(OptionsRequest), CreateOptionsSerializerOptions());
				return IsAuthenticationCurrent(authenticationGeneration) ? OptionsRequestScope.AcceptReply(response?.Request?.Options) : null;
			}
			catch (Exception ex)
			{
				Log4NetLogger.Debug(typeof(CookieAuthenticationStateProvider), $"Option request {endpoint} failed.", ex);
				return null;
			}
		}

		/// <inheritdoc />
		public async Task<OptionModel?> LoadCompanyOptions()
		{
			// The generation and token are captured before awaiting, so a sign-in change during
			// the request is detected by the checks below.
			long authenticationGeneration = Interlocked.Read(ref _authenticationGeneration);
			string token = _token;
			var response = await PostOptionsRequestAsync("Datamodel/GetOptions", OptionsRequestScope.CreateCompanyLoadRequest(_options), token, authenticationGeneration);
			// A null reply, or one not recognised as company scope, yields null.
			if (!OptionsRequestScope.IsCompanyReply(response))
			{
				return null;
			}
			if (!IsAuthenticationCurrent(authenticationGeneration))
			{
				return null;
			}

			// Capability flags are copied onto the in-memory options only when options are already
			// loaded; the reply is returned either way.
			if (_options != null)
			{
				OptionsRequestScope.ApplyCapabilityFlags(_options, response);
			}

			return response;
		}

		/// <inheritdoc />
		public async Task<bool> SaveCompanyOptions(OptionModel values, IReadOnlyList<string> changedKeys, IReadOnlyList<string> replacePersonalKeys, bool reset)
		{
			// Success means only that the reply was recognised as company scope; a changed
			// generation makes `PostOptionsRequestAsync` return null, which counts as failure.
			var request = OptionsRequestScope.CreateCompanySaveRequest(values, changedKeys, replacePersonalKeys, reset);
			long authenticationGeneration = Interlocked.Read(ref _authenticationGeneration);
			string token = _token;
			var response = await PostOptionsRequestAsync("Datamodel/SetOptions", request, token, authenticationGeneration);
			return OptionsRequestScope.IsCompanyReply(response);
		}

		/// <inheritdoc />
		public async Task<bool> ReloadEffectiveOptions(Func<bool>? shouldApply = null)
		{
			// Returns false without any request when options have not been loaded or there is no
			// token.
			if (_options == null)
			{
				return false;
			}

			long authenticationGeneration = Interlocked.Read(ref _authenticationGeneration);
			string token = _token;
			if (string.IsNullOrEmpty(token))
			{
				return false;
			}

			// Forces a server reload and defers persisting, so nothing is stored unless the
			// options request below also succeeds.
			var freshParameter = await GetDatabaseParameter(token, onlyReadLocal: false,
				authenticationGeneration, forceReload: true, persistResult: false);
			if (freshParameter == null || !IsAuthenticationCurrent(authenticationGeneration))
			{
				return false;
			}

			var response = await PostOptionsRequestAsync("Datamodel/GetOptions", OptionsRequestScope.CreatePersonalRequest(new OptionModel()), token, authenticationGeneration);
			if (response == null || _options == null || !IsAuthenticationCurrent(authenticationGeneration))
			{
				return false;
			}
			// `shouldApply` lets the caller cancel after both requests finish but before any state
			// changes.
			if (shouldApply != null && !shouldApply())
			{
				return false;
			}

			// From here on, state is updated in order. The tree icon state is taken from the reply
			// before `CopyInto`, and `SetDefaults` is cleared so it is not copied into `_options`.
			_databaseParameter = freshParameter;
			UpdateTreeIconSizeState(response);
			response.SetDefaults = null;
			OptionsRequestScope.CopyInto(response, _options);
			// The parameters are persisted last, and only if the generation is still current when
			// the gate is entered.
			await StoreDatabaseParameterAsync(freshParameter, authenticationGeneration);
			return true;
		}

		/// <inheritdoc />
		public IconSizeEnum GetEffectiveTreeIconSize()
		{
			// When the personal tree icon size was Default, the last effective size from the
			// server is used. Otherwise the current option value is used. Both paths fall back to
			// `IconSizeEnum.Default`.
			return _treeIconSizeUsesSharedFallback
				? _lastEffectiveTreeIconSize ?? IconSizeEnum.Default
				: _options?.TreeIconSize ?? IconSizeEnum.Default;
		}

		void UpdateTreeIconSizeState(OptionModel options)
		{
			// For example, a reply with `TreeIconSize` Default and a non-default
			// `EffectiveTreeIconSize` sets the fallback flag and remembers the effective size. A
			// non-default `TreeIconSize` clears the flag.
			_treeIconSizeUsesSharedFallback = options.TreeIconSize == IconSizeEnum.Default;
			_lastEffectiveTreeIconSize = options.EffectiveTreeIconSize != IconSizeEnum.Default
				? options.EffectiveTreeIconSize
				: options.TreeIconSize;
		}
		#endregion

		#region BOM
		public BasicObjectManager GetObjectManager()
		{
			return this._bom;
		}

		public LanguageData GetLanguageData()
		{
			return this._languageData;
		}

		/// <summary>
		/// Returns null for an empty token without touching storage. Otherwise it reads the cached
		/// data from "TranslationTData", returns it at once for `onlyGetLocalData`, and then asks
		/// the server with the cached version, or "0" if none.
		/// </summary>
		private async Task<LanguageData> GetLanguageData(string token, bool onlyGetLocalData, long authenticationGeneration)
		{
			GetLanguageDataResponse lngDataResp;
			LanguageData lngData = null;
			if (!String.IsNullOrEmpty(token))
			{
				HttpResponseMessage responseItem = null;

				lngData = await _localStorage.GetItemAsync<LanguageData>("TranslationTData");

				if (onlyGetLocalData)
				{
					return lngData;
				}

				string version = await _localStorage.GetItemAsync<string>("TranslationTVersion");
				if (String.IsNullOrEmpty(version)) version = "0";

				string strRequest = _httpBasicClient.BaseAddress?.ToString() + "GetLanguageData";
				strRequest = strRequest + "?token=" + token;
				strRequest = strRequest + "&version=" + version;

				// A failed request is ignored, leaving the cached data as the result.
				try
				{
					responseItem = await _httpBasicClient.GetAsync(strRequest);
				}
				catch
				{

				}

				if (responseItem != null && responseItem.IsSuccessStatusCode)
				{
					lngDataResp = await responseItem.Content.ReadFromJsonAsync<GetLanguageDataResponse>();
					if (lngDataResp != null && lngDataResp.LanguageData != null)
					{
						// New data is taken and stored only when the returned hash differs from
						// the sent version; an equal hash keeps the cached copy.
						if (lngDataResp.Hash != version)
						{
							lngData = lngDataResp.LanguageData;
							await RunStartupDataActionAsync(authenticationGeneration, async () =>
							{
								await _localStorage.SetItemAsync<String>("TranslationTVersion", lngDataResp.Hash);
								await _localStorage.SetItemAsync<LanguageData>("TranslationTData", lngDataResp.LanguageData);
							});
						}
					}
				}
			}

			return lngData;
		}

		/// <summary>
		/// Load GetClassManager asynchron.
		/// </summary>
		private async Task<ClassManager> GetClassManager(string token, bool onlyGetLocalData, long authenticationGeneration)
		{
			// Uses `FetchData` with `ClassManagerConverter` under key "MainClassManager". Every
			// returned manager gets the local storage service.
			ClassManager result = null;
			string sUrl = "GetDatamodel?version={Version}&token=" + HttpUtility.UrlEncode(token);
			FetchData<ClassManager> fetchMenu = new FetchData<ClassManager>("MainClassManager", new ClassManagerConverter());
			var objManager = await fetchMenu.FetchDataObjectGet(sUrl, GetLocalStorage(), GetHttpClient(), onlyGetLocalData, action => RunStartupDataActionAsync(authenticationGeneration, action));

			result = (ClassManager)objManager;
			if (result != null)
			{
				result.SetStorageService(GetLocalStorage());
				// `IsNew` marks data that did not come from the cache; only then is the manager
				// asked to store itself, through the generation check.
				if (fetchMenu.IsNew)
				{
					await RunStartupDataActionAsync(authenticationGeneration, async () => await result.StoreClassManager());
				}
			}
			return result;
		}
		#endregion

#endregion
	}
}
