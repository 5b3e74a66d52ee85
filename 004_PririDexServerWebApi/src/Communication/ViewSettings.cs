/*
 * Loads and saves per-user display settings for named views: grid column layouts and grid,
 * docking, planning and flyout states stored as XML in TN_USER_SETTINGS, plus tree and view flags
 * stored in GO_TREEVIEW_SETTINGS and GO_VIEW_SETTINGS. Reads go through CreateResolutionRequest
 * and ResolveViewSettings, which try personal, VIEWEINSTELLUNGEN and IXVONIX rows, class defaults,
 * legacy grid rows and class metadata in a fixed order. They record both the document that is
 * shown and the row a later save should go to. A save resolves first, then PrepareWriteContext
 * builds the document to edit, CopyUserSettings creates the current user's row if needed, and a
 * single UPDATE writes GO_DATA. The class keeps no state between calls; each call opens its own
 * connections from the SeltavanConfiguration:ConnectionString setting.
 */
using Exception = System.Exception;
using System.Xml;
using System.Data;
using System.Text;
using System.Text.Json;
using System.Collections;

using Microsoft.Extensions.Configuration;
using log4net;
using PririDex.Server;
using PririDex.Common.Logging;
using PririDex.Common.Helpers;
using PririDex.Common.Enum;
using PririDex.Common.Database;
using PririDex.Common.DisplaySettings;
using PririDex.Common.FilterAndGroups;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects;
using PririDex.Common.Requests;

using DataResult = PririDex.Common.Database.DataResult;

namespace PririDex.Server.WebApi.Communication;

/// <summary>
/// All members are static; the only fixed data are the attribute names below and the two fallback
/// logins VIEWEINSTELLUNGEN and IXVONIX, which are passed as literals to CreateResolutionRequest
/// and written into the tree-settings SQL.
/// </summary>
public class ViewSettings
{
	/// <summary>
	/// Attribute names on a view's WebGridViewSettings element. LoadViewSettingsAttribute and
	/// SaveViewSettingsAttribute read and write them as plain base64 strings; only the docking
	/// state is decoded here, as base64 of JSON.
	/// </summary>
	private const string DockingStateAttribute = "DockingState";
	private const string PlanningStateAttribute = "PlanningState";
	private const string ProfileCardFlyoutStateAttribute = "ProfileCardFlyoutState";

	/// <summary>
	/// Public entry point with no registered-view resolver, so ResolveSaveClassId returns -1 and
	/// the settings are resolved only once, without a class id.
	/// </summary>
	public static string SaveGridColumns(IConfiguration configuration, UpdateColumnSettingsRequest request, ref string sError, bool isMobile)
	{
		return SaveGridColumns(configuration, request, ref sError, isMobile, null);
	}

	/// <summary>
	/// Stores a grid's column layout for the caller. The view is resolved as for reading (requiring
	/// grid columns), possibly re-resolved under the class id from the resolver, turned into a
	/// write context, edited in memory and written back with one UPDATE. Every path returns an
	/// empty string; checks before the try report through sError, while any exception inside the
	/// try is discarded, so a failed save there is silent.
	/// </summary>
	internal static string SaveGridColumns(IConfiguration configuration, UpdateColumnSettingsRequest request, ref string sError, bool isMobile, Func<string, bool, int>? registeredViewClassResolver)
	{
		// Both token and view name are required; whitespace-only values count as missing.
		if (string.IsNullOrWhiteSpace(request.Token) || string.IsNullOrWhiteSpace(request.ViewName))
		{
			sError = "No Params";
			return string.Empty;
		}

		string sUserName = string.Empty;
		// CheckToken sets sUserName for a valid token and writes a message into sError otherwise;
		// a non-empty sError is the only failure signal.
		ClientCom.CheckToken(configuration, request.Token, ref sError, ref sUserName);
		if (!string.IsNullOrWhiteSpace(sError)) return string.Empty;

		// Textlinks or Formlinks
		bool linkSettings = (request.ViewName.IndexOf("(LL-", StringComparison.Ordinal) > 0 && request.ViewName.IndexOf(")", StringComparison.Ordinal) > 0);

		string sXMLSettings = string.Empty;
		string settingsOwner = string.Empty;
		ViewSettingsResolutionResult? sourceResult = null;
		// First resolution uses class id -1, so only named and IXVONIX sources can match;
		// requireGridColumns skips stored views whose column list is empty, letting a
		// lower-priority owner supply the columns. A link view is recognised when "(LL-" appears
		// after the first character together with a closing bracket, for example "Orders(LL-5)".
		ExtractViewSettings(configuration, request.Token, request.ViewName, linkSettings, -1, ref sError, ref sXMLSettings, ref settingsOwner, out sourceResult, isMobile, requireGridColumns: true);
		if (!string.IsNullOrWhiteSpace(sError)) return string.Empty;
		if (sourceResult == null) return string.Empty;

		int saveClassId;
		// A positive class id comes back only when a resolver is supplied, the view is not a link
		// view and the first pass found nothing or only the IXVONIX view. A resolver exception is
		// logged and reported through sError, not thrown.
		try { saveClassId = ResolveSaveClassId(sourceResult, linkSettings, request.ViewName, isMobile, registeredViewClassResolver); }
		catch (Exception connectionError) { Log4NetLogger.Debug(typeof(ViewSettings), "Resolve save view class failed", connectionError, 0); sError = "Resolve save view class failed."; return string.Empty; }
		if (saveClassId > 0)
		{
			// The second pass with the class id lets the class-default XML, legacy grid rows and
			// class metadata stages take part; its result replaces the first one entirely.
			ExtractViewSettings(configuration, request.Token, request.ViewName, linkSettings, saveClassId, ref sError, ref sXMLSettings, ref settingsOwner, out sourceResult, isMobile, requireGridColumns: true);
			if (!string.IsNullOrWhiteSpace(sError) || sourceResult == null) return string.Empty;
		}

		// Built again, now without the grid-column requirement, to give PrepareWriteContext the
		// normalised lookup and response names that decide the target row and view element.
		ViewSettingsResolutionRequest resolutionRequest = CreateResolutionRequest(request.ViewName, saveClassId, linkSettings, isMobile, requireGridColumns: false, sUserName, "VIEWEINSTELLUNGEN", "IXVONIX");
		// allowMissingView is true, so a context comes back even when no view element could be
		// copied in; the element is then created below from an empty template.
		ViewSettingsWriteContext? writeContext = PrepareWriteContext(sourceResult, resolutionRequest, allowMissingView: true);
		if (writeContext == null) return string.Empty;
		sXMLSettings = writeContext.Xml;
		settingsOwner = writeContext.SourceOwner;
		// TargetKey is the GO_BEZEICHNUNG of the row to update and can differ from the element
		// name: for a link view the key is "Orders" while the element is named "Orders(LL-5)".
		string viewName = writeContext.TargetKey;

		IDbConnection? con = null;
		try
		{
			List<Common.Objects.GridViewColumn>? columns = request.Columns;
			// The document may hold several views; only the element whose Viewname equals the
			// target name, compared ordinally, is edited.
			XmlDocument doc = SafeXmlReader.LoadXmlDocument(sXMLSettings);
			var viewNodes = SelectViewNodes(doc, "/Views/View", writeContext.TargetViewName);
			// CreateMissingViewNode appends an empty view built by the display-settings library;
			// it returns null when the document has no /Views root, which ends the save.
			if (viewNodes == null || viewNodes.Count == 0) viewNodes = CreateMissingViewNode(doc, writeContext.TargetViewName);
			if (viewNodes == null || viewNodes.Count == 0 || viewNodes[0] == null) return string.Empty;
			XmlNode viewNode = viewNodes[0];
			// The indexer result is dereferenced without a check, so the view element must carry a
			// Version attribute; otherwise the exception reaches the outer catch and nothing is
			// saved.
			viewNode.Attributes!["Version"].Value = "2";

			// The web client's column data live in WebGridViewSettings, which is created on first
			// save.
			XmlNode? gridViewSettings = viewNode.SelectSingleNode("WebGridViewSettings");
			if (gridViewSettings == null)
			{
				gridViewSettings = doc.CreateElement("WebGridViewSettings");
				viewNode.AppendChild(gridViewSettings);
			}
			XmlAttribute? columnSettings;
			if (gridViewSettings.Attributes?["ColumnSettings"] != null) columnSettings = gridViewSettings.Attributes["ColumnSettings"];
			else { columnSettings = doc.CreateAttribute("ColumnSettings"); gridViewSettings.Attributes?.Append(columnSettings); }
			// ColumnSettings holds the column list as compact JSON, UTF-8 encoded and then base64
			// encoded; a null column list is stored as the JSON text null. HasGridColumns later
			// decodes this same attribute.
			if (columnSettings != null) columnSettings.Value = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(columns, new JsonSerializerOptions() { WriteIndented = false, Converters = { new Common.Objects.Seltavan.TypeConverter() } })));

			// Old  <GridViewSettings></GridViewSettings>
			XmlNode? testCols = viewNode.SelectSingleNode("GridViewSettings/Columns");
			// The older GridViewSettings/Columns list is only mirrored when it already exists; it
			// is never created for views that lack it, and a null column list leaves it untouched.
			if ((testCols != null) && (columns != null))
			{
				// <GridViewSettings>
				// All Colums deleten
				if (testCols!.HasChildNodes)
				{
					// NextSibling is read before RemoveChild because a removed node no longer has
					// siblings, which would stop the loop after the first column.
					XmlNode? oColumn = testCols.FirstChild;
					while (oColumn != null)
					{
						XmlNode? next = oColumn.NextSibling;
						testCols.RemoveChild(oColumn);
						oColumn = next;
					}
				}

				for (int iCol = 0; iCol < columns.Count; iCol++)
				{
					// One GridViewColumn per request column, in list order. Null string values
					// fall back to fixed defaults written as text, such as Width "-2",
					// FilterGroupMode "3", GroupInterval "Value" and HideWhenGrouped "1"; Index
					// and ClassId are written as numbers.
					XmlNode? oCol = doc.CreateElement("GridViewColumn");
					XmlAttribute? attr = doc.CreateAttribute("Index");
					attr.Value = columns[iCol].Index.ToString();
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("ColName");
					attr.Value = columns[iCol].ColName ?? string.Empty;
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("Display");
					attr.Value = columns[iCol].Display ?? string.Empty;
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("TextAlign");
					attr.Value = columns[iCol].TextAlign ?? "0";
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("Width");
					attr.Value = columns[iCol].Width ?? "-2";
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("ClassId");
					attr.Value = columns[iCol].ClassId.ToString();
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("ClassKey");
					attr.Value = columns[iCol].ClassKey ?? string.Empty;
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("IndicatorColor");
					attr.Value = columns[iCol].IndicatorColor ?? "0";
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("FilterGroupMode");
					attr.Value = columns[iCol].FilterGroupMode ?? "3";
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("DateTimeFormat");
					attr.Value = columns[iCol].DateTimeFormat ?? string.Empty;
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("OpenLinkList");
					attr.Value = columns[iCol].OpenLinkList ?? "0";
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("SumColumn");
					attr.Value = columns[iCol].SumColumn ?? "0";
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("GroupInterval");
					attr.Value = columns[iCol].GroupInterval ?? "Value";
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("HideWhenGrouped");
					attr.Value = columns[iCol].HideWhenGrouped ?? "1";
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("FilterUnread");
					attr.Value = columns[iCol].FilterUnread ?? "0";
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("FilterDelete");
					attr.Value = columns[iCol].FilterDelete ?? "0";
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("MultiLine");
					attr.Value = columns[iCol].MultiLine ?? "0";
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("ComboFilter");
					attr.Value = columns[iCol].ComboFilter ?? "0";
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("ComboFilterSort");
					attr.Value = columns[iCol].ComboFilterSort ?? "0";
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("AggFunc");
					attr.Value = columns[iCol].AggFunc ?? "0";
					oCol.Attributes?.Append(attr);

					attr = doc.CreateAttribute("AutoSizeColumn");
					attr.Value = columns[iCol].AutoSizeColumn ?? "0";
					oCol.Attributes?.Append(attr);

					testCols.AppendChild(oCol);
				}
			}

			// Optional flags from the request; each is written only when it is not null, so a
			// client can change one flag without resetting the other.
			if (request.SettingsObject != null)
			{
				ViewSettingsObject settings = request.SettingsObject;
				XmlNode? viewProp = viewNode.SelectSingleNode("ViewSettings");
				// The flags go only into an existing ViewSettings element; if the view has none,
				// they are dropped rather than creating the element.
				if (viewProp != null)
				{
					if (settings.ShowOnlyNewestVersion != null)
					{
						columnSettings = null;
						if (viewProp.Attributes?["NewestRevision"] != null) columnSettings = viewProp.Attributes["NewestRevision"];
						else { columnSettings = doc.CreateAttribute("NewestRevision"); viewProp.Attributes?.Append(columnSettings); };
						// True is stored as "1" and false as "0"; for example
						// ShowOnlyNewestVersion = false writes NewestRevision="0".
						if (columnSettings != null) columnSettings.Value = (settings.ShowOnlyNewestVersion == true) ? "1" : "0";
					}

					if (settings.ShowOnlyValid != null)
					{
						columnSettings = null;
						if (viewProp.Attributes?["EffectiveDateOnly"] != null) columnSettings = viewProp.Attributes["EffectiveDateOnly"];
						else { columnSettings = doc.CreateAttribute("EffectiveDateOnly"); viewProp.Attributes?.Append(columnSettings); };
						if (columnSettings != null) columnSettings.Value = (settings.ShowOnlyValid == true) ? "1" : "0";
					}
				}
			}

			sXMLSettings = Common.DisplaySettings.HelpFunctions.ConvertXmlDocToString(doc, true);

			// The UPDATE matches the row by class name, key and current login and records the same
			// login as modifier. If no row matches, nothing changes, which is why CopyUserSettings
			// must run before it.
			string sql = "UPDATE \"TN_USER_SETTINGS\" SET \"GO_DATA\" = " + ConnectionManager.ParameterName(1) + ", \"USER_ID_MOD\" = (SELECT \"OBJECT_ID\" FROM \"USERS\" WHERE \"LOGIN\" = " + ConnectionManager.ParameterName(4) + "), \"MODIFICATION_DATE\" = " + ConnectionManager.ParameterName(5) + "  WHERE \"CLASS_ID\" = (SELECT \"CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = " + ConnectionManager.ParameterName(2) + ") AND \"GO_BEZEICHNUNG\" = " + ConnectionManager.ParameterName(3) + " ";
			sql += "AND \"GO_USERID\" = (SELECT \"OBJECT_ID\" FROM \"USERS\" WHERE \"LOGIN\" = " + ConnectionManager.ParameterName(4) + ") ";

			// GO_DATA is sent as the UTF-8 bytes of the XML in a binary parameter; the
			// modification time is this process's local time.
			List<IDataParameter> parameters = new()
			{
				ConnectionManager.CreateParameter(ConnectionManager.ParameterName(1), DbType.Binary, 0, ParameterDirection.Input, "GO_DATA", Encoding.UTF8.GetBytes(sXMLSettings)),
				ConnectionManager.CreateParameter(ConnectionManager.ParameterName(2), DbType.String, writeContext.TargetClassName.Length, ParameterDirection.Input, "CLASS_NAME", writeContext.TargetClassName),
				ConnectionManager.CreateParameter(ConnectionManager.ParameterName(3), DbType.String, viewName.Length, ParameterDirection.Input, "GO_BEZEICHNUNG", viewName),
				ConnectionManager.CreateParameter(ConnectionManager.ParameterName(4), DbType.String, sUserName.Length, ParameterDirection.Input, "LOGIN", sUserName),
				ConnectionManager.CreateParameter(ConnectionManager.ParameterName(5), DbType.DateTime, 8, ParameterDirection.Input, "MODIFICATION_DATE", DateTime.Now)
			};

			// Default used if GetProvider is never reached; the value only matters to
			// ExecuteCommand.
			Provider provider = Provider.SQLSERVER;
			try
			{
				con = ConnectionManager.CreateConnection(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString") ?? string.Empty);
				provider = ConnectionManager.GetProvider();
			}
			catch (Exception connectionError) { if (con != null) { con.Close(); con.Dispose(); con = null; } sError = "No Database: " + connectionError.Message; return string.Empty; }

			// Creates the current user's own row for TargetKey when the document came from another
			// owner or another row; a failure sets sError and the UPDATE is skipped.
			CopyUserSettings(configuration, con, request.Token ?? string.Empty, writeContext.TargetKey, settingsOwner, writeContext.SourceIsTargetRow, ref sError);
			if (!string.IsNullOrWhiteSpace(sError)) return string.Empty;

			ConnectionManager.ExecuteCommand(con, provider, sql, true, false, parameters);
		}
		catch { }   // Fehler beim Speichern werden nicht gemissen
		finally
		{
			// Closed and disposed in finally, so the connection is released on every path,
			// including the early returns inside the try.
			if (con != null) con.Close();
			if (con != null) con.Dispose();
		}

		// The return value is always empty; callers cannot tell from it whether the save happened.
		return string.Empty;
	}

	/// <summary>
	/// Saves tree settings for the token's user. It looks up the user's OBJECT_ID, updates the
	/// GO_TREEVIEW_SETTINGS row for view, class and user with the fields the request sets or
	/// inserts a new one, and afterwards updates the matching GO_VIEW_SETTINGS row when view
	/// settings are supplied. The returned response is always a new, empty object.
	/// </summary>
	public static async Task<SaveTreeSettingsResponse> SaveTreeSetting(IConfiguration configuration, SaveTreeSettingsRequest treeSettingsRequest)
	{
		// sErr is local, so failures such as a missing parameter or a rejected token end the
		// method with the empty response and no message reaching the caller.
		string sErr = string.Empty;

		SaveTreeSettingsResponse treeSettingsResponse = new();
		string sToken = treeSettingsRequest.Token ?? string.Empty;
		string sViewName = treeSettingsRequest.TreeSetting?.ViewName ?? string.Empty;
		if (string.IsNullOrWhiteSpace(sToken) || string.IsNullOrWhiteSpace(sViewName))
		{
			sErr = "No Params";
			return treeSettingsResponse;
		}

		string sUserName = string.Empty;
		ClientCom.CheckToken(configuration, sToken, ref sErr, ref sUserName);
		if (!string.IsNullOrWhiteSpace(sErr)) return treeSettingsResponse;

		List<IDataParameter> userParameters = new()
		{
			ConnectionManager.CreateParameter("@1", DbType.String, sUserName.Length, ParameterDirection.Input, "LOGIN", sUserName)
		};
		// The method returns without saving when the login is unknown or this query fails.
		var sqlResultUser = await ConnectionManager.ReadDictionaryAsync(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString"), "SELECT \"OBJECT_ID\" FROM \"USERS\" WHERE \"LOGIN\" = @1", userParameters).ConfigureAwait(false);
		if (sqlResultUser == null || sqlResultUser.Exception != null || sqlResultUser.Data == null || sqlResultUser.Data.Count == 0) return treeSettingsResponse;
		if (!sqlResultUser.Data[0].ContainsKey("OBJECT_ID") || sqlResultUser.Data[0]["OBJECT_ID"] == null || sqlResultUser.Data[0]["OBJECT_ID"] == DBNull.Value) return treeSettingsResponse;
		// OBJECT_ID is parsed from its text form; a non-numeric value throws out of this async
		// method.
		int userId = int.Parse(sqlResultUser.Data[0]["OBJECT_ID"].ToString() ?? "0");

		// --- TREESETTINGS (speichern wenn geändert oder neu gespeichert) ---

		string sqlSelectString = "SELECT S.* FROM  \"GO_TREEVIEW_SETTINGS\" S WHERE S.\"VIEW\" = @1 AND S.\"CLASS_ID\" = @2 AND S.\"USER\" = @3";
		// The same three key parameters identify the row in the SELECT, the UPDATE and the INSERT;
		// a missing class id is bound as 0.
		List<IDataParameter> parameters = new()
		{
			ConnectionManager.CreateParameter("@1", DbType.String, sViewName.Length, ParameterDirection.Input, "VIEW", sViewName),
			ConnectionManager.CreateParameter("@2", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", treeSettingsRequest.TreeSetting?.ClassId ?? 0),
			ConnectionManager.CreateParameter("@3", DbType.Int32, 10, ParameterDirection.Input, "USER", userId)
		};
		
		var sqlResultLoadString = await ConnectionManager.ReadDictionaryAsync(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString"), sqlSelectString, parameters).ConfigureAwait(false);
		// A failed lookup skips both the tree part and the view-settings part.
		if (sqlResultLoadString != null && sqlResultLoadString.Exception == null)
		{
			if (sqlResultLoadString.Data != null && sqlResultLoadString.Data.Count > 0)
			{
				// Update einfügen
				sqlSelectString = "";
				// Fresh parameter objects are built for the next command instead of reusing the
				// list given to the SELECT.
				parameters = new()
				{
					ConnectionManager.CreateParameter("@1", DbType.String, sViewName.Length, ParameterDirection.Input, "VIEW", sViewName),
					ConnectionManager.CreateParameter("@2", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", treeSettingsRequest.TreeSetting?.ClassId ?? 0),
					ConnectionManager.CreateParameter("@3", DbType.Int32, 10, ParameterDirection.Input, "USER", userId)
				};
				// Only fields the request sets are updated, each with its own fixed placeholder.
				// Example: DisplayMask and ExpandLevel set and OpenLinkList null give "SET
				// DISPLAY_MASK = @4, EXPAND_LEVEL = @5" once the trailing comma is cut.
				string sSet = string.Empty;
				if (treeSettingsRequest.TreeSetting?.DisplayMask != null)
				{
					sSet += "DISPLAY_MASK = @4, ";
					parameters.Add(ConnectionManager.CreateParameter("@4", DbType.String, treeSettingsRequest.TreeSetting.DisplayMask.Length, ParameterDirection.Input, "DISPLAY_MASK", treeSettingsRequest.TreeSetting.DisplayMask));
				}

				if (treeSettingsRequest.TreeSetting?.ExpandLevel != null)
				{
					sSet += "EXPAND_LEVEL = @5, ";
					parameters.Add(ConnectionManager.CreateParameter("@5", DbType.Int32, 10, ParameterDirection.Input, "EXPAND_LEVEL", treeSettingsRequest.TreeSetting.ExpandLevel));
				}

				if (treeSettingsRequest.TreeSetting?.OpenLinkList != null)
				{
					sSet += "OPEN_LINK_LIST = @6, ";
					parameters.Add(ConnectionManager.CreateParameter("@6", DbType.Int32, 10, ParameterDirection.Input, "OPEN_LINK_LIST", treeSettingsRequest.TreeSetting.OpenLinkList));
				}

				// With no field set, no UPDATE is sent and the stored row stays as it is.
				if (sSet.Length > 0)
				{
					if (sSet.EndsWith(", ")) sSet = sSet.Substring(0, sSet.Length - 2);
					sSet = "SET " + sSet;

					sqlSelectString = "UPDATE \"GO_TREEVIEW_SETTINGS\" " + sSet;
					sqlSelectString += " WHERE \"VIEW\" = @1 AND \"CLASS_ID\" = @2 AND \"USER\" = @3";
					await ConnectionManager.ExecuteCommandAsync(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString"), sqlSelectString, parameters).ConfigureAwait(false); ;

				}
			}
			else
			{
				// Insert einfügen
				string sSet = string.Empty;
				// Column list and value list grow in step so that the n-th column gets the n-th
				// placeholder; VIEW, CLASS_ID and USER are always included.
				string sValues = string.Empty;

				// TreeViewSettings einfügen

				sqlSelectString = "INSERT INTO GO_TREEVIEW_SETTINGS ";
				parameters = new()
				{
					ConnectionManager.CreateParameter("@1", DbType.String, sViewName.Length, ParameterDirection.Input, "VIEW", sViewName),
					ConnectionManager.CreateParameter("@2", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", treeSettingsRequest.TreeSetting?.ClassId ?? 0),
					ConnectionManager.CreateParameter("@3", DbType.Int32, 10, ParameterDirection.Input, "USER", userId)
				};
				sSet += "\"VIEW\", \"CLASS_ID\", \"USER\", ";
				sValues += "@1, @2, @3, ";
				if (treeSettingsRequest.TreeSetting?.DisplayMask != null)
				{
					sSet += "DISPLAY_MASK, ";
					sValues += "@4, ";
					parameters.Add(ConnectionManager.CreateParameter("@4", DbType.String, treeSettingsRequest.TreeSetting.DisplayMask.Length, ParameterDirection.Input, "DISPLAY_MASK", treeSettingsRequest.TreeSetting.DisplayMask));
				}

				if (treeSettingsRequest.TreeSetting?.ExpandLevel != null)
				{
					sSet += "EXPAND_LEVEL, ";
					sValues += "@5, ";
					parameters.Add(ConnectionManager.CreateParameter("@5", DbType.Int32, 10, ParameterDirection.Input, "EXPAND_LEVEL", treeSettingsRequest.TreeSetting.ExpandLevel));
				}

				if (treeSettingsRequest.TreeSetting?.OpenLinkList != null)
				{
					sSet += "OPEN_LINK_LIST, ";
					sValues += "@6, ";
					parameters.Add(ConnectionManager.CreateParameter("@6", DbType.Int32, 10, ParameterDirection.Input, "OPEN_LINK_LIST", treeSettingsRequest.TreeSetting.OpenLinkList));
				}

				// The trailing ", " is removed from both lists; because the key columns are always
				// present, neither list is ever empty and the checks below always pass.
				if (sSet.EndsWith(", ")) sSet = sSet.Substring(0, sSet.Length - 2);
				if (sValues.EndsWith(", ")) sValues = sValues.Substring(0, sValues.Length - 2);

				if (!string.IsNullOrWhiteSpace(sValues))
				{
					if (!string.IsNullOrWhiteSpace(sSet))
					{
						sqlSelectString += "(" + sSet + ") VALUES (" + sValues + ")";
						await ConnectionManager.ExecuteCommandAsync(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString"), sqlSelectString, parameters).ConfigureAwait(false); ;
					}
				}
			}

			// --- VIEWSETTINGS (speichern wenn geändert oder neu gespeichert) ---
			if (treeSettingsRequest.TreeSetting?.ViewSettings != null)
			{
				// View flags are keyed by view name and user only, not by class, so one row serves
				// the view for all class ids.
				sqlSelectString = "SELECT S.* FROM \"GO_VIEW_SETTINGS\" S WHERE S.\"VIEWNAME\" = @1 AND S.\"USER_ID\" = @2";
				parameters = new()
				{
					ConnectionManager.CreateParameter("@1", DbType.String, sViewName.Length, ParameterDirection.Input, "VIEW", sViewName),
					ConnectionManager.CreateParameter("@2", DbType.Int32, 10, ParameterDirection.Input, "USER", userId)
				};

				var sqlResultLoadGefaße1 = await ConnectionManager.ReadDictionaryAsync(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString"), sqlSelectString, parameters).ConfigureAwait(false);
				if (sqlResultLoadGefaße1 != null && sqlResultLoadGefaße1.Exception == null)
				{
					// Only an existing GO_VIEW_SETTINGS row is updated; when none exists nothing
					// is inserted and the flags are not stored.
					if (sqlResultLoadGefaße1.Data != null && sqlResultLoadGefaße1.Data.Count > 0)
					{

						// Update einfügen
						string sSet = string.Empty;
						string sWhere = string.Empty;

						sqlSelectString = "UPDATE \"GO_VIEW_SETTINGS\" SET ";
						parameters = new()
						{
							ConnectionManager.CreateParameter("@1", DbType.String, sViewName.Length, ParameterDirection.Input, "VIEWNAME", sViewName),
							ConnectionManager.CreateParameter("@2", DbType.Int32, 10, ParameterDirection.Input, "USER_ID", userId)
						};

						// Each flag is written only when non-empty and is parsed with int.Parse,
						// so text such as "yes" throws FormatException out of the method after the
						// tree settings have already been written.
						if (!string.IsNullOrEmpty(treeSettingsRequest.TreeSetting?.ViewSettings?.ShowClassIcon))
						{
							sqlSelectString += "\"SHOW_CLASS_ICON\" = @3, ";
							parameters.Add(ConnectionManager.CreateParameter("@3", DbType.Int32, 10, ParameterDirection.Input, "SHOW_CLASS_ICON", int.Parse(treeSettingsRequest.TreeSetting?.ViewSettings?.ShowClassIcon ?? "1")));
						}

						if (!string.IsNullOrEmpty(treeSettingsRequest.TreeSetting?.ViewSettings?.EffectiveDateOnly))
						{
							sqlSelectString += "\"EFFECTIVE_DATE_ONLY\" = @4, ";
							parameters.Add(ConnectionManager.CreateParameter("@4", DbType.Int32, 10, ParameterDirection.Input, "EFFECTIVE_DATE_ONLY", int.Parse(treeSettingsRequest.TreeSetting?.ViewSettings?.EffectiveDateOnly ?? "0")));
						}

						if (!string.IsNullOrEmpty(treeSettingsRequest.TreeSetting?.ViewSettings?.NewestRevision))
						{
							sqlSelectString += "\"NEWEST_REVISION\" = @5, ";
							parameters.Add(ConnectionManager.CreateParameter("@5", DbType.Int32, 10, ParameterDirection.Input, "NEWEST_REVISION", int.Parse(treeSettingsRequest.TreeSetting?.ViewSettings?.NewestRevision ?? "0")));
						}

						if (!string.IsNullOrEmpty(treeSettingsRequest.TreeSetting?.ViewSettings?.HopObject))
						{
							sqlSelectString += "\"HOPOBJECT\" = @6, ";
							parameters.Add(ConnectionManager.CreateParameter("@6", DbType.Int32, 10, ParameterDirection.Input, "HOPOBJECT", int.Parse(treeSettingsRequest.TreeSetting?.ViewSettings?.HopObject ?? "0")));
						}

						if (!string.IsNullOrEmpty(treeSettingsRequest.TreeSetting?.ViewSettings?.Ablagereihenfolge))
						{
							sqlSelectString += "\"USE_ABLAGE_SORT\" = @7, ";
							parameters.Add(ConnectionManager.CreateParameter("@7", DbType.Int32, 10, ParameterDirection.Input, "USE_ABLAGE_SORT", int.Parse(treeSettingsRequest.TreeSetting?.ViewSettings?.Ablagereihenfolge ?? "0")));
						}

						// Removes the separator left after the last assignment.
						if (sqlSelectString.EndsWith(", ")) sqlSelectString = sqlSelectString.Substring(0, sqlSelectString.Length - 2);

						sqlSelectString += " WHERE \"VIEWNAME\" = @1 AND \"USER_ID\" = @2";
						await ConnectionManager.ExecuteCommandAsync(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString"), sqlSelectString, parameters).ConfigureAwait(false); ;
					}
				}
			}
		}

		// Nothing in the response reflects what was written or whether anything was.
		return treeSettingsResponse;
	}

	/// <summary>
	/// Loads tree settings, preferring the current user's row, then VIEWEINSTELLUNGEN, then IXVONIX.
	/// Without any row it falls back to the first class display mask ordered by USER_ID, or to
	/// "{}".
	/// </summary>
	public static LoadTreeSettingsResponse LoadTreeSetting(IConfiguration configuration, LoadTreeSettingsRequest treeSettingsRequest, ref string sError)
	{
		// Every successful path fills TreeSetting; the error paths return the response with
		// TreeSetting as the constructor leaves it and a message in sError.
		LoadTreeSettingsResponse treeSettingsResponse = new();
		string token = treeSettingsRequest.Token ?? string.Empty;
		string viewName = treeSettingsRequest.ViewName ?? string.Empty;
		if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(viewName))
		{
			sError = "No Params";
			return treeSettingsResponse;
		}

		string sUserName = string.Empty;
		ClientCom.CheckToken(configuration, token, ref sError, ref sUserName);
		if (!string.IsNullOrWhiteSpace(sError)) return treeSettingsResponse;

		// --- TREESETTINGS ---

		string sqlSelectString = string.Empty;
		// One query returns the tree rows of the current user, VIEWEINSTELLUNGEN and IXVONIX for
		// this view and class, joined to USERS so each row carries its LOGIN for the priority
		// choice below.
		sqlSelectString = "SELECT U.\"LOGIN\", S.* FROM  \"GO_TREEVIEW_SETTINGS\" S, \"USERS\" U WHERE S.\"USER\" = U.\"OBJECT_ID\" AND S.\"VIEW\" = @1 AND S.\"CLASS_ID\" = @2 AND S.\"USER\" IN (";
		sqlSelectString += "SELECT \"OBJECT_ID\" FROM \"USERS\" WHERE \"LOGIN\" = 'IXVONIX' OR \"LOGIN\" = 'VIEWEINSTELLUNGEN' OR \"LOGIN\" = @3)";

		var sqlResultLoadString = ConnectionManager.ReadDictionary(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString"), sqlSelectString, new()
		{
			 ConnectionManager.CreateParameter("@1", DbType.String, viewName.Length, ParameterDirection.Input, "VIEW", viewName),
			ConnectionManager.CreateParameter("@2", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", treeSettingsRequest.ClassId ?? 0),
			ConnectionManager.CreateParameter("@3", DbType.String, sUserName.Length, ParameterDirection.Input, "LOGIN", sUserName),
		});

		// A database error is reported through sError; a null message falls back to a fixed text.
		if (sqlResultLoadString.Exception != null)
		{
			sError = sqlResultLoadString.Exception.Message ?? "Unbekannter Datenbankfehler.";
			return treeSettingsResponse;
		}

		if (sqlResultLoadString.Data == null || sqlResultLoadString.Data.Count == 0)
		{
			// With no tree row at all, the class's display mask comes from GO_CLASS_DISPLAYMASK;
			// ORDER BY USER_ID makes the row with the lowest USER_ID win when several exist.
			sqlSelectString = "SELECT \"DISPLAY_MASK\" FROM \"GO_CLASS_DISPLAYMASK\" WHERE CLASS_ID = @1 ORDER BY \"USER_ID\"";
			sqlResultLoadString = ConnectionManager.ReadDictionary(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString"), sqlSelectString, new()
			{
				ConnectionManager.CreateParameter("@1", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", treeSettingsRequest.ClassId ?? 0)
			});

			if (sqlResultLoadString.Exception != null)
			{
				sError = sqlResultLoadString.Exception.Message ?? "Unbekannter Datenbankfehler.";
				return treeSettingsResponse;
			}

			// No mask row either: defaults with the mask "{}", returned before the view flags are
			// read.
			if (sqlResultLoadString.Data == null || sqlResultLoadString.Data.Count == 0)
			{
				treeSettingsResponse.TreeSetting = new();
				treeSettingsResponse.TreeSetting.ClassId = treeSettingsRequest.ClassId;
				treeSettingsResponse.TreeSetting.ExpandLevel = 0;

				treeSettingsResponse.TreeSetting.ViewName = treeSettingsRequest.ViewName;
				treeSettingsResponse.TreeSetting.SortOrder = 0;

				treeSettingsResponse.TreeSetting.DateTimeFormat = string.Empty;
				treeSettingsResponse.TreeSetting.TimeFormat = string.Empty;
				treeSettingsResponse.TreeSetting.DateFormat = string.Empty;

				treeSettingsResponse.TreeSetting.OpenLinkList = 0;

				// Erstellung einer Ablage
				treeSettingsResponse.TreeSetting.DisplayMask = "{}";
				return treeSettingsResponse;
			}

			// A database NULL becomes an empty mask rather than "{}"; unlike the other fallbacks
			// this branch goes on to read the view flags.
			if (sqlResultLoadString.Data[0].ContainsKey("DISPLAY_MASK"))
			{
				string displayMask;
				if (sqlResultLoadString.Data[0]["DISPLAY_MASK"] == DBNull.Value) displayMask = string.Empty;
				else displayMask = sqlResultLoadString.Data[0]["DISPLAY_MASK"].ToString() ?? string.Empty;

				treeSettingsResponse.TreeSetting = new();
				treeSettingsResponse.TreeSetting.ClassId = treeSettingsRequest.ClassId;
				treeSettingsResponse.TreeSetting.ExpandLevel = 0;

				treeSettingsResponse.TreeSetting.ViewName = treeSettingsRequest.ViewName;
				treeSettingsResponse.TreeSetting.SortOrder = 0;

				treeSettingsResponse.TreeSetting.DateTimeFormat = string.Empty;
				treeSettingsResponse.TreeSetting.TimeFormat = string.Empty;
				treeSettingsResponse.TreeSetting.DateFormat = string.Empty;

				treeSettingsResponse.TreeSetting.OpenLinkList = 0;

				treeSettingsResponse.TreeSetting.DisplayMask = displayMask;
			}
			else
			{
				// Row without a DISPLAY_MASK key: the same defaults as the no-row case, returned
				// early.
				treeSettingsResponse.TreeSetting = new();
				treeSettingsResponse.TreeSetting.ClassId = treeSettingsRequest.ClassId;
				treeSettingsResponse.TreeSetting.ExpandLevel = 0;

				treeSettingsResponse.TreeSetting.ViewName = treeSettingsRequest.ViewName;
				treeSettingsResponse.TreeSetting.SortOrder = 0;

				treeSettingsResponse.TreeSetting.DateTimeFormat = string.Empty;
				treeSettingsResponse.TreeSetting.TimeFormat = string.Empty;
				treeSettingsResponse.TreeSetting.DateFormat = string.Empty;

				treeSettingsResponse.TreeSetting.OpenLinkList = 0;

				treeSettingsResponse.TreeSetting.DisplayMask = "{}";
				return treeSettingsResponse;
			}
		}
		else
		{
			// Defaults first; each column present and not NULL in the chosen row then overwrites
			// its default.
			treeSettingsResponse.TreeSetting = new();
			treeSettingsResponse.TreeSetting.ClassId = treeSettingsRequest.ClassId;
			treeSettingsResponse.TreeSetting.ExpandLevel = 0;

			treeSettingsResponse.TreeSetting.ViewName = treeSettingsRequest.ViewName;
			treeSettingsResponse.TreeSetting.SortOrder = 0;

			treeSettingsResponse.TreeSetting.DateTimeFormat = string.Empty;
			treeSettingsResponse.TreeSetting.TimeFormat = string.Empty;
			treeSettingsResponse.TreeSetting.DateFormat = string.Empty;

			treeSettingsResponse.TreeSetting.DisplayMask = "{}";

			treeSettingsResponse.TreeSetting.OpenLinkList = 0;

			// Rows are grouped by LOGIN; if one login has several rows, the last one returned
			// wins, and the query sets no order.
			Dictionary<string, Dictionary<string, object>> settingsByOwner = new Dictionary<string, Dictionary<string, object>>();
			Dictionary<string, object>? treeSettingsResult = null;

			foreach (Dictionary<string, object> settings in sqlResultLoadString.Data)
			{
				if (settings.ContainsKey("LOGIN") && settings["LOGIN"] != DBNull.Value && settings["LOGIN"] != null)
				{
					string settingsLogin = settings["LOGIN"].ToString() ?? string.Empty;
					if (settingsByOwner.ContainsKey(settingsLogin)) settingsByOwner[settingsLogin] = settings;
					else settingsByOwner.TryAdd(settingsLogin, settings);
				}
			}

			// Priority is the current user's row, then VIEWEINSTELLUNGEN, then IXVONIX. Dictionary
			// keys compare case-sensitively, so the LOGIN must match the token's user name exactly
			// to count as the user's own row.
			if (settingsByOwner.ContainsKey(sUserName)) treeSettingsResult = settingsByOwner[sUserName];
			else if (settingsByOwner.ContainsKey("VIEWEINSTELLUNGEN")) treeSettingsResult = settingsByOwner["VIEWEINSTELLUNGEN"];
			else if (settingsByOwner.ContainsKey("IXVONIX")) treeSettingsResult = settingsByOwner["IXVONIX"];
			if (treeSettingsResult != null)
			{
				// Numeric columns are parsed from their text form with int.Parse; a value that is
				// not an integer throws out of the method.
				if (treeSettingsResult.ContainsKey("USER") && treeSettingsResult["USER"] != null && treeSettingsResult["USER"] != DBNull.Value)
					treeSettingsResponse.TreeSetting.User = int.Parse(treeSettingsResult["USER"].ToString() ?? "0");

				if (treeSettingsResult.ContainsKey("VIEW") && treeSettingsResult["VIEW"] != null && treeSettingsResult["VIEW"] != DBNull.Value)
					treeSettingsResponse.TreeSetting.ViewName = treeSettingsResult["VIEW"].ToString() ?? treeSettingsRequest.ViewName;

				if (treeSettingsResult.ContainsKey("CLASS_ID") && treeSettingsResult["CLASS_ID"] != null && treeSettingsResult["CLASS_ID"] != DBNull.Value)
					treeSettingsResponse.TreeSetting.ClassId = int.Parse(treeSettingsResult["CLASS_ID"].ToString() ?? treeSettingsRequest.ClassId?.ToString() ?? "0");

				if (treeSettingsResult.ContainsKey("DISPLAY_MASK") && treeSettingsResult["DISPLAY_MASK"] != null && treeSettingsResult["DISPLAY_MASK"] != DBNull.Value)
					treeSettingsResponse.TreeSetting.DisplayMask = treeSettingsResult["DISPLAY_MASK"].ToString() ?? "{}";

				if (treeSettingsResult.ContainsKey("EXPAND_LEVEL") && treeSettingsResult["EXPAND_LEVEL"] != null && treeSettingsResult["EXPAND_LEVEL"] != DBNull.Value)
					treeSettingsResponse.TreeSetting.ExpandLevel = int.Parse(treeSettingsResult["EXPAND_LEVEL"].ToString() ?? "0");

				if (treeSettingsResult.ContainsKey("SORT_MASK") && treeSettingsResult["SORT_MASK"] != null && treeSettingsResult["SORT_MASK"] != DBNull.Value)
					treeSettingsResponse.TreeSetting.SortMask = treeSettingsResult["SORT_MASK"].ToString();

				if (treeSettingsResult.ContainsKey("SORT_ORDER") && treeSettingsResult["SORT_ORDER"] != null && treeSettingsResult["SORT_ORDER"] != DBNull.Value)
					treeSettingsResponse.TreeSetting.SortOrder = int.Parse(treeSettingsResult["SORT_ORDER"].ToString() ?? "0");

				if (treeSettingsResult.ContainsKey("SORT_BY_CLASS") && treeSettingsResult["SORT_BY_CLASS"] != null && treeSettingsResult["SORT_BY_CLASS"] != DBNull.Value)
					treeSettingsResponse.TreeSetting.SortByClass = int.Parse(treeSettingsResult["SORT_BY_CLASS"].ToString() ?? "0");

				if (treeSettingsResult.ContainsKey("DATETIME_FORMAT") && treeSettingsResult["DATETIME_FORMAT"] != null && treeSettingsResult["DATETIME_FORMAT"] != DBNull.Value)
					treeSettingsResponse.TreeSetting.DateTimeFormat = treeSettingsResult["DATETIME_FORMAT"].ToString() ?? string.Empty;

				if (treeSettingsResult.ContainsKey("TIME_FORMAT") && treeSettingsResult["TIME_FORMAT"] != null && treeSettingsResult["TIME_FORMAT"] != DBNull.Value)
					treeSettingsResponse.TreeSetting.TimeFormat = treeSettingsResult["TIME_FORMAT"].ToString() ?? string.Empty;

				if (treeSettingsResult.ContainsKey("DATE_FORMAT") && treeSettingsResult["DATE_FORMAT"] != null && treeSettingsResult["DATE_FORMAT"] != DBNull.Value)
					treeSettingsResponse.TreeSetting.DateFormat = treeSettingsResult["DATE_FORMAT"].ToString() ?? string.Empty;

				if (treeSettingsResult.ContainsKey("OPEN_LINK_LIST") && treeSettingsResult["OPEN_LINK_LIST"] != null && treeSettingsResult["OPEN_LINK_LIST"] != DBNull.Value)
					treeSettingsResponse.TreeSetting.OpenLinkList = int.Parse(treeSettingsResult["OPEN_LINK_LIST"].ToString() ?? "0");

				if (treeSettingsResult.ContainsKey("SPLITTER_POSITION") && treeSettingsResult["SPLITTER_POSITION"] != null && treeSettingsResult["SPLITTER_POSITION"] != DBNull.Value)
					treeSettingsResponse.TreeSetting.SplitterPosition = int.Parse(treeSettingsResult["SPLITTER_POSITION"].ToString() ?? "0");

				if (treeSettingsResult.ContainsKey("LINK_SPLITTER_POSITION") && treeSettingsResult["LINK_SPLITTER_POSITION"] != null && treeSettingsResult["LINK_SPLITTER_POSITION"] != DBNull.Value)
					treeSettingsResponse.TreeSetting.LinkSplitterPosition = int.Parse(treeSettingsResult["LINK_SPLITTER_POSITION"].ToString() ?? "0");

				if (treeSettingsResult.ContainsKey("DEFAULT_COPY_ACTION") && treeSettingsResult["DEFAULT_COPY_ACTION"] != null && treeSettingsResult["DEFAULT_COPY_ACTION"] != DBNull.Value)
					treeSettingsResponse.TreeSetting.DefaultCopyAction = int.Parse(treeSettingsResult["DEFAULT_COPY_ACTION"].ToString() ?? "0");
			}
		}

		// --- VIEWSETTINGS ---
		sqlSelectString = "SELECT U.\"LOGIN\", S.* FROM  \"GO_VIEW_SETTINGS\" S, \"USERS\" U WHERE S.\"USER_ID\" = U.\"OBJECT_ID\" AND S.\"VIEWNAME\" = @1 AND S.\"USER_ID\" IN (";
		// View flags use the same owner priority but are keyed by view name and owner only, not by
		// class.
		sqlSelectString += "SELECT \"OBJECT_ID\" FROM \"USERS\" WHERE \"LOGIN\" = 'IXVONIX' OR \"LOGIN\" = 'VIEWEINSTELLUNGEN' OR \"LOGIN\" = @3)";
		sqlResultLoadString = ConnectionManager.ReadDictionary(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString"), sqlSelectString, new()
		{
			ConnectionManager.CreateParameter("@1", DbType.String, viewName.Length, ParameterDirection.Input, "VIEWNAME", viewName),
			ConnectionManager.CreateParameter("@3", DbType.String, sUserName.Length, ParameterDirection.Input, "LOGIN", sUserName)
		});

		// A failed query is treated like no rows: the tree settings are returned without view
		// flags and sError stays empty.
		if (sqlResultLoadString?.Data?.Count > 0)
		{
			Dictionary<string, Dictionary<string, object>> settingsByOwner = new Dictionary<string, Dictionary<string, object>>();
			Dictionary<string, object>? viewSettingsResult = null;
			foreach (Dictionary<string, object> settings in sqlResultLoadString.Data)
			{
				if (settings.ContainsKey("LOGIN") && settings["LOGIN"] != DBNull.Value && settings["LOGIN"] != null)
				{
					string settingsLogin = settings["LOGIN"].ToString() ?? string.Empty;
					if (settingsByOwner.ContainsKey(settingsLogin)) settingsByOwner[settingsLogin] = settings;
					else settingsByOwner.TryAdd(settingsLogin, settings);
				}
			}

			if (settingsByOwner.ContainsKey(sUserName)) viewSettingsResult = settingsByOwner[sUserName];
			else if (settingsByOwner.ContainsKey("VIEWEINSTELLUNGEN")) viewSettingsResult = settingsByOwner["VIEWEINSTELLUNGEN"];
			else if (settingsByOwner.ContainsKey("IXVONIX")) viewSettingsResult = settingsByOwner["IXVONIX"];

			if (viewSettingsResult != null)
			{
				// Created only if the TreeSetting does not already carry one.
				treeSettingsResponse.TreeSetting.ViewSettings ??= new();

				// Each flag becomes "1" only when the column's text form is exactly "1"; any other
				// value or a missing column gives "0".
				if (viewSettingsResult.ContainsKey("USE_ABLAGE_SORT") && viewSettingsResult["USE_ABLAGE_SORT"].ToString() == "1")
					treeSettingsResponse.TreeSetting.ViewSettings.Ablagereihenfolge = "1";
				else
					treeSettingsResponse.TreeSetting.ViewSettings.Ablagereihenfolge = "0";

				if (viewSettingsResult.ContainsKey("SHOW_CLASS_ICON") && viewSettingsResult["SHOW_CLASS_ICON"].ToString() == "1")
					treeSettingsResponse.TreeSetting.ViewSettings.ShowClassIcon = "1";
				else
					treeSettingsResponse.TreeSetting.ViewSettings.ShowClassIcon = "0";

				if (viewSettingsResult.ContainsKey("EFFECTIVE_DATE_ONLY") && viewSettingsResult["EFFECTIVE_DATE_ONLY"].ToString() == "1")
					treeSettingsResponse.TreeSetting.ViewSettings.EffectiveDateOnly = "1";
				else
					treeSettingsResponse.TreeSetting.ViewSettings.EffectiveDateOnly = "0";

				if (viewSettingsResult.ContainsKey("NEWEST_REVISION") && viewSettingsResult["NEWEST_REVISION"].ToString() == "1")
					treeSettingsResponse.TreeSetting.ViewSettings.NewestRevision = "1";
				else
					treeSettingsResponse.TreeSetting.ViewSettings.NewestRevision = "0";

				if (viewSettingsResult.ContainsKey("HOPOBJECT") && viewSettingsResult["HOPOBJECT"].ToString() == "1")
					treeSettingsResponse.TreeSetting.ViewSettings.HopObject = "1";
				else
					treeSettingsResponse.TreeSetting.ViewSettings.HopObject = "0";
			}
		}

		return treeSettingsResponse;
	}

	/// <summary>
	/// Reads the docking state stored as base64 JSON on the view's WebGridViewSettings and places
	/// it in the request's DockState. The return value is always empty; results travel through the
	/// request object and sError. A missing view or attribute leaves DockState unchanged.
	/// </summary>
	public static string LoadDockingState(IConfiguration configuration, SaveDockingStateRequest gridState, ref string sError, bool isMobile = false)
	{
		string? rawState = LoadViewSettingsAttribute(configuration, gridState.Token, gridState.ViewName, DockingStateAttribute, isMobile, ref sError);
		if (rawState != null)
		{
			try
			{
				// Base64 decode, then UTF-8 text, then JSON; bad base64 or JSON is reported
				// through sError with the exception message.
				string decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(rawState));
				gridState.DockState = JsonSerializer.Deserialize<ViewDockState>(decoded);
			}
			catch (Exception error)
			{
				sError = error.Message;
			}
		}

		return string.Empty;
	}

	/// <summary>
	/// Public entry point without a resolver, so no class-specific re-resolution happens.
	/// </summary>
	public static string SaveDockingState(IConfiguration configuration, SaveDockingStateRequest gridState, ref string sError, bool isMobile = false)
	{
		return SaveDockingState(configuration, gridState, ref sError, isMobile, null);
	}

	/// <summary>
	/// Serialises DockState to compact JSON with the shared type converter, base64-encodes it and
	/// stores it through SaveViewSettingsAttribute; LoadDockingState reverses these steps.
	/// </summary>
	internal static string SaveDockingState(IConfiguration configuration, SaveDockingStateRequest gridState, ref string sError, bool isMobile, Func<string, bool, int>? registeredViewClassResolver)
	{
		string serializedDockState;
		try
		{
			// A serialisation failure ends the method before any database access.
			string json = JsonSerializer.Serialize(gridState.DockState, new JsonSerializerOptions() { WriteIndented = false, Converters = { new Common.Objects.Seltavan.TypeConverter() } });
			serializedDockState = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
		}
		catch (Exception error)
		{
			sError = error.Message;
			return string.Empty;
		}

		SaveViewSettingsAttribute(configuration, gridState.Token, gridState.ViewName, DockingStateAttribute, serializedDockState, isMobile, ref sError, registeredViewClassResolver);
		return string.Empty;
	}

	/// <summary>
	/// Copies the stored planning state string into the request unchanged; it stays base64 and is
	/// not decoded here. A null result, such as a missing attribute, leaves the request's value as
	/// it was.
	/// </summary>
	public static string LoadPlanningState(IConfiguration configuration, SavePlanningStateRequest request, ref string sError, bool isMobile = false)
	{
		string? planningState = LoadViewSettingsAttribute(configuration, request.Token, request.ViewName, PlanningStateAttribute, isMobile, ref sError);
		if (planningState != null)
			request.PlanningStateBase64 = planningState;

		return string.Empty;
	}

	public static string SavePlanningState(IConfiguration configuration, SavePlanningStateRequest request, ref string sError, bool isMobile = false)
	{
		return SavePlanningState(configuration, request, ref sError, isMobile, null);
	}

	/// <summary>
	/// Stores the client's base64 planning state as given; a null value is stored as an empty
	/// attribute.
	/// </summary>
	internal static string SavePlanningState(IConfiguration configuration, SavePlanningStateRequest request, ref string sError, bool isMobile, Func<string, bool, int>? registeredViewClassResolver)
	{
		SaveViewSettingsAttribute(configuration, request.Token, request.ViewName, PlanningStateAttribute, request.PlanningStateBase64 ?? string.Empty, isMobile, ref sError, registeredViewClassResolver);
		return string.Empty;
	}

	/// <summary>
	/// Same pattern as LoadPlanningState, for the profile card flyout attribute.
	/// </summary>
	public static string LoadProfileCardFlyoutState(IConfiguration configuration, SaveProfileCardFlyoutStateRequest request, ref string sError, bool isMobile = false)
	{
		string? flyoutState = LoadViewSettingsAttribute(configuration, request.Token, request.ViewName, ProfileCardFlyoutStateAttribute, isMobile, ref sError);
		if (flyoutState != null)
			request.FlyoutStateBase64 = flyoutState;

		return string.Empty;
	}

	public static string SaveProfileCardFlyoutState(IConfiguration configuration, SaveProfileCardFlyoutStateRequest request, ref string sError, bool isMobile = false)
	{
		return SaveProfileCardFlyoutState(configuration, request, ref sError, isMobile, null);
	}

	/// <summary>
	/// Same pattern as SavePlanningState, for the flyout attribute; a null value is stored as an
	/// empty string.
	/// </summary>
	internal static string SaveProfileCardFlyoutState(IConfiguration configuration, SaveProfileCardFlyoutStateRequest request, ref string sError, bool isMobile, Func<string, bool, int>? registeredViewClassResolver)
	{
		SaveViewSettingsAttribute(configuration, request.Token, request.ViewName, ProfileCardFlyoutStateAttribute, request.FlyoutStateBase64 ?? string.Empty, isMobile, ref sError, registeredViewClassResolver);
		return string.Empty;
	}

	/// <summary>
	/// Returns the named attribute of the view's WebGridViewSettings element, or null when the
	/// view, the element or the attribute is missing. For mobile requests viewName may come back
	/// with " - Mobile" appended, telling the caller which element matched.
	/// </summary>
	public static string? ReadWebGridSettingsAttribute(string xmlSettings, ref string viewName, bool isMobile, string attributeName)
	{
		XmlDocument doc = SafeXmlReader.LoadXmlDocument(xmlSettings);
		XmlNode? viewNode = FindViewNode(doc, ref viewName, isMobile);
		if (viewNode == null) return null;

		XmlNode? webGridViewSettings = viewNode.SelectSingleNode("WebGridViewSettings");
		if (webGridViewSettings == null) return null;

		return webGridViewSettings.Attributes?[attributeName]?.Value;
	}

	/// <summary>
	/// Sets one attribute on the view's WebGridViewSettings plus LastSaveDate, creating the element
	/// and attributes as needed, and returns the whole document as text; null means the view was
	/// not found and nothing changed.
	/// </summary>
	public static string? WriteWebGridSettingsAttribute(string xmlSettings, ref string viewName, bool isMobile, string attributeName, string attributeValue)
	{
		XmlDocument doc = SafeXmlReader.LoadXmlDocument(xmlSettings);

		XmlNode? viewNode = FindViewNode(doc, ref viewName, isMobile);
		if (viewNode == null) return null;

		// Version is set to "2" on every write; the view element must already carry a Version
		// attribute, since the indexer result is dereferenced without a check.
		viewNode.Attributes!["Version"].Value = "2";

		XmlNode? webGridViewSettings = viewNode.SelectSingleNode("WebGridViewSettings");
		if (webGridViewSettings == null)
		{
			webGridViewSettings = doc.CreateElement("WebGridViewSettings");
			viewNode.AppendChild(webGridViewSettings);
		}

		XmlAttribute? attribute = webGridViewSettings.Attributes?[attributeName];
		if (attribute == null)
		{
			attribute = doc.CreateAttribute(attributeName);
			webGridViewSettings.Attributes?.Append(attribute);
		}

		attribute.Value = attributeValue;

		XmlAttribute? lastSaveDate = webGridViewSettings.Attributes?["LastSaveDate"];
		if (lastSaveDate == null)
		{
			lastSaveDate = doc.CreateAttribute("LastSaveDate");
			webGridViewSettings.Attributes?.Append(lastSaveDate);
		}

		// LastSaveDate is local time written day first in the pattern dd.MM.yyyy HH:mm:ss with a
		// 24-hour clock.
		lastSaveDate.Value = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
		return Common.DisplaySettings.HelpFunctions.ConvertXmlDocToString(doc, true);
	}

	/// <summary>
	/// Shared read path for the state attributes: validates input, checks the token, resolves the
	/// view's settings and reads the attribute from the resolved source document. Returns null on
	/// every failure, with a message in sError where one was set.
	/// </summary>
	private static string? LoadViewSettingsAttribute(IConfiguration configuration, string? tokenValue, string? viewNameValue, string attributeName, bool isMobile, ref string sError)
	{
		string token = tokenValue ?? string.Empty;
		string viewName = viewNameValue ?? string.Empty;
		if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(viewName))
		{
			sError = "No Params";
			return null;
		}

		string sUserName = string.Empty;
		ClientCom.CheckToken(configuration, token, ref sError, ref sUserName);
		if (!string.IsNullOrWhiteSpace(sError)) return null;

		string sXMLSettings = string.Empty;
		string settingsOwner = string.Empty;
		// xmlSettings receives the whole source document rather than only the selected view, so
		// the attribute is looked up by element name inside it.
		ExtractViewSettings(configuration, token, viewName, false, -1, ref sError, ref sXMLSettings, ref settingsOwner, isMobile);

		try
		{
			// Looks up the original request name, falling back to its " - Mobile" variant for
			// mobile requests; an exception such as unparsable XML becomes the sError message.
			return ReadWebGridSettingsAttribute(sXMLSettings, ref viewName, isMobile, attributeName);
		}
		catch (Exception error)
		{
			sError = error.Message;
			return null;
		}
	}

	/// <summary>
	/// Shared save path for the state attributes. It follows the same resolve, optional re-resolve
	/// and write-context steps as SaveGridState, but refuses to save when nothing usable was
	/// resolved, never creates a missing view element, and reports exceptions through sError
	/// instead of discarding them.
	/// </summary>
	private static void SaveViewSettingsAttribute(IConfiguration configuration, string? tokenValue, string? viewNameValue, string attributeName, string attributeValue, bool isMobile, ref string sError, Func<string, bool, int>? registeredViewClassResolver)
	{
		string token = tokenValue ?? string.Empty;
		string requestViewName = viewNameValue ?? string.Empty;
		if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(requestViewName))
		{
			sError = "No Params";
			return;
		}

		string sUserName = string.Empty;
		ClientCom.CheckToken(configuration, token, ref sError, ref sUserName);
		if (!string.IsNullOrWhiteSpace(sError)) return;

		string sXMLSettings = string.Empty;
		string settingsOwner = string.Empty;
		ViewSettingsResolutionResult? sourceResult = null;
		ExtractViewSettings(configuration, token, requestViewName, false, -1, ref sError, ref sXMLSettings, ref settingsOwner, out sourceResult, isMobile);
		if (!string.IsNullOrWhiteSpace(sError) || sourceResult == null) return;

		int saveClassId;
		// Link handling is off here, so the resolver may be consulted whenever the first pass
		// found nothing or only the IXVONIX view.
		try { saveClassId = ResolveSaveClassId(sourceResult, false, requestViewName, isMobile, registeredViewClassResolver); }
		catch (Exception connectionError) { Log4NetLogger.Debug(typeof(ViewSettings), "Resolve save view class failed", connectionError, 0); sError = "Resolve save view class failed."; return; }
		if (saveClassId > 0)
		{
			ExtractViewSettings(configuration, token, requestViewName, false, saveClassId, ref sError, ref sXMLSettings, ref settingsOwner, out sourceResult, isMobile);
			if (!string.IsNullOrWhiteSpace(sError) || sourceResult == null) return;
		}

		// State is only saved onto settings that exist: when resolution found nothing or only
		// generated class metadata, the call returns without writing and without an error.
		if (!CanSaveStateFrom(sourceResult)) return;

		ViewSettingsResolutionRequest context = CreateResolutionRequest(requestViewName, saveClassId, linkSettings: false, mobile: isMobile, requireGridColumns: false, sUserName, "VIEWEINSTELLUNGEN", "IXVONIX");
		// allowMissingView is false, so a target document without the view element gives null and
		// the save is skipped.
		ViewSettingsWriteContext? writeContext = PrepareWriteContext(sourceResult, context, allowMissingView: false);
		if (writeContext == null) return;
		sXMLSettings = writeContext.Xml;
		settingsOwner = writeContext.SourceOwner;
		// The element name, not the row key, is what WriteWebGridSettingsAttribute searches for.
		string viewName = writeContext.TargetViewName;

		IDbConnection? con = null;

		try
		{
			// isMobile is false because viewName is already the exact element name; the mobile
			// fallback of FindViewNode must not append " - Mobile" a second time.
			string? viewSettings = WriteWebGridSettingsAttribute(sXMLSettings, ref viewName, false, attributeName, attributeValue);
			if (viewSettings == null) return;
			sXMLSettings = viewSettings;

			string sql = "UPDATE \"TN_USER_SETTINGS\" SET \"GO_DATA\" = " + ConnectionManager.ParameterName(1) + ", \"USER_ID_MOD\" = (SELECT \"OBJECT_ID\" FROM \"USERS\" WHERE \"LOGIN\" = " + ConnectionManager.ParameterName(4) + "), \"MODIFICATION_DATE\" = " + ConnectionManager.ParameterName(5) + "  WHERE \"CLASS_ID\" = (SELECT \"CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = " + ConnectionManager.ParameterName(2) + ") AND \"GO_BEZEICHNUNG\" = " + ConnectionManager.ParameterName(3) + " ";
			sql += "AND \"GO_USERID\" = (SELECT \"OBJECT_ID\" FROM \"USERS\" WHERE \"LOGIN\" = " + ConnectionManager.ParameterName(4) + ") ";

			List<IDataParameter> parameters = new()
			{
				ConnectionManager.CreateParameter(ConnectionManager.ParameterName(1), DbType.Binary, 0, ParameterDirection.Input, "GO_DATA", Encoding.UTF8.GetBytes(sXMLSettings)),
				ConnectionManager.CreateParameter(ConnectionManager.ParameterName(2), DbType.String, writeContext.TargetClassName.Length, ParameterDirection.Input, "CLASS_NAME", writeContext.TargetClassName),
				ConnectionManager.CreateParameter(ConnectionManager.ParameterName(3), DbType.String, writeContext.TargetKey.Length, ParameterDirection.Input, "GO_BEZEICHNUNG", writeContext.TargetKey),
				ConnectionManager.CreateParameter(ConnectionManager.ParameterName(4), DbType.String, sUserName.Length, ParameterDirection.Input, "LOGIN", sUserName),
				ConnectionManager.CreateParameter(ConnectionManager.ParameterName(5), DbType.DateTime, 8, ParameterDirection.Input, "MODIFICATION_DATE", DateTime.Now)
			};

			Provider provider = Provider.SQLSERVER;
			try
			{
				con = ConnectionManager.CreateConnection(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString") ?? string.Empty);
				provider = ConnectionManager.GetProvider();
			}
			catch (Exception connectionError)
			{
				if (con != null)
				{
					con.Close();
					con.Dispose();
					con = null;
				}

				sError = "No Database: " + connectionError.Message;
				return;
			}

			// Ensures the current user's row exists before the UPDATE, as in SaveGridColumns.
			CopyUserSettings(configuration, con, token, writeContext.TargetKey, settingsOwner, writeContext.SourceIsTargetRow, ref sError);
			if (!string.IsNullOrWhiteSpace(sError)) return;

			ConnectionManager.ExecuteCommand(con, provider, sql, true, false, parameters);
		}
		catch (Exception error)
		{
			// Unlike the grid saves, failures here, including those of the UPDATE, are reported
			// through sError.
			sError = error.Message;
		}
		finally
		{
			if (con != null) con.Close();
			if (con != null) con.Dispose();
		}
	}

	/// <summary>
	/// Returns the first view element whose Viewname equals viewName, built into the XPath through
	/// XPathLiteral. For mobile requests with no exact match it tries viewName + " - Mobile" and,
	/// when that matches, updates the caller's viewName.
	/// </summary>
	private static XmlNode? FindViewNode(XmlDocument doc, ref string viewName, bool isMobile)
	{
		XmlNodeList? viewNodes = doc.DocumentElement?.SelectNodes($"/Views/View[@Viewname={Common.Objects.HelpFunctions.XPathLiteral(viewName)}]");
		if (isMobile)
		{
			if (viewNodes == null || viewNodes.Count == 0)
			{
				viewNodes = doc.DocumentElement?.SelectNodes($"/Views/View[@Viewname={Common.Objects.HelpFunctions.XPathLiteral(viewName + " - Mobile")}]");
				if (viewNodes != null && viewNodes.Count > 0 && viewNodes[0] != null) viewName += " - Mobile";
			}
		}

		return viewNodes != null && viewNodes.Count > 0 ? viewNodes[0] : null;
	}

	/// <summary>
	/// Appends a new, empty view element named viewName under the /Views root and returns the view
	/// elements now carrying that name. The element's markup comes from the display-settings
	/// library's own serialisation. Returns null when the document has no /Views root.
	/// </summary>
	public static IReadOnlyList<XmlNode>? CreateMissingViewNode(XmlDocument doc, string viewName)
	{
		XmlNode? viewsNode = doc.DocumentElement?.SelectSingleNode("/Views");
		if (viewsNode == null) return null;

		Common.DisplaySettings.ViewSettings empty = new(viewName, string.Empty);
		XmlDocument viewDoc = SafeXmlReader.LoadXmlDocument(empty.SaveViewSettingsToXml());
		XmlNode viewNode = doc.ImportNode(viewDoc.DocumentElement!, true);
		viewsNode.AppendChild(viewNode);
		return SelectViewNodes(doc, "/Views/View", viewName);
	}

	/// <summary>
	/// Returns every element at viewElementPath whose Viewname attribute equals viewName exactly,
	/// ordinal and case-sensitive; comparing in code avoids building an XPath literal from the
	/// name. A null name throws, and no match gives an empty list, never null.
	/// </summary>
	internal static IReadOnlyList<XmlNode> SelectViewNodes(XmlDocument document, string viewElementPath, string viewName)
	{
		ArgumentNullException.ThrowIfNull(viewName);
		List<XmlNode> matches = new();
		XmlNodeList? nodes = document.SelectNodes(viewElementPath);
		if (nodes == null) return matches;

		string expectedName = viewName;
		foreach (XmlNode node in nodes)
		{
			string? actualName = node.Attributes?["Viewname"]?.Value;
			if (string.Equals(actualName, expectedName, StringComparison.Ordinal)) matches.Add(node);
		}
		return matches;
	}

	public static string SaveGridState(IConfiguration configuration, string token, string viewName, bool linkSettings, GridState gridState, ref string sError, bool isMobile)
	{
		return SaveGridState(configuration, token, viewName, linkSettings, gridState, ref sError, isMobile, null);
	}

	/// <summary>
	/// Stores a grid's state object as base64 JSON in the GridState attribute of the view's
	/// WebGridViewSettings, plus LastSaveDate. The steps match SaveGridColumns without the
	/// grid-column requirement; exceptions inside the try are discarded and the return value is
	/// always empty.
	/// </summary>
	internal static string SaveGridState(IConfiguration configuration, string token, string viewName, bool linkSettings, GridState gridState, ref string sError, bool isMobile, Func<string, bool, int>? registeredViewClassResolver)
	{
		if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(viewName))
		{
			sError = "No Params";
			return string.Empty;
		}

		string sUserName = string.Empty;
		ClientCom.CheckToken(configuration, token, ref sError, ref sUserName);
		if (!string.IsNullOrWhiteSpace(sError)) return string.Empty;

		string sXMLSettings = string.Empty;
		string settingsOwner = string.Empty;
		ViewSettingsResolutionResult? sourceResult = null;
		// Unlike SaveGridColumns, the caller decides whether this is a link view, and grid columns
		// are not required.
		ExtractViewSettings(configuration, token, viewName, linkSettings, -1, ref sError, ref sXMLSettings, ref settingsOwner, out sourceResult, isMobile);
		if (!string.IsNullOrWhiteSpace(sError) || sourceResult == null) return string.Empty;

		int saveClassId;
		try { saveClassId = ResolveSaveClassId(sourceResult, linkSettings, viewName, isMobile, registeredViewClassResolver); }
		catch (Exception connectionError) { Log4NetLogger.Debug(typeof(ViewSettings), "Resolve save view class failed", connectionError, 0); sError = "Resolve save view class failed."; return string.Empty; }
		if (saveClassId > 0)
		{
			ExtractViewSettings(configuration, token, viewName, linkSettings, saveClassId, ref sError, ref sXMLSettings, ref settingsOwner, out sourceResult, isMobile);
			if (!string.IsNullOrWhiteSpace(sError) || sourceResult == null) return string.Empty;
		}

		ViewSettingsResolutionRequest context = CreateResolutionRequest(viewName, saveClassId, linkSettings, isMobile, requireGridColumns: false, sUserName, "VIEWEINSTELLUNGEN", "IXVONIX");
		ViewSettingsWriteContext? writeContext = PrepareWriteContext(sourceResult, context, allowMissingView: true);
		if (writeContext == null) return string.Empty;
		sXMLSettings = writeContext.Xml;
		settingsOwner = writeContext.SourceOwner;
		// From here viewName is the element name in the target document, not the name the caller
		// passed.
		viewName = writeContext.TargetViewName;

		IDbConnection? con = null;

		try
		{
			XmlDocument doc = SafeXmlReader.LoadXmlDocument(sXMLSettings);

			// Prüfen, ob GridViewSettings bereits vorhanden sind
			// View-Node finden

			var viewNodes = SelectViewNodes(doc, "/Views/View", writeContext.TargetViewName);
			if (viewNodes == null || viewNodes.Count == 0) viewNodes = CreateMissingViewNode(doc, viewName);
			if (viewNodes == null || viewNodes.Count == 0 || viewNodes[0] == null) return string.Empty;
			viewNodes[0].Attributes!["Version"].Value = "2";
			// Several elements may share the target name; the first of them that already has a
			// WebGridViewSettings child is edited, and only if none has one is the child created
			// under the first element.
			XmlNode? viewNode = SelectViewNodes(doc, "/Views/View", writeContext.TargetViewName).Select(view => view.SelectSingleNode("WebGridViewSettings")).FirstOrDefault(child => child != null);
			if (viewNode == null)
			{
				viewNode = doc.CreateElement("WebGridViewSettings");
				viewNodes[0].AppendChild(viewNode);
			}

			XmlAttribute? attribute = null;
			if (viewNode.Attributes != null && viewNode.Attributes["GridState"] != null) attribute = viewNode.Attributes["GridState"];
			else { attribute = doc.CreateAttribute("GridState"); viewNode.Attributes?.Append(attribute); };
			// Grid state is compact JSON with the shared type converter, UTF-8 and base64 encoded,
			// like ColumnSettings.
			if (attribute != null) attribute.Value = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(gridState, new JsonSerializerOptions() { WriteIndented = false, Converters = { new Common.Objects.Seltavan.TypeConverter() } })));

			attribute = null;
			if (viewNode.Attributes != null && viewNode.Attributes["LastSaveDate"] != null) attribute = viewNode.Attributes["LastSaveDate"];
			else { attribute = doc.CreateAttribute("LastSaveDate"); viewNode.Attributes?.Append(attribute); };
			// Same day-first local timestamp format as WriteWebGridSettingsAttribute.
			if (attribute != null) { attribute.Value = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"); };

			sXMLSettings = Common.DisplaySettings.HelpFunctions.ConvertXmlDocToString(doc, true);

			string sql = "UPDATE \"TN_USER_SETTINGS\" SET \"GO_DATA\" = " + ConnectionManager.ParameterName(1) + ", \"USER_ID_MOD\" = (SELECT \"OBJECT_ID\" FROM \"USERS\" WHERE \"LOGIN\" = " + ConnectionManager.ParameterName(4) + "), \"MODIFICATION_DATE\" = " + ConnectionManager.ParameterName(5) + "  WHERE \"CLASS_ID\" = (SELECT \"CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = " + ConnectionManager.ParameterName(2) + ") AND \"GO_BEZEICHNUNG\" = " + ConnectionManager.ParameterName(3) + " ";
			sql += "AND \"GO_USERID\" = (SELECT \"OBJECT_ID\" FROM \"USERS\" WHERE \"LOGIN\" = " + ConnectionManager.ParameterName(4) + ") ";

			List<IDataParameter> parameters = new()
			{
				ConnectionManager.CreateParameter(ConnectionManager.ParameterName(1), DbType.Binary, 0, ParameterDirection.Input, "GO_DATA", Encoding.UTF8.GetBytes(sXMLSettings)),
				ConnectionManager.CreateParameter(ConnectionManager.ParameterName(2), DbType.String, writeContext.TargetClassName.Length, ParameterDirection.Input, "CLASS_NAME", writeContext.TargetClassName),
				ConnectionManager.CreateParameter(ConnectionManager.ParameterName(3), DbType.String, writeContext.TargetKey.Length, ParameterDirection.Input, "GO_BEZEICHNUNG", writeContext.TargetKey),
				ConnectionManager.CreateParameter(ConnectionManager.ParameterName(4), DbType.String, sUserName.Length, ParameterDirection.Input, "LOGIN", sUserName),
				ConnectionManager.CreateParameter(ConnectionManager.ParameterName(5), DbType.DateTime, 8, ParameterDirection.Input, "MODIFICATION_DATE", DateTime.Now)
			};

			Provider provider = Provider.SQLSERVER;
			try
			{
				con = ConnectionManager.CreateConnection(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString") ?? string.Empty);
				provider = ConnectionManager.GetProvider();
			}
			catch (Exception connectionError) { if (con != null) { con.Close(); con.Dispose(); con = null; } sError = "No Database: " + connectionError.Message; return string.Empty; }

			CopyUserSettings(configuration, con, token, writeContext.TargetKey, settingsOwner, writeContext.SourceIsTargetRow, ref sError);
			if (!string.IsNullOrWhiteSpace(sError)) return string.Empty;

			ConnectionManager.ExecuteCommand(con, provider, sql, true, false, parameters);
		}
		catch { }   // Fehler beim Speichern werden nicht gemissen
		finally
		{
			if (con != null) con.Close();
			if (con != null) con.Dispose();
		}

		return string.Empty;
	}

	/// <summary>
	/// Makes sure the current user has a View_Properties row in TN_USER_SETTINGS whose
	/// GO_BEZEICHNUNG equals viewName, so the caller's UPDATE has a row to write into. The row is
	/// created without GO_DATA; the data arrive with that UPDATE. Nothing is created when the
	/// source document already is the current user's target row or when such a row exists. Any
	/// exception becomes sError prefixed with "CopySettings: ".
	/// </summary>
	private static void CopyUserSettings(IConfiguration configuration, IDbConnection con, string token, string viewName, string sourceUser, bool sourceIsTargetRow, ref string sError)
	{
		if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(viewName))
		{
			sError = "No Params";
			return;
		}

		string sUserName = string.Empty;
		// The user name is taken from the token again rather than from the caller.
		ClientCom.CheckToken(configuration, token, ref sError, ref sUserName);
		if (!string.IsNullOrWhiteSpace(sError)) return;

		// A row is only skipped when the document was read from this very row and it belongs to
		// the current user; see RequiresUserSettingsCopy.
		if (!RequiresUserSettingsCopy(sUserName, sourceUser, sourceIsTargetRow)) return;

		if (con == null) return;

		// Prüfen, ob Eintrag für Stil View_Properties vorhanden ist
		string sqlSelectString = "SELECT S.\"OBJECT_ID\" FROM \"TN_USER_SETTINGS\" S, \"TDM_CLASS\" C, \"USERS\" U WHERE S.\"CLASS_ID\" = C.\"CLASS_ID\" AND S.\"GO_USERID\" = U.\"OBJECT_ID\" AND C.\"CLASS_NAME\" = @1 AND S.\"GO_BEZEICHNUNG\" = @2 AND U.\"LOGIN\" = @3";
		// The existence check always uses the class name View_Properties, whatever class the
		// caller's UPDATE targets.
		List<IDataParameter> parameters = new()
		{
			ConnectionManager.CreateParameter("@1", DbType.String, "View_Properties".Length, ParameterDirection.Input, "CLASS_NAME", "View_Properties"),
			ConnectionManager.CreateParameter("@2", DbType.String, viewName.Length, ParameterDirection.Input, "GO_BEZEICHNUNG", viewName),
			ConnectionManager.CreateParameter("@3", DbType.String, sUserName.Length, ParameterDirection.Input, "LOGIN", sUserName)
		};

		try
		{
			// Lookups run through ReadDictionary on the configured connection string, while the
			// statements that change data run on the caller's connection con.
			var sqlResultLoadString = ConnectionManager.ReadDictionary(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString"), sqlSelectString, parameters);

			if (sqlResultLoadString.Exception != null)
			{
				// A failed lookup must not be taken as a missing row, which would lead to creating
				// a second one; the exception is caught below and reported.
				throw new InvalidOperationException("The personal view-settings destination lookup failed.");
			}

			if (sqlResultLoadString.Data?.Count > 0)
			{
				return;
			}
			else
			{
				// Eintrag anlegen
				sqlSelectString = "SELECT \"CLASS_ID\", \"SUPER_CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = @1";
				parameters = new()
				{
					ConnectionManager.CreateParameter("@1", DbType.String, "View_Properties".Length, ParameterDirection.Input, "CLASS_NAME", "View_Properties")
				};

				sqlResultLoadString = ConnectionManager.ReadDictionary(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString"), sqlSelectString, parameters);

				if (sqlResultLoadString.Data?.Count > 0)
				{
					// The new row's object id comes from the TDM_LAST_OBJECT_ID counter of the
					// super class of View_Properties, not of View_Properties itself.
					int classId = int.Parse(sqlResultLoadString.Data[0]["CLASS_ID"].ToString() ?? "0");
					int superClassId = int.Parse(sqlResultLoadString.Data[0]["SUPER_CLASS_ID"].ToString() ?? "0");

					sqlSelectString = "SELECT \"OBJECT_ID\" FROM \"TDM_LAST_OBJECT_ID\" WHERE \"CLASS_ID\" = @1";
					parameters = new()
					{
						ConnectionManager.CreateParameter("@1", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", superClassId)
					};

					sqlResultLoadString = ConnectionManager.ReadDictionary(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString"), sqlSelectString, parameters);

					if (sqlResultLoadString.Data?.Count > 0)
					{
						int objId = int.Parse(sqlResultLoadString.Data[0]["OBJECT_ID"].ToString() ?? "-1");

						// Benutzer ggf auslesen
						sqlSelectString = "SELECT \"OBJECT_ID\" FROM \"USERS\" WHERE \"LOGIN\" = @1";
						parameters = new()
						{
							ConnectionManager.CreateParameter("@1", DbType.String, sUserName.Length, ParameterDirection.Input, "LOGIN", sUserName)
						};

						sqlResultLoadString = ConnectionManager.ReadDictionary(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString"), sqlSelectString, parameters);
						if (sqlResultLoadString.Data?.Count > 0)
						{
							int userId = int.Parse(sqlResultLoadString.Data[0]["OBJECT_ID"].ToString() ?? "-1");

							// The rows are created only when both ids are at least 0; -1 stands
							// for a null text conversion.
							if ((objId > -1) && (userId > -1))
							{
								// The counter holds the last id issued: a stored 41 gives the new
								// id 42, and 42 is written back before the insert uses it.
								objId++;

								// Erhöhen der letzten Objekt ID
								sqlSelectString = "UPDATE \"TDM_LAST_OBJECT_ID\" SET \"OBJECT_ID\" = @objectId WHERE \"CLASS_ID\" = @superClassId";
								parameters = new()
								{
									ConnectionManager.CreateParameter("@objectId", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", objId),
									ConnectionManager.CreateParameter("@superClassId", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", superClassId)
								};

								// The three statements run on con with the SQL Server provider, in
								// the order counter, settings row, properties row, each as its own
								// command.
								ConnectionManager.ExecuteCommand(con, Provider.SQLSERVER, sqlSelectString, false, false, parameters);


								// User Settings anlegen
								sqlSelectString = "INSERT INTO TN_USER_SETTINGS (OBJECT_ID, CLASS_ID, GO_ID, GO_USERID, GO_BEZEICHNUNG, USER_OBJECT_ID, CREATION_DATE) VALUES(";
								sqlSelectString += "@objectId, @classId, @1, @2, @3, @4, @5)";

								// GO_ID is a new GUID in the 32-hex-digit form without hyphens.
								string goId = Guid.NewGuid().ToString("N");
								// GO_USERID and USER_OBJECT_ID both get the current user's id,
								// bound as string parameters.
								parameters = new()
								{
									ConnectionManager.CreateParameter("@1", DbType.String, goId.Length, ParameterDirection.Input, "GO_ID", goId),
									ConnectionManager.CreateParameter("@2", DbType.String, 10, ParameterDirection.Input, "GO_USERID", userId),
									ConnectionManager.CreateParameter("@3", DbType.String, viewName.Length, ParameterDirection.Input, "GO_BEZEICHNUNG", viewName),
									ConnectionManager.CreateParameter("@4", DbType.String, 10, ParameterDirection.Input, "USER_OBJECT_ID", userId),
									ConnectionManager.CreateParameter("@5", DbType.DateTime, 10, ParameterDirection.Input, "CREATION_DATE", DateTime.Now),
									ConnectionManager.CreateParameter("@objectId", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", objId),
									ConnectionManager.CreateParameter("@classId", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", classId)
								};

								ConnectionManager.ExecuteCommand(con, Provider.SQLSERVER, sqlSelectString, false, false, parameters);


								// View Properties anlegen
								sqlSelectString = "INSERT INTO TN_VIEW_PROPERTIES (OBJECT_ID) VALUES(@objectId)";

								parameters = new()
								{
									ConnectionManager.CreateParameter("@objectId", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", objId)
								};

								// A TN_VIEW_PROPERTIES row with the same OBJECT_ID is created
								// alongside each settings row made here.
								ConnectionManager.ExecuteCommand(con, Provider.SQLSERVER, sqlSelectString, false, false, parameters);
							}
						}
					}
				}
			}
		}
		catch (Exception error)
		{
			sError = "CopySettings: " + error.Message;
		}
	}

	/// <summary>
	/// Asks the client core, through an XML message, to reset the stored properties of a view.
	/// Returns true only when the reply has a RESETVIEWPROPERTIES/RESULT element with the exact
	/// text "OK"; every other outcome sets sError and returns false.
	/// </summary>
	public static bool ResetViewSettings(IConfiguration configuration, string token, string viewName, bool isMobile, ref string sError)
	{
		sError = string.Empty;
		if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(viewName))
		{
			sError = "No Params";
			return false;
		}

		// Entferne Gefäße if Liste
		if (viewName.IndexOf(" - $", StringComparison.Ordinal) > -1) viewName = viewName.Substring(0, viewName.IndexOf(" - $", StringComparison.Ordinal));

		// The view name, already cut at its first " - $" so that "Orders - $Box" becomes "Orders",
		// is XML-escaped into a RESETVIEWPROPERTIES message declared as iso-8859-1.
		StringBuilder sAnswer = new();
		sAnswer.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
		// The mobile flag travels as an attribute on the message root.
		if (isMobile) sAnswer.Append("<RESETVIEWPROPERTIES IsMobile=\"TRUE\">");
		else sAnswer.Append("<RESETVIEWPROPERTIES>");
		sAnswer.Append(Common.Objects.HelpFunctions.XmlEscape(viewName));
		sAnswer.Append("</RESETVIEWPROPERTIES>");

		string response = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, sAnswer.ToString(), token, string.Empty, string.Empty, ref sError);

		// The reply "</NOCLIENT>" triggers one retry through the other HandleXMLDocument overload
		// with the extra " /DUMMY" and "FALSE" arguments and the value 30; its reply replaces the
		// first.
		if (response == "</NOCLIENT>") response = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, sAnswer.ToString(), token, " /DUMMY", string.Empty, "FALSE", ref sError, 30);
		if (!string.IsNullOrWhiteSpace(sError)) return false;
		if (string.IsNullOrWhiteSpace(response))
		{
			sError = "ResetViewSettings: ClientCore returned an empty response.";
			return false;
		}
		try
		{
			XmlDocument doc = SafeXmlReader.LoadXmlDocument(response);
			// An ERROR element takes precedence over any RESULT; empty error text is replaced with
			// a fixed message.
			XmlNode? errorNode = doc.SelectSingleNode("RESETVIEWPROPERTIES/ERROR");
			if (errorNode != null)
			{
				sError = string.IsNullOrWhiteSpace(errorNode.InnerText) ? "ResetViewSettings: ClientCore rejected the request." : errorNode.InnerText;
				return false;
			}

			XmlNode? resultNode = doc.SelectSingleNode("RESETVIEWPROPERTIES/RESULT");
			if (resultNode != null && string.Equals(resultNode.InnerText, "OK", StringComparison.Ordinal))
				return true;

			sError = "ResetViewSettings: ClientCore returned an unexpected response.";
			return false;
		}
		catch (Exception error)
		{
			sError = "ResetViewSettings: " + error.Message;
			return false;
		}
	}

	/// <summary>
	/// Public reader; its arguments run classId before linkSettings, the reverse of the private
	/// overloads. Returns the selected view as base64 XML, or an empty string with sError set.
	/// </summary>
	public static string ExtractViewSettings(IConfiguration configuration, string token, string viewName, int classId, bool linkSettings, ref string sError, bool mobile)
	{
		return ExtractViewSettings(configuration, token, viewName, classId, linkSettings, ref sError, mobile, false);
	}

	/// <summary>
	/// Discards the whole source document and owner that the private overload also produces.
	/// </summary>
	internal static string ExtractViewSettings(IConfiguration configuration, string token, string viewName, int classId, bool linkSettings, ref string sError, bool mobile, bool requireGridColumns)
	{
		string sXMLSettings = string.Empty;
		string userName = string.Empty;
		return ExtractViewSettings(configuration, token, viewName, linkSettings, classId, ref sError, ref sXMLSettings, ref userName, mobile, requireGridColumns);
	}

	/// <summary>
	/// Normalises a request view name into LookupViewName, used to find stored rows, and
	/// ResponseViewName, the name the returned view element carries. Everything from the first " -
	/// $" on is dropped, and a leading "RTC." becomes "RTC", so "RTC.Orders" gives "RTCOrders".
	/// Class-default names then pass through with both names equal and get neither link nor mobile
	/// treatment.
	/// </summary>
	internal static ViewSettingsResolutionRequest CreateResolutionRequest(string viewName, int classId, bool linkSettings, bool mobile, bool requireGridColumns, string currentUserName, string viewSettingsUserName, string adminUserName)
	{
		int markerPosition = viewName.IndexOf(" - $", StringComparison.Ordinal);
		if (markerPosition >= 0) viewName = viewName.Substring(0, markerPosition);
		if (viewName.StartsWith("RTC.", StringComparison.Ordinal)) viewName = "RTC" + viewName.Substring(4);
		if (viewName.StartsWith("_classdefaults_", StringComparison.Ordinal))
			return new ViewSettingsResolutionRequest(viewName, viewName, classId, mobile, linkSettings, requireGridColumns, currentUserName, viewSettingsUserName, adminUserName);

		// Textlinks or Formlinks
		int linkStart = linkSettings ? viewName.IndexOf("(LL", StringComparison.Ordinal) : -1;
		// A link view needs linkSettings and a "(LL" followed later by ")"; the lookup name is the
		// part before "(LL". Example: "Orders(LL-5)" gives lookup "Orders" and response
		// "Orders(LL-5)", and with mobile set they become "Orders - Mobile" and "Orders -
		// Mobile(LL-5)".
		bool isTextOrFormLink = (linkStart >= 0 && viewName.IndexOf(")", linkStart, StringComparison.Ordinal) > linkStart);
		string lookupViewName = isTextOrFormLink ? viewName.Substring(0, linkStart) : viewName;
		string responseViewName = viewName;
		if (mobile)
		{
			lookupViewName += " - Mobile";
			responseViewName = isTextOrFormLink ? lookupViewName + viewName.Substring(linkStart) : lookupViewName;
		}
		return new ViewSettingsResolutionRequest(lookupViewName, responseViewName, classId, mobile, linkSettings, requireGridColumns, currentUserName, viewSettingsUserName, adminUserName);
	}

	/// <summary>
	/// Desktop lookup name without link handling, e.g. "Orders - $Box" gives "Orders".
	/// </summary>
	internal static string GetRegisteredViewName(string viewName)
	{
		return CreateResolutionRequest(viewName, -1, linkSettings: false, mobile: false, requireGridColumns: false, string.Empty, string.Empty, string.Empty).LookupViewName;
	}

	/// <summary>
	/// Desktop lookup name with link handling, e.g. "Orders(LL-5)" gives "Orders".
	/// </summary>
	internal static string GetRegisteredLinkViewName(string viewName)
	{
		return CreateResolutionRequest(viewName, -1, linkSettings: true, mobile: false, requireGridColumns: false, string.Empty, string.Empty, string.Empty).LookupViewName;
	}

	/// <summary>
	/// Overload that drops the resolution result.
	/// </summary>
	private static string ExtractViewSettings(IConfiguration configuration, string token, string viewName, bool linkSettings, int classId, ref string sError, ref string xmlSettings, ref string userName, bool mobile, bool requireGridColumns = false)
	{
		ViewSettingsResolutionResult? resolutionResult;
		return ExtractViewSettings(configuration, token, viewName, linkSettings, classId, ref sError, ref xmlSettings, ref userName, out resolutionResult, mobile, requireGridColumns);
	}

	/// <summary>
	/// Core read: checks the token, resolves settings over one connection and returns the selected
	/// view as base64 after merging the row options stored for that view and user. Side outputs:
	/// xmlSettings gets the whole source document with a lone View root wrapped in Views, userName
	/// the source owner, and resolutionResult the full result for a later write. Any exception
	/// becomes a generic message and is logged at debug level.
	/// </summary>
	private static string ExtractViewSettings(IConfiguration configuration, string token, string viewName, bool linkSettings, int classId, ref string sError, ref string xmlSettings, ref string userName, out ViewSettingsResolutionResult? resolutionResult, bool mobile, bool requireGridColumns = false)
	{
		resolutionResult = null;
		if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(viewName))
		{
			sError = "No Params";
			return string.Empty;
		}

		IDbConnection? connection = null;
		try
		{
			string currentUserName = string.Empty;
			ClientCom.CheckToken(configuration, token, ref sError, ref currentUserName);
			if (!string.IsNullOrWhiteSpace(sError)) return string.Empty;

			ViewSettingsResolutionRequest context = CreateResolutionRequest(viewName, classId, linkSettings, mobile, requireGridColumns, currentUserName, "VIEWEINSTELLUNGEN", "IXVONIX");
			// ResolveViewSettingsCoherently throws unless the connection is already open, so this
			// path relies on CreateConnection returning an open connection.
			connection = ConnectionManager.CreateConnection(ConfigHelpers.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString") ?? string.Empty);
			ViewSettingsResolutionResult result = ResolveViewSettingsCoherently(connection, ConnectionManager.GetProvider(), context);
			resolutionResult = result;
			xmlSettings = PreparePrivateCallerXml(result.SourceXml);
			userName = result.SourceOwner;
			// Only a successful resolution is logged, as one JSON line naming stage, owner, source
			// class and key.
			if (result.Stage != ViewSettingsResolutionStage.None)
			{
				string resolutionInspection = JsonSerializer.Serialize(new
				{
					  mobile = context.Mobile,
					  classId = context.ClassId,
					  stage = result.Stage.ToString(),
					  owner = result.SourceOwner,
					  sourceClass = result.SourceClassName,
					  sourceKey = result.SourceKey,
					  view = context.ResponseViewName
				  });
				Log4NetLogger.Debug(typeof(ViewSettings), "Resolved view settings " + resolutionInspection);
			}
			sError = string.Empty;
			// Row options are read by the row view name derived from ResponseViewName and by the
			// current login, and merged into the selected XML; the returned bytes are that merged
			// document, not the raw stored view.
			byte[] selectedXmlWithLocalRowOptions = ViewSettingsRowOptions.ApplyToSelectedXml(
				result.SelectedXml,
				ViewSettingsRowOptions.ReadRowByLogin(configuration, ViewSettingsRowOptions.ToRowViewName(context.ResponseViewName), currentUserName));
			return Convert.ToBase64String(selectedXmlWithLocalRowOptions);
		}
		catch (Exception error)
		{
			Log4NetLogger.Debug(typeof(ViewSettings), "Read view settings failed", error);
			sError = "Read view settings failed.";
			return string.Empty;
		}
		finally
		{
			if (connection != null) connection.Close();
			if (connection != null) connection.Dispose();
		}
	}

	/// <summary>
	/// Runs ResolveViewSettings with three loaders bound to one open connection and an optional
	/// transaction, so every read of one resolution uses the same connection. A transaction from
	/// another connection is rejected, and query failures surface as InvalidOperationException from
	/// ReadCollectionOrThrow.
	/// </summary>
	internal static ViewSettingsResolutionResult ResolveViewSettingsCoherently(IDbConnection connection, Provider provider, ViewSettingsResolutionRequest request, IDbTransaction? transaction = null)
	{
		ArgumentNullException.ThrowIfNull(connection);
		ArgumentNullException.ThrowIfNull(request);
		if (connection.State != ConnectionState.Open) throw new InvalidOperationException("The view-settings connection must already be open.");
		if (transaction != null && !ReferenceEquals(transaction.Connection, connection)) throw new ArgumentException("The view-settings transaction must belong to the supplied connection.", nameof(transaction));
		return ResolveViewSettings(request, lookup =>
		{
			List<ViewSettingsXmlSourceRecord> sources = new();
			// Named source rows for one class name and storage key, owned by the current user,
			// VIEWEINSTELLUNGEN or IXVONIX, newest object id first; the loader returns all of them
			// and the choice by owner happens later.
			string savedSql = "SELECT S.\"OBJECT_ID\" AS \"SOURCE_OBJECT_ID\", S.\"GO_DATA\", U.\"LOGIN\" FROM \"TN_USER_SETTINGS\" S, \"TDM_CLASS\" C, \"USERS\" U WHERE S.CLASS_ID = C.CLASS_ID AND S.\"GO_USERID\" = U.\"OBJECT_ID\" AND C.\"CLASS_ID\" = (SELECT \"CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = @1) AND S.\"GO_USERID\" IN (SELECT \"OBJECT_ID\" FROM \"USERS\" WHERE \"LOGIN\" = @4 OR LOGIN = @5 OR LOGIN = @2) AND S.\"GO_BEZEICHNUNG\" = @3 ORDER BY S.\"OBJECT_ID\" DESC";
			ArrayList savedParameters = new()
			{
				ConnectionManager.CreateParameter("@1", DbType.String, lookup.ClassName.Length, ParameterDirection.Input, "CLASS_NAME", lookup.ClassName),
				ConnectionManager.CreateParameter("@2", DbType.String, request.CurrentUserName.Length, ParameterDirection.Input, "LOGIN", request.CurrentUserName),
				ConnectionManager.CreateParameter("@3", DbType.String, lookup.StorageKey.Length, ParameterDirection.Input, "GO_BEZEICHNUNG", lookup.StorageKey),
				ConnectionManager.CreateParameter("@4", DbType.String, request.AdminUserName.Length, ParameterDirection.Input, "LOGIN", request.AdminUserName),
				ConnectionManager.CreateParameter("@5", DbType.String, request.ViewSettingsUserName.Length, ParameterDirection.Input, "LOGIN", request.ViewSettingsUserName)
			};
			ArrayList savedRows = ReadCollectionOrThrow(connection, provider, savedSql, savedParameters, transaction);
			for (int rowIndex = 0; rowIndex < savedRows.Count; rowIndex++)
			{
				Hashtable? row = (Hashtable?)savedRows[rowIndex];
				// Rows without a LOGIN cannot be ranked by owner and are skipped.
				if (row == null) continue;
				string? sourceOwner = row["LOGIN"]?.ToString();
				if (string.IsNullOrWhiteSpace(sourceOwner)) continue;
				// A NULL GO_DATA is left out of the row by ReadCollectionOrThrow and becomes an
				// empty array here, which later yields no view and is skipped.
				byte[] xml = row["GO_DATA"] as byte[] ?? Array.Empty<byte>();
				sources.Add(new ViewSettingsXmlSourceRecord(lookup.ClassName, lookup.StorageKey, sourceOwner, ReadSourceObjectId(row["SOURCE_OBJECT_ID"]), xml));
			}
			return sources;
		}, () =>
		{
			// Legacy grid rows are only read for class id -3 or a positive id.
			if (request.ClassId != -3 && request.ClassId <= 0) return Array.Empty<ViewSettingsLegacySourceRecord>();
			Dictionary<string, List<Hashtable>> grouped = new(StringComparer.OrdinalIgnoreCase);
			string key = "_classdefaults_" + request.ClassId;
			// Old column rows from GO_GRIDVIEW_SETTINGS under the view key "_classdefaults_<id>",
			// e.g. "_classdefaults_17" for class 17, ordered by user and then column index so each
			// owner's columns arrive in order.
			string sql = "SELECT G.*, U.\"LOGIN\" FROM \"GO_GRIDVIEW_SETTINGS\" G, \"USERS\" U WHERE G.\"VIEW\" = @3 AND G.\"USER\" = U.\"OBJECT_ID\" AND (U.\"LOGIN\" = @2 OR U.\"LOGIN\" = @4 OR U.\"LOGIN\" = @5) ORDER BY G.\"USER\", G.\"INDEX\"";
			ArrayList parameters = new()
			{
				ConnectionManager.CreateParameter("@2", DbType.String, request.CurrentUserName.Length, ParameterDirection.Input, "LOGIN", request.CurrentUserName),
				ConnectionManager.CreateParameter("@3", DbType.String, key.Length, ParameterDirection.Input, "VIEW", key),
				ConnectionManager.CreateParameter("@4", DbType.String, request.AdminUserName.Length, ParameterDirection.Input, "LOGIN", request.AdminUserName),
				ConnectionManager.CreateParameter("@5", DbType.String, request.ViewSettingsUserName.Length, ParameterDirection.Input, "LOGIN", request.ViewSettingsUserName)
			};
			ArrayList rows = ReadCollectionOrThrow(connection, provider, sql, parameters, transaction);
			for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
			{
				Hashtable? row = (Hashtable?)rows[rowIndex];
				string? owner = row?["LOGIN"]?.ToString();
				if (string.IsNullOrWhiteSpace(owner)) continue;
				// Grouping ignores case in the login, matching the case-insensitive owner
				// comparison in SelectLegacySource.
				if (!grouped.TryGetValue(owner, out List<Hashtable>? ownerRows))
				{
					ownerRows = new List<Hashtable>();
					grouped.Add(owner, ownerRows);
				}
				ownerRows.Add(row!);
			}
			List<ViewSettingsLegacySourceRecord> sources = new();
			foreach (KeyValuePair<string, List<Hashtable>> owner in grouped)
			{
				Common.DisplaySettings.ViewSettings columns = new(request.ResponseViewName, string.Empty);
				// Each owner's rows become one view named with ResponseViewName, one column per
				// row in index order, wrapped in Views so that ExtractSettings can select it by
				// that name.
				for (int index = 0; index < owner.Value.Count; index++) columns.GridViewSettings.AddGridViewColumn(index, owner.Value[index]);
				string currentXml = columns.SaveViewSettingsToXml();
				if (!string.IsNullOrWhiteSpace(currentXml))
					sources.Add(new ViewSettingsLegacySourceRecord(owner.Key, Encoding.UTF8.GetBytes("<Views>" + currentXml + "</Views>")));
			}
			return sources;
		}, () =>
		{
			if (request.ClassId <= 0) return Array.Empty<string>();
			List<string> columns = new();
			// Metadata columns: each COL_NAME of the class or its super class with a positive
			// INDEX_ORDER, in that order.
			string sql = "select \"COL_NAME\" FROM \"TDM_CLASS_DESCRIPTION\" WHERE \"INDEX_ORDER\" > 0 AND (\"CLASS_ID\" = @1 OR \"CLASS_ID\" = (SELECT \"SUPER_CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_ID\" = @1)) ORDER BY \"INDEX_ORDER\"";
			ArrayList parameters = new() { ConnectionManager.CreateParameter("@1", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", request.ClassId) };
			ArrayList rows = ReadCollectionOrThrow(connection, provider, sql, parameters, transaction);
			for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
			{
				string? column = ((Hashtable?)rows[rowIndex])?["COL_NAME"]?.ToString();
				if (!string.IsNullOrWhiteSpace(column)) columns.Add(column);
			}
			return columns;
		});
	}

	/// <summary>
	/// Runs a query on the given connection and transaction with a 30-second command timeout and
	/// returns each row as a Hashtable keyed by column name. Any failure is rethrown as
	/// InvalidOperationException wrapping the original.
	/// </summary>
	private static ArrayList ReadCollectionOrThrow(IDbConnection connection, Provider provider, string sql, ArrayList parameters, IDbTransaction? transaction)
	{
		try
		{
			using IDbCommand command = connection.CreateCommand();
			command.CommandText = sql;
			command.Transaction = transaction;
			command.CommandTimeout = 30;
			for (int parameterIndex = 0; parameterIndex < parameters.Count; parameterIndex++)
			{
				// Entries that are not IDataParameter are ignored.
				if (parameters[parameterIndex] is not IDataParameter parameter) continue;
				// For SQL Server, parameters named with a colon are renamed to the @ form in both
				// the command text and the parameter, e.g. ":1" becomes "@1"; the caller's
				// parameter objects are changed in place.
				if (provider == Provider.SQLSERVER && parameter.ParameterName.StartsWith(":", StringComparison.Ordinal))
				{
					string sqlParameterName = "@" + parameter.ParameterName.Substring(1);
					command.CommandText = command.CommandText.Replace(parameter.ParameterName, sqlParameterName, StringComparison.Ordinal);
					parameter.ParameterName = sqlParameterName;
				}
				command.Parameters.Add(parameter);
			}
			ArrayList result = new();
			using IDataReader reader = command.ExecuteReader();
			while (reader.Read())
			{
				Hashtable row = new();
				for (int fieldIndex = 0; fieldIndex < reader.FieldCount; fieldIndex++)
				{
					// NULL columns are left out, so callers must treat a missing key as NULL.
					if (reader.IsDBNull(fieldIndex)) continue;
					string baseName = reader.GetName(fieldIndex);
					string key = baseName;
					int renameSuffix = 0;
					// Repeated column names get a numbered suffix: a second LOGIN column is stored
					// as "LOGIN$1", a third as "LOGIN$2".
					while (row.ContainsKey(key))
					{
						renameSuffix++;
						key = baseName + "$" + renameSuffix;
					}
					// Values are converted to the field type the reader reports for the column.
					row.Add(key, Convert.ChangeType(reader.GetValue(fieldIndex), reader.GetFieldType(fieldIndex)));
				}
				result.Add(row);
			}
			return result;
		}
		catch (Exception error)
		{
			throw new InvalidOperationException("The view-settings database query failed.", error);
		}
	}

	/// <summary>
	/// Decides which stored settings a view shows, trying stages in a fixed order and returning the
	/// first that yields a view. Besides the shown document it tracks a persistence source: the
	/// first personal or IXVONIX row found under the view's key, which tells a later save which row
	/// and document to write. Named sources are cached per class and key, so a lookup repeated by
	/// several stages reaches the loader once. Class-default requests take a shorter path and get
	/// no persistence source.
	/// </summary>
	internal static ViewSettingsResolutionResult ResolveViewSettings(
		ViewSettingsResolutionRequest request,
		Func<ViewSettingsSourceLookup, IReadOnlyList<ViewSettingsXmlSourceRecord>> namedSourceLoader,
		Func<IReadOnlyList<ViewSettingsLegacySourceRecord>> legacySourceLoader,
		Func<IReadOnlyList<string>> metadataColumnLoader)
	{
		Dictionary<string, IReadOnlyList<ViewSettingsXmlSourceRecord>> sourceCache = new(StringComparer.Ordinal);
		IReadOnlyList<ViewSettingsXmlSourceRecord> LoadNamedSource(ViewSettingsSourceLookup lookup)
		{
			// The cache key joins class name and storage key with a U+001F separator, so for names
			// without that character different pairs give different keys.
			string lookupKey = lookup.ClassName + "\u001F" + lookup.StorageKey;
			if (sourceCache.TryGetValue(lookupKey, out IReadOnlyList<ViewSettingsXmlSourceRecord>? cachedSources)) return cachedSources;
			IReadOnlyList<ViewSettingsXmlSourceRecord> loadedSources = namedSourceLoader(lookup);
			sourceCache.Add(lookupKey, loadedSources);
			return loadedSources;
		}

		ViewSettingsResolutionResult emptyResult = new(ViewSettingsResolutionStage.None, Array.Empty<byte>(), string.Empty, string.Empty, string.Empty, string.Empty);
		ViewSettingsResolutionResult persistenceSource = emptyResult;
		// Keeps the first non-empty persistence source; once one is found, later calls do nothing.
		void SelectPersistenceSource(ViewSettingsSourceLookup lookup, IReadOnlyList<string> owners)
		{
			if (!string.IsNullOrEmpty(persistenceSource.SourceXml)) return;
			persistenceSource = ViewSettings.SelectPersistenceSource(LoadNamedSource, lookup, owners);
		}

		ViewSettingsResolutionResult FinishWithPersistenceSource(ViewSettingsResolutionResult result)
		{
			return ViewSettings.AttachPersistenceSource(result, persistenceSource);
		}

		// For mobile requests the desktop stages look for the desktop-named element, e.g. "Orders"
		// instead of "Orders - Mobile".
		string namedSourceViewName = GetDesktopSourceViewName(request);
		// Personal stages consider the current user and VIEWEINSTELLUNGEN only; IXVONIX joins for
		// class defaults and has its own late stage.
		string[] realPersonalOwners = new[] { request.CurrentUserName, request.ViewSettingsUserName };
		string[] personalAndAdministrationOwners = new[] { request.CurrentUserName, request.ViewSettingsUserName, request.AdminUserName };
		// The desktop View_Properties lookup always uses the lookup name without the " - Mobile"
		// suffix.
		ViewSettingsSourceLookup viewProperties = new("View_Properties", request.Mobile && request.LookupViewName.EndsWith(" - Mobile", StringComparison.Ordinal) ? request.LookupViewName.Substring(0, request.LookupViewName.Length - " - Mobile".Length) : request.LookupViewName);
		string ixvonixClassKey = "_classdefaults_" + request.ClassId;
		bool mobileClassDefault = request.LookupViewName.StartsWith("_classdefaults_Mobil_", StringComparison.Ordinal);
		bool classDefault = !mobileClassDefault && request.LookupViewName.StartsWith("_classdefaults_", StringComparison.Ordinal);
		// Class-default requests: named XML under ViewPropertiesMobile for names starting
		// "_classdefaults_Mobil_", otherwise under View_Properties; then, for the desktop kind,
		// legacy rows; then generated metadata for a positive class id, else an empty result.
		if (mobileClassDefault || classDefault)
		{
			ViewSettingsSourceLookup namedLookup = new(mobileClassDefault ? "ViewPropertiesMobile" : "View_Properties", request.LookupViewName);
			ViewSettingsResolutionResult namedResult = SelectXmlSource(request, LoadNamedSource, namedLookup, request.ResponseViewName, personalAndAdministrationOwners, ViewSettingsResolutionStage.XmlClassDefaults, request.RequireGridColumns);
			if (namedResult.Stage != ViewSettingsResolutionStage.None) return namedResult;
			if (classDefault)
			{
				if (request.ClassId == -3 || request.ClassId > 0)
				{
					ViewSettingsResolutionResult legacyResult = SelectLegacySource(request, legacySourceLoader, ViewSettingsResolutionStage.LegacyClassDefaults, request.RequireGridColumns);
					if (legacyResult.Stage != ViewSettingsResolutionStage.None) return legacyResult;
				}
			}
			if (request.ClassId <= 0) return emptyResult;
			return CreateMetadataSource(request, metadataColumnLoader());
		}

		// Mobile requests first try the mobile-specific row, whose row also becomes the
		// persistence source when it parses.
		if (request.Mobile)
		{
			ViewSettingsSourceLookup mobileLookup = new("ViewPropertiesMobile", request.LookupViewName);
			SelectPersistenceSource(mobileLookup, realPersonalOwners);
			ViewSettingsResolutionResult mobileResult = SelectXmlSource(request, LoadNamedSource, mobileLookup, request.ResponseViewName, realPersonalOwners, ViewSettingsResolutionStage.MobileNamed, request.RequireGridColumns);
			if (mobileResult.Stage != ViewSettingsResolutionStage.None) return FinishWithPersistenceSource(mobileResult);
		}

		// Desktop named view of the current user or VIEWEINSTELLUNGEN. Its row becomes the
		// persistence source if none was taken yet, even when it lacks the requested element,
		// since only the document root is checked for that.
		SelectPersistenceSource(viewProperties, realPersonalOwners);
		ViewSettingsResolutionResult desktopResult = SelectXmlSource(request, LoadNamedSource, viewProperties, namedSourceViewName, realPersonalOwners, ViewSettingsResolutionStage.DesktopNamed, request.RequireGridColumns);
		if (desktopResult.Stage != ViewSettingsResolutionStage.None) return FinishWithPersistenceSource(desktopResult);

		// Class defaults stored as named XML under "_classdefaults_<id>", from any of the three
		// owners; the element searched for carries that key as its name.
		if (request.ClassId > 0)
		{
			ViewSettingsSourceLookup classDefaultLookup = new("View_Properties", ixvonixClassKey);
			ViewSettingsResolutionResult classDefaultResult = SelectXmlSource(request, LoadNamedSource, classDefaultLookup, ixvonixClassKey, personalAndAdministrationOwners, ViewSettingsResolutionStage.XmlClassDefaults, request.RequireGridColumns);
			if (classDefaultResult.Stage != ViewSettingsResolutionStage.None) return FinishWithPersistenceSource(classDefaultResult);
		}

		// Legacy GO_GRIDVIEW_SETTINGS columns, for class id -3 or a positive id.
		if (request.ClassId == -3 || request.ClassId > 0)
		{
			ViewSettingsResolutionResult legacyResult = SelectLegacySource(request, legacySourceLoader, ViewSettingsResolutionStage.LegacyClassDefaults, request.RequireGridColumns);
			if (legacyResult.Stage != ViewSettingsResolutionStage.None) return FinishWithPersistenceSource(legacyResult);
		}

		// IXVONIX's own desktop view comes only after the class defaults. Its row is offered as
		// persistence source after the personal rows, so a personal row found earlier still
		// decides where a save goes.
		ViewSettingsResolutionResult ixvonixResult = SelectXmlSource(request, LoadNamedSource, viewProperties, namedSourceViewName, new[] { request.AdminUserName }, ViewSettingsResolutionStage.IxvonixDesktopNamed, request.RequireGridColumns);
		SelectPersistenceSource(viewProperties, new[] { request.AdminUserName });
		if (ixvonixResult.Stage != ViewSettingsResolutionStage.None) return FinishWithPersistenceSource(ixvonixResult);
		// Last resort: columns generated from class metadata for a positive class id; otherwise an
		// empty result that can still carry a persistence source.
		if (request.ClassId <= 0) return FinishWithPersistenceSource(emptyResult);
		return FinishWithPersistenceSource(CreateMetadataSource(request, metadataColumnLoader()));
	}

	/// <summary>
	/// Copies the result and adds the persistence fields; with no persistence document the result
	/// is returned unchanged.
	/// </summary>
	private static ViewSettingsResolutionResult AttachPersistenceSource(ViewSettingsResolutionResult result, ViewSettingsResolutionResult persistenceSource)
	{
		if (string.IsNullOrEmpty(persistenceSource.SourceXml)) return result;

		return new ViewSettingsResolutionResult(
			result.Stage,
			result.SelectedXml,
			result.SourceXml,
			result.SourceOwner,
			result.SourceKey,
			result.SourceClassName,
			persistenceSource.SourceXml,
			persistenceSource.SourceOwner,
			persistenceSource.SourceKey,
			persistenceSource.SourceClassName);
	}

	/// <summary>
	/// For each owner in priority order, takes that owner's record with the highest object id and
	/// returns it if its XML has a Views or View root; an unusable newest record moves on to the
	/// next owner rather than to the same owner's older records. The result has stage None and no
	/// selected XML, since it only names a row to write to.
	/// </summary>
	private static ViewSettingsResolutionResult SelectPersistenceSource(Func<ViewSettingsSourceLookup, IReadOnlyList<ViewSettingsXmlSourceRecord>> loader, ViewSettingsSourceLookup lookup, IReadOnlyList<string> owners)
	{
		IReadOnlyList<ViewSettingsXmlSourceRecord> sources = loader(lookup);
		for (int ownerIndex = 0; ownerIndex < owners.Count; ownerIndex++)
		{
			ViewSettingsXmlSourceRecord? bestSource = null;
			for (int sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
			{
				ViewSettingsXmlSourceRecord currentSource = sources[sourceIndex];
				if (!string.Equals(currentSource.ClassName, lookup.ClassName, StringComparison.Ordinal)) continue;
				if (!string.Equals(currentSource.StorageKey, lookup.StorageKey, StringComparison.Ordinal)) continue;
				if (!string.Equals(currentSource.Owner, owners[ownerIndex], StringComparison.OrdinalIgnoreCase)) continue;
				if (bestSource == null || currentSource.ObjectId > bestSource.ObjectId) bestSource = currentSource;
			}
			if (bestSource == null) continue;
			if (!TryReadSourceXml(bestSource.Xml, out string sourceXml)) continue;
			return new ViewSettingsResolutionResult(
				ViewSettingsResolutionStage.None,
				Array.Empty<byte>(),
				sourceXml,
				bestSource.Owner,
				bestSource.StorageKey,
				bestSource.ClassName);
		}
		return new ViewSettingsResolutionResult(ViewSettingsResolutionStage.None, Array.Empty<byte>(), string.Empty, string.Empty, string.Empty, string.Empty);
	}

	/// <summary>
	/// Decodes the bytes as UTF-8 and accepts them only with a Views or View root. On a parse
	/// failure sourceXml is cleared; with a different root the text is kept but false is returned.
	/// </summary>
	private static bool TryReadSourceXml(byte[] xmlBytes, out string sourceXml)
	{
		sourceXml = Encoding.UTF8.GetString(xmlBytes);
		try
		{
			XmlElement? documentElement = SafeXmlReader.LoadXmlDocument(sourceXml).DocumentElement;
			return documentElement != null && (documentElement.Name == "Views" || documentElement.Name == "View");
		}
		catch
		{
			sourceXml = string.Empty;
			return false;
		}
	}

	/// <summary>
	/// For each owner in order, takes the owner's newest record for the lookup and extracts the
	/// view named sourceViewName. The owner is skipped when the view is missing or, with
	/// requireGridColumns, has no columns; so the current user's view with an empty column list
	/// lets VIEWEINSTELLUNGEN's view be used. Only the newest record per owner is examined.
	/// </summary>
	private static ViewSettingsResolutionResult SelectXmlSource(
		ViewSettingsResolutionRequest request,
		Func<ViewSettingsSourceLookup, IReadOnlyList<ViewSettingsXmlSourceRecord>> loader,
		ViewSettingsSourceLookup lookup,
		string sourceViewName,
		IReadOnlyList<string> owners,
		ViewSettingsResolutionStage stage,
		bool requireGridColumns)
	{
		IReadOnlyList<ViewSettingsXmlSourceRecord> allSources = loader(lookup);
		for (int ownerIndex = 0; ownerIndex < owners.Count; ownerIndex++)
		{
			ViewSettingsXmlSourceRecord? latest = null;
			for (int sourceIndex = 0; sourceIndex < allSources.Count; sourceIndex++)
			{
				ViewSettingsXmlSourceRecord source = allSources[sourceIndex];
				if (!string.Equals(source.ClassName, lookup.ClassName, StringComparison.Ordinal)) continue;
				if (!string.Equals(source.StorageKey, lookup.StorageKey, StringComparison.Ordinal)) continue;
				if (!string.Equals(source.Owner, owners[ownerIndex], StringComparison.OrdinalIgnoreCase)) continue;
				// Highest object id wins; a record without an id has long.MinValue and is chosen
				// only when it is the owner's sole record.
				if (latest == null || source.ObjectId > latest.ObjectId) latest = source;
			}
			if (latest == null) continue;
			string sourceXml = string.Empty;
			byte[] selectedXml = ExtractSettings(latest.Xml, sourceViewName, ref sourceXml);
			if (selectedXml.Length == 0) continue;
			if (requireGridColumns && !HasGridColumns(selectedXml)) continue;
			// Renaming lets a desktop or class-default view be returned under the requested name,
			// which may be a mobile or link name.
			selectedXml = SetResponseViewName(selectedXml, request.ResponseViewName);
			return new ViewSettingsResolutionResult(stage, selectedXml, sourceXml, latest.Owner, latest.StorageKey, lookup.ClassName);
		}
		return new ViewSettingsResolutionResult(ViewSettingsResolutionStage.None, Array.Empty<byte>(), string.Empty, string.Empty, string.Empty, string.Empty);
	}

	/// <summary>
	/// Name of the element to look for in desktop View_Properties documents. Non-mobile requests
	/// use the response name. Mobile requests swap the " - Mobile" lookup prefix of the response
	/// name for the desktop name: "Orders - Mobile(LL-5)" gives "Orders(LL-5)" and "Orders -
	/// Mobile" gives "Orders". A response name not starting with the lookup name is returned as is.
	/// </summary>
	private static string GetDesktopSourceViewName(ViewSettingsResolutionRequest request)
	{
		if (!request.Mobile) return request.ResponseViewName;
		string desktopRequest = request.LookupViewName.EndsWith(" - Mobile", StringComparison.Ordinal) ? request.LookupViewName.Substring(0, request.LookupViewName.Length - " - Mobile".Length) : request.LookupViewName;
		if (!request.ResponseViewName.StartsWith(request.LookupViewName, StringComparison.Ordinal)) return request.ResponseViewName;
		return desktopRequest + request.ResponseViewName.Substring(request.LookupViewName.Length);
	}

	/// <summary>
	/// Turns a resolution result into what a save needs: the document to edit, the source owner,
	/// the class and key of the row to update, the element name inside the document, and whether
	/// the source row already is that target row. Returns null when a document cannot be parsed or,
	/// with allowMissingView false, when no target element exists or can be copied in.
	/// </summary>
	internal static ViewSettingsWriteContext? PrepareWriteContext(
		ViewSettingsResolutionResult result,
		ViewSettingsResolutionRequest request,
		bool allowMissingView)
	{
		// Legacy rows and generated metadata do not come from a TN_USER_SETTINGS document, so
		// their document is normally not reused as the base of the save.
		bool generatedMetadata = result.Stage == ViewSettingsResolutionStage.ClassMetadata || result.Stage == ViewSettingsResolutionStage.LegacyClassDefaults || result.Stage == ViewSettingsResolutionStage.GeneratedMetadata;
		string namedSourceViewName = GetDesktopSourceViewName(request);
		string requestedDesktopViewName = request.Mobile && request.LookupViewName.EndsWith(" - Mobile", StringComparison.Ordinal) ? request.LookupViewName.Substring(0, request.LookupViewName.Length - " - Mobile".Length) : request.LookupViewName;
		// Exception: a class-default request whose source key equals the requested name keeps the
		// source document, e.g. a legacy result for "_classdefaults_17" requested as
		// "_classdefaults_17".
		bool ixvonixClassDefault = generatedMetadata && !result.HasPersistenceSource && request.LookupViewName.StartsWith("_classdefaults_", StringComparison.Ordinal) && string.Equals(result.SourceKey, requestedDesktopViewName, StringComparison.Ordinal);
		bool useSourceDocument = !generatedMetadata || ixvonixClassDefault;
		// The document to edit comes from the persistence row if there is one, else from the
		// source when it is reusable, else it starts empty.
		string persistenceXml = result.HasPersistenceSource ? result.PersistenceXml : useSourceDocument ? result.SourceXml : string.Empty;
		string persistenceOwner = result.HasPersistenceSource ? result.PersistenceOwner : result.SourceOwner;
		string persistenceKey = result.HasPersistenceSource ? result.PersistenceKey : result.SourceKey;
		string persistenceClassName = result.HasPersistenceSource ? result.PersistenceClassName : result.SourceClassName;
		// Only a mobile request whose persistence row is a ViewPropertiesMobile row writes to that
		// class; every other save writes to View_Properties.
		bool mobilePersistence = request.Mobile && string.Equals(persistenceClassName, "ViewPropertiesMobile", StringComparison.Ordinal);
		string targetClassName = mobilePersistence ? persistenceClassName : "View_Properties";
		// Generated results write to the requested desktop name unless a mobile persistence row
		// supplies the key; otherwise the persistence key is kept. Example: class metadata for
		// "Orders" with no persistence row targets View_Properties key "Orders".
		string targetKey = generatedMetadata && mobilePersistence ? persistenceKey : generatedMetadata ? requestedDesktopViewName : persistenceKey;
		if (string.IsNullOrWhiteSpace(targetKey)) targetKey = requestedDesktopViewName;
		// The element gets the response name only when the key equals the mobile lookup name, e.g.
		// key "Orders - Mobile"; otherwise it gets the desktop source name.
		string targetViewName = request.Mobile && string.Equals(targetKey, request.LookupViewName, StringComparison.Ordinal) ? request.ResponseViewName : namedSourceViewName;
		// True only when the edited document came from the row that will be updated;
		// CopyUserSettings uses it to decide whether a personal row must be ensured.
		bool sourceIsTargetRow = (result.HasPersistenceSource || useSourceDocument) && string.Equals(persistenceClassName, targetClassName, StringComparison.Ordinal) && string.Equals(persistenceKey, targetKey, StringComparison.Ordinal);
		XmlDocument document;
		// A lone View root is wrapped in Views before editing; with no document an empty Views
		// root is used.
		try { document = SafeXmlReader.LoadXmlDocument(string.IsNullOrWhiteSpace(persistenceXml) ? "<Views></Views>" : PreparePrivateCallerXml(persistenceXml)); }
		catch { return null; }
		XmlNode? targetNode = SelectViewNodes(document, "/Views/View", targetViewName).FirstOrDefault();
		// A generated result replaces any element already in the document under that name.
		if (generatedMetadata && targetNode != null)
		{
			targetNode.ParentNode?.RemoveChild(targetNode);
			targetNode = null;
		}
		// Missing element: the view is copied from the source, taking the first view of generated
		// XML or the element found under the source view name, and renamed to the target name.
		if (targetNode == null && !string.IsNullOrWhiteSpace(result.SourceXml))
		{
			string sourceViewName = request.Mobile && string.Equals(result.SourceKey, request.LookupViewName, StringComparison.Ordinal) ? request.ResponseViewName : namedSourceViewName;
			try
			{
				XmlDocument sourceDocument = SafeXmlReader.LoadXmlDocument(generatedMetadata ? Encoding.UTF8.GetString(result.SelectedXml) : PreparePrivateCallerXml(result.SourceXml));
				XmlNode? sourceNode = generatedMetadata
					? sourceDocument.SelectSingleNode("/Views/View")
					: SelectViewNodes(sourceDocument, "/Views/View", sourceViewName).FirstOrDefault();
				if (sourceNode != null && document.DocumentElement != null)
				{
					targetNode = document.ImportNode(sourceNode, true);
					XmlAttribute? viewNameAttribute = targetNode.Attributes?["Viewname"];
					if (viewNameAttribute != null) viewNameAttribute.Value = targetViewName;
					document.DocumentElement.AppendChild(targetNode);
				}
			}
			catch { return null; }
		}
		if (targetNode == null && !allowMissingView) return null;
		return new ViewSettingsWriteContext(Common.DisplaySettings.HelpFunctions.ConvertXmlDocToString(document, true), persistenceOwner, targetClassName, targetKey, targetViewName, sourceIsTargetRow);
	}

	/// <summary>
	/// A personal row must be ensured unless the document was read from the target row and that
	/// row's owner is the current user, compared case-insensitively. Example: a target row owned by
	/// VIEWEINSTELLUNGEN gives true, so the user gets an own row.
	/// </summary>
	internal static bool RequiresUserSettingsCopy(string currentUserName, string sourceUserName, bool sourceIsTargetRow)
	{
		return !sourceIsTargetRow || !string.Equals(currentUserName, sourceUserName, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// State can be saved only onto real settings: not when nothing was found and not onto freshly
	/// generated metadata columns.
	/// </summary>
	internal static bool CanSaveStateFrom(ViewSettingsResolutionResult result)
	{
		return !(result.Stage == ViewSettingsResolutionStage.None || result.Stage == ViewSettingsResolutionStage.GeneratedMetadata);
	}

	/// <summary>
	/// Returns the class id the registered-view resolver reports for the view, or -1. The resolver
	/// is asked only for non-link views when the first resolution found nothing or only IXVONIX's
	/// desktop view; a personal or class-default result keeps -1, so no second pass runs.
	/// </summary>
	internal static int ResolveSaveClassId(
		ViewSettingsResolutionResult initialResult,
		bool linkSettings,
		string viewName,
		bool mobile,
		Func<string, bool, int>? registeredViewClassResolver)
	{
		if (linkSettings || registeredViewClassResolver == null ||
			(initialResult.Stage != ViewSettingsResolutionStage.None && initialResult.Stage != ViewSettingsResolutionStage.IxvonixDesktopNamed))
			return -1;
		return registeredViewClassResolver(viewName, mobile);
	}

	/// <summary>
	/// Tries owners in the order current user, VIEWEINSTELLUNGEN, IXVONIX, and within each owner
	/// the records in loader order; the first record whose XML holds the response-named view, with
	/// columns if required, wins. The result names GO_GRIDVIEW_SETTINGS as source class and
	/// "_classdefaults_&lt;id&gt;" as key.
	/// </summary>
	private static ViewSettingsResolutionResult SelectLegacySource(ViewSettingsResolutionRequest request, Func<IReadOnlyList<ViewSettingsLegacySourceRecord>> loader, ViewSettingsResolutionStage stage, bool requireGridColumns)
	{
		IReadOnlyList<ViewSettingsLegacySourceRecord> sources = loader();
		string[] owners = new[] { request.CurrentUserName, request.ViewSettingsUserName, request.AdminUserName };
		for (int ownerIndex = 0; ownerIndex < owners.Length; ownerIndex++)
		{
			for (int sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
			{
				ViewSettingsLegacySourceRecord source = sources[sourceIndex];
				if (!string.Equals(source.Owner, owners[ownerIndex], StringComparison.OrdinalIgnoreCase)) continue;
				string sourceXml = string.Empty;
				byte[] selectedXml = ExtractSettings(source.Xml, request.ResponseViewName, ref sourceXml);
				if (selectedXml.Length == 0) continue;
				if (requireGridColumns && !HasGridColumns(selectedXml)) continue;
				selectedXml = SetResponseViewName(selectedXml, request.ResponseViewName);
				return new ViewSettingsResolutionResult(stage, selectedXml, sourceXml, source.Owner, "_classdefaults_" + request.ClassId, "GO_GRIDVIEW_SETTINGS");
			}
		}
		return new ViewSettingsResolutionResult(ViewSettingsResolutionStage.None, Array.Empty<byte>(), string.Empty, string.Empty, string.Empty, string.Empty);
	}

	/// <summary>
	/// Renames the first view element and reserialises; any other elements keep their names.
	/// </summary>
	private static byte[] SetResponseViewName(byte[] selectedXml, string responseViewName)
	{
		XmlDocument document = SafeXmlReader.LoadXmlDocument(Encoding.UTF8.GetString(selectedXml));
		XmlAttribute? viewNameAttribute = document.SelectSingleNode("/Views/View")?.Attributes?["Viewname"];
		if (viewNameAttribute != null) viewNameAttribute.Value = responseViewName;
		return Encoding.UTF8.GetBytes(Common.DisplaySettings.HelpFunctions.ConvertXmlDocToString(document, true));
	}

	/// <summary>
	/// Builds a view from class metadata: one auto-sized column per name, with width -2 and the
	/// request's class id. No columns gives an empty result so the caller falls through. The owner
	/// is empty and the key is "_metadata_&lt;id&gt;", e.g. "_metadata_17".
	/// </summary>
	private static ViewSettingsResolutionResult CreateMetadataSource(ViewSettingsResolutionRequest request, IReadOnlyList<string> columns)
	{
		if (columns.Count == 0) return new ViewSettingsResolutionResult(ViewSettingsResolutionStage.None, Array.Empty<byte>(), string.Empty, string.Empty, string.Empty, string.Empty);

		Common.DisplaySettings.ViewSettings empty = new(request.ResponseViewName, string.Empty);
		for (int index = 0; index < columns.Count; index++)
		{
			Common.DisplaySettings.GridViewColumn column = empty.GridViewSettings.AddGridViewColumn(index);
			column.ColName = columns[index];
			column.Width = -2;
			column.ClassId = request.ClassId;
			column.AutoSizeColumn = 1;
		}

		string sourceXml = "<Views>" + empty.SaveViewSettingsToXml() + "</Views>";
		byte[] selectedXml = Encoding.UTF8.GetBytes(sourceXml);
		return new ViewSettingsResolutionResult(ViewSettingsResolutionStage.GeneratedMetadata, selectedXml, sourceXml, string.Empty, "_metadata_" + request.ClassId, "TDM_CLASS_DESCRIPTION");
	}

	/// <summary>
	/// A missing id becomes long.MinValue, so any record with a real id ranks newer.
	/// </summary>
	private static long ReadSourceObjectId(object? value)
	{
		return value == null || value == DBNull.Value ? long.MinValue : Convert.ToInt64(value);
	}

	/// <summary>
	/// Tells whether a single-view XML has columns. Any legacy GridViewColumn element counts;
	/// otherwise the decoded ColumnSettings JSON must be longer than two characters, so "[]" gives
	/// false and a non-empty array gives true. Empty input gives false, while XML or base64 that
	/// cannot be decoded counts as having columns.
	/// </summary>
	internal static bool HasGridColumns(byte[] xml)
	{
		if (xml.Length == 0) return false;
		try
		{
			XmlDocument document = SafeXmlReader.LoadXmlDocument(Encoding.UTF8.GetString(xml));
			if (document.SelectSingleNode("//GridViewSettings/Columns/GridViewColumn") != null) return true;
			string? base64 = document.SelectSingleNode("//WebGridViewSettings")?.Attributes?["ColumnSettings"]?.Value;
			if (string.IsNullOrEmpty(base64)) return false;
			string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(base64)).Trim();
			return decoded.Length > 2;
		}
		catch { return true; }
	}

	/// <summary>
	/// Returns the view named viewName wrapped in a Views root, searching first under a Views root
	/// and then a lone View root. xmlSettings is set to the whole decoded text before parsing, even
	/// when the view is missing. Any error yields an empty array, which callers treat as not found.
	/// </summary>
	private static byte[] ExtractSettings(byte[] xmlBytes, string viewName, ref string xmlSettings)
	{
		byte[] setting = Array.Empty<byte>();
		try
		{
			string xml = Encoding.UTF8.GetString(xmlBytes);
			xmlSettings = xml;
			XmlDocument doc = SafeXmlReader.LoadXmlDocument(xml);

			// prüfen ob einzelne View einen Viewnamen hat
			XmlNodeList? viewList = doc.DocumentElement?.SelectNodes($"/Views/View[@Viewname={Common.Objects.HelpFunctions.XPathLiteral(viewName)}]");
			if (viewList != null && viewList.Count > 0 && viewList[0] != null)
			{
				setting = Encoding.UTF8.GetBytes("<Views>" + viewList[0]!.OuterXml + "</Views>");
			}
			else
			{
				viewList = doc.DocumentElement?.SelectNodes($"/View[@Viewname={Common.Objects.HelpFunctions.XPathLiteral(viewName)}]");
				if (viewList != null && viewList.Count > 0)
				{
					if (viewList[0] != null)
					{
						setting = Encoding.UTF8.GetBytes("<Views>" + viewList[0]!.OuterXml + "</Views>");
					}
				}
			}
		}
		catch { }   // Fehler beim Laden abfangen und default Viewsettings zurück geben

		return setting;
	}

	/// <summary>
	/// Wraps a document whose root is a single View in a Views root so that /Views/View paths find
	/// it; other documents, empty input and unparsable text are returned unchanged.
	/// </summary>
	internal static string PreparePrivateCallerXml(string sourceXml)
	{
		if (string.IsNullOrWhiteSpace(sourceXml)) return sourceXml;
		try
		{
			XmlDocument document = SafeXmlReader.LoadXmlDocument(sourceXml);
			XmlElement? documentElement = document.DocumentElement;
			return documentElement != null && documentElement.Name == "View" ? "<Views>" + document.DocumentElement!.OuterXml + "</Views>" : sourceXml;
		}
		catch { return sourceXml; }
	}
}
