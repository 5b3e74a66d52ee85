/*
 * Serves the HTTP endpoints for views: listing and describing them, opening and closing tree
 * views, building per-user database views from query definitions, fetching and caching their data,
 * full-text search, and returning object rows for a named view. Most actions validate the token
 * with ClientCom.CheckToken, then pass the work to Communication.Views or to a client round trip.
 * In a round trip the request is serialized to camelCase JSON, Base64-encoded, wrapped in a small
 * XML element, sent through ClientCom.HandleXMLDocument, and the reply is decoded the same way.
 * OpenViewAdvancedDts gets its SQL from the client or from the view cache, recreates the database
 * views, fetches the first data and writes the SQL back into the cache so a repeated open can skip
 * the round trip. Notification registrations are tracked per token and dialog in a static map, so
 * a later open of the same dialog waits for the earlier registration first.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Dynamic;
using System.Formats.Asn1;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using log4net;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Helpers;
using PririDex.Common.Objects;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects.Views;
using PririDex.Common.Query;
using PririDex.Common.Requests;
using PririDex.Common.Services.ViewCache;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Jwt;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Hubs;

namespace PririDex.Server.WebApi.Controllers
{
	/// <summary>
	/// The [controller] route token drops the Controller suffix, so every action is reached under
	/// /OpenViewAdvanced/, for example POST /OpenViewAdvanced/FetchDataDts.
	/// </summary>
	[ApiController]
	[Route("[controller]")]	
	public class OpenViewAdvancedController : ControllerBase
	{
		private readonly Microsoft.Extensions.Configuration.IConfiguration configuration;
        private readonly IHubContext<IXVONIXClientHub> _hubContext;
		private readonly Services.StaticSeltavanResourcesService _seltavanResources;

		/// <summary>
		/// Static, so one value is shared by every request and every controller instance.
		/// OpenViewAdvanced returns it in place of a client round trip whenever it is not empty or
		/// whitespace.
		/// </summary>
		private static string _LastView = string.Empty;
		/// <summary>
		/// The logger is fetched by a fixed name rather than by type, so its output appears under
		/// the name OpenViewAdvancedController.
		/// </summary>
		private readonly ILog _logger;

		/// <summary>
		/// The configuration provides the SeltavanConfiguration:ConnectionString value and is
		/// passed to every CheckToken and HandleXMLDocument call. The hub context is used only by
		/// OpenViewAdvanced. The resources service holds the view cache used across the actions.
		/// </summary>
		public OpenViewAdvancedController(Microsoft.Extensions.Configuration.IConfiguration iConfig, IHubContext<IXVONIXClientHub> ixvonixClientHub, Services.StaticSeltavanResourcesService seltavanResources)
		{
            configuration = iConfig;
			_hubContext = ixvonixClientHub;
			_seltavanResources = seltavanResources;
			_logger = LogManager.GetLogger("OpenViewAdvancedController");
		}	
		
		/// <summary>
		/// Returns the view list as a wrapper whose StatusCode field, not the HTTP status, carries
		/// the outcome. An invalid token found by CheckToken gives a real HTTP 400 with the plain
		/// error text. Every other failure gives HTTP 200 with StatusCode "400".
		/// </summary>
		[HttpPost("GetAllViews", Name = "GetAllViews")]
		public IActionResult GetAllViews(GetAllViewsRequest req)
		{
			// The wrapper starts at "400" and is raised to "200" only after a non-null response
			// with no error, so each early return reports failure without setting the code again.
			var results = new SeltavanApiResponse<GetViewsResponse>
			{
				StatusCode = "400",
			};

			try
			{
				string lastError = string.Empty;
				if (string.IsNullOrWhiteSpace(req.Token))
				{
					results.ErrorMessage = "Invalid Token.";
					results.Response = null;
					return Ok(results);
				}

				// CheckToken reports problems by filling lastError rather than by returning a
				// value. The check after it therefore decides the outcome.
				Communication.ClientCom.CheckToken(this.configuration, req.Token, ref lastError);
				
				
				if (!string.IsNullOrWhiteSpace(lastError))
				{
					return BadRequest(lastError);
				}			

				// When GetQueryDefinition is null the views call is skipped and Response stays
				// null. The next check then returns "400" with an empty ErrorMessage.
				if (req.GetQueryDefinition != null)
				{
					results.Response = Communication.Views.GetAllViews(req.Token, this._seltavanResources, configuration, req.GetQueryDefinition.Value, ref lastError);
				}
				

				if (!string.IsNullOrWhiteSpace(lastError) || results.Response == null)
				{
					results.ErrorMessage = lastError;
					results.Response = null;
					return Ok(results);
				}

				results.StatusCode = "200";
				return Ok(results);

				
			}
			catch (System.Exception ex)
			{
				// Any exception, whatever its cause, is reported with the same
				// authentication-failure prefix followed by the exception message.
				string error = "Authentifizierung nicht erfolgreich: " + ex.Message;
				results.ErrorMessage = error;
				results.Response = null;
				return Ok(results);
			}

		}
		
		
		/// <summary>
		/// Same flow as GetViewInformation. StatusCode "401" means an empty token, "402" a
		/// CheckToken error, "403" a failure reported by Communication.Views, "404" a thrown
		/// exception, and "200" success. The HTTP status is 200 in every case.
		/// </summary>
		[HttpPost("SetViewInformation", Name = "SetViewInformation")]
		public IActionResult SetViewInformation(SetViewInformationRequest req)
		{
			// Response is created up front and echoes the request, so even error replies carry the
			// original request back to the caller.
			var results = new SeltavanApiResponse<SetViewInformationResponse>
			{
				Response = new SetViewInformationResponse { Request = req }
			};
			
			try
			{
				string lastError = string.Empty;
				if (string.IsNullOrWhiteSpace(req.Token))
				{
					results.ErrorMessage = "Invalid Token.";
					results.StatusCode = "401";
					return Ok(results);
				}

				ClientCom.CheckToken(this.configuration, req.Token, ref lastError);

				if (!string.IsNullOrWhiteSpace(lastError))
				{
					results.ErrorMessage = lastError;
					results.StatusCode = "402";
					return Ok(results);
				}

				// The response is passed by ref, so Communication.Views may fill it or replace it.
				// Copying it back into results keeps any replacement.
				SetViewInformationResponse response = results.Response;
				Communication.Views.SetViewInformation(this._logger, this._seltavanResources, configuration, ref response, ref lastError);
				results.Response = response;

				if (!string.IsNullOrWhiteSpace(lastError))
				{
					results.ErrorMessage = lastError;
					results.StatusCode = "403";
					return Ok(results);
				}


				results.StatusCode = "200";

				return Ok(results);


			}
			catch (System.Exception ex)
			{

				results.ErrorMessage = "Authentifizierung nicht erfolgreich: " + ex.Message;
				results.StatusCode = "404";
				return Ok(results);
			}

		}
		
		/// <summary>
		/// Reads a view's stored information through Communication.Views.GetViewInformation, using
		/// the same "401" to "404" and "200" StatusCode scheme as SetViewInformation.
		/// </summary>
		[HttpPost("GetViewInformation", Name = "GetViewInformation")]
		public IActionResult GetViewInformation(GetViewInformationRequest req)
		{
			var results = new SeltavanApiResponse<GetViewInformationResponse>
			{
				Response = new GetViewInformationResponse { Request = req }
			};

			try
			{
				string lastError = string.Empty;
				if (string.IsNullOrWhiteSpace(req.Token))
				{
					results.ErrorMessage = "Invalid Token.";
					results.StatusCode = "401";
					return Ok(results);
				}

				ClientCom.CheckToken(this.configuration, req.Token, ref lastError);

				if (!string.IsNullOrWhiteSpace(lastError))
				{
					results.ErrorMessage = lastError;
					results.StatusCode = "402";
					return Ok(results);
				}

				GetViewInformationResponse response = results.Response;
				Communication.Views.GetViewInformation(this._logger, this._seltavanResources, configuration, ref response, ref lastError);
				results.Response = response;

				if (!string.IsNullOrWhiteSpace(lastError))
				{
					results.ErrorMessage = lastError;
					results.StatusCode = "403";
					return Ok(results);
				}

				
				results.StatusCode = "200";

				return Ok(results);


			}
			catch (System.Exception ex)
			{

				results.ErrorMessage = "Authentifizierung nicht erfolgreich: " + ex.Message;
				results.StatusCode = "404";
				return Ok(results);
			}

		}
		
		/// <summary>
		/// Opens a tree view through Communication.Views and then adds the caller's saved
		/// class-icon preference. This CheckToken overload also returns the user name, which the
		/// preference lookup needs.
		/// </summary>
		[HttpPost("OpenTreeView", Name = "OpenTreeView")]
		public IActionResult OpenTreeView(OpenTreeViewRequest req)
		{
			var results = new SeltavanApiResponse<OpenTreeViewResponse>
			{
				Response = new OpenTreeViewResponse { Request = req }
			};

			try
			{
				string lastError = string.Empty;

				if (string.IsNullOrWhiteSpace(req.Token))
				{
					results.ErrorMessage = "Invalid Token.";
					results.StatusCode = "401";
					return Ok(results);
				}

				string currentUserName = string.Empty;
				ClientCom.CheckToken(this.configuration, req.Token, ref lastError, ref currentUserName);

				if (!string.IsNullOrWhiteSpace(lastError))
				{
					results.ErrorMessage = lastError;
					results.StatusCode = "402";
					return Ok(results);
				}

				OpenTreeViewResponse response = results.Response;
				// The response may be replaced through ref. That is why it is stored in
				// results.Response again at the end, not before the preference is added.
				Communication.Views.OpenTreeView(this._logger, this._seltavanResources, configuration, ref response, ref lastError);

				if (!string.IsNullOrWhiteSpace(lastError))
				{
					results.ErrorMessage = lastError;
					results.StatusCode = "403";
					return Ok(results);
				}

				// Runs only after a successful open. A null result means no usable preference was
				// found, and the field is then left as null for the client.
				response.ShowClassIcons = this.ReadTreeShowClassIcons(req, currentUserName);

				results.ErrorMessage = null;
				results.StatusCode = "200";
				results.Response = response;
				return Ok(results);
			}
			catch (System.Exception ex)
			{
				results.ErrorMessage = "Authentifizierung nicht erfolgreich: " + ex.Message;
				results.StatusCode = "404";
				return Ok(results);
			}
		}

		/// <summary>
		/// Reads the calling user's persisted tree class-icon preference for the parent or link dialog setting row.
		/// </summary>
		private bool? ReadTreeShowClassIcons(OpenTreeViewRequest req, string currentUserName)
		{
			// Without a view name or a user name no settings row can be addressed, so null is
			// returned without touching the database.
			if (string.IsNullOrWhiteSpace(req.ViewName) || string.IsNullOrWhiteSpace(currentUserName))
			{
				return null;
			}

			try
			{
				// A request with a ParentClassId reads the link-view settings name, any other
				// request reads the plain view settings name. The lookup therefore hits a
				// different settings row for the same ViewName.
				string internalSettingsViewName = req.ParentClassId != null
					? Communication.ViewSettings.GetRegisteredLinkViewName(req.ViewName)
					: Communication.ViewSettings.GetRegisteredViewName(req.ViewName);
				var row = ViewSettingsRowOptions.ReadRowByLogin(configuration, internalSettingsViewName, currentUserName);
				if (row == null || !row.TryGetValue("SHOW_CLASS_ICON", out object rawValue) || rawValue == null)
				{
					return null;
				}

				// The stored value counts as true only when it converts to exactly 1. For example
				// 1 or "1" gives true, while 0 or 2 gives false. A value that cannot be converted
				// throws and lands in the catch below.
				return Convert.ToInt32(rawValue, CultureInfo.InvariantCulture) == 1;
			}
			catch (Exception ex)
			{
				// Failures are logged at Debug level and turned into null, so a broken preference
				// never makes the tree open fail.
				_logger.Debug("Reading the tree class-icon option failed.", ex);
				return null;
			}
		}

		/// <summary>
		/// Closes a tree view. The response is the return value of
		/// Communication.Views.CloseTreeView, and it uses the "401" to "404" and "200" StatusCode
		/// scheme of the actions above.
		/// </summary>
		[HttpPost("CloseTreeView", Name = "CloseTreeView")]
		public IActionResult CloseTreeView(CloseTreeViewRequest req)
		{
			var results = new SeltavanApiResponse<CloseTreeViewResponse>
			{
				Response = new CloseTreeViewResponse { Request = req }
			};

			try
			{
				string lastError = string.Empty;
				if (string.IsNullOrWhiteSpace(req.Token))
				{
					results.ErrorMessage = "Invalid Token.";
					results.StatusCode = "401";
					return Ok(results);
				}

				ClientCom.CheckToken(this.configuration, req.Token, ref lastError);

				if (!string.IsNullOrWhiteSpace(lastError))
				{
					results.ErrorMessage = lastError;
					results.StatusCode = "402";
					return Ok(results);
				}

				results.Response = Communication.Views.CloseTreeView(this._logger, this._seltavanResources, configuration, req, ref lastError);

				if (!string.IsNullOrWhiteSpace(lastError))
				{
					results.ErrorMessage = lastError;
					results.StatusCode = "403";
					return Ok(results);
				}

				results.ErrorMessage = null;
				results.StatusCode = "200";
				return Ok(results);
			}
			catch (System.Exception ex)
			{
				results.ErrorMessage = "Authentifizierung nicht erfolgreich: " + ex.Message;
				results.StatusCode = "404";
				return Ok(results);
			}
		}

		/// <summary>
		/// Lists the names of views flagged as available offline. Unlike the other POST actions it
		/// reads no token and calls no CheckToken.
		/// </summary>
		[HttpPost("GetOfflineViews", Name = "GetOfflineViews")]
		public async Task<IActionResult> GetOfflineViews(GetOfflineViewsRequest offlineViewRequest)
		{
			var results = new SeltavanApiResponse<GetOfflineViewsResponse>
			{
				StatusCode = "400",
			};

			try
			{
				// StatusCode becomes "200" before the query runs. A thrown exception therefore
				// still returns "200", with ErrorMessage set in the catch.
				results.StatusCode = "200";
				var offlineResponse = new GetOfflineViewsResponse();
				results.Response = offlineResponse;

				// The SQL is a fixed text with no parameters. It selects GO_BEZEICHNUNG from user
				// settings rows whose class is the View_Definition class and whose
				// GO_OFFLINE_AVAILABLE flag is 1.
				string sql = "select \"GO_BEZEICHNUNG\" FROM \"TN_USER_SETTINGS\" WHERE \"CLASS_ID\" = (SELECT \"CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = 'View_Definition') AND \"GO_OFFLINE_AVAILABLE\" = 1";
				var dataResult = await ConnectionManager.ReadDictionaryAsync(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"), sql, null);
				if (dataResult != null && dataResult.Exception == null)
				{
					List<Dictionary<string, object>>? rows = dataResult.Data;
					if (rows != null && rows.Count > 0)
					{
						// The list is created only when rows come back, so an empty result or a
						// read exception leaves OfflineViewNames as the response object's initial
						// value.
						offlineResponse.OfflineViewNames ??= new List<string>();
						foreach (Dictionary<string, object> row in rows)
						{
							if (row.ContainsKey("GO_BEZEICHNUNG"))
							{
								// Rows without the GO_BEZEICHNUNG key are skipped. A value whose
								// ToString returns null is added as an empty string.
								offlineResponse.OfflineViewNames.Add(row["GO_BEZEICHNUNG"].ToString() ?? string.Empty);
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				results.ErrorMessage = ex.Message;
			}

			return Ok(results);
		}

		/// <summary>
		/// Returns the bare GetViewQueryResponse with no wrapper. Every failure, including an
		/// exception, becomes an HTTP 400 with a text message.
		/// </summary>
		[HttpPost("GetViewQuery", Name = "GetViewQuery")]
		public IActionResult GetViewQuery(GetViewQueryRequest viewQueryRequest)
		{
			try
			{
				string lastError = string.Empty;
				if (string.IsNullOrWhiteSpace(viewQueryRequest.Token))
				{
					return BadRequest("Invalid Token.");
				}

				string currentUserName = string.Empty;
				int userId = 0;
				// This overload also returns the user id. A failed check, any error text, or a
				// user id of zero or below all reject the request, in which case lastError may be
				// empty.
				if (!ClientCom.CheckToken(this.configuration, viewQueryRequest.Token, ref lastError, ref currentUserName, ref userId) ||
					!string.IsNullOrWhiteSpace(lastError) ||
					userId <= 0)
				{
					return BadRequest(lastError);
				}

				// Only parent-direction requests are validated against the user. A validation
				// failure that throws is caught below and returned as a 400.
				if (viewQueryRequest.Direction == LinkViewDirection.Parent)
				{
					ViewDialogService.ValidateParentLinkQuery(this.configuration, this._seltavanResources, userId, viewQueryRequest);
				}

				if (this._logger.IsDebugEnabled)
				{
					this._logger.Debug("GetViewQuery In: " + ConfigureLog4Net.ConvertJsonObjectToString(viewQueryRequest));
				}

				GetViewQueryResponse response = Communication.Views.GetViewQuery(this._logger, viewQueryRequest, this._seltavanResources, this.configuration, ref lastError);

				if (!string.IsNullOrWhiteSpace(lastError))
				{
					this._logger.Debug("GetViewQuery error: " + lastError);
					return BadRequest(lastError);
				}

				if (this._logger.IsDebugEnabled)
				{
					this._logger.Debug("GetViewQuery Out: " + ConfigureLog4Net.ConvertJsonObjectToString(response));
				}

				return Ok(response);
			}
			catch (Exception ex)
			{
				return BadRequest("Authentifizierung nicht erfolgreich: " + ex.Message);
			}
		}

		/// <summary>
		/// Fetches nothing despite its name. It resets the cached entry for the token and view by
		/// dropping its Data and setting LastUpdate to now. A view with no cache entry still
		/// returns an empty result with no error.
		/// </summary>
		[HttpPost("FetchDataDtsUpdateCache", Name = "FetchDataDtsUpdateCache")]
		public IActionResult FetchDataDtsUpdateCache(FetchDataDtsRequest fetchDataRequest)
		{
			var result = new FetchDataDtsResponse();

			try
			{
				string lastError = string.Empty;
				if (string.IsNullOrWhiteSpace(fetchDataRequest.Token))
				{
					result.ErrorMessage = "Invalid Token.";
					return Ok(result);
				}

				ClientCom.CheckToken(this.configuration, fetchDataRequest.Token, ref lastError);

				if (!string.IsNullOrWhiteSpace(lastError))
				{
					result.ErrorMessage = lastError;
					return Ok(result);
				}

				// IsNullOrEmpty is used here, so a view name made only of spaces passes this
				// check.
				if (string.IsNullOrEmpty(fetchDataRequest.ViewName))
				{
					result.ErrorMessage = "No View.";
					return Ok(result);
				}

				ViewData? viewData = this._seltavanResources.ViewCache.GetViewData(fetchDataRequest.Token, fetchDataRequest.ViewName);
				if (viewData != null)
				{
					viewData.Data = null;
					viewData.LastUpdate = DateTime.Now;
				}

				return Ok(result);
			}
			catch (Exception ex)
			{
				if (this._logger.IsErrorEnabled)
				{
					this._logger.Debug("FetchDataDtsUpdateCache error: " + ex.Message, ex);
				}

				result.ErrorMessage = ex.Message;
				return Ok(result);
			}
		}

		/// <summary>
		/// Loads one page of view data through Communication.Views.FetchDataDtsAsync, passing the
		/// request's IsGrouped flag. Errors travel in ErrorMessage, and the HTTP status is 200 in
		/// every path.
		/// </summary>
		[HttpPost("FetchDataDts", Name = "FetchDataDts")]
		public async Task<IActionResult> FetchDataDts(FetchDataDtsRequest fetchDataRequest)
		{
			var result = new FetchDataDtsResponse();

			try
			{
				string lastError = string.Empty;
				if (string.IsNullOrWhiteSpace(fetchDataRequest.Token))
				{
					result.ErrorMessage = "Invalid Token.";
					return Ok(result);
				}

				ClientCom.CheckToken(this.configuration, fetchDataRequest.Token, ref lastError);

				if (!string.IsNullOrWhiteSpace(lastError))
				{
					result.ErrorMessage = lastError;
					return Ok(result);
				}

				// The helper's result replaces the local one. If it throws, the catch writes
				// ErrorMessage onto the result from before the call.
				result = await Communication.Views.FetchDataDtsAsync(this.configuration, this._logger, this._seltavanResources, fetchDataRequest, fetchDataRequest.IsGrouped);

				byte[]? pageData = result.DataEnvelope?.CurrentPageData;
				if (pageData != null)
				{
					// The header carries the byte length of the current page as invariant-culture
					// digits. For example, a 2048-byte page gives the value "2048". Without page
					// data no header is added.
					Response.Headers["X-Seltavan-Payload-Length"] = ((long)pageData.Length).ToString(CultureInfo.InvariantCulture);
				}

				return Ok(result);
			}
			catch (Exception ex)
			{
				if (this._logger.IsErrorEnabled)
				{
					this._logger.Debug("FetchDataDts error: " + ex.Message, ex);
				}

				result.ErrorMessage = ex.Message;
				return Ok(result);
			}
		}

		/// <summary>
		/// Returns the distinct values of one column through Communication.Views, with errors in
		/// ErrorMessage and HTTP 200 in every path.
		/// </summary>
		[HttpPost("GetColumnDistinctValues", Name = "GetColumnDistinctValues")]
		public async Task<IActionResult> GetColumnDistinctValues(GetColumnDistinctValuesRequest request)
		{
			var result = new GetColumnDistinctValuesResponse();

			try
			{
				string lastError = string.Empty;
				if (string.IsNullOrWhiteSpace(request.Token))
				{
					result.ErrorMessage = "Invalid Token.";
					return Ok(result);
				}

				ClientCom.CheckToken(this.configuration, request.Token, ref lastError);

				if (!string.IsNullOrWhiteSpace(lastError))
				{
					result.ErrorMessage = lastError;
					return Ok(result);
				}

				if (this._logger.IsDebugEnabled)
				{
					this._logger.Debug("GetColumnDistinctValues In: " + ConfigureLog4Net.ConvertJsonObjectToString(request));
				}

				result = await Communication.Views.GetColumnDistinctValues(this.configuration, this._logger, this._seltavanResources, request);
				return Ok(result);
			}
			catch (Exception ex)
			{
				if (this._logger.IsErrorEnabled)
				{
					this._logger.Debug("GetColumnDistinctValues error: " + ex.Message, ex);
				}

				result.ErrorMessage = ex.Message;
				return Ok(result);
			}
		}

		/// <summary>
		/// Drops every cached view entry for the given token. The token comes from the query string
		/// and is not passed to CheckToken.
		/// </summary>
		[HttpGet("ClearViewCache", Name = "ClearViewCache")]
		public IActionResult ClearViewCache(string token)
		{
			this._seltavanResources.ViewCache.RemoveAllViewData(token);
			return Ok("");
		}

		/// <summary>
		/// Drops the cache entry for one view of the token, passing true as the third argument.
		/// OpenViewAdvancedDts passes false to the same call.
		/// </summary>
		[HttpGet("ClearViewCacheView", Name = "ClearViewCacheView")]
		public IActionResult ClearViewCacheView(string token, string viewName)
		{
			this._seltavanResources.ViewCache.RemoveViewData(token, viewName, true);
			return Ok("");
		}

		/// <summary>
		/// Sends a full-text search to the client and decodes the answer. StatusCode stays "400"
		/// unless a FULLTEXTSEARCH node comes back and deserializes.
		/// </summary>
		[HttpPost("FulltextSearch", Name = "FulltextSearch")]
		public IActionResult FulltextSearch(FullTextSearchRequest request)
		{
			var results = new SeltavanApiResponse<FullTextSearchResponse>
			{
				Response = new FullTextSearchResponse { Request = request },
				StatusCode = "400"
			};

			string lastError = string.Empty;
			// A null token is sent as the literal "EMPTY" so CheckToken gets a value. This call
			// sits outside the try, so an exception it throws is not turned into a wrapper here.
			ClientCom.CheckToken(this.configuration, request.Token ?? "EMPTY", ref lastError);

			if (!string.IsNullOrWhiteSpace(lastError))
			{
				results.ErrorMessage = lastError;
				return Ok(results);
			}

			// A request without a query, or without its conditions, is refused before any round
			// trip.
			if (request.Query?.Conditions == null)
			{
				results.ErrorMessage = "Keine Abfrage übertragen.";
				return Ok(results);
			}

			try
			{
				var payload = new StringBuilder();
				payload.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
				payload.Append("<FULLTEXTSEARCH>");

				var options = new JsonSerializerOptions
				{
					PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
					WriteIndented = true
				};

				string json = JsonSerializer.Serialize(request, options);
				// The JSON is Base64-encoded and then XML-escaped, so its content cannot break the
				// surrounding FULLTEXTSEARCH element.
				json = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

				payload.Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(json));
				payload.Append("</FULLTEXTSEARCH>");

				string returnResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), this.configuration, payload.ToString(), request.Token ?? "EMPTY", string.Empty, hub: null, ref lastError);

				// This exact reply text triggers a second attempt through the longer
				// HandleXMLDocument overload with " /DUMMY", "FALSE" and 30 as its extra
				// arguments. The same pattern appears in both OpenView actions.
				if (returnResult == "</NOCLIENT>")
				{
					if (this._logger.IsErrorEnabled)
					{
						this._logger.Error("FulltextSearch No Client: " + returnResult);
					}

					returnResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), this.configuration, payload.ToString(), request.Token ?? "EMPTY", " /DUMMY", string.Empty, "FALSE", ref lastError, 30);
				}

				if (!string.IsNullOrEmpty(returnResult))
				{
					try
					{
						var xmlDocument = new XmlDocument();
						xmlDocument.LoadXml(returnResult);
						XmlNode? node = xmlDocument.SelectSingleNode("FULLTEXTSEARCH");
						if (node != null)
						{
							// The reply is expected as Base64 inside the FULLTEXTSEARCH node,
							// decoded as UTF-8 JSON and deserialized with the same camelCase
							// policy used for the request.
							json = Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerXml));
							options = new JsonSerializerOptions
							{
								PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
								WriteIndented = false
							};
							results.Response = JsonSerializer.Deserialize<FullTextSearchResponse>(json, options);
							results.StatusCode = "200";
						}
					}
					catch (Exception ex)
					{
						// Parse and decode failures are only logged, at Debug level under the
						// OpenViewAdvancedDts label. The caller then gets StatusCode "400" with no
						// ErrorMessage.
						if (this._logger.IsErrorEnabled)
						{
							this._logger.Debug("OpenViewAdvancedDts error: " + ex.Message, ex);
						}
					}
				}
			}
			catch (Exception ex)
			{
				results.ErrorMessage = ex.Message;
			}

			return Ok(results);
		}

		/// <summary>
		/// Shares one registration task per browser/client notification identity and dialog.
		/// </summary>
		private static readonly ConcurrentDictionary<string, Task> PendingRegistrations =
			new ConcurrentDictionary<string, Task>(StringComparer.Ordinal);

		/// <summary>
		/// Returns the prior hit table of the cached view if the replacement queries no longer use it.
		/// </summary>
		private string GetStaleHitTable(string token, string viewName, string sql, List<string> subSqls)
		{
			// A missing cache entry gives a null hit table, so nothing is reported as stale.
			ViewData? oldView = this._seltavanResources.ViewCache.GetViewData(token, viewName);
			return SelectStaleHitTable(oldView?.HitTable, sql, subSqls);
		}

		/// <summary>
		/// Selects the replaced hit table unless a replacement query still uses it.
		/// </summary>
		internal static string? SelectStaleHitTable(string? hitTable, string sql, IEnumerable<string> subSqls)
		{
			// Null or empty means there is no earlier hit table, so there is nothing to release.
			if (string.IsNullOrEmpty(hitTable))
			{
				return null;
			}

			// Matching is a case-insensitive substring search over the main SQL and each sub SQL.
			// For example, ZTMPH_A1 is kept in use when the new SQL contains "ztmph_a1" and is
			// returned as stale when no query mentions it.
			bool isStillReferenced = sql.Contains(hitTable, StringComparison.OrdinalIgnoreCase) ||
				subSqls.Any(subSql => subSql.Contains(hitTable, StringComparison.OrdinalIgnoreCase));
			return isStillReferenced ? null : hitTable;
		}

		/// <summary>
		/// Extracts the full-text hit table from the view query when the generated SQL uses it.
		/// </summary>
		internal static string? GetDocumentSearchHitTable(string? viewQuery, string generatedSql)
		{
			// The view query is XML whose root/Properties/FullTextData text holds camelCase JSON
			// for a FullTextQuery. Its HitTable is returned only when three things hold: the name
			// matches the ZTMPH_ pattern, it is made only of letters, digits and underscores, and
			// it appears double-quoted in the generated SQL. For example, HitTable ZTMPH_7 is
			// returned for SQL containing "ZTMPH_7" in quotes.
			if (string.IsNullOrWhiteSpace(viewQuery))
			{
				return null;
			}

			try
			{
				// XmlException and JsonException both give null. Any other exception leaves this
				// method and reaches the caller's handler.
				var document = SafeXmlReader.LoadXmlDocument(viewQuery);
				string? dataXml = document.SelectSingleNode("root/Properties/FullTextData")?.InnerText;
				if (string.IsNullOrWhiteSpace(dataXml))
				{
					return null;
				}

				FullTextQuery? fullTextQuery = JsonSerializer.Deserialize<FullTextQuery>(
					dataXml,
					new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
				if (fullTextQuery?.HitTable != null &&
					System.Text.RegularExpressions.Regex.IsMatch(
						fullTextQuery.HitTable,
						@"^ZTMPH_[A-Za-z0-9_]+$",
						System.Text.RegularExpressions.RegexOptions.CultureInvariant) &&
					generatedSql.Contains("\"" + fullTextQuery.HitTable + "\"", StringComparison.OrdinalIgnoreCase))
				{
					return fullTextQuery.HitTable;
				}
			}
			catch (XmlException)
			{
				return null;
			}
			catch (JsonException)
			{
				return null;
			}

			return null;
		}

		/// <summary>
		/// Produces the token/dialog key for notification-registration completion.
		/// </summary>
		private static string? GetRegistrationKey(string token, string? viewKeyName)
		{
			// The newline joins the two parts so the key can be split again. For example, token
			// "t1" and dialog "Orders" give "t1" + "\n" + "Orders". A blank dialog name gives
			// null, which turns off tracking.
			return string.IsNullOrWhiteSpace(viewKeyName)
				? null
				: (token ?? string.Empty) + "\n" + viewKeyName;
		}

		/// <summary>
		/// Waits only for this token/dialog's prior registration, not unrelated dialogs or views.
		/// </summary>
		internal static Task WaitForPendingRegistrationAsync(string token, string? viewKeyName)
		{
			string? key = GetRegistrationKey(token, viewKeyName);
			// With no key or no entry, an already completed task is returned, so awaiting it costs
			// nothing.
			return key != null && PendingRegistrations.TryGetValue(key, out Task? registration)
				? registration
				: Task.CompletedTask;
		}

		/// <summary>
		/// Stores a newly started registration and removes this entry only when it is still the current one.
		/// </summary>
		internal static void TrackPendingRegistration(string token, string? viewKeyName, Task registration)
		{
			string? key = GetRegistrationKey(token, viewKeyName);
			if (key == null)
			{
				return;
			}

			// A newer registration for the same key overwrites the older one in the map. The map
			// is static because controller instances are created per request, and the entries must
			// outlive each request.
			PendingRegistrations[key] = registration;
			// TryRemove with a key-value pair deletes the entry only if it still holds this task.
			// When an older registration finishes after a newer one was stored, the newer entry
			// stays in the map.
			_ = registration.ContinueWith(
				completed => PendingRegistrations.TryRemove(
					new KeyValuePair<string, Task>(key, completed)),
				TaskScheduler.Default);
		}

		/// <summary>
		/// Logs and restarts the profiling stopwatch for one /OpenViewAdvancedDts phase.
		/// </summary>
		private void LogDtsSpan(Stopwatch watch, string step)
		{
			// The elapsed time is logged only at Debug level, but the watch is restarted in every
			// case, so the next span always starts from zero.
			if (this._logger.IsDebugEnabled)
			{
				this._logger.Debug("OpenViewAdvancedDts span " + step + ": " + watch.ElapsedMilliseconds + " ms");
			}

			watch.Restart();
		}

		/// <summary>
		/// Registers the dialog with the client for view change notifications.
		/// </summary>
		private void RegisterViewForNotifications(OpenViewAdvancedDtsRequest openViewAdvancedJsonRequest, string notificationOwnerClientId)
		{
			// Without a dialog key, a database view name and a token there is nothing to register,
			// and the method returns quietly.
			if (string.IsNullOrWhiteSpace(openViewAdvancedJsonRequest.ViewKeyName) ||
				string.IsNullOrWhiteSpace(openViewAdvancedJsonRequest.DatabaseViewName) ||
				string.IsNullOrWhiteSpace(openViewAdvancedJsonRequest.Token))
			{
				return;
			}

			try
			{
				var options = new JsonSerializerOptions
				{
					PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
					WriteIndented = true
				};
				// Only the reduced clone is sent, carrying the owner client id captured from the
				// request that triggered this registration.
				string json = JsonSerializer.Serialize(
					CloneForNotificationRegistration(openViewAdvancedJsonRequest, notificationOwnerClientId),
					options);
				json = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

				var payload = new StringBuilder();
				payload.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
				payload.Append("<REGISTERVIEWNOTIFY>");
				payload.Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(json));
				payload.Append("</REGISTERVIEWNOTIFY>");

				string registerError = string.Empty;
				// The reply and registerError are not read. Registration runs on a background task
				// and cannot fail the open, and only exceptions are logged.
				ClientCom.HandleXMLDocument(
					LogManager.GetLogger("HandleXMLDocument"),
					this.configuration,
					payload.ToString(),
					openViewAdvancedJsonRequest.Token,
					string.Empty,
					hub: null,
					ref registerError);
			}
			catch (Exception ex)
			{
				if (this._logger.IsErrorEnabled)
				{
					this._logger.Error("RegisterViewForNotifications failed for '" + openViewAdvancedJsonRequest.ViewKeyName + "': " + ex.Message, ex);
				}
			}
		}

		/// <summary>
		/// Keeps only the data the IXVONIX needs to re-run an open dialog when its view is notified.
		/// </summary>
		private static OpenViewAdvancedDtsRequest CloneForNotificationRegistration(
			OpenViewAdvancedDtsRequest source,
			string notificationOwnerClientId)
		{
			// Copies the fields needed to re-run the dialog, listed one by one.
			// NotificationOwnerClientId is the single field that comes from the parameter instead
			// of the source.
			return new OpenViewAdvancedDtsRequest
			{
				Token = source.Token,
				ViewName = source.ViewName,
				ViewQuery = source.ViewQuery,
				ViewSettings = source.ViewSettings,
				ViewQueryRequest = source.ViewQueryRequest,
				SettingsIdentity = source.SettingsIdentity,
				ObjectId = source.ObjectId,
				DatabaseViewName = source.DatabaseViewName,
				ViewKeyName = source.ViewKeyName,
				NotificationOwnerClientId = notificationOwnerClientId,
				IsMobile = source.IsMobile,
				ViewSettingsObject = source.ViewSettingsObject,
				SubQueryXml = source.SubQueryXml,
				ClearCache = source.ClearCache
			};
		}


		/// <summary>
		/// Erstellt eine Ansicht aus der SQL Abfrage
		/// Benötigt Query im Base64 Format
		/// </summary>
		/// <param name="openViewAdvancedJsonRequest"></param>
		/// <returns></returns>
		[HttpPost("OpenViewAdvancedDts", Name = "OpenViewAdvancedDts")]
		public async Task<IActionResult> OpenViewAdvancedDts(OpenViewAdvancedDtsRequest openViewAdvancedJsonRequest)
		{
			try
			{
				string lastError = string.Empty;

				GetViewQueryResponse? viewInformation = null;
				// The stored view query is looked up before the token checks. A lookup error is
				// returned as a 400 before the token is validated.
				if (openViewAdvancedJsonRequest.ViewQueryRequest != null)
				{
					viewInformation = Communication.Views.GetViewQuery(this._logger, openViewAdvancedJsonRequest.ViewQueryRequest, this._seltavanResources, this.configuration, ref lastError);
				}

				if (!string.IsNullOrWhiteSpace(lastError))
				{
					return BadRequest(lastError);
				}

				if (string.IsNullOrWhiteSpace(openViewAdvancedJsonRequest.Token))
				{
					return BadRequest("Invalid Token.");
				}
				ClientCom.CheckToken(this.configuration, openViewAdvancedJsonRequest.Token, ref lastError);


				if (!string.IsNullOrWhiteSpace(lastError))
				{
					return BadRequest(lastError);
				}

				if (this._logger.IsDebugEnabled)
				{
					this._logger.Debug("OpenViewAdvancedDts In: " + ConfigureLog4Net.ConvertJsonObjectToString(openViewAdvancedJsonRequest));
				}

				// Waits for any earlier notification registration of this token and dialog, so two
				// opens of the same dialog do not overlap at that step. Other dialogs are not held
				// up.
				await WaitForPendingRegistrationAsync(openViewAdvancedJsonRequest.Token, openViewAdvancedJsonRequest.ViewKeyName);

				// NaturalSort is set on the request before the hash and the serialized payload are
				// built, so both include it.
				bool naturalSort = ViewDialogService.ResolveRuntimeNaturalSort(
					this.configuration,
					this._seltavanResources,
					openViewAdvancedJsonRequest);
				openViewAdvancedJsonRequest.ViewSettingsObject ??= new ViewSettingsObject();
				openViewAdvancedJsonRequest.ViewSettingsObject.NaturalSort = naturalSort;

				// The default database view name is ZTMP_, then the server token read from the
				// session token, then the request hash, then a two-digit year, all upper-cased.
				string table = "ZTMP_" + TokenHelper.ReadServerToken(openViewAdvancedJsonRequest.Token) + "_" + openViewAdvancedJsonRequest.GetHash() + "_" + DateTime.Now.ToString("yy");
				table = table.ToUpper();

				string serverToken = TokenHelper.ReadServerToken(openViewAdvancedJsonRequest.Token);
				// A caller-supplied view name is accepted only if
				// ConnectionManager.IsGeneratedViewName recognizes it for this server token.
				// Otherwise the generated name is written into the request so later steps and the
				// cache use it.
				if (!string.IsNullOrWhiteSpace(openViewAdvancedJsonRequest.DatabaseViewName))
				{
					if (!ConnectionManager.IsGeneratedViewName(openViewAdvancedJsonRequest.DatabaseViewName, serverToken))
					{
						return BadRequest("Invalid view name.");
					}

					table = openViewAdvancedJsonRequest.DatabaseViewName;
				}
				else
				{
					openViewAdvancedJsonRequest.DatabaseViewName = table;
				}

				// A missing ObjectId becomes 0, and that is the value put into the SQL below.
				int objectId = openViewAdvancedJsonRequest.ObjectId ?? 0;

				// ClearCache drops the entry for this view, so the lookup below misses and the SQL
				// is requested from the client again.
				if (openViewAdvancedJsonRequest.ClearCache == true)
				{
					this._seltavanResources.ViewCache.RemoveViewData(openViewAdvancedJsonRequest.Token, table, true);
				}

				// Reuse the cached SQL only if the request shape is unchanged and SQL was generated.
				ViewData? viewData = this._seltavanResources.ViewCache.GetViewData(openViewAdvancedJsonRequest.Token, table);
				// The cached SQL is reused only when the stored request hashes the same as this
				// one and the stored SQL is not empty. Any other case forces a fresh round trip.
				if (viewData != null && viewData.OpenViewAdvancedDtsRequest != null)
				{
					if (viewData.OpenViewAdvancedDtsRequest.GetHash() != openViewAdvancedJsonRequest.GetHash())
					{
						viewData = null;
					}
					else if (string.IsNullOrEmpty(viewData.Sql))
					{
						viewData = null;
					}
				}
				else
				{
					viewData = null;
				}



				string mainSql = string.Empty;
				string generatedSql = string.Empty;
				var subSqls = new List<string>();
				var sw = Stopwatch.StartNew();

				if (viewData == null)
				{
					if (viewInformation != null && !string.IsNullOrWhiteSpace(viewInformation.ViewSettings) && !string.IsNullOrWhiteSpace(openViewAdvancedJsonRequest.ViewName))
					{
						// Column settings from the stored view query fill only a request that has
						// none. Settings sent by the caller take precedence.
						if (openViewAdvancedJsonRequest.ViewSettings == null || openViewAdvancedJsonRequest.ViewSettings.Count <= 0)
						{
							openViewAdvancedJsonRequest.ViewSettings = GridViewColumn.ExtractGridViewColumnsFromBase64(viewInformation.ViewSettings, openViewAdvancedJsonRequest.ViewName, openViewAdvancedJsonRequest.IsMobile ?? false);
						}
					}

					if (viewInformation != null && !string.IsNullOrWhiteSpace(viewInformation.QueryXml))
					{
						openViewAdvancedJsonRequest.ViewQuery = viewInformation.QueryXml;
					}

					if (viewInformation != null && viewInformation.SubQueryXml != null && viewInformation.SubQueryXml.Count > 0)
					{
						openViewAdvancedJsonRequest.SubQueryXml = viewInformation.SubQueryXml;
					}

					// Same envelope as FulltextSearch, with GETVIEWQUERYSQL as the element. The
					// whole request, including the settings merged above, is what the client
					// receives.
					var payload = new StringBuilder();
					payload.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
					payload.Append("<GETVIEWQUERYSQL>");

					var options = new JsonSerializerOptions
					{
						PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
						WriteIndented = true
					};

					string json = JsonSerializer.Serialize(openViewAdvancedJsonRequest, options);
					json = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

					payload.Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(json));
					payload.Append("</GETVIEWQUERYSQL>");

					string returnResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), this.configuration, payload.ToString(), openViewAdvancedJsonRequest.Token, string.Empty, hub: null, ref lastError);

					if (returnResult == "</NOCLIENT>")
					{
						if (this._logger.IsErrorEnabled)
						{
							this._logger.Error("OpenViewAdvancedDts No Client: " + returnResult);
						}

						returnResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), this.configuration, payload.ToString(), openViewAdvancedJsonRequest.Token, " /DUMMY", string.Empty, "FALSE", ref lastError, 30);
					}

					if (this._logger.IsDebugEnabled)
					{
						this._logger.Debug("OpenViewAdvancedDts span bridge: " + sw.ElapsedMilliseconds + " ms");
						this._logger.Debug("OpenViewAdvancedDts handled Xml: " + returnResult);
					}

					try
					{
						var xmlDocument = new XmlDocument();
						xmlDocument.LoadXml(returnResult);

						// QUERYSQL/SQL holds the main SQL in Base64. A missing node, or a reply
						// that cannot be parsed, leaves mainSql empty. The error is only logged,
						// and the view creation below then runs with empty SQL.
						XmlNode? node = xmlDocument.SelectSingleNode("QUERYSQL/SQL");
						if (node != null)
						{
							mainSql = Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerXml));
						}

						// Each child of QUERYSQL/SUBQUERIES can hold a Base64 SQL node. Order
						// matters, because index i becomes the suffix of the matching sub view.
						XmlNode? subQueries = xmlDocument.SelectSingleNode("QUERYSQL/SUBQUERIES");
						if (subQueries != null && subQueries.HasChildNodes)
						{
							for (int i = 0; i < subQueries.ChildNodes.Count; i++)
							{
								try
								{
									XmlNode? subQuery = subQueries.ChildNodes[i];
									XmlNode? subSqlNode = subQuery?.SelectSingleNode("SQL");
									if (subSqlNode != null)
									{
										subSqls.Add(Encoding.UTF8.GetString(Convert.FromBase64String(subSqlNode.InnerXml)));
									}
								}
								catch
								{
									// An unreadable sub query is skipped.
								}
							}
						}
					}
					catch (Exception ex)
					{
						if (this._logger.IsErrorEnabled)
						{
							this._logger.Debug("OpenViewAdvancedDts error: " + ex.Message, ex);
						}
					}

					// generatedSql keeps the text from before the object id substitution. That
					// text is what gets cached, so a reuse substitutes the current object id
					// again.
					if (!string.IsNullOrWhiteSpace(mainSql))
					{
						generatedSql = mainSql;
					}
				}
				else
				{
					// On a cache hit the client is not asked for SQL. Only the notification
					// registration is sent, on a background task tracked under this token and
					// dialog.
					if (!string.IsNullOrEmpty(viewData.Sql))
					{
						mainSql = viewData.Sql;
						subSqls = viewData.SubSqls ?? new List<string>();
						generatedSql = mainSql;
					}

					// The stored request is preferred because it already holds the merged query
					// and settings. The notification owner is still taken from the current caller.
					OpenViewAdvancedDtsRequest registration = viewData.OpenViewAdvancedDtsRequest ?? openViewAdvancedJsonRequest;
					string notificationOwner = openViewAdvancedJsonRequest.NotificationOwnerClientId;
					TrackPendingRegistration(
						openViewAdvancedJsonRequest.Token,
						openViewAdvancedJsonRequest.ViewKeyName,
						Task.Run(() => this.RegisterViewForNotifications(registration, notificationOwner)));
				}

			// Every occurrence of the text -9999 in the main SQL is replaced with the object id.
			// For example, ObjectId 42 turns "... = -9999" into "... = 42", and a missing ObjectId
			// gives 0. The sub SQLs are not changed here.
			mainSql = mainSql.Replace("-9999", objectId.ToString());


			if (this._logger.IsDebugEnabled)
			{
				this._logger.Debug("OpenViewAdvancedDts query object: " + mainSql);
			}

				var sw3 = new Stopwatch();
				sw3.Start();

				var response = new OpenViewAdvancedDtsResponse();

				sw.Restart();

				// This must run before the cache entries below are removed, because it reads the
				// old entry's hit table.
				string oldHitTable = this.GetStaleHitTable(openViewAdvancedJsonRequest.Token, table, mainSql, subSqls);

				// Remove current main and sub views before creating the replacement set.
				this._seltavanResources.ViewCache.RemoveViewData(openViewAdvancedJsonRequest.Token, table, false);
				if (subSqls != null && subSqls.Count > 0)
				{
					for (int i = 0; i < subSqls.Count; i++)
					{
						// Sub views are named after the main view with a two-digit index. For
						// example, for table T and three sub queries they are T_00, T_01 and T_02.
						this._seltavanResources.ViewCache.RemoveViewData(openViewAdvancedJsonRequest.Token!, table + "_" + i.ToString("00"), false);
					}
				}

				this.LogDtsSpan(sw, "remove");

				try
				{
					// The main view is created first, then the sub views in index order, all on
					// the configured connection string.
					await ConnectionManager.CreateViewAsync(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"), table, mainSql);

					if (subSqls != null && subSqls.Count > 0)
					{
						for (int i = 0; i < subSqls.Count; i++)
						{
							await ConnectionManager.CreateViewAsync(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"), table + "_" + i.ToString("00"), subSqls[i]);
						}
					}
				}
				catch (Microsoft.Data.SqlClient.SqlException ex)
				{
					// The correlation id is "view-" plus the first 12 hex digits of a new GUID. It
					// appears in the log, the Sentry tag and the message returned to the client,
					// so the three can be matched. The SQL Server message itself is not sent to
					// the client.
					string correlationId = "view-" + Guid.NewGuid().ToString("N").Substring(0, 12);
					this._logger.Error("OpenViewAdvancedDts could not create view " + table + " [" + correlationId + "]: " + ex.Message, ex);
					Sentry.SentrySdk.CaptureException(ex, scope => scope.SetTag("seltavan.correlation_id", correlationId));
					return this.BadRequest("Die Ansicht konnte nicht erstellt werden (Fehler-ID " + correlationId + ").");
				}


				// Release rows held by the replaced FILTER hit table once its replacement exists.
				if (oldHitTable != null)
				{
					// The old hit table is released only after its replacement view exists, so a
					// failed create returns earlier and keeps the old table.
					this._seltavanResources.ViewCache.RemoveView(string.Empty, oldHitTable);
				}

				this.LogDtsSpan(sw, "create");

				var request = new FetchDataDtsRequest { Token = openViewAdvancedJsonRequest.Token, ViewName = table };

				// Ensure ViewData exists before FetchDataDts populates it
				ViewData? fetchViewData = this._seltavanResources.ViewCache.CreateViewData(openViewAdvancedJsonRequest.Token, table);
				// FetchDataDtsAsync fills an existing cache entry. Creating it here and copying
				// the view settings object lets the fetch use the natural-sort choice made above.
				if (fetchViewData == null)
				{
					return this.BadRequest("The view cache could not be initialized.");
				}
				fetchViewData.ViewSettingsObject = openViewAdvancedJsonRequest.ViewSettingsObject;

				// The fetch passes false for grouping, so the first load is never grouped. The DTO
				// holds only the token and the view name.
				var fetchResult = await Communication.Views.FetchDataDtsAsync(this.configuration, this._logger, this._seltavanResources, request, false);
				this.LogDtsSpan(sw, "fetch");

				List<ColumnType>? columnType = null;
				if (string.IsNullOrEmpty(fetchResult.ErrorMessage))
				{
					// The cache is updated only when the fetch succeeded and produced column
					// types. Otherwise nothing is stored, Request stays unset, and a later open
					// repeats the round trip.
					viewData = this._seltavanResources.ViewCache.GetViewData(openViewAdvancedJsonRequest.Token, table);
					if (viewData != null && viewData.ColumnTypes != null)
					{
						columnType = viewData.ColumnTypes;
						viewData.OpenViewAdvancedDtsRequest = openViewAdvancedJsonRequest;
						viewData.Sql = generatedSql;
						viewData.SubSqls = subSqls;
						// The hit table is worked out from the substituted SQL, so it is recorded
						// only when that SQL quotes it.
						viewData.HitTable = GetDocumentSearchHitTable(openViewAdvancedJsonRequest.ViewQuery, mainSql);
						viewData.LastUpdate = DateTime.Now;
						if (openViewAdvancedJsonRequest.ViewSettings != null && viewData != null)
						{
							viewData.ViewSettings = openViewAdvancedJsonRequest.ViewSettings;
						}

						if (openViewAdvancedJsonRequest.ViewSettingsObject != null && viewData != null)
						{
							viewData.ViewSettingsObject = openViewAdvancedJsonRequest.ViewSettingsObject;
						}

						response.Request = openViewAdvancedJsonRequest;
					}
				}

				sw3.Stop();
				this.LogDtsSpan(sw3, "total");

				response.ViewName = table;
				// A null column list serializes to the text null, so Columns is filled in every
				// case, even after a failed fetch. The response still returns HTTP 200 when the
				// fetch failed.
				string columnTypeAsString = JsonSerializer.Serialize(columnType, new JsonSerializerOptions { WriteIndented = false, Converters = { new TypeConverter() } });
				if (!string.IsNullOrEmpty(columnTypeAsString))
				{
					response.Columns = Encoding.UTF8.GetBytes(columnTypeAsString);
				}

				if (this._logger.IsDebugEnabled)
				{
					this._logger.Debug("OpenViewAdvancedDts Out: " );
				}

				return this.Ok(response);
			}
			catch (ViewDialogRequestException ex)
			{
				// Identity validation failures are logged at Warn level with the view, the parent
				// and child class ids, the direction and the error code, then returned as a 400.
				var identity = openViewAdvancedJsonRequest.SettingsIdentity;
				this._logger.Warn(
					"OpenViewAdvancedDts rejected view identity: view '" + identity?.ViewName +
					"', parent " + identity?.LinkParentClassId +
					", child " + identity?.LinkChildClassId +
					", direction " + identity?.LinkDirection +
					", code " + ex.ErrorCode + ": " + ex.Message);
				return this.BadRequest("Authentifizierung nicht erfolgreich: " + ex.Message);
			}
			catch (Exception ex)
			{
				if (this._logger.IsErrorEnabled)
				{
					this._logger.Debug("OpenViewAdvancedDts error: " + ex.Message, ex);
				}


				return this.BadRequest("Authentifizierung nicht erfolgreich: " + ex.Message);
			}

		}

				/// <summary>
				/// An older path than OpenViewAdvancedDts. It asks the client for SQL on every call
				/// with no cache, runs it directly, and returns columns and rows as one JSON
				/// string.
				/// </summary>
				[HttpPost("OpenViewAdvancedJson", Name = "OpenViewAdvancedJson")]
		public async Task<IActionResult> OpenViewAdvancedJson(OpenViewAdvancedJsonRequest openViewAdvancedJsonRequest)
		{

 // Declared outside the try so the finally can close it on every path, including the early
 // returns.
 IDbConnection? con = null;
			try
			{
				string lastError = string.Empty;

				// Fallback if query is not set but a existing view is connected
				GetViewQueryResponse? viewInformation = null;
				if (openViewAdvancedJsonRequest.ViewQueryRequest != null)
				{
					viewInformation = Communication.Views.GetViewQuery(this._logger, openViewAdvancedJsonRequest.ViewQueryRequest, this._seltavanResources, this.configuration, ref lastError);
				}

				if (!string.IsNullOrWhiteSpace(lastError))
				{
					return BadRequest(lastError);
				}



				if (string.IsNullOrWhiteSpace(openViewAdvancedJsonRequest.Token))
				{
					return BadRequest("Invalid Token.");
				}
				ClientCom.CheckToken(this.configuration, openViewAdvancedJsonRequest.Token, ref lastError);


				if (!string.IsNullOrWhiteSpace(lastError))
				{
					return BadRequest(lastError);
				}

				if (this._logger.IsDebugEnabled)
				{
					this._logger.Debug("OpenViewAdvancedJson In: " + ConfigureLog4Net.ConvertJsonObjectToString(openViewAdvancedJsonRequest));
				}

				int objectId = openViewAdvancedJsonRequest.ObjectId ?? 0;

				List<GridViewColumn>? columnsettings = openViewAdvancedJsonRequest.ViewSettings;
				if (viewInformation != null && !string.IsNullOrWhiteSpace(viewInformation.ViewSettings) && !string.IsNullOrWhiteSpace(openViewAdvancedJsonRequest.ViewName))
				{
					// Unlike OpenViewAdvancedDts, settings from the stored view query always
					// replace the caller's ViewSettings here.
					columnsettings = GridViewColumn.ExtractGridViewColumnsFromBase64(viewInformation.ViewSettings, openViewAdvancedJsonRequest.ViewName, openViewAdvancedJsonRequest.IsMobile ?? false);
					openViewAdvancedJsonRequest.ViewSettings = columnsettings;
				}

				if (viewInformation != null && !string.IsNullOrWhiteSpace(viewInformation.QueryXml))
				{
					openViewAdvancedJsonRequest.ViewQuery = viewInformation.QueryXml;
				}

				// Waits on the same per-token, per-dialog registration map as OpenViewAdvancedDts,
				// although this action never adds to it.
				await WaitForPendingRegistrationAsync(openViewAdvancedJsonRequest.Token, openViewAdvancedJsonRequest.ViewKeyName);

				var payload = new StringBuilder();
				payload.Append(@"<?xml version=""1.0"" encoding=""iso-8859-1"" ?>");
				payload.Append("<GETVIEWQUERYSQL>");

				var options = new JsonSerializerOptions
				{
					PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
					WriteIndented = true
				};

				string json = JsonSerializer.Serialize(openViewAdvancedJsonRequest, options);
				json = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

				payload.Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(json));
				payload.Append("</GETVIEWQUERYSQL>");

				string returnResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), this.configuration, payload.ToString(), openViewAdvancedJsonRequest.Token, string.Empty, hub: null, ref lastError);
				
				if (returnResult == "</NOCLIENT>")
				{
					if( this._logger.IsErrorEnabled)
					{
						this._logger.Error("OpenViewAdvancedJson No Client: " + returnResult);
					}

					returnResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), this.configuration, payload.ToString(), openViewAdvancedJsonRequest.Token, " /DUMMY", string.Empty, "FALSE", ref lastError, 30);
				}


				if (this._logger.IsDebugEnabled)
				{
					this._logger.Debug("OpenViewAdvancedJson handled Xml: " + returnResult);
				}


				string viewSQL = "";
				try
				{
					var xmlDocument = new XmlDocument();

					// A reply that cannot be parsed only logs. viewSQL stays empty and is still
					// passed to ReadJson.
					xmlDocument.LoadXml(returnResult);
					XmlNode? node = xmlDocument.SelectSingleNode("QUERYSQL/SQL");
					if (node != null)
					{
						viewSQL = Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerXml));
					}
				}
				catch (Exception ex)
				{
					if (this._logger.IsErrorEnabled)
					{
						this._logger.Debug("OpenViewAdvancedJson error: " + ex.Message, ex);
					}
				}

				// The -9999 text is replaced with the object id, as in OpenViewAdvancedDts. A
				// missing ObjectId gives 0.
				viewSQL = viewSQL.Replace("-9999", objectId.ToString());

				if (this._logger.IsDebugEnabled)
				{
					this._logger.Debug("OpenViewAdvancedJson query object: " + viewSQL);

				}

				

				var sw3 = new Stopwatch();

				con = ConnectionManager.CreateConnection(this.configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);
                Provider provider = ConnectionManager.GetProvider();



                sw3.Start();

				var dataSchema = new ArrayList();
				var typeSchema = new ArrayList();
				Exception? exception = null;
				// ReadJson returns the row JSON and fills two parallel lists, typeSchema with
				// column names and dataSchema with their .NET types. A failure comes back through
				// exception, not by throwing.
				StringBuilder jsonSchema = ConnectionManager.ReadJson(con, provider, viewSQL, new ArrayList(), ref typeSchema, ref dataSchema, ref exception);
				sw3.Stop();

				if (exception != null)
				{
					return BadRequest(exception.Message);
				}

				var serializedData = new List<ColumnType>();
				// Both lists are indexed by the same i, so position i pairs a name with its type.
				// For example, "NAME" with typeof(string) becomes one ColumnType.
				for (var i = 0; i < typeSchema.Count; i++)
				{
					var dto = new ColumnType
					{
						ColumnName = typeSchema[i].ToString(),
						Type = (Type)dataSchema[i]
					};

					serializedData.Add(dto);
				}

				string jsonResult = JsonSerializer.Serialize<List<ColumnType>>(serializedData, new JsonSerializerOptions { WriteIndented = false, Converters = { new TypeConverter() } });


				// The result is an array with a single object, shaped as [{"Columns": [...],
				// "Data": ...}]. It is assembled as text, so Data is inserted exactly as ReadJson
				// produced it.
				payload = new StringBuilder();
				payload.Append("[");
				payload.Append("{");			
				payload.Append("\"Columns\": ");
				payload.Append(jsonResult);
				payload.Append(",");
				payload.Append("\"Data\": ");
				payload.Append(jsonSchema);
				payload.Append("}");
				payload.Append("]");

				if (this._logger.IsDebugEnabled)
				{
					this._logger.Debug("OpenViewAdvancedJson Out: " + payload.ToString());
				}

				// Ok with a string returns the JSON as text and does not serialize it again.
				return Ok(payload.ToString());

			}
			catch (Exception ex)
			{
				if (this._logger.IsErrorEnabled)
				{
					this._logger.Debug("OpenViewAdvancedJson error: " + ex.Message, ex);
				}

				return BadRequest("Authentifizierung nicht erfolgreich: " + ex.Message);
			}
            finally
            {
				// Runs after every return and after the catch, so the connection is closed even
				// when ReadJson reports an exception.
				con?.Close();
                con?.Dispose();
            }
        }


        /// <summary>
        /// Turns a JSON array of row objects into ExpandoObjects, converting each property with the
        /// type given for its column. A property not found in columnTypes throws, so one unknown
        /// name rejects the whole input.
        /// </summary>
        private static List<object> DeserializeJsonToList(string json, Dictionary<string, Type> columnTypes)
        {
            var result = new List<object>();

            // Parse the JSON
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            // Iterate through each object in the array
            foreach (JsonElement element in root.EnumerateArray())
            {
                dynamic expandoObject = new ExpandoObject();
                var expandoDict = (IDictionary<string, object>)expandoObject;

                // Iterate through properties that represent column names
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    string columnName = property.Name;

                    if (columnTypes.ContainsKey(columnName))
                    {
                        Type columnType = columnTypes[columnName];

                        // Convert the JSON value based on the column type
                        object? value = GetValue(property.Value, columnType);
                        expandoDict[columnName] = value;
                    }
                    else
                    {
                        throw new ArgumentException($"Unknown column name: {columnName}");
                    }
                }

                result.Add(expandoObject);
            }

            return result;
        }

        /// <summary>
        /// Converts one JSON value to the column type with Convert.ChangeType. JSON null, objects
        /// and arrays give null.
        /// </summary>
        private static object? GetValue(JsonElement jsonElement, Type targetType)
        {
            // Binary columns arrive as Base64 strings and are decoded before the general switch,
            // which would otherwise try ChangeType from string to byte[].
            if (targetType == typeof(byte[]) && jsonElement.ValueKind == JsonValueKind.String)
            {
                return Convert.FromBase64String(jsonElement.GetString() ?? string.Empty);
            }

            switch (jsonElement.ValueKind)
            {
                case JsonValueKind.True:
                    return Convert.ChangeType(true, targetType);
                case JsonValueKind.False:
                    return Convert.ChangeType(false, targetType);
                case JsonValueKind.Number:
                    // Numbers are read as Int64 first, so a value such as 3.5 makes GetInt64 throw
                    // instead of converting to a decimal type.
                    return Convert.ChangeType(jsonElement.GetInt64(), targetType);
                case JsonValueKind.String:
                    return Convert.ChangeType(jsonElement.GetString(), targetType);
                default:
                    return null;
            }
        }

		
		/// <summary>
		/// Erstellt eine Ansicht aus der SQL Abfrage
		/// Benötigt Query im Base64 Format
		/// </summary>
		/// <param name="vs"></param>
		/// <returns></returns>
		[HttpPost]
		public IActionResult OpenViewAdvanced(PririDex.Common.Objects.Views.ViewSettings vs)
		{
			// Builds a View XML request for the client, runs the SQL it returns, and maps each row
			// to a SeltavanObject. Field names are split from their class id suffix, and any
			// document is attached to the first object only.
			if( vs == null )
				return BadRequest("No Params");

			string api = vs.ViewName ?? string.Empty;
			string token = vs.Token ?? string.Empty;

			try
			{
				string strError = string.Empty;
				string strFile = string.Empty;

				// The token is checked even when empty. Any error found here is returned before
				// the XML is built.
				ClientCom.CheckToken(this.configuration, token, ref strError);

				if (!string.IsNullOrWhiteSpace(strError))
				{
					return BadRequest(strError);
				}


				ArrayList resultList = new ArrayList();
				DateTime dt = DateTime.MinValue;

				Hashtable htResultClasses = new Hashtable();
				int classID = -1;

				string datumAb = string.Empty;
				if (vs.DateFrom != null)
				{
					// DateFrom is formatted with dashes down to seconds. The first TryParseExact
					// with the date-only format then fails, and the second one reads it back. A
					// value that cannot be read becomes MinValue, which writes an empty DatumAb.
					datumAb = ((DateTime)vs.DateFrom).ToString("yyyy-MM-dd-HH-mm-ss");
				}

				string classId = string.Empty;
				if (vs.ClassId != null)
				{
					classId = vs.ClassId.ToString() ?? string.Empty;
				}

				string objectId = string.Empty;
				if (vs.ObjectId != null)
				{
					objectId = vs.ObjectId.ToString() ?? string.Empty;
				}

				// Validierung 
				if (!string.IsNullOrWhiteSpace(datumAb))
				{
					if (!DateTime.TryParseExact(datumAb, "yyyy-MM-dd", null, DateTimeStyles.None, out dt))
					{
						if (!DateTime.TryParseExact(datumAb, "yyyy-MM-dd-HH-mm-ss", null, DateTimeStyles.None, out dt))
						{
							dt = DateTime.MinValue;
						}
					}
				}

				if (!string.IsNullOrWhiteSpace(api))
				{
					string strView = string.Empty;
					strView = strView + @"<?xml version=""1.0"" encoding=""iso-8859-1"" ?>" + Environment.NewLine;
					strView = strView + @"<View>" + Environment.NewLine;
					strView = strView + @"<ViewName>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(api) + @"</ViewName>" + Environment.NewLine;
					if (dt > DateTime.MinValue)
					{
						strView = strView + @"<DatumAb>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(dt.ToString("yyyy-MM-dd-HH-mm-ss")) + @"</DatumAb>" + Environment.NewLine;
					}
					else
					{
						strView += @"<DatumAb/>";
					}

					// Class and object ids are sent only as a pair. If either one is missing, both
					// elements are written empty.
					if (!string.IsNullOrWhiteSpace(classId) && !string.IsNullOrWhiteSpace(objectId))
					{
						strView = strView + @"<CLASS_ID>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(classId) + @"</CLASS_ID>" + Environment.NewLine;
						strView = strView + @"<OBJECT_ID>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(objectId) + @"</OBJECT_ID>" + Environment.NewLine;
					}
					else
					{
						strView = strView + @"<CLASS_ID/>" + Environment.NewLine;
						strView = strView + @"<OBJECT_ID/>" + Environment.NewLine;
					}

					// One ViewSettings block is written per class, listing its column names
					// XML-escaped. The class id is written without escaping.
					if (vs.ColumnSettings != null)
					{
						for (int i = 0; i < vs.ColumnSettings.Length; i++)
						{
							strView = strView + @"<ViewSettings>" + Environment.NewLine;
							strView = strView + @"<CLASS_ID>" + vs.ColumnSettings[i].ClassId.ToString() + @"</CLASS_ID>" + Environment.NewLine;
							strView = strView + @"<COLUMNS>" + Environment.NewLine;
							for (int y = 0; y < vs.ColumnSettings[i].Columns.Length; y++)
							{
								strView = strView + @"<COLUMN>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(vs.ColumnSettings[i].Columns[y]) + @"</COLUMN>" + Environment.NewLine;
							}
							strView = strView + @"</COLUMNS>" + Environment.NewLine;
							strView = strView + @"</ViewSettings>" + Environment.NewLine;
						}
					}

					strView = strView + @"</View>" + Environment.NewLine;



					string returnResult = string.Empty;
					// A non-empty static _LastView is used as the reply, and the client is not
					// called.
					if( string.IsNullOrWhiteSpace(OpenViewAdvancedController._LastView)) 
					{
						returnResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), this.configuration, strView, token, string.Empty, this._hubContext, ref strError);
					}
					else
					{
						returnResult = OpenViewAdvancedController._LastView;
					}

					if (!string.IsNullOrWhiteSpace(returnResult))
					{				
						XmlDocument d = new XmlDocument();
						d.LoadXml(returnResult);

						
						XmlNode? errMsg = d.SelectSingleNode("ViewResult/ErrorMessage");
						XmlNode? sqlBase64 = d.SelectSingleNode("ViewResult/SQL");
						XmlNode? resultClasses = d.SelectSingleNode("ViewResult/ResultClasses");

						XmlNode? documentBase64 = d.SelectSingleNode("ViewResult/Document");
						
						// The client's error text is taken as is. Whitespace is cleared to empty
						// so it does not count as an error below.
						if (errMsg != null)
						{
							strError = errMsg.InnerText;
						}

						if (string.IsNullOrWhiteSpace(strError))
						{
							strError = string.Empty;
						}

						if (documentBase64 != null)
						{
							// Newlines are removed from the document text before it is stored, so
							// the Base64 text is a single line.
							strFile = documentBase64.InnerText.Replace(Environment.NewLine, "");
						}

						if (string.IsNullOrWhiteSpace(strFile))
						{
							strFile = string.Empty;
						}

						resultList = new ArrayList();

						if (sqlBase64 != null)
						{
                            IDbConnection? conn = null;
							try
							{
								string query = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(sqlBase64.InnerText)); ;

								if (!string.IsNullOrWhiteSpace(query))
								{
									conn = ConnectionManager.CreateConnection(this.configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);

                                    Provider provider = ConnectionManager.GetProvider();

                                    // Rows come back as an ArrayList of Hashtables keyed by column
                                    // name. An SQL failure is added to strError and the method
                                    // returns a 400 below.
                                    resultList = ConnectionManager.ReadCollection(conn, provider, query);
								}
							}
							catch (Exception ex)
							{
								strError = strError + "Fehler beim SQL: " + ex.Message;
							}
							finally
							{
                                if (conn != null)
                                {
                                    conn.Close();
                                    conn.Dispose();
                                }
							}
						}

						if (resultClasses != null && resultClasses.HasChildNodes)
						{
							for (int i = 0; i < resultClasses.ChildNodes.Count; i++)
							{

								XmlNode? resultClass = resultClasses.ChildNodes[i];

								// Each result class node carries a classId attribute and a name as
								// its text. A missing or non-numeric attribute throws and ends the
								// request with the Fehler message.
								int cId = int.Parse(resultClass.Attributes["classId"].InnerText);
								string rcName = resultClass.InnerText;

								// The first listed class is the default active class for rows that
								// have no CLASS_ID column.
								if (i == 0)
								{
									classID = cId;
								}

								// A repeated class id keeps the name from its first occurrence.
								if (!htResultClasses.ContainsKey(cId))
								{
									htResultClasses.Add(cId, rcName);
								}
							}
						}							
					}
					else
					{
						// An empty reply from the client counts as an error. A request with no
						// ViewName skips the round trip and returns an empty object list.
						strError += "Keine Rückmeldung von CalmeLor.";
					}
				}


				if (!string.IsNullOrWhiteSpace(strError) == true )
				{
					return BadRequest(strError);			
				}



				SeltavanObjects returnObjects = new SeltavanObjects();
				var objs = new List<SeltavanObject>();
				

				for (int index = 0; index < resultList.Count; index++)
				{
					Hashtable h = (Hashtable)resultList[index];

					List<SeltavanObjectValue> vals = new List<SeltavanObjectValue>();

					ArrayList arr = new ArrayList(htResultClasses.Keys);

					// A row's CLASS_ID value replaces classID. The value is not reset per row, so
					// it carries over to later rows that lack the column.
					foreach (string x in h.Keys)
					{
						if (x == "CLASS_ID")
						{
							classID = int.Parse(h["CLASS_ID"].ToString());
							break;
						}
					}

					foreach (string key in h.Keys)
					{
						SeltavanObjectValue val = new SeltavanObjectValue();

						// Values are tied to a class only when the active class is one of the
						// result classes. Otherwise the column goes out with its raw name and no
						// class.
						if (classID > 0 && htResultClasses.ContainsKey(classID))
						{
							int activeClass = classID;

							// Because the suffix includes the underscore and class ids are plain
							// numbers, at most one class can match a key. For example, with
							// classes 7 and 17, the key NAME_17 matches only 17.
							for (int classCounter = 0; classCounter < arr.Count; classCounter++)
							{
								int tmpClass = (int)arr[classCounter];
								if (key.EndsWith("_" + tmpClass.ToString()))
								{
									if (htResultClasses.ContainsKey(tmpClass))
									{
										activeClass = tmpClass;
										break;
									}
								}
							}

							if (key.EndsWith("_" + activeClass.ToString()) && htResultClasses.ContainsKey(activeClass))
							{
								// The suffix is cut off by length. For example, NAME_7 with class
								// 7 loses two characters and gives NAME.
								string fieldName = key.Substring(0, key.Length - (activeClass.ToString().Length + 1));

								val.FieldName = fieldName;
								val.Value = h[key];
								val.ClassId = activeClass;
								val.ClassName = htResultClasses[activeClass].ToString();
							}
							else
							{
								// Columns without a matching suffix, such as CLASS_ID, keep their
								// full name but still get the active class id and name.
								val.FieldName = key;
								val.Value = h[key];
								val.ClassId = activeClass;
								val.ClassName = htResultClasses[activeClass].ToString();
							}

							vals.Add(val);
						}
						else
						{
							val.FieldName = key;
							val.Value = h[key];

							vals.Add(val);
						}
					}

					// The document is added as a FILE_STREAM value on the first row and then
					// cleared. If there are no rows, it is not returned at all.
					if (!string.IsNullOrWhiteSpace(strFile))
					{
						SeltavanObjectValue val = new SeltavanObjectValue();
						val.FieldName = "FILE_STREAM";
						val.Value = strFile;
						vals.Add(val);
						strFile = string.Empty;
					}

					SeltavanObject myNewObject = new SeltavanObject();
					myNewObject.Values = vals.AsEnumerable();
					objs.Add(myNewObject);
				}
				returnObjects.Objects = objs.AsEnumerable();

				return Ok(returnObjects);
			}
			catch (Exception ex)
			{
				// Any failure, including a bad class attribute or a cast error in the row mapping,
				// becomes a 400 with the Fehler prefix and the exception message.
				return BadRequest("Fehler: " + ex.Message);
			}
		}
    }
}
