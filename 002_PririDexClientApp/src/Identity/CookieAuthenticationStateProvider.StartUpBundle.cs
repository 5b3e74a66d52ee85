/*
 * Finishes the login start-up sequence by unpacking a downloaded start-up bundle file, storing
 * each requested section and then handing the resulting values to SetStartUpData. A login
 * generation counter is compared with the value captured when this login began, so that work from
 * a login that has since been replaced is dropped. Every storage write goes through
 * RunStartupDataActionAsync with that same generation. Envelope sections replace the
 * caller-supplied values for class manager, lookup items, database parameters, mapping instance,
 * user and language data, and absent sections leave them unchanged, except that a requested but
 * incomplete user section clears the user.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging.Abstractions;
using PririDex.Common.BaCop;
using PririDex.Common.Identity;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Loading;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace PririDex.ClientApp.Identity
{
    public partial class CookieAuthenticationStateProvider : AuthenticationStateProvider, IAccountManagement
    {
		/// <summary>
		/// The object parameters hold values the caller already has, and reassigning them here only
		/// changes local copies, which are passed on to SetStartUpData at the end.
		/// </summary>
		private async Task ContinueLoadStartUpDataAsync(string sFile, string token, StartUpRequest startupRequest, ClassManager classManager, FetchData<ClassManager> fetchClsManager, bool isNewClassManager, LookupClassManager lookupClassManager, FetchData<LookupClassManager> fetchLookupItems, DatabaseParameter databaseParameter, BaCopMapInstance baCopMappingInstance, PririDex.Common.Objects.Seltavan.User usrInfo, PririDex.Common.Objects.Language.LanguageData lngData, long authenticationGeneration, LoginAttempt telemetry)
		{
			// A newer login has moved the counter, so the bundle of this older login is removed
			// and nothing is stored or passed on.
			if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
			{
				if (File.Exists(sFile)) File.Delete(sFile);
				return;
			}
			// Without a bundle file, the caller's values go straight to SetStartUpData below.
			if (File.Exists(sFile))
			{
				try
				{
					// The phase is disposed right after extraction so the measured time covers
					// only unpacking, not the storage steps that follow.
					using var phase = telemetry?.Phase("login.startup_data.unpack");
					StartUpEnvelope? envelope = await Task.Run(async () => await ExtractStartupJsonAsync<StartUpEnvelope>(sFile));
					phase?.Dispose();
					if (envelope != null)
					{
						// The class manager is replaced only when a fetch descriptor was given and
						// the response is non-null, and in that case isNewClassManager is passed
						// on as true.
						if (envelope.ClsManagerResult != null && fetchClsManager != null && envelope.ClsManagerResult.Response != null)
						{
							classManager = envelope.ClsManagerResult.Response;
							isNewClassManager = true;
							await RunStartupDataActionAsync(authenticationGeneration, async () => await StoreFetchDataObject(fetchClsManager, envelope.ClsManagerResult, telemetry));
						}
						if (envelope.LookupItemsResult != null && fetchLookupItems != null && envelope.LookupItemsResult.Response != null)
						{
							lookupClassManager = envelope.LookupItemsResult.Response;
							await RunStartupDataActionAsync(authenticationGeneration, async () => await StoreFetchDataObject(fetchLookupItems, envelope.LookupItemsResult, telemetry));
						}
						// Icons are extracted only when the image cache has an existing local
						// folder that does not yet contain the splash gif, so a folder that
						// already holds it skips this step.
						if (!string.IsNullOrWhiteSpace(_imgCacheService.GetLocalPath()))
						{
							if (System.IO.Path.Exists(_imgCacheService.GetLocalPath()))
							{
								if (!File.Exists(Path.Combine(this._imgCacheService.GetLocalPath(), "Splash_V6_0.gif")))
								{
									// Any failure while extracting or caching icons is swallowed
									// so the login continues without them.
									try
									{
										SplashScreenHandler? splashScreenHandler1 = this._splash;

										if (splashScreenHandler1 != null)
											splashScreenHandler1.SplashText = !this._splash.ProgressVisible ? "Icons werden geladen ..." : "Initialisiere ...";

										// Each section that gets loaded makes this same call with
										// -6 after updating the splash text.
										await ChangeViewCountAsync("", -6);

										string sImageList = await CookieAuthenticationStateProvider.ExtractAllIconsAsync(string.Empty, this._imgCacheService.GetLocalPath());
										// A non-empty icon list is passed with a "FILE:" prefix,
										// and an empty one falls back to the literal "FILE:X".
										if (!string.IsNullOrEmpty(sImageList))
											await this._imgCacheService.CacheImages(GetHttpClient(), lookupClassManager, "FILE:" + sImageList);
										else
											await this._imgCacheService.CacheImages(GetHttpClient(), lookupClassManager, "FILE:X");
									}
									catch
									{

									}
								}
							}
						}
						// The reset flag is raised only if the check was requested, the server
						// asked for a reset and this login is still the current one.
						if (startupRequest.CheckPasswordExpired == true && envelope.CheckPasswordExpiredResult?.Response?.ResetPassword == true
							&& authenticationGeneration == Interlocked.Read(ref _authenticationGeneration))
						{
							PasswordNeedsReset = true;
						}

						if (startupRequest.GetOptions == true)
						{
							if (envelope.GetOptionsResult?.Response is { } optResp)
							{
								if (this._splash is not null)
									this._splash.SplashText = !this._splash.ProgressVisible ? "Optionen werden geladen ..." : "Initialisiere ...";

								await ChangeViewCountAsync("", -6);

								// The options come from the reply's echoed request options rather
								// than directly from the response object.
								OptionModel? loadedOptions = OptionsRequestScope.AcceptReply(envelope.GetOptionsResult.Response.Request?.Options);
								if (loadedOptions != null)
								{
									UpdateTreeIconSizeState(loadedOptions);
									// SetDefaults is cleared and DebugMode is replaced with the
									// local setting before storing, so neither server value is
									// persisted.
									loadedOptions.SetDefaults = null;
									loadedOptions.DebugMode = await IsDebugMode();
									// IsDebugMode is awaited just before this, so the generation
									// is checked again in case a newer login started in the
									// meantime.
									if (authenticationGeneration != Interlocked.Read(ref _authenticationGeneration))
										return;
									try
									{
										await RunStartupDataActionAsync(authenticationGeneration, async () => await StoreOptions(loadedOptions));
									}
									catch
									{
									}
								}
							}
						}
						if (startupRequest.GetDatabaseParameter == true)
						{
							if (envelope.DatabaseParameterResult is { } dpResp && dpResp.DatabaseParameter != null)
							{
								if (this._splash is not null)
									this._splash.SplashText = !this._splash.ProgressVisible ? "Parameter werden geladen ..." : "Initialisiere ...";

								await ChangeViewCountAsync("", -6);

								// The database parameters are kept for SetStartUpData even when
								// storing them locally fails.
								databaseParameter = envelope.DatabaseParameterResult.DatabaseParameter;
								try
								{
									await RunStartupDataActionAsync(authenticationGeneration, async () => await _localStorage.SetItemAsync("DbParameter", databaseParameter));
								}
								catch
								{
								}
							}
						}
						if (startupRequest.GetBaCopMapping == true)
						{
							if (envelope.BaCopMappingResult is { } bcResp && bcResp.Instance != null)
							{
								if (this._splash is not null)
									this._splash.SplashText = !this._splash.ProgressVisible ? "Logging wird geladen ..." : "Initialisiere ...";

								await ChangeViewCountAsync("", -6);

								baCopMappingInstance = envelope.BaCopMappingResult.Instance;
								try
								{
									await RunStartupDataActionAsync(authenticationGeneration, async () => await _localStorage.SetItemAsync("BaCopMapInstance", baCopMappingInstance!));
								}
								catch
								{
								}
							}
						}
						// The user section needs both the user payload and a non-empty group
						// payload, each a Base64 string of UTF-8 text holding serialized object
						// data. If user info was requested but either part is missing, usrInfo is
						// set to null in the else branch.
						if (startupRequest.GetUserInfo == true && envelope.UserInfoResult != null && !string.IsNullOrEmpty(envelope.GroupInfoResult))
						{
							if (this._splash is not null)
								this._splash.SplashText = !this._splash.ProgressVisible ? "User wird geladen ..." : "Initialisiere ...";

							await ChangeViewCountAsync("", -6);

							List<ObjectData>? obj = null;
							try
							{
								// A payload that cannot be decoded leaves obj null, so the user
								// keeps the value the caller passed in.
								obj = Converter.DeserializeSingeObjectData(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(envelope.UserInfoResult)), null);
							}
							catch
							{
							}
							// Only the first record of the first data set is read, and a fresh
							// User is built from it.
							if (obj != null && obj.Count > 0 && (obj[0].Data as List<dynamic>)!.Count > 0)
							{
								usrInfo = new PririDex.Common.Objects.Seltavan.User();

								if (((obj[0].Data as List<dynamic>)![0] is IDictionary<string, dynamic> usrRecord))
								{
									if (usrRecord.ContainsKey("OBJECT_ID"))
										usrInfo.Id = int.Parse(usrRecord["OBJECT_ID"].ToString());
									if (usrRecord.ContainsKey("LOGIN"))
										usrInfo.Login = usrRecord["LOGIN"].ToString();
									if (usrRecord.TryGetValue("USER_EMAIL", out object? value))
										usrInfo.Email = value?.ToString();
									if (usrRecord.ContainsKey("LOGIN"))
										usrInfo.Login = usrRecord["LOGIN"].ToString();
									if (usrRecord.TryGetValue("CN_LOOKUP_SEL", out object? value2) && value2 != null)
										usrInfo.MandantLogin = value2.ToString() == "1";
									if (usrRecord.TryGetValue("GO_2FA_KEY", out object? value3) && value3 != null)
										usrInfo.TwoFaKey = value3.ToString();
									if (usrRecord.TryGetValue("GO_2FA", out object? value4) && value4 != null)
										usrInfo.Use2Fa = (value4.ToString() == "1");
									if (usrRecord.TryGetValue("GO_PERSO_GRUPPE", out object? foValue))
										usrInfo.PersonnelGroup = foValue?.ToString();
									// A missing GO_SCHICHTUSER column gives false instead of
									// leaving the previous value.
									usrInfo.IsShiftUser = usrRecord.TryGetValue("GO_SCHICHTUSER", out object? value5) && value5?.ToString() == "1";
								}
							}
							try
							{
								string sData = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(envelope.GroupInfoResult));
								List<ObjectData>? objGR = null;
								try
								{
									objGR = Converter.DeserializeSingeObjectData(sData, null);
								}
								catch
								{ }

								// Groups are attached only when a user exists, and a failure to
								// decode the group payload leaves the user without groups while
								// still storing it.
								if (usrInfo != null && objGR != null && objGR.Count > 0 && (objGR[0].Data as List<dynamic>)!.Count > 0)
								{
									for (int i = 0; i < (objGR[0].Data as List<dynamic>)!.Count; i++)
									{
										if (((objGR[0].Data as List<dynamic>)![i] is IDictionary<string, dynamic> gRecord))
										{
											PririDex.Common.Objects.Seltavan.Group gru = new Common.Objects.Seltavan.Group();
											if (gRecord.ContainsKey("OBJECT_ID"))
												gru.Id = int.Parse(gRecord["OBJECT_ID"].ToString());
											if (gRecord.ContainsKey("GROUP_NAME"))
												gru.Name = gRecord["GROUP_NAME"].ToString();
											if (gRecord.TryGetValue("CN_IST_MANDANT", out object? value3) && value3 != null)
												gru.IstMandant = value3.ToString() == "1";
											// Records without a positive OBJECT_ID are skipped,
											// and the Groups list is created only when the first
											// valid group is found.
											if (gru.Id > 0)
											{
												if (usrInfo.Groups == null)
													usrInfo.Groups = new List<PririDex.Common.Objects.Seltavan.Group>();
												usrInfo.Groups.Add(gru);
											}
										}
									}
								}
							}
							catch
							{
							}
							if (usrInfo != null)
							{
								try
								{
									// The session token is put on the user before storing, so the
									// stored user carries the token of this login.
									usrInfo.Token = token;
									await RunStartupDataActionAsync(authenticationGeneration, async () => await _localStorage.SetItemAsync("UserInfo", usrInfo));
								}
								catch
								{
								}
							}
						}
						else if (startupRequest.GetUserInfo == true)
						{
							usrInfo = null;
						}
						if (startupRequest.GetLanguageData == true)
						{
							if (envelope.LanguageResponse is { } langResp && langResp.LanguageData != null)
							{
								lngData = envelope.LanguageResponse.LanguageData;
								try
								{
									// The translation hash is stored as TranslationTVersion next
									// to the data, in one action, so both writes fall under the
									// same generation check.
									await RunStartupDataActionAsync(authenticationGeneration, async () => { await _localStorage.SetItemAsync<String>("TranslationTVersion", envelope.LanguageResponse.Hash); await _localStorage.SetItemAsync<LanguageData>("TranslationTData", envelope.LanguageResponse.LanguageData!); });
								}
								catch
								{
								}
							}
						}
					}
				}
				finally
				{
					// The bundle is deleted even when unpacking throws or the options branch
					// returns early, so a stale file is never read on a later login.
					File.Delete(sFile);
				}
			}
			// This also runs when no bundle existed, passing the caller's values through
			// unchanged.
			await this.SetStartUpData(token,
										classManager,
										isNewClassManager,
										lookupClassManager,
										databaseParameter,
										baCopMappingInstance,
										usrInfo,
										lngData,
										authenticationGeneration, telemetry);
            }
    }
}
