/*
 * Answers the web API's data requests: the data model, lookup items, client options, database
 * parameters, the BaCoP mapping, user and group details, class rights and language texts.
 * Version-checked methods compare the caller's version string with a version or hash of the
 * current data and attach the payload only when the two differ; otherwise they return a response
 * with a message or exception and no payload. Some methods serve data held in
 * StaticSeltavanResourcesService, and DatabaseParameter also keeps a per-user cache in it.
 * Database methods open a connection from "SeltavanConfiguration:ConnectionString" and close it in
 * a finally block, while XML requests go through ClientCom.HandleXMLDocument or a started client
 * process. GetClassRights merges group memberships with group rights through the private helpers
 * further down.
 */
using log4net;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Database;
using PririDex.Common.Enum;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.LinkList;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Jwt;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Hubs;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using PririDex.Common.Objects.Grid;
using PririDex.Common.Serialization;
using Microsoft.AspNetCore.Http.HttpResults;
using PririDex.Server.WebApi.Objects;
using Telerik.DataSource;
using Microsoft.AspNetCore.Http.Connections;

namespace PririDex.Server.WebApi.Services
{
	/// <summary>
	/// Holds only static members and constants, so calls share no instance state; the only shared
	/// state is what the methods read from or write to the resource service passed in.
	/// </summary>
	public class DatamodelService
	{
		/// <summary>
		/// Returns the layer of a user parameter row: the audited user wins over the view settings layer
		/// ("VIEWEINSTELLUNGEN"), which wins over the administration user ("IXVONIX").
		/// </summary>
		internal static ParameterLayer ResolveUserParameterLayer(string rowLogin, string userName)
		{
			// The order of the checks decides the layer when the names collide. A user whose login
			// is "IXVONIX" is counted as the User layer, not the Admin layer.
			if (string.Equals(rowLogin, userName, StringComparison.OrdinalIgnoreCase))
			{
				return ParameterLayer.User;
			}
			if (string.Equals(rowLogin, ViewSettingsUserName, StringComparison.OrdinalIgnoreCase))
			{
				return ParameterLayer.ViewSettingsUser;
			}
			if (string.Equals(rowLogin, AdminUserName, StringComparison.OrdinalIgnoreCase))
			{
				return ParameterLayer.AdminUser;
			}
			// Reached when the row's login matches none of the three logins, including a null
			// login, because string.Equals with null is false. Inside DatabaseParameter this
			// exception is caught and turned into the response's Exception.
			throw new ArgumentException("Unexpected user-parameter row login '" + rowLogin + "' - the load SQL and the layer attribution drifted apart.", nameof(rowLogin));
		}

		/// <summary>
		/// Returns a value indicating whether the login is one of the two users whose personal U_PARAMETER
		/// are read by every caller.
		/// </summary>
		internal static bool EvictsWholeParameterCache(string userName)
		{
			// Because the comparison ignores case, "ixvonix" and "Vieweinstellungen" also match.
			return string.Equals(userName, AdminUserName, StringComparison.OrdinalIgnoreCase) || string.Equals(userName, ViewSettingsUserName, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The login whose U_PARAMETER rows form the lowest personal layer. It is also the /User
		/// argument GetUserInfo passes when no user name is given.
		/// </summary>
		internal const string AdminUserName = "IXVONIX";
		/// <summary>
		/// The login whose U_PARAMETER rows form the middle personal layer, between the
		/// administration user and the requesting user.
		/// </summary>
		internal const string ViewSettingsUserName = "VIEWEINSTELLUNGEN";

		public static async Task<SeltavanApiResponse<ClassManager>> GetDatamodelAsync(SeltavanApiResponse<ClassManager> result, StaticSeltavanResourcesService resource, string version)
		{
			// An empty version or any mismatch delivers the full ClassManager. For example, a
			// caller that sends the current version gets only the message and its own version
			// back, and Response keeps whatever the passed-in result held.
			if (string.IsNullOrWhiteSpace(version) || resource.ClassManager.Version != version)
			{
				result.ErrorMessage = null;
				result.StatusCode = "200";
				result.Response = resource.ClassManager;
				result.ResponseVersion = resource.ClassManager.Version;
			}
			else
			{
				result.ErrorMessage = "Datenmodel muss nicht aktualisiert werden.";
				result.ResponseVersion = version;
				result.StatusCode = "200";
			}
			return result;
		}
		public static async Task<SeltavanApiResponse<LookupClassManager>> GetLookupItemsAsync(SeltavanApiResponse<LookupClassManager> result, StaticSeltavanResourcesService resource, string version)
		{
			// Without a lookup manager or its LastUpdated time there is nothing to compare
			// against, so the method answers 400 instead of 200.
			if (resource.LookupClassManager == null || !resource.LookupClassManager.LastUpdated.HasValue)
			{
				result.ErrorMessage = "No Class Manager";
				result.StatusCode = "400";
				return result;
			}
			// The version is LastUpdated formatted to the second, so two updates within the same
			// second produce the same version string and the second update is not resent.
			if (string.IsNullOrWhiteSpace(version) || resource.LookupClassManager.LastUpdated.Value.ToString("dd.MM.yyyy HH:mm:ss") != version)
			{
				result.ErrorMessage = null;
				result.StatusCode = "200";
				result.Response = resource.LookupClassManager;
				result.ResponseVersion = resource.LookupClassManager.LastUpdated.Value.ToString("dd.MM.yyyy HH:mm:ss");
			}
			else
			{
				result.ErrorMessage = "Lookup muss nicht aktualisiert werden.";
				result.ResponseVersion = version;
				result.StatusCode = "200";
			}
			return result;
		}
		public static async Task<SeltavanApiResponse<AuthenticationToken>> IsPasswordExpired(SeltavanApiResponse<AuthenticationToken> result, PasswordChangeRequest request, IConfiguration iConfiguration, IHubContext<IXVONIXClientHub>? dbContext)
		{
			// The request is an empty CHECKPASSWORD element; only the token identifies the user.
			var check = "<CHECKPASSWORD>";
			check += "</CHECKPASSWORD>";
			var error = string.Empty;
			// The error text filled through the ref argument is not read afterwards; only the
			// returned XML is parsed.
			var extendedCheck = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), iConfiguration, check, request.Token ?? string.Empty, string.Empty, dbContext, ref error);
			result.Response = new AuthenticationToken
			{
				Token = request.Token
			};
			// Status 200 and the token are set before the reply is parsed. A reply that cannot be
			// parsed still returns 200, and ResetPassword keeps its default.
			result.StatusCode = "200";
			try
			{
				var doc = new XmlDocument();
				doc.LoadXml(extendedCheck);
				var passwordExpired = doc.DocumentElement?.SelectSingleNode("PasswordExpired");
				if (passwordExpired != null)
				{
					// Any value whose upper-case form starts with "T" counts as expired. For
					// example, "true" and "T" set ResetPassword, while "False" and an empty
					// element do not.
					result.Response.ResetPassword = passwordExpired.InnerText.ToUpper().StartsWith("T");
				}
			}
			catch
			{
			}
			return result;
		}

		public static async Task<SeltavanApiResponse<OptionsResponse>> GetOptions(SeltavanApiResponse<OptionsResponse> result, OptionsRequest request, IConfiguration iConfiguration, ILog logger)
		{
			try
			{
				var check = new StringBuilder();
				check.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
				check.Append("<GETOPTIONS>");
				// The three converters let the enum settings be written and read either as numbers
				// or as names.
				var optionsSerializerOptions = StandardSerializerOptions.GetOptions();
				optionsSerializerOptions.Converters.Add(new IntOrStringEnumConverter<TabSettingsEnum>());
				optionsSerializerOptions.Converters.Add(new IntOrStringEnumConverter<TabTextStyleEnum>());
				optionsSerializerOptions.Converters.Add(new IntOrStringEnumConverter<IconSizeEnum>());

				// A missing options object is replaced by a default model, so the client always
				// receives a serialized object. This also changes the caller's request.
				if (request.Options == null)
                {
					request.Options = new Common.Models.DisplaySettings.OptionModel();
                }

				var jsonData = JsonSerializer.Serialize(request.Options, optionsSerializerOptions);
				// The JSON is turned into UTF-8 bytes, then Base64, then escaped for XML before it
				// goes inside GETOPTIONS. The reply is decoded the same way in reverse at the read
				// step below.
				jsonData = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonData));
				check.Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(jsonData));
				check.Append("</GETOPTIONS>");
				var error = string.Empty;
				// A null token is sent as the literal "EMPTY", and no hub is passed for this first
				// attempt.
				var response = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), iConfiguration, check.ToString(), request.Token ?? "EMPTY", string.Empty, hub: null, ref error);

				// Only the exact reply "</NOCLIENT>" triggers the second attempt, which adds the "
				// /DUMMY" argument and a 30-second maximum timeout. Any other reply, empty ones
				// included, goes straight to parsing.
				if(response == "</NOCLIENT>")
				{
					if (logger.IsErrorEnabled) logger.Error($"GetOptions No Client: {response}");
					response = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), iConfiguration, check.ToString(), request.Token ?? "EMPTY", addArgs: " /DUMMY", "", "FALSE", ref error, maxTimeOutInSeconds: 30);
				}

				if (!string.IsNullOrEmpty(response))
				{
					try
					{
						var doc = new XmlDocument();
						doc.LoadXml(response);
						// The reply must have GETOPTIONS as its root element, with Base64 JSON as
						// its inner XML. Any other root leaves Response unset and StatusCode as
						// passed in.
						var node = doc.SelectSingleNode("GETOPTIONS");
						if (node != null)
						{
							jsonData = Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerXml));
							// The reply is read with its own camel-case options, not with the
							// converter-equipped options used for the request.
							var options = new JsonSerializerOptions
							{
								PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
								WriteIndented = false
							};
							// The response wraps the incoming request object, so the deserialized
							// options replace the caller's request.Options as well.
							result.Response = new OptionsResponse
							{
								Request = request                                
							};
							result.Response.Request.Options = JsonSerializer.Deserialize<Common.Models.DisplaySettings.OptionModel>(jsonData, options);
							// StatusCode is set to 200 only on this path. A parse or Base64
							// failure is logged and leaves the status as it was passed in.
							result.StatusCode = "200";
						}
					}
					catch (Exception ex)
					{
						if (logger.IsErrorEnabled) logger.Debug($"GetOptions error: {ex.Message}", ex);
					}
				}

			}
			catch (Exception ex)
			{
				// Failures while building or sending the request show up only as ErrorMessage.
				// Response and StatusCode stay unchanged.
				result.ErrorMessage = ex.Message;
			}

            return result;
		}		
		public static async Task<DatabaseParameterResponse> DatabaseParameter(DatabaseParameterResponse result, StaticSeltavanResourcesService resource, IConfiguration iConfiguration, string userName, string version)
		{
			try
			{
				// Cache check for this user's entry. An entry stays in use only while each access
				// comes less than one minute after the previous one, and every hit moves
				// LastAccess forward.
				if (resource.DatabaseParameter.ContainsKey(userName) && resource.DatabaseParameter[userName] != null)
				{
					if (resource.DatabaseParameter[userName]?.DatabaseParameter != null)
					{
						var databaseParameter = resource.DatabaseParameter[userName]?.DatabaseParameter;
						// Changed data (cached hash differs from the caller's version): within a
						// minute the cached parameters are returned. Otherwise the entry is
						// removed and the parameters are reloaded below.
						if (databaseParameter != null && databaseParameter.GetSettingsHash() != version)
						{
							TimeSpan timeInterval = DateTime.Now - databaseParameter.LastAccess;
							if (timeInterval.TotalMinutes < 1)
							{
								databaseParameter.LastAccess = DateTime.Now;
								result.DatabaseParameter = databaseParameter;
								result.Exception = null;
								return result;
							}
							resource.DatabaseParameter.TryRemove(userName, out _);
							databaseParameter = null;
						}
						// Unchanged data: a hit within a minute returns only the "no update"
						// exception. For example, a last access 30 s ago answers from cache, while
						// 90 s ago evicts the entry and reloads it from the database.
						if (databaseParameter != null)
						{
							var interval = DateTime.Now - databaseParameter.LastAccess;
							if (interval.TotalMinutes < 1)
							{
								databaseParameter.LastAccess = DateTime.Now;
								result.Exception = new Common.Logging.Exception("Parameter müssen nicht aktualisiert werden.");
								return result;
							}
							resource.DatabaseParameter.TryRemove(userName, out _);
						}
					}
				}

				// System layer: every S_Parameter row, the same for all users.
				var sql = "SELECT S.CLASS_ID, S.OBJECT_ID, S.GO_APPLICATION, S.GO_SECTION, GO_KEY, GO_VALUE  FROM TN_SYSTEM_SETTINGS S, TN_S_PARAMETER C WHERE S.CLASS_ID = (SELECT CLASS_ID FROM TDM_CLASS WHERE CLASS_NAME = @1) AND S.OBJECT_ID = C.OBJECT_ID";
				var parameters = new List<IDataParameter>
				{
					Communication.ConnectionManager.CreateParameter("@1", DbType.String, "S_Parameter".Length, ParameterDirection.Input, "CLASS_NAME", "S_Parameter")
				};

				// The system layer (S_Parameter) and all personal layers (U_Parameter) are independent,
				// read-only SELECTs on their own connections/command objects - run them in parallel.
				var loadTasks = new List<Task>();
				loadTasks.Add(Communication.ConnectionManager.ReadDictionaryAsync(iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString"), sql, parameters));

				// Personal layer: U_Parameter rows of the requesting user, the view settings login
				// and the administration login. Each row carries its LOGIN so
				// ResolveUserParameterLayer can rank it.
				sql = "SELECT S.CLASS_ID, S.OBJECT_ID, S.GO_APPLICATION, S.GO_SECTION, S.GO_KEY, S.GO_VALUE, S.GO_USERID, U.LOGIN " +
					  "FROM TN_USER_SETTINGS S, TN_U_PARAMETER C, USERS U " +
					  "WHERE S.CLASS_ID = (SELECT CLASS_ID FROM TDM_CLASS WHERE CLASS_NAME = @1) " +
					  "AND S.OBJECT_ID = C.OBJECT_ID AND S.GO_USERID = U.OBJECT_ID " +
					  "AND (U.LOGIN = @2 OR U.LOGIN = @3 OR U.LOGIN = @4)";
				parameters = new List<IDataParameter>
				{
					Communication.ConnectionManager.CreateParameter("@1", DbType.String, "U_Parameter".Length, ParameterDirection.Input, "CLASS_NAME", "U_Parameter"),
					Communication.ConnectionManager.CreateParameter("@2", DbType.String, userName.Length, ParameterDirection.Input, "LOGIN", userName),
					Communication.ConnectionManager.CreateParameter("@3", DbType.String, ViewSettingsUserName.Length, ParameterDirection.Input, "LOGIN", ViewSettingsUserName),
					Communication.ConnectionManager.CreateParameter("@4", DbType.String, AdminUserName.Length, ParameterDirection.Input, "LOGIN", AdminUserName)
				};
				loadTasks.Add(Communication.ConnectionManager.ReadDictionaryAsync(iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString"), sql, parameters));

				// Both reads are awaited before either result is used. The casts below expect
				// index 0 to be the system read and index 1 the personal read, in the order they
				// were added.
				await Task.WhenAll(loadTasks);

				var testResult = ((Task<DataResult>)loadTasks[0]).Result;
				var settingsResult = ((Task<DataResult>)loadTasks[1]).Result;
				// A failure in either read discards both results. The cache is left untouched, and
				// the caller gets a generic message while the database error goes to the log.
				if (testResult.Exception != null || settingsResult.Exception != null)
				{
					LogManager.GetLogger(typeof(DatamodelService)).Error($"DatabaseParameter load failed: {(testResult.Exception ?? settingsResult.Exception)!.Message}");
					result.Exception = new Common.Logging.Exception("Parameter konnten nicht geladen werden.");
					return result;
				}

				var resultParameter = new DatabaseParameter();
				if (testResult.Data != null)
				{
					foreach (var row in testResult.Data)
					{
						// Rows lacking any of the four columns are skipped; null column values are
						// passed on as null.
						if (row.ContainsKey("GO_APPLICATION") && row.ContainsKey("GO_SECTION") && row.ContainsKey("GO_KEY") && row.ContainsKey("GO_VALUE"))
						{
							var application = row["GO_APPLICATION"]?.ToString();
							var section = row["GO_SECTION"]?.ToString();
							var key = row["GO_KEY"]?.ToString();
							var value = row["GO_VALUE"]?.ToString();

							var settings = new SettingsParameter
							{
								Application = application,
								Section = section,
								Key = key,
								Value = value,
								IsUserParameter = false
							};

							resultParameter.AddSetting(settings);
						}
					}
				}

				// U_Parameter are layered: the audited user wins over the view settings layer, which
				// wins over the administration user - that order is enforced by the rank in AddSetting.
				if (settingsResult.Data != null)
				{
					foreach (var row in settingsResult.Data)
					{
						if (row.ContainsKey("GO_APPLICATION") && row.ContainsKey("GO_SECTION") && row.ContainsKey("GO_KEY") && row.ContainsKey("GO_VALUE") && row.ContainsKey("LOGIN"))
						{
							var application = row["GO_APPLICATION"]?.ToString();
							var section = row["GO_SECTION"]?.ToString();
							var key = row["GO_KEY"]?.ToString();
							var value = row["GO_VALUE"]?.ToString();
							// A null LOGIN makes ResolveUserParameterLayer throw, which the outer
							// catch turns into result.Exception.
							var rowLogin = row["LOGIN"]?.ToString()!;

							var settings = new SettingsParameter
							{
								Application = application,
								Section = section,
								Key = key,
								Value = value,
								IsUserParameter = true
							};

							var layer = ResolveUserParameterLayer(rowLogin, userName);

							resultParameter.AddSetting(settings, layer);
						}
					}
				}

				// The hash is taken after every row of both layers has been added, so it reflects
				// the merged settings the caller would receive.
				var checkHash = resultParameter.GetSettingsHash();

				if (string.IsNullOrWhiteSpace(version) || checkHash != version)
				{
					result.Exception = null;
					result.DatabaseParameter = resultParameter;
				}
				else
				{
					result.Exception = new Common.Logging.Exception("Parameter müssen nicht aktualisiert werden.");
				}
				// A fresh entry is stored only when none exists. After an eviction above the key
				// is free again, and TryAdd leaves an entry added meanwhile by a parallel request
				// in place.
				if (!resource.DatabaseParameter.ContainsKey(userName))
				{
					var ps = new DatabaseParameterResponse
					{
						DatabaseParameter = resultParameter
					};
					resource.DatabaseParameter.TryAdd(userName, ps);
				}
			}
			catch (Exception ex)
			{
				// Any exception is wrapped into result.Exception; DatabaseParameter is then left
				// as passed in.
				result.Exception = new Common.Logging.Exception(ex);
			}
			return result;
		}		
		public static async Task<BacopMappingResponse> BaCopMapping(BacopMappingResponse result, StaticSeltavanResourcesService resource, IConfiguration iConfiguration, string version)
		{
			try
			{
				// Once the resource holds a mapping response, the database is not queried. The
				// answer is a new response object, not the passed-in result.
				if (resource.BaCopMappingResponse != null)
				{
					var tempResult = new BacopMappingResponse();
					if (resource.BaCopMappingResponse.Instance != null && resource.BaCopMappingResponse.Instance?.GetHash() != version)
						tempResult.Instance = resource.BaCopMappingResponse.Instance;
					else
						tempResult.Exception = new Common.Logging.Exception("Parameter müssen nicht aktualisiert werden.");
					return tempResult;
				}

				// Reads all TN_DB_SETTINGS rows of the BaCoPMapping class, joined to
				// TN_BACOPMAPPING by OBJECT_ID.
				var sql = "select S.* FROM \"TN_DB_SETTINGS\" S, \"TN_BACOPMAPPING\" C WHERE S.\"CLASS_ID\" = (SELECT \"CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = @1) AND S.\"OBJECT_ID\" = C.\"OBJECT_ID\"";
				var parameters = new List<IDataParameter>
				{
					Communication.ConnectionManager.CreateParameter("@1", DbType.String, "BaCoPMapping".Length, ParameterDirection.Input, "CLASS_NAME", "BaCoPMapping")
				};

				var taskList = new List<Task>();
				taskList.Add(Communication.ConnectionManager.ReadDictionaryAsync(iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString"), sql, parameters));

				await Task.WhenAll(taskList);
				var settingsResult = ((Task<DataResult>)taskList[0]).Result;

			var resultParameter = new PririDex.Common.BaCop.BaCopMapInstance();
			resultParameter.Mappings = new List<Common.BaCop.BaCopMapping>();
				if (settingsResult.Data != null)
				{
					foreach (var row in settingsResult.Data)
					{
						// Rows without CN_ID are skipped. CN_ID becomes RefNumber, CN_CHAR_255_1
						// the description, CN_MEMO_1 the documentation and CN_MEMO_2 the message.
						if (row.TryGetValue("CN_ID", out var objectId) == true)
						{
							var refnumber = objectId.ToString();
							var description = row["CN_CHAR_255_1"]?.ToString();
							var documentation = row["CN_MEMO_1"]?.ToString();
							var message = row["CN_MEMO_2"]?.ToString();

				var settings = new Common.BaCop.BaCopMapping
							{
					RefNumber = refnumber,
					Description = description,
					Message = message,
					Documentation = documentation,
							};

							resultParameter.Mappings.Add(settings);
						}
					}
				}

				// The hash over the mappings read is compared with the caller's version exactly
				// like the parameter hash above.
				var checkHash = resultParameter.GetHash();

				if (string.IsNullOrWhiteSpace(version) || checkHash != version)
				{
					result.Exception = null;
					result.Instance = resultParameter;
				}
				else
				{
					result.Exception = new Common.Logging.Exception("Parameter müssen nicht aktualisiert werden.");
				}
			}
			catch (System.Exception ex)
			{
				result.Exception = new Common.Logging.Exception(ex);
			}
			return result;
		}
		public static string GetUsrInfo(IConfiguration configuration, int userId)
		{
			IDbConnection? con = null;
			try
			{
				var error = string.Empty;
				con = Communication.ConnectionManager.CreateConnection(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);
				var provider = Communication.ConnectionManager.GetProvider();
				ArrayList types = new();
				ArrayList fields = new();
				var result = new StringBuilder();

				try
				{
					// Reads the whole USERS row for the numeric id; no row gives an empty data
					// part.
					var parameters = new ArrayList { Communication.ConnectionManager.CreateParameter("@1", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", userId) };

					var sql = "SELECT * " +
								"FROM \"USERS\" " +
								"WHERE \"OBJECT_ID\" = @1";

					Exception? exception = null;
					// ReadJson returns the rows as JSON and fills fields and types by reference,
					// in matching column order; the exception argument is not inspected.
					result = Communication.ConnectionManager.ReadJson(con, provider, sql, parameters, ref fields, ref types, ref exception);
				}
				catch (Exception ex)
				{
					return null;
				}
				finally
				{
					// The connection is set to null here, so the outer finally does not close it a
					// second time.
					con.Close();
					con.Dispose();
					con = null;
				}

				// Pairs each column name with its type by index; an entry that is not a
				// System.Type is reported as string.
				var list = new List<ColumnType>();
				for (var i = 0; i < fields.Count; i++)
				{
					var column = new ColumnType();
					column.ColumnName = fields[i]?.ToString();
					column.Type = types[i] as System.Type ?? typeof(string);
					list.Add(column);
				}

				var options = new JsonSerializerOptions
				{
					WriteIndented = false,
					Converters = { new TypeConverter() }
				};

				var columnsJson = JsonSerializer.Serialize(list, options);

				// The result has the shape [{"Columns": [...], "Data": <rows>}], where Columns
				// holds the name and type pairs serialized with TypeConverter.
				var temp = new StringBuilder();
				temp.Append("[");
				temp.Append("{");
				temp.Append("\"Columns\": ");
				temp.Append(columnsJson);
				temp.Append(",");
				temp.Append("\"Data\": ");
				temp.Append(result);
				temp.Append("}");
				temp.Append("]");
				return temp.ToString();
			}
			catch (Exception ex)
			{
				return null;
			}
			finally
			{
				if(con != null)
                {
                    con.Close();
                }
                if(con != null)
                {
                    con.Dispose();
                }
            }
		}
		public static SeltavanObjects? GetUserInfo(IConfiguration configuration, string sUserName)
		{
			IDbConnection? con = null;
			try
			{
				var Fehler = string.Empty;
				var FileContent = string.Empty;
				// The view name is fixed and not blank, so the block below runs on every call.
				var sViewName = "Benutzerverwaltung";

				var path = Objects.PririDexServiceCore.GetServiceExe(configuration);               
				con = Communication.ConnectionManager.CreateConnection(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);
				var provider = Communication.ConnectionManager.GetProvider();

				var sql = "";
				var aUBAuswahl = new ArrayList();
				DateTime dtViewDate = DateTime.MinValue;
				var IdTable = new Hashtable();
				var nClassId = -1;
				var groups = string.Empty;

				if (!string.IsNullOrWhiteSpace(sViewName))
				{
					// Collects the user's group names as a ';'-joined list. For example, groups A
					// and B give "A;B" once the trailing separator is trimmed.
					sql = $"SELECT G.GROUP_NAME FROM USERS U, USER_GROUP L, AUTH_GROUPS G WHERE U.OBJECT_ID = L.USR_OBJECT_ID AND G.OBJECT_ID = L.GRP_OBJECT_ID AND U.LOGIN = {Communication.ConnectionManager.ParameterName(1)}";
					var groupParameters = new ArrayList { Communication.ConnectionManager.CreateParameter(Communication.ConnectionManager.ParameterName(1), DbType.String, sUserName.Length, ParameterDirection.Input, "LOGIN", sUserName) };
					aUBAuswahl = Communication.ConnectionManager.ReadCollection(con, provider, sql, groupParameters);
					if (aUBAuswahl.Count > 0)
					{
						for (int i = 0; i < aUBAuswahl.Count; i++)
						{
							if (aUBAuswahl[i] is Hashtable ht && ht.ContainsKey("GROUP_NAME"))
							{
								groups += ht["GROUP_NAME"]?.ToString() + ";";
							}
						}
					}
					if (groups.EndsWith(";"))
					{
						groups = groups.Substring(0, groups.Length - 1);
					}

					var ViewRequestXml = string.Empty;

					// View request for the client process; DatumAb stays empty because dtViewDate
					// is never set after MinValue.
					ViewRequestXml = ViewRequestXml + "<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>" + Environment.NewLine;
					ViewRequestXml = ViewRequestXml + "<View>" + Environment.NewLine;
					ViewRequestXml = ViewRequestXml + "<ViewName>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(sViewName) + "</ViewName>" + Environment.NewLine;
					if (dtViewDate > DateTime.MinValue)
					{
						ViewRequestXml = ViewRequestXml + "<DatumAb>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(dtViewDate.ToString("yyyy-MM-dd-HH-mm-ss")) + "</DatumAb>" + Environment.NewLine;
					}
					else
					{
						ViewRequestXml += "<DatumAb/>";
					}
					ViewRequestXml = ViewRequestXml + "<CLASS_ID/>" + Environment.NewLine;
					ViewRequestXml = ViewRequestXml + "<OBJECT_ID/>" + Environment.NewLine;
					ViewRequestXml = ViewRequestXml + "</View>" + Environment.NewLine;

					var sAppPath = configuration.GetValue<string>("SeltavanConfiguration:AppPath") ?? string.Empty;
					var FPin = Guid.NewGuid().ToString();
                    FPin = Guid.NewGuid().ToString();

					// Request and result files are named after a new GUID in AppPath, e.g.
					// "<guid>.xml" and "<guid>_Result.xml", so parallel calls use different files.
					var FPin_Xml = Path.Combine(sAppPath, FPin + ".xml");
					var FPout_Xml = Path.Combine(sAppPath, FPin + "_Result.xml");

					if (!System.IO.File.Exists(FPout_Xml))
					{
						var streamwriter = new StreamWriter(FPin_Xml);
						streamwriter.Write(ViewRequestXml);
						streamwriter.Close();
						streamwriter.Dispose();
					}

					var args = "/XML \"" + FPin_Xml + "\"";

					if(!System.IO.File.Exists(FPout_Xml))
					{
						if (string.IsNullOrWhiteSpace(sUserName))
						{
							args += " /User=\"IXVONIX\" ";
						}
						else
						{
							args += " /User=" + Common.Helpers.WindowsCommandLine.Quote(sUserName) + " ";
						}
						args += WebLinkBase.CreateClientCoreArgument(configuration);
						// Starts the client executable with /XML pointing at the request file, the
						// /User argument and the client core argument, then waits up to 120 s for
						// it to exit.
						var process = Process.Start(Server.WebApi.Communication.ClientCom.CreateClientCoreStartInfo(configuration, path, args));

						if (process != null)
						{
							process.WaitForExit(120000);
						}

						// If the result file is still missing, polls once a second for up to 15
						// more seconds.
						var counter = 0;
						if (!System.IO.File.Exists(FPout_Xml))
						{
							do
							{
								System.Threading.Thread.Sleep(1000);
								counter++;
							} while (!System.IO.File.Exists(FPout_Xml) && counter < 15);
						}
					}

					// The request file is deleted whether or not a result arrived; errors during
					// deletion are ignored.
					if (System.IO.File.Exists(FPin_Xml))
					{
						try
						{
							System.IO.File.Delete(FPin_Xml);
						}
						catch
						{
						}
					}

					if (System.IO.File.Exists(FPout_Xml))
					{
						var Result = string.Empty;

						var streamreader = new StreamReader(FPout_Xml);
						Result = streamreader.ReadToEnd();
						streamreader.Close();
						streamreader.Dispose();

						if (System.IO.File.Exists(FPout_Xml))
						{
							try
							{
								System.IO.File.Delete(FPout_Xml);
							}
							catch
							{
							}
						}

						var xmlresult = new XmlDocument();
						xmlresult.LoadXml(Result);

						// The result may carry an error message, the result SQL as Base64, the
						// classes of the result and a document.
						var node = xmlresult.SelectSingleNode("ViewResult/ErrorMessage");
						var inode = xmlresult.SelectSingleNode("ViewResult/SQL");
						var idnode = xmlresult.SelectSingleNode("ViewResult/ResultClasses");
						var fsnode = xmlresult.SelectSingleNode("ViewResult/Document");

						if (node != null)
						{
							Fehler = node.InnerText;
						}

						if (string.IsNullOrWhiteSpace(Fehler))
						{
							Fehler = string.Empty;
						}

						if (fsnode != null)
						{
							FileContent = fsnode.InnerText.Replace(Environment.NewLine, "");
						}

						if (string.IsNullOrWhiteSpace(FileContent))
						{
							FileContent = string.Empty;
						}

						// Resets the rows so the group rows read earlier are not taken for user
						// rows when no SQL node is present.
						aUBAuswahl = new ArrayList();
						if (inode != null)
						{
							try
							{
								// The SQL arrives as Base64 of UTF-8 text and is run on the same
								// connection used for the group query.
								var sqlResult = Encoding.UTF8.GetString(Convert.FromBase64String(inode.InnerText));

								sql = sqlResult;
								aUBAuswahl = Communication.ConnectionManager.ReadCollection(con, provider, sql);

								try
								{
									if (!System.IO.File.Exists(FPout_Xml + ".txt"))
									{
										var streamwriter1 = new StreamWriter(FPout_Xml + ".txt", false);
										streamwriter1.Write(sqlResult);
										streamwriter1.Close();
										streamwriter1.Dispose();
										System.IO.File.Delete(FPout_Xml + ".txt");
									}
								}
								catch
								{
								}
							}
							catch (Exception ex)
							{
								// A failing SQL is appended to the error text, which makes the
								// method return null below.
								Fehler = Fehler + "Fehler beim SQL: " + ex.Message;
							}
						}

						// Each child with a classId attribute maps that id to its text. The first
						// child sets the main class, and for repeated ids the first text is kept.
						// A non-numeric classId throws and ends in the outer catch, which returns
						// null.
						if (idnode != null && idnode.HasChildNodes)
						{
							for (var i = 0; i < idnode.ChildNodes.Count; i++)
							{
								var mnode = idnode.ChildNodes[i];
								var idAttribute = mnode?.Attributes?["classId"];
								if (mnode != null && idAttribute != null)
								{
									int ClassId = int.Parse(idAttribute.InnerText);
									var value = mnode.InnerText;
									if (i == 0) nClassId = ClassId;
									if (!(IdTable.ContainsKey(ClassId)))
									{
										IdTable.Add(ClassId, value);
									}
								}
							}
						}
					}
					else
					{
						// No result file after waiting counts as an error, so the method returns
						// null.
						Fehler += "Keine Rückmeldung von CalmeLor.";
					}
				}

				// Any collected error text, including one from the result XML, yields null instead
				// of a partial object.
				if (!string.IsNullOrWhiteSpace(Fehler))
				{
					return null;
				}
				else
				{
					var objectsnode = new SeltavanObjects();
					var SeltavanObjectsList = new List<SeltavanObject>();
					for (var j = 0; j < aUBAuswahl.Count; j++)
					{
						// Uses only the first row whose LOGIN equals the user name exactly
						// (case-sensitive); the break below ends the search.
						if (aUBAuswahl[j] is Hashtable ht && ht.ContainsKey("LOGIN") == true)
						{
							if (ht["LOGIN"]?.ToString() == sUserName)
							{
								if (ht.ContainsKey("USER_PASSWORD") == true)
								{
									// The password column is removed before the row is copied into
									// the response.
									ht.Remove("USER_PASSWORD");
								}

								var value = new List<SeltavanObjectValue>();
								var idTables = new ArrayList(IdTable.Keys);
								foreach (var key in ht.Keys)
								{
									var objValue = new SeltavanObjectValue();
									// With a known main class, each column is matched to a class
									// by a "_<classId>" suffix. Columns without a matching suffix
									// are assigned to the main class and keep their full name.
									if (nClassId > 0 && IdTable.ContainsKey(nClassId))
									{
										var useClassId = nClassId;
										for (var i = 0; i < idTables.Count; i++)
										{
											var curClassId = (int)idTables[i];
											if (key.ToString().EndsWith("_" + curClassId.ToString()) && IdTable.ContainsKey(curClassId))
											{
												useClassId = curClassId;
												break;
											}
										}

										if (key.ToString().EndsWith("_" + useClassId.ToString()) && IdTable.ContainsKey(useClassId))
										{
											// Strips the suffix: for "NAME_12" and class 12, the
											// length 7 minus 2 digits minus 1 underscore leaves 4
											// characters, "NAME".
											var fieldName = key.ToString().Substring(0, key.ToString().Length - useClassId.ToString().Length - 1);
											objValue.FieldName = fieldName;
											objValue.Value = ht[key];
											objValue.ClassId = useClassId;
											objValue.ClassName = IdTable[useClassId]?.ToString();
										}
										else
										{
											objValue.FieldName = key.ToString();
											objValue.Value = ht[key];
											objValue.ClassId = useClassId;
											objValue.ClassName = IdTable[useClassId]?.ToString();
										}

										value.Add(objValue);
									}
									else
									{
										objValue.FieldName = key.ToString();
										objValue.Value = ht[key];
										value.Add(objValue);
									}
								}

								// The document text, with line breaks removed, is added as
								// FILE_STREAM, and the buffer is cleared after use.
								if (!string.IsNullOrWhiteSpace(FileContent))
								{
									var objValue = new SeltavanObjectValue();
									objValue.FieldName = "FILE_STREAM";
									objValue.Value = FileContent;
									value.Add(objValue);
									FileContent = string.Empty;
								}

								if (!string.IsNullOrWhiteSpace(groups))
								{
									var objValue = new SeltavanObjectValue();
									objValue.FieldName = "GROUPS";
									objValue.Value = groups;
									value.Add(objValue);
								}

								var seltavanObject = new SeltavanObject();
								seltavanObject.Values = value.AsEnumerable();
								SeltavanObjectsList.Add(seltavanObject);
								break;
							}
						}
					}

					objectsnode.Objects = SeltavanObjectsList.AsEnumerable();
					return objectsnode;
				}
			}
			catch
			{
				return null;
			}
			finally
			{
                if(con != null)
                {
                    con.Close();
                }
                if(con != null)
                {
                    con.Dispose();
                }
            }
		}
		public static string[] GetGrpInfo(IConfiguration configuration, int userId)
		{
            // Slot 0 receives the JSON result and slot 1 an error message; exactly one is filled
            // on each path.
            var result = new string[] { "", "" };
            IDbConnection? con = null;
			try
			{
				con = Communication.ConnectionManager.CreateConnection(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);
				var provider = Communication.ConnectionManager.GetProvider();
                var types = new ArrayList();
                var fields = new ArrayList();
				var jsonResult = new StringBuilder();

                try
                {
					var parameters = new ArrayList { Communication.ConnectionManager.CreateParameter("@1", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", userId) };

					// Reads every AUTH_GROUPS column of the groups the user belongs to through
					// USER_GROUP.
					var sql = "SELECT G.* " +
								"FROM \"USER_GROUP\" L, \"AUTH_GROUPS\" G, \"USERS\" U " +
								"WHERE L.\"USR_OBJECT_ID\" = U.\"OBJECT_ID\" AND L.\"GRP_OBJECT_ID\" = G.\"OBJECT_ID\" AND U.\"OBJECT_ID\" = @1";

					Exception? exception = null;
					jsonResult = Communication.ConnectionManager.ReadJson(con, provider, sql, parameters, ref fields, ref types, ref exception);
				}
				catch (Exception ex)
				{
					// A query failure returns its message in slot 1 and leaves slot 0 empty.
					result[1] = ex.Message;
					return result;
				}
				finally
				{
					con.Close();
					con.Dispose();
				}

				var list = new List<ColumnType>();
				for (var i = 0; i < fields.Count; i++)
				{
					var column = new ColumnType();
					column.ColumnName = fields[i]?.ToString();
					column.Type = types[i] as System.Type ?? typeof(string);
					list.Add(column);
				}

				var options = new JsonSerializerOptions
				{
					WriteIndented = false,
					Converters = { new TypeConverter() }
				};

				var columnsJson = JsonSerializer.Serialize(list, options);

				// Same [{"Columns": ..., "Data": ...}] shape as GetUsrInfo, built from the group
				// rows.
				var temp = new StringBuilder();
				temp.Append("[");
				temp.Append("{");
				temp.Append("\"Columns\": ");
				temp.Append(columnsJson);
				temp.Append(",");
				temp.Append("\"Data\": ");
				temp.Append(jsonResult);
				temp.Append("}");
				temp.Append("]");
				result[0] = temp.ToString();
                return result;
			}
			catch (Exception ex)
			{
				// Failures after the query, such as in serialization, get this prefix in slot 1.
				result[1] = "Authentifizierung nicht erfolgreich: " + ex.Message;
			}
			finally
			{
				if (con != null)
				{
					con.Close();
				}
				if (con != null)
				{
					con.Dispose();
				}
			}
			return result;
		}
		public static ClassRightsResponse? GetClassRights(IConfiguration configuration, string token, bool liveGroups)
		{
			IDbConnection? con = null;
			try
			{
				con = Communication.ConnectionManager.CreateConnection(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);
				var provider = Communication.ConnectionManager.GetProvider();

				var groupIds = new List<int>();
				// The user id always comes from the token; only the source of the group ids
				// depends on liveGroups.
				var userId = TokenHelper.ReadUserIdFromToken(token);

				if (liveGroups)
				{
					// Re-checked on every call: the group memberships are read from AUTH_GROUPS / USER_GROUP
					// instead of the values of the token issued at login.
					var memberParameters = new ArrayList { Communication.ConnectionManager.CreateParameter("@1", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", userId) };
					var memberSql = "SELECT L.\"GRP_OBJECT_ID\" " +
						"FROM \"USER_GROUP\" L, \"AUTH_GROUPS\" G, \"USERS\" U " +
						"WHERE L.\"USR_OBJECT_ID\" = U.\"OBJECT_ID\" AND L.\"GRP_OBJECT_ID\" = G.\"OBJECT_ID\" AND U.\"OBJECT_ID\" = @1";
					var memberRows = ReadRows(con, provider, memberSql, memberParameters);
					for (var i = 0; i < memberRows.Count; i++)
					{
						if (memberRows[i] is Hashtable ht)
						{
							var groupIdObject = ht.ContainsKey("GRP_OBJECT_ID") ? ht["GRP_OBJECT_ID"] : null;
							// Non-numeric or repeated group ids are skipped, so groupIds holds
							// each membership once.
							if (groupIdObject != null && int.TryParse(groupIdObject.ToString(), out var groupId) && !groupIds.Contains(groupId))
							{
								groupIds.Add(groupId);
							}
						}
					}
				}
				else
				{
					// The memberships are embedded as claims in the token; read them without a round trip.
					foreach (var groupId in TokenHelper.ReadGroupIdsFromToken(token))
					{
						if (!groupIds.Contains(groupId))
						{
							groupIds.Add(groupId);
						}
					}
				}

				var result = new ClassRightsResponse();

				// Classes whose creation is restricted (GO_CLASS_ADD_RESTRICTIONS); read independent of
				// the group memberships.
				result.ClassLocks = ReadClassLocks(
					() => ReadRows(con, provider, "SELECT \"CLASS_ID\", \"FORBID_ADD_AS_COPY\", \"FORBID_NEW_MENU\" FROM \"GO_CLASS_ADD_RESTRICTIONS\"", null),
					LogManager.GetLogger("GetClassRights"));

				// No memberships: the result carries only the locks, with no rights and IsAdmin
				// unset.
				if (groupIds.Count == 0)
				{
					return result;
				}

				var groupList = BuildIntInList(groupIds);

				// A member of an administrator group gets every class.
				var adminSql = "SELECT * FROM \"AUTH_GROUPS\" WHERE \"OBJECT_ID\" IN (" + groupList.Inner + ")";
				var adminRows = ReadRows(con, provider, adminSql, groupList.Parameters);
				for (var i = 0; i < adminRows.Count; i++)
				{
					if (adminRows[i] is Hashtable adminHt)
					{
						var isAdmin = adminHt.ContainsKey("IS_AWADMIN") ? adminHt["IS_AWADMIN"] : null;
						// Only the value "1" marks an administrator group; any single such group
						// makes the user an administrator.
						if (isAdmin != null && isAdmin.ToString() == "1")
						{
							result.IsAdmin = true;
						}

						// The live memberships also include groups without any class right.
						if (liveGroups)
						{
							var groupIdObject = adminHt.ContainsKey("OBJECT_ID") ? adminHt["OBJECT_ID"] : null;
							if (groupIdObject != null && int.TryParse(groupIdObject.ToString(), out var grpId))
							{
								var membership = new Common.Objects.Seltavan.Group();
								membership.Id = grpId;
								var groupName = adminHt.ContainsKey("GROUP_NAME") ? adminHt["GROUP_NAME"] : null;
								if (groupName != null)
								{
									membership.Name = groupName.ToString();
								}
								var istMandant = adminHt.ContainsKey("CN_IST_MANDANT") ? adminHt["CN_IST_MANDANT"] : null;
								if (istMandant != null)
								{
									membership.IstMandant = istMandant.ToString() == "1";
								}
								result.Groups ??= new List<Common.Objects.Seltavan.Group>();
								result.Groups.Add(membership);
							}
						}
					}
				}

				// An administrator gets no per-class entries. The caller receives IsAdmin, the
				// locks and, with live groups, the group list.
				if (result.IsAdmin)
				{
					return result;
				}

				// Builds a new set of parameter objects for the rights query.
				var rightsList = BuildIntInList(groupIds);

				var rightsSql = "SELECT * FROM \"GO_CLASS_GROUP_RIGHTS\" WHERE \"UG_OBJECT_ID\" IN (" + rightsList.Inner + ")";
				var rightsRows = ReadRows(con, provider, rightsSql, rightsList.Parameters);

				// With the PositiveLogik setting on, a class only keeps its rights when every group
				// of the user defines rights for it.
				var positiveLogic = ReadPositiveLogik(con, provider, userId);

				// Group rights are positive (any group of the user grants access): combine all rows
				// of every group with an OR.
				var rightsByClass = new Dictionary<int, RightType>();
				var groupsByClass = new Dictionary<int, HashSet<int>>();
				for (var i = 0; i < rightsRows.Count; i++)
				{
					if (rightsRows[i] is Hashtable ht)
					{
						var classIdObject = ht.ContainsKey("CLASS_ID") ? ht["CLASS_ID"] : null;
						if (classIdObject != null && int.TryParse(classIdObject.ToString(), out var classGroupClassId))
						{
							// Remember the groups a class is defined in.
							var ugObjectIdObject = ht.ContainsKey("UG_OBJECT_ID") ? ht["UG_OBJECT_ID"] : null;
							if (ugObjectIdObject != null && int.TryParse(ugObjectIdObject.ToString(), out var ugObjectId))
							{
								if (!groupsByClass.TryGetValue(classGroupClassId, out var groupIdsOfClass))
								{
									groupIdsOfClass = new HashSet<int>();
									groupsByClass[classGroupClassId] = groupIdsOfClass;
								}
								groupIdsOfClass.Add(ugObjectId);
							}

							// Each ALLOW_ column grants its flag unless its value is exactly "N";
							// a missing or null column grants it too. For example, ALLOW_SELECT
							// "Y" and ALLOW_DELETE "N" give SELECT plus every other flag except
							// DELETE.
							var rows = RightType.NONE;
							rows |= FlagFor(ht, "ALLOW_SELECT", RightType.SELECT);
							rows |= FlagFor(ht, "ALLOW_UPDATE", RightType.UPDATE);
							rows |= FlagFor(ht, "ALLOW_DELETE", RightType.DELETE);
							rows |= FlagFor(ht, "ALLOW_INSERT", RightType.Insert);
							rows |= FlagFor(ht, "ALLOW_VIEW", RightType.VIEW);
							rows |= FlagFor(ht, "ALLOW_SEARCH", RightType.SEARCH);
							rows |= FlagFor(ht, "ALLOW_DRAG", RightType.DRAG);
							rows |= FlagFor(ht, "ALLOW_PRINT", RightType.PRINT);
							rows |= FlagFor(ht, "ALLOW_ORG", RightType.ORGANIGRAMM);
							// Rights of the same class from different groups are OR-ed together:
							// one group granting SELECT and another granting UPDATE give
							// SELECT|UPDATE.
							if (rightsByClass.TryGetValue(classGroupClassId, out var combined))
							{
								rightsByClass[classGroupClassId] = combined | rows;
							}
							else
							{
								rightsByClass[classGroupClassId] = rows;
							}
						}
					}
				}

				foreach (var pair in rightsByClass)
				{
					// Under positive logic, a user in groups 3 and 5 loses class 10 if only group
					// 3 defines it (1 < 2). A class whose rows carry no readable UG_OBJECT_ID has
					// no group set and is kept.
					if (!positiveLogic || !groupsByClass.TryGetValue(pair.Key, out var classGroups) || classGroups.Count >= groupIds.Count)
					{
						result.Rights.Add(new ClassRightEntry
						{
							ClassId = pair.Key,
							Rights = (int)pair.Value
						});
					}
				}

				return result;
			}
			catch
			{
				// Any failure yields null rather than an empty rights response, so callers cannot
				// confuse an error with having no rights.
				return null;
			}
			finally
			{
                if(con != null)
                {
                    con.Close();
                }
                if(con != null)
                {
                    con.Dispose();
                }
            }
		}

		/// <summary>
		/// Reads the PositiveLogik setting from the user, the system and the common settings, in that order;
		/// a value starting with 'T' switches it on.
		/// </summary>
		private static bool ReadPositiveLogik(IDbConnection? con, Provider provider, int userId)
		{
			var value = string.Empty;
			try
			{
				var userParameters = new ArrayList { Communication.ConnectionManager.CreateParameter("@1", DbType.Int32, 10, ParameterDirection.Input, "USER_ID", userId) };
				// Only the first row of each lookup is used; a blank value falls through to the
				// next source.
				var userRows = ReadRows(con, provider, "SELECT \"VALUE\" FROM \"GO_USER_SETTINGS\" WHERE \"APPLICATION\" = 'IXVONIXClient' AND \"SECTION\" = 'Application' AND \"KEY\" = 'PositiveLogik' AND \"USER_ID\" = @1", userParameters);
				if (userRows.Count > 0 && userRows[0] is Hashtable userHt && userHt.ContainsKey("VALUE"))
				{
					value = userHt["VALUE"]?.ToString() ?? string.Empty;
				}

				if (string.IsNullOrWhiteSpace(value))
				{
					var systemRows = ReadRows(con, provider, "SELECT S.\"GO_VALUE\" FROM \"TN_SYSTEM_SETTINGS\" S, \"TN_S_PARAMETER\" C WHERE S.\"OBJECT_ID\" = C.\"OBJECT_ID\" AND S.\"GO_APPLICATION\" = 'IXVONIXClient' AND S.\"GO_SECTION\" = 'Application' AND S.\"GO_KEY\" = 'PositiveLogik'", null);
					if (systemRows.Count > 0 && systemRows[0] is Hashtable systemHt && systemHt.ContainsKey("GO_VALUE"))
					{
						value = systemHt["GO_VALUE"]?.ToString() ?? string.Empty;
					}
				}

				if (string.IsNullOrWhiteSpace(value))
				{
					var commonRows = ReadRows(con, provider, "SELECT \"VALUE\" FROM \"GO_COMMON_SETTINGS\" WHERE \"APPLICATION\" = 'IXVONIXClient' AND \"SECTION\" = 'Application' AND \"KEY\" = 'PositiveLogik'", null);
					if (commonRows.Count > 0 && commonRows[0] is Hashtable commonHt && commonHt.ContainsKey("VALUE"))
					{
						value = commonHt["VALUE"]?.ToString() ?? string.Empty;
					}
				}
			}
			catch
			{
				// On any failure the setting counts as off.
				value = string.Empty;
			}
			// The check is case-sensitive: "True" switches the logic on, while "true" or an empty
			// value leave it off.
			return value.StartsWith("T");
		}

		private static RightType FlagFor(Hashtable row, string column, RightType flag)
		{
			var value = row.ContainsKey(column) ? row[column] : null;
			// Only the exact value "N" withholds the flag; "n", "" and null all grant it.
			return value != null && value.ToString() == "N" ? RightType.NONE : flag;
		}

		/// <summary>
		/// Reads the class creation locks from GO_CLASS_ADD_RESTRICTIONS. A failure (table not available)
		/// yields no locks.
		/// </summary>
		internal static List<ClassLockEntry> ReadClassLocks(Func<ArrayList> readRows, ILog logger)
		{
			// The rows come from a delegate, so this method only maps them and handles failure.
			// GetClassRights passes a ReadRows call on its open connection.
			try
			{
				return MapClassLocks(readRows());
			}
			catch (Exception ex)
			{
				logger.Warn("GetClassRights: class creation locks not read (GO_CLASS_ADD_RESTRICTIONS unavailable?): " + ex.Message);
				return new List<ClassLockEntry>();
			}
		}

		/// <summary>
		/// A flag column is on when its trimmed value is 'T' (case-insensitive).
		/// </summary>
		private static bool IsFlagOn(Hashtable row, string column)
		{
			var value = row.ContainsKey(column) ? row[column] : null;
			var text = value?.ToString()?.Trim();
			// Trimmed and case-insensitive: " t " is on, while "TRUE" and "1" are off.
			return string.Equals(text, "T", StringComparison.OrdinalIgnoreCase);
		}

		internal static List<ClassLockEntry> MapClassLocks(ArrayList rows)
		{
			var result = new List<ClassLockEntry>();
			// Keeps only rows with a numeric CLASS_ID and at least one flag on; rows with both
			// flags off produce no entry.
			foreach (var entry in rows)
			{
				if (entry is Hashtable ht)
				{
					var classIdObject = ht.ContainsKey("CLASS_ID") ? ht["CLASS_ID"] : null;
					if (classIdObject != null && int.TryParse(classIdObject.ToString(), out var classId))
					{
						var forbidAddAsCopy = IsFlagOn(ht, "FORBID_ADD_AS_COPY");
						var forbidNewMenu = IsFlagOn(ht, "FORBID_NEW_MENU");
						if (forbidAddAsCopy || forbidNewMenu)
						{
							result.Add(new ClassLockEntry
							{
								ClassId = classId,
								ForbidAddAsCopy = forbidAddAsCopy,
								ForbidNewMenu = forbidNewMenu
							});
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Builds a comma separated list of named integer parameters, usable in an IN() clause.
		/// An empty list is mapped to NULL which yields an empty result set.
		/// </summary>
		internal static (string Inner, ArrayList Parameters) BuildIntInList(IReadOnlyList<int> ids)
		{
			var parameters = new ArrayList();
			// None of the callers in this file reach this branch, because GetClassRights returns
			// before building a list when there are no group ids.
			if (ids.Count == 0)
			{
				return ("NULL", parameters);
			}

			var names = new string[ids.Count];
			for (var i = 0; i < ids.Count; i++)
			{
				// The names are positional, not taken from the ids. For example, ids [4, 9] give
				// "@g0,@g1" with two Int32 parameters holding 4 and 9.
				names[i] = "@g" + i.ToString();
				parameters.Add(Communication.ConnectionManager.CreateParameter(names[i], DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", ids[i]));
			}
			return (string.Join(",", names), parameters);
		}

		private static ArrayList ReadRows(IDbConnection? con, Provider provider, string sql, ArrayList? parameters)
		{
			var fields = new ArrayList();
			var types = new ArrayList();
			Exception? exception = null;
			// ReadCollection reports errors through the ref argument; throwing it here lets the
			// callers' try/catch blocks handle database failures. Null parameters become an empty
			// list, and the field and type lists are discarded.
			var result = Communication.ConnectionManager.ReadCollection(con, provider, sql, parameters ?? new ArrayList(), ref fields, ref types, ref exception);
			if (exception != null)
			{
				throw exception;
			}
			return result;
		}

		public static GetLanguageDataResponse? GetLanguageData(StaticSeltavanResourcesService resource, IConfiguration configuration, string version)
		{
			IDbConnection? con = null;
			try
			{
				// A matching cached hash returns the cached data in full, with no database read.
				if (resource.SortedLanguageData != null && resource.SortedLanguageDataHash == version)
				{
					return new GetLanguageDataResponse
					{
						LanguageData = resource.SortedLanguageData,
						Hash = resource.SortedLanguageDataHash,
					};
				}

				var sortedData = new ArrayList();
				con = Communication.ConnectionManager.CreateConnection(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);
				var provider = Communication.ConnectionManager.GetProvider();
				try
				{
                    var sql = "select \"GO_KEY\", \"GO_LANGUAGE_1\", \"GO_LANGUAGE_2\", \"GO_LANGUAGE_3\", \"GO_LANGUAGE_4\", \"GO_LANGUAGE_5\", \"GO_LANGUAGE_6\", \"GO_LANGUAGE_7\", \"GO_LANGUAGE_8\", \"GO_LANGUAGE_9\", \"CREATION_DATE\", \"MODIFICATION_DATE\", \"ADMIN_MOD_DATE\" FROM \"TN_DB_SETTINGS\" WHERE \"CLASS_ID\" = (SELECT \"CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = 'Spracheinstellungen') ORDER BY \"GO_KEY\"";
					// A failed read is swallowed and leaves an empty list, which produces empty
					// language data and a hash over the version alone.
					sortedData = Communication.ConnectionManager.ReadCollection(con, provider, sql);
				}
				catch
				{

				}
				finally
				{
					con.Close();
				}


				// Fingerprint of the rows: each row adds its key and its three dates, each
				// followed by ";". Dates that cannot be converted are left out.
				var temp = string.Empty;
				var result = new GetLanguageDataResponse
				{
					LanguageData = new LanguageData(),
				};

				for (var i = 0; i < sortedData.Count; i++)
				{
					if (sortedData[i] is Hashtable ht)
					{
						if (ht.ContainsKey("GO_KEY"))
						{
							temp = temp + ht["GO_KEY"]?.ToString() + ";";
						}

						if (ht != null && ht.ContainsKey("CREATION_DATE"))
						{
							try
							{
								var dtCreationDate = Convert.ToDateTime(ht["CREATION_DATE"]);
								temp = temp + dtCreationDate.ToString("dd.MM.yyyy HH:mm:ss") + ";";
							}
							catch
							{
							}
						}
						if (ht != null && ht.ContainsKey("MODIFICATION_DATE"))
						{
							try
							{
								var dtCreationDate = Convert.ToDateTime(ht["MODIFICATION_DATE"]);
								temp = temp + dtCreationDate.ToString("dd.MM.yyyy HH:mm:ss") + ";";
							}
							catch
							{
							}
						}
						if (ht != null && ht.ContainsKey("ADMIN_MOD_DATE"))
						{
							try
							{
								var dtCreationDate = Convert.ToDateTime(ht["ADMIN_MOD_DATE"]);
								temp = temp + dtCreationDate.ToString("dd.MM.yyyy HH:mm:ss") + ";";
							}
							catch
							{
							}
						}

						if (ht != null && ht.ContainsKey("GO_KEY"))
						{
							var GO_KEY = ht["GO_KEY"]?.ToString() ?? string.Empty;

							// Columns GO_LANGUAGE_1 to GO_LANGUAGE_9 map to language ids 1 to 9; a
							// column missing from the row is skipped.
							for (var index = 1; index < 10; index++)
							{
								var langName = "GO_LANGUAGE_" + index;

								if (ht.ContainsKey(langName))
								{
									var languageItem = result.LanguageData.GetLanguageItem(index, GO_KEY);
									// Only the first item per language and key is kept; a later
									// row with the same key adds nothing.
									if (languageItem == null)
									{
										var item = new LanguageItem
										{
											Key = GO_KEY,
											Language = string.Empty,
											Caption = ht[langName]?.ToString() ?? string.Empty,
											Data = ht[langName]?.ToString() ?? string.Empty
										};

										Language? language = null;
										for (var x = 0; x < result.LanguageData.Languages.Count; x++)
										{
											if (result.LanguageData.Languages[x].Id == index)
											{
												language = result.LanguageData.Languages[x];
												break;
											}
										}
										// A language is created the first time one of its columns
										// yields an item, so languages without any item never
										// appear.
										if (language == null)
										{
											language = new Language
											{
												Id = index,
											};
											result.LanguageData.Languages.Add(language);
										}

										language.Items.Add(item);
									}
								}
							}
						}
					}
				}

				// The application version is hashed together with the fingerprint, so a new
				// version changes the hash even when the texts are unchanged.
				temp = PririDex.Common.Objects.HelpFunctions.GetHashString(Common.Constants.Version.Value + ";" + temp);
				result.Hash = temp;

				if (string.IsNullOrWhiteSpace(version) || result.Hash != version)
				{
					return result;
				}
				// When the hashes match, only the hash is returned, and the caller keeps its own
				// copy.
				return new GetLanguageDataResponse
				{
					Hash = version
				};
			}
			catch
			{

			}
			finally
			{
                if(con != null) { 
				    con.Close();
                }
                if(con != null)
                {
                    con.Dispose();
                }
            }
			// Reached only when an exception ends the try block; the caller then gets null.
			return null;
		}
	}
}
