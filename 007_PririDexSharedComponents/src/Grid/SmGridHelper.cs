/*
 * Provides static helpers that grid components use to load, resolve and save view settings,
 * compute icon sizes and date or number formats, and call the server endpoints for view data.
 * Opening a grid typically runs LoadGridViewSettings, which calls GetGridViewSettingsAsync and
 * decodes the returned base64 settings XML through the Extract helpers, each keyed by
 * GetCanonicalSettingsResponseViewName. Next, GetViewDataAdvancedDtsAsync returns a DtsInfo, and
 * FetchDataDts and the cache-refresh methods send its ViewName back to the server. Every method is
 * static and works on the IAccountManagement or HttpClient it is given. The only state they touch
 * is the cached database parameter store, which UpdateParameter rewrites and saves after a
 * successful server write.
 */
using System.Xml;
using System.Web;
using System.Text;
using System.Text.Json;
using System.Net.Http.Json;

using Telerik.Blazor.Components;

using PririDex.Common;
using PririDex.Common.Enum;
using PririDex.Common.Grid;
using PririDex.Common.Icons;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Requests;
using PririDex.Common.Database;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Identity;
using PririDex.Common.Models.Views;
using PririDex.Common.FilterAndGroups;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Infrastructure.Data;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.DisplaySettings.Columns;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;
using Exception = System.Exception;

using DataSourceRequest = Telerik.DataSource.DataSourceRequest;

namespace PririDex.SharedComponents.Grid;

/// <summary>
/// Static helper class providing methods for grid data management.
/// </summary>
public abstract class SmGridHelper
{

	/// <summary>
	/// Represents an empty parameter value.
	/// </summary>
	public const string PARAMETER_EMPTY = "(LEER)";

	/// <summary>
	/// Fallback used by GetDefaultDateTimeFormat when the server setting is missing or blank; it is
	/// then converted like any stored format, because ResolveDateTimePattern treats its input as a
	/// format and not as a finished pattern.
	/// </summary>
	private const string DefaultDateTimePattern = "dd.MM.yyyy";

	#region ViewSettings-Helper

	/// <summary>
	/// Overlay stored view settings with explicit caller-provided values.
	/// Null properties on the initial object fall through to the persisted
	/// (or default) values so seeding every known flag is unnecessary.
	/// </summary>
	internal static ViewSettingsObject? ResolveInitialViewSettings(ViewSettingsObject? storedSettings, ViewSettingsObject? initialSettings)
	{
		// A null initial object means the caller has no overrides, so the stored object itself is
		// returned, not a new merged one.
		if (initialSettings == null)
		{
			return storedSettings;
		}

		// With nothing stored, the caller's object stands alone and any of its null flags stay
		// null.
		if (storedSettings == null)
		{
			return initialSettings;
		}

		// Each flag takes the caller's value when it is non-null and the stored value otherwise.
		// For example, initial ShowFilter null with stored true gives true, while initial false
		// beats stored true. Only the thirteen flags listed here are set on the new object;
		// anything else keeps the defaults of a fresh ViewSettingsObject.
		ViewSettingsObject resolved = new()
		{
			ShowFilter = initialSettings.ShowFilter ?? storedSettings.ShowFilter,
			ShowGrouping = initialSettings.ShowGrouping ?? storedSettings.ShowGrouping,
			ShowDisplayFields = initialSettings.ShowDisplayFields ?? storedSettings.ShowDisplayFields,
			ShowParentInLinkList = initialSettings.ShowParentInLinkList ?? storedSettings.ShowParentInLinkList,
			ShowClassIcons = initialSettings.ShowClassIcons ?? storedSettings.ShowClassIcons,
			ShowDocStatus = initialSettings.ShowDocStatus ?? storedSettings.ShowDocStatus,
			ShowOnlyValid = initialSettings.ShowOnlyValid ?? storedSettings.ShowOnlyValid,
			ShowRecycled = initialSettings.ShowRecycled ?? storedSettings.ShowRecycled,
			ShowOnlyNewestVersion = initialSettings.ShowOnlyNewestVersion ?? storedSettings.ShowOnlyNewestVersion,
			SaveLastSelection = initialSettings.SaveLastSelection ?? storedSettings.SaveLastSelection,
			NaturalSort = initialSettings.NaturalSort ?? storedSettings.NaturalSort,
			ShowGridFilter = initialSettings.ShowGridFilter ?? storedSettings.ShowGridFilter,
			AutoSizeGrid = initialSettings.AutoSizeGrid ?? storedSettings.AutoSizeGrid
		};

		return resolved;
	}

	/// <summary>
	/// Picks a default sort field for recycled-item views. It returns null unless recycled items
	/// are shown, no sort exists yet and columns are given. Otherwise it returns the FieldName of
	/// the first column whose ColName equals GO_REC_DATE ignoring case, or null when no column
	/// matches.
	/// </summary>
	internal static string? ResolveRecycledDefaultSortMember(
		bool showRecycled,
		bool hasExistingOrPersistedSort,
		IEnumerable<GridViewColumn>? columns)
	{
		if (!showRecycled || hasExistingOrPersistedSort || columns == null)
		{
			return null;
		}

		GridViewColumn? recycleColumn = columns.FirstOrDefault(column =>
			string.Equals(column.ColName, "GO_REC_DATE", StringComparison.OrdinalIgnoreCase));

		return recycleColumn?.FieldName;
	}

	/// <summary>
	/// Resolve date/time display pattern for runtime grid columns.
	/// Falls back to Server setting "IXVONIXClient/GridView/DateTime".
	/// </summary>
	public static string ResolveDateTimePattern(IAccountManagement stateProvider, string? storedDateTimeFormat)
	{
		// The server default is looked up even when a stored format exists, because the
		// two-argument overload decides which of the two wins.
		return ResolveDateTimePattern(storedDateTimeFormat, GetDefaultDateTimeFormat(stateProvider));
	}

	/// <summary>
	/// Resolve date/time display pattern from an already-loaded grid parameter.
	/// </summary>
	public static string ResolveDateTimePattern(string? storedDateTimeFormat, string defaultDateTimeFormat)
	{
		// Only null or empty stored formats fall back to the default. A whitespace-only stored
		// format is kept here, whereas GetDefaultDateTimeFormat treats whitespace as missing.
		string dateTimeFormat = string.IsNullOrEmpty(storedDateTimeFormat)
			? defaultDateTimeFormat
			: storedDateTimeFormat;
		return DateTimeFormatHelper.ConvertDateTimeFormatToPattern(dateTimeFormat);
	}

	/// <summary>
	/// Resolve Telerik display format for runtime grid columns.
	/// </summary>
	public static string ResolveDateTimeDisplayFormat(IAccountManagement stateProvider, string? storedDateTimeFormat)
	{
		// Wraps the resolved pattern as a composite format item. For example, pattern dd.MM.yyyy
		// becomes {0:dd.MM.yyyy}, which string.Format-style display formatting accepts.
		return "{0:" + ResolveDateTimePattern(stateProvider, storedDateTimeFormat) + "}";
	}

	/// <summary>
	/// Render a numeric cell using the column's number format
	/// (<see cref="ColumnSetting.NumberFormat"/>).
	/// </summary>
	public static string FormatNumberCell(object? item, ColumnSetting column)
	{
		// Rows that are not SeltavanItem, and rows with no value for the column's FieldName,
		// render as an empty string instead of failing.
		if (item is not SeltavanItem seltavanItem ||
			!seltavanItem.TryGetValue(column.FieldName, out object? value))
		{
			return string.Empty;
		}

		// The column's NumberFormat and its dot-decimal flag both go to the formatter, so two
		// columns with the same value can render differently.
		return NumberFormatHelper.FormatCell(value, column.NumberFormat, column.NumberFormatDotDecimal);
	}

	/// <summary>
	/// Resolve default date/time format pattern from server settings.
	/// </summary>
	private static string GetDefaultDateTimeFormat(IAccountManagement stateProvider)
	{
		// Each step of the chain is null-conditional, so a missing parameter store or a missing
		// setting yields null and falls through to the built-in pattern below.
		string? value = stateProvider.GetDatabaseParameter()?.GetSetting("IXVONIXClient", "GridView", "DateTime", true)?.Value;
		if (!string.IsNullOrWhiteSpace(value))
		{
			return value;
		}

		return DefaultDateTimePattern;
	}

	/// <summary>
	/// Build request-only columns with runtime format metadata.
	/// Keep client ViewSettings columns unchanged.
	/// </summary>
	public static async Task<List<GridViewColumn>?> CreateServerRequestColumnsAsync(IAccountManagement stateProvider, List<GridViewColumn>? columns)
	{
		// Null in gives null out, so the result can go straight into a request's nullable column
		// list.
		if (columns == null)
		{
			return null;
		}

		// Without a class manager no column type can be checked, so the caller's own list comes
		// back uncloned and without added format metadata.
		ClassManager? classManager = stateProvider.GetClassManager();
		if (classManager == null)
		{
			return columns;
		}

		// Resolved once before the loop so the server setting is not read again for every column.
		string defaultDateTimeFormat = GetDefaultDateTimeFormat(stateProvider);

		List<GridViewColumn> serverColumns = new(columns.Count);
		foreach (GridViewColumn column in columns)
		{
			// Each column is cloned and added before any check, so the result always has the same
			// count and order as the input, and only the clones are modified below.
			GridViewColumn clonedColumn = column.Clone();
			serverColumns.Add(clonedColumn);

			// A column without a ColName cannot be looked up in the class model and goes out as a
			// plain clone.
			if (string.IsNullOrEmpty(clonedColumn.ColName))
			{
				continue;
			}

			Class? classObj = await classManager.GetClassAsync(clonedColumn.ClassId);
			if (classObj == null)
			{
				continue;
			}

			ClassColumn? classColumn = classManager.GetColumn(classObj, clonedColumn.ColName);
			// Only columns whose internal type is DateTime get format metadata; an unknown column
			// (null classColumn) also fails this test and is skipped.
			if (classColumn?.GetInternalColumnType() != typeof(DateTime))
			{
				continue;
			}

			// A null attribute type becomes the enum's default value, so the TimeSpan check below
			// still has a value to compare.
			AttributeType internalColumnType = classColumn.GetColumnType() ?? default;

			// TimeSpanType attributes report DateTime as their internal type but are excluded, so
			// durations are not given a date format.
			if (internalColumnType == AttributeType.TimeSpanType)
			{
				continue;
			}

			clonedColumn.ColumnType = typeof(DateTime);
			// The pattern comes from the original column's stored format and falls back to the
			// server default. For example, an empty stored format with a server default of
			// dd.MM.yyyy yields that pattern after conversion.
			clonedColumn.DateTimeFormat = ResolveDateTimePattern(
				column.DateTimeFormat,
				defaultDateTimeFormat);
		}

		return serverColumns;
	}

	#endregion

	#region Tree index

	/// <summary>
	/// Reorders the row at index 1 against the row at index 2; TreeIndexUp below uses the row at
	/// index 0.
	/// </summary>
	public static Task<bool> TreeIndexDown(IAccountManagement stateProvider, List<SeltavanItem>? lstItems)
	{
		return TreeIndex(stateProvider, lstItems, 2);
	}

	public static Task<bool> TreeIndexUp(IAccountManagement stateProvider, List<SeltavanItem>? lstItems)
	{
		return TreeIndex(stateProvider, lstItems, 0);
	}

	/// <summary>
	/// Expects a window of rows in which index 1 is the moved row and idx points at its neighbour.
	/// It exchanges their row-order values through one server request and returns true once that
	/// request has been sent, without inspecting the response. It returns false when there is no
	/// class manager, no row at index 1 or idx, or no row-order field.
	/// </summary>
	private static async Task<bool> TreeIndex(IAccountManagement stateProvider, List<SeltavanItem>? lstItems, int idx)
	{
		bool result = false;
		ClassManager? cm = stateProvider.GetClassManager();
		if (lstItems?[1] != null && cm != null)
		{
			SeltavanItem item1 = lstItems[1];
			string keyName = string.Empty;
			// Keys are copied into a list so they can be scanned by index. The row-order key is
			// matched by suffix, so any prefixed key ending in _GO_ROWORDER qualifies and the
			// first match wins.
			List<string> keys = [.. item1.Keys];

			for (int i = 0; i < keys.Count; i++)
			{
				if (keys[i].EndsWith("_GO_ROWORDER"))
				{
					keyName = keys[i];
					break;
				}
			}

			if (!string.IsNullOrEmpty(keyName) && lstItems[idx] != null)
			{
				SeltavanItem itemIdx = lstItems[idx];
				// data1 holds the moved row's order and data2 the neighbour's. They are written
				// crosswise below (Object1 gets data2, Object2 gets data1), so each row takes the
				// other's value.
				object data1 = item1[keyName];
				object data2 = itemIdx[keyName];

				//Gleicher wert muss auf der objektid sortiert werden
				if (data1.ToString() == data2.ToString())
				{
					if (idx == 0)
					{
						//1. Item wird runtergezogen. RowOrder soll <= als das 0 Item sein...
						if (itemIdx.GetObjectId() < item1.GetObjectId())
						{
							data2 = itemIdx.GetObjectId();
							data1 = item1.GetObjectId();
						}
						else
						{
							data1 = itemIdx.GetObjectId();
							data2 = item1.GetObjectId();
						}
					}
					else if (idx == 2)
					{
						//0 Item wird nach 1 gezogen. RowOrder soll >= als das 1 Item sein...
						if (itemIdx.GetObjectId() > item1.GetObjectId())
						{
							data2 = itemIdx.GetObjectId();
							data1 = item1.GetObjectId();
						}
						else
						{
							data1 = itemIdx.GetObjectId();
							data2 = item1.GetObjectId();
						}
					}
				}

				TreeIndexRequest req = new TreeIndexRequest();

				// Object1 is the moved row. The class manager's check decides whether row order
				// applies at all. The class's own table is used when the class itself has the
				// column, otherwise the superclass's table. If the superclass cannot be loaded,
				// the table stays empty.
				int classId = item1.GetClassId();
				Class? cl = await cm.GetClassAsync(classId);
				if (cl != null)
				{
					if (stateProvider.GetClassManager()?.HasColumn(cl, "GO_ROWORDER") == true)
					{
						string sTable = string.Empty;
						if (cl.HasColumn("GO_ROWORDER"))
						{
							sTable = cl.TableName;
						}
						else
						{
							Class? superClass = await cm.GetClassAsync(cl.SuperClassId);
							if (superClass != null)
							{
								sTable = superClass.TableName;
							}
						}

						req.Object1Table = sTable;
						req.Object1Column = "GO_ROWORDER";
						req.Object1Value = data2.ToString();
						req.Object1Id = item1.GetObjectId().ToString();
					}
				}

				// Object2 is the neighbour, resolved the same way. If either class lacks the
				// column, that half of the request stays unset while the other half is still sent.
				classId = itemIdx.GetClassId();
				cl = await cm.GetClassAsync(classId);
				if (cl != null && cm.HasColumn(cl, "GO_ROWORDER"))
				{
					string sTable = string.Empty;
					if (cl.HasColumn("GO_ROWORDER"))
					{
						sTable = cl.TableName;
					}
					else
					{
						Class? superClass = await cm.GetClassAsync(cl.SuperClassId);
						if (superClass != null)
						{
							sTable = superClass.TableName;
						}
					}

					req.Object2Table = sTable;
					req.Object2Column = "GO_ROWORDER";
					req.Object2Value = data1.ToString();
					req.Object2Id = itemIdx.GetObjectId().ToString();
				}

				// The request is sent to the tree-index endpoint with the session token; the typed
				// response object is not read afterwards.
				PostData<TreeIndexResponse> pd = new(stateProvider);
				req.Token = stateProvider.GetTokenId();
				await pd.PostDataObject("Datamodel/UpdateTreeIndex", stateProvider.GetHttpClient(),
						req, typeof(TreeIndexRequest), null);

				result = true;
			}
		}
		return result;
	}

	#endregion Tree index

	#region Icons



	/// <summary>
	/// Sets classUrl to the class's open icon. When revision is true and a user is known, it also
	/// sets revisionUrl to a revision-state icon built from the row. Both are ref parameters, so
	/// values already held are kept whenever a branch is skipped, and a null class leaves both
	/// untouched.
	/// </summary>
	public static void GetImageUrls(IImageCacheService imgCache, IAccountManagement stateProvider, Class? c, bool revision,
		SeltavanItem row, ref string? classUrl, ref string? revisionUrl)
	{
		if (c == null)
		{
			return;
		}

		// The non-file-managed size is used for both icons, so revision icons always match the
		// plain class icon size.
		int iconSize = GetClassIconSize(stateProvider, false);
		classUrl = MenuLoader.GetImageUrl(imgCache, stateProvider, iconSize, c.IconOpen);

		User? user = stateProvider.GetUser();
		if (revision && user != null)
		{
			int userId = user.Id;
			string revName = "REVISION_STG";
			string stateName = "STATE";
			string userName = "USER_OBJECT_ID";

			// Each column name is tried as is, then with the class id appended. For example,
			// REVISION_STG becomes REVISION_STG_42 for class 42 when the row only has the suffixed
			// key.
			if (!row.ContainsKey(revName))
			{
				revName += "_" + c.Id.ToString();
			}

			if (!row.ContainsKey(userName))
			{
				userName += "_" + c.Id.ToString();
			}

			if (!row.ContainsKey(stateName))
			{
				stateName += "_" + c.Id.ToString();
			}

			// All three columns must exist under one of the two names, otherwise no revision icon
			// is produced.
			if (row.ContainsKey(revName) && row.ContainsKey(userName) && row.ContainsKey(stateName))
			{
				// -1 marks a missing value. Null or DBNull keeps -1 and suppresses the icon, but
				// int.TryParse writes 0 on failure, so an unparseable value counts as 0 and passes
				// the check.
				int rev = -1;
				int usr = -1;
				int stg = -1;
				if (row[revName] != null && row[revName] != DBNull.Value)
				{
					int.TryParse(row[revName].ToString(), out rev);
				}

				if (row[userName] != null && row[userName] != DBNull.Value)
				{
					int.TryParse(row[userName].ToString(), out usr);
				}

				if (row[stateName] != null && row[stateName] != DBNull.Value)
				{
					int.TryParse(row[stateName].ToString(), out stg);
				}

				if (rev > -1 && usr > -1 && stg > -1)
				{
					// The image name depends on state, revision, the row's owning user and the
					// current user's id; an empty name means no revision icon is shown.
					string revStateImg = MenuLoader.GetStateImageNames(stg, rev, usr, userId);
					if (!string.IsNullOrEmpty(revStateImg))
					{
						revisionUrl = MenuLoader.GetImageUrl(imgCache, stateProvider, iconSize, revStateImg);
					}
				}
			}
		}
	}

	/// <summary>
	/// Maps the user's IconSize option to pixels and defaults to 24 when options are missing or
	/// hold an unlisted value. File-managed views double the size, so IconSize32 gives 64 and
	/// missing options give 48.
	/// </summary>
	public static int GetClassIconSize(IAccountManagement stateProvider, bool fileManaged)
	{
		int classIconSize = 24;
		OptionModel? options = stateProvider.GetOptions();
		if (options != null)
		{
			if (options.IconSize == PririDex.Common.Objects.Grid.IconSizeEnum.IconSize16)
			{
				classIconSize = 16;
			}
			else if (options.IconSize == PririDex.Common.Objects.Grid.IconSizeEnum.IconSize24)
			{
				classIconSize = 24;
			}
			else if (options.IconSize == PririDex.Common.Objects.Grid.IconSizeEnum.IconSize32)
			{
				classIconSize = 32;
			}
			else if (options.IconSize == PririDex.Common.Objects.Grid.IconSizeEnum.IconSize48)
			{
				classIconSize = 48;
			}
		}

		if (fileManaged)
		{
			classIconSize *= 2;
		}

		return classIconSize;
	}

	/// <summary>
	/// Same mapping as the class icon, but read from the effective tree setting, without doubling,
	/// and 24 for any other value.
	/// </summary>
	public static int GetTreeIconSize(IAccountManagement stateProvider)
	{
		return stateProvider.GetEffectiveTreeIconSize() switch
		{
			PririDex.Common.Objects.Grid.IconSizeEnum.IconSize16 => 16,
			PririDex.Common.Objects.Grid.IconSizeEnum.IconSize24 => 24,
			PririDex.Common.Objects.Grid.IconSizeEnum.IconSize32 => 32,
			PririDex.Common.Objects.Grid.IconSizeEnum.IconSize48 => 48,
			_ => 24
		};
	}

	/// <summary>
	/// Icons of 16 px or less get no right spacing; larger ones get 5px. The returned text already
	/// ends with a semicolon for inline style use.
	/// </summary>
	public static string GetClassIconRightPx(IAccountManagement stateProvider, bool fileManaged)
	{
		string rightPx = "5px;";
		if (GetClassIconSize(stateProvider, fileManaged) <= 16)
		{
			rightPx = "0px;";
		}

		return rightPx;
	}

	/// <summary>
	/// Adds 8 px of padding to the icon size, so a 24 px icon gives 32px and a file-managed 24 px
	/// icon (48) gives 56px; GetClassIconWidth returns the same number without the unit.
	/// </summary>
	public static string GetClassIconWidthPx(IAccountManagement stateProvider, bool fileManaged)
	{
		return (GetClassIconSize(stateProvider, fileManaged) + 8) + "px";
	}

	public static int GetClassIconWidth(IAccountManagement stateProvider, bool fileManaged)
	{
		return GetClassIconSize(stateProvider, fileManaged) + 8;
	}
	#endregion Icons

	#region Utils

	/// <summary>
	/// All lookups go through DatabaseParameter. The overloads below fix the application to the
	/// client section, and GetGridParameterValue also fixes the grid section.
	/// </summary>
	public static string GetParameterValue(IAccountManagement stateProvider, string app, string section, string parameterName,
	string defaultValue)
	{
		return DatabaseParameter.GetParameterValue(stateProvider, app, section, parameterName, defaultValue);
	}

	public static string GetGridParameterValue(IAccountManagement stateProvider, string parameterName, string defaultValue)
	{
		return GetParameterValue(stateProvider, "IXVONIXClient", "RadWebGridView", parameterName, defaultValue);
	}

	public static string GetParameterValue(IAccountManagement stateProvider, string section, string parameterName, string defaultValue)
	{
		return GetParameterValue(stateProvider, "IXVONIXClient", section, parameterName, defaultValue);
	}

	/// <summary>
	/// Server switch IXVONIXClient/RadWebGridView/DefaultSortByObjId. Only the
	/// literal value FALSE (case-insensitive, trimmed) disables it.
	/// </summary>
	public static bool GetDefaultSortByObjId(IAccountManagement stateProvider)
	{
		return IsCommonGridSwitchOn(stateProvider, "DefaultSortByObjId");
	}

	/// <summary>
	/// Server switch IXVONIXClient/RadWebGridView/ShowSortClearIcon. Only the
	/// literal FALSE (case-insensitive, trimmed) disables it — same semantics
	/// as GetDefaultSortByObjId.
	/// </summary>
	public static bool GetShowSortClearIcon(IAccountManagement stateProvider)
	{
		return IsCommonGridSwitchOn(stateProvider, "ShowSortClearIcon");
	}

	/// <summary>
	/// A missing store, a missing setting, an empty value or any value other than FALSE all count
	/// as on. For example, " false " trims to false and turns the switch off, while "no" leaves it
	/// on.
	/// </summary>
	private static bool IsCommonGridSwitchOn(IAccountManagement stateProvider, string key)
	{
		string? value = stateProvider.GetDatabaseParameter()?
			.GetSettingsValue("IXVONIXClient", "RadWebGridView", key, false)?.Trim();

		return !string.Equals(value, "FALSE", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Predicate for the per-header indicator cluster. The cluster appears while
	/// a header has an active filter; it appears while a header has an active
	/// sort only when the switch ShowSortClearIcon is on.
	/// </summary>
	internal static bool HasActiveHeaderAction(bool filterSet, bool sortSet, bool showSortClearIcon)
	{
		return filterSet || (sortSet && showSortClearIcon);
	}

	/// <summary>
	/// Posts a single setting to the server. The local cached parameter store is updated and saved
	/// only on an HTTP success whose body has no error message, so a rejected or failed write
	/// leaves the local copy as it was. Transport exceptions are not caught here.
	/// </summary>
	public static async Task UpdateParameter(IAccountManagement stateProvider, string application, string section, string key, string sValue, bool userParameter = true, CancellationToken cancelToken = default)
	{
		JsonSerializerOptions serializerOptions = new()
		{
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
			WriteIndented = true
		};

		UpdateDatabaseParameterRequest p = new()
		{
			Token = stateProvider.GetTokenId(),
			Parameter = new DatabaseParameter()
		};


		PririDex.Common.Objects.Seltavan.SettingsParameter a = new()
		{
			Application = application,
			Section = section,
			Key = key,
			Value = sValue,
			IsUserParameter = userParameter
		};

		p.Parameter.AddSetting(a);
		StringContent jsonContent = new(JsonSerializer.Serialize(p, serializerOptions), Encoding.UTF8, "application/json");
		HttpResponseMessage response = await stateProvider.GetHttpClient().PostAsync(stateProvider.GetHttpClient().BaseAddress?.ToString() + "Datamodel/UpdateDatabaseParameter", jsonContent, cancelToken);
		if (response.IsSuccessStatusCode)
		{
			// The reply is read as FetchDataDtsResponse only to check its ErrorMessage; a null
			// body counts as success.
			FetchDataDtsResponse? responseBody = await response.Content.ReadFromJsonAsync<FetchDataDtsResponse>(serializerOptions, cancelToken);
			if (responseBody?.ErrorMessage != null)
			{
				Log4NetLogger.Debug(typeof(SmGridHelper), $"UpdateParameter rejected for {application}/{section}/{key}: {responseBody.ErrorMessage}");
				return;
			}

			// Upsert keeps the local copy in step with the server without reloading all
			// parameters, and the save then persists that copy.
			stateProvider.GetDatabaseParameter()?.UpsertSetting(application, section, key, sValue, userParameter);
			await stateProvider.SaveDatabaseParameter();
		}
	}

	/// <summary>
	/// Fire-and-forget clear of the server-side view-data cache for the
	/// current token (call on dialog/tab close).
	/// </summary>
	public static async Task ClearViewCache(HttpClient httpClient, string token, CancellationToken cancelToken)
	{
		try
		{
			// The endpoint path is appended to the base address text and the token is passed as a
			// query parameter; any failure, including cancellation, is swallowed below.
			string url = httpClient.BaseAddress?.ToString() + "OpenViewAdvanced/ClearViewCache";
			url += "?token=" + token;

			await httpClient.GetAsync(url, cancelToken);
		}
		catch
		{
			// Server-side cache clear is advisory — it should never block UI cleanup.
		}
	}

	/// <summary>
	/// Non-strict wrapper: every failure is swallowed, and the success flag from the core method is
	/// discarded.
	/// </summary>
	public static async Task FetchDataDtsUpdate(HttpClient httpClient, string token, DtsInfo? dtsInfo, CancellationToken cancelToken)
	{
		await FetchDataDtsUpdateCore(httpClient, token, dtsInfo, cancelToken, strict: false);
	}

	/// <summary>
	/// Strict variant: it returns true on success and otherwise throws InvalidOperationException;
	/// it never returns false.
	/// </summary>
	public static Task<bool> FetchDataDtsUpdateStrictAsync(HttpClient httpClient, string token, DtsInfo? dtsInfo, CancellationToken cancelToken)
	{
		return FetchDataDtsUpdateCore(httpClient, token, dtsInfo, cancelToken, strict: true);
	}

	/// <summary>
	/// Posts the view name so the server refreshes its cached view data. Non-strict mode returns
	/// false for every failure, including exceptions and cancellation caught by the filtered catch.
	/// Strict mode throws InvalidOperationException naming the stage that failed, and exceptions
	/// from the HTTP call itself propagate unwrapped.
	/// </summary>
	private static async Task<bool> FetchDataDtsUpdateCore(HttpClient httpClient, string token, DtsInfo? dtsInfo, CancellationToken cancelToken, bool strict)
	{
		// Without view metadata there is no server view name to refresh.
		if (dtsInfo == null)
		{
			if (strict)
			{
				throw new InvalidOperationException("DTS cache refresh has no view metadata.");
			}

			return false;
		}

		JsonSerializerOptions serializerOptions = new()
		{
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
			WriteIndented = true
		};

		FetchDataDtsRequest fetchRequest = new()
		{
			Token = token,
			ViewName = dtsInfo.ViewName
		};
		StringContent jsonContent = new(JsonSerializer.Serialize(fetchRequest, serializerOptions), Encoding.UTF8, "application/json");

		try
		{
			HttpResponseMessage response = await httpClient.PostAsync(httpClient.BaseAddress?.ToString() + "OpenViewAdvanced/FetchDataDtsUpdateCache", jsonContent, cancelToken);
			if (!response.IsSuccessStatusCode)
			{
				if (strict)
				{
					throw new InvalidOperationException("DTS cache refresh returned an unsuccessful response.");
				}

				return false;
			}

			FetchDataDtsResponse? responseBody = await response.Content.ReadFromJsonAsync<FetchDataDtsResponse>(serializerOptions, cancelToken);
			if (responseBody is null)
			{
				if (strict)
				{
					throw new InvalidOperationException("DTS cache refresh returned no response.");
				}

				return false;
			}

			// A blank ErrorMessage is the only success signal; any text means the server rejected
			// the refresh.
			if (string.IsNullOrWhiteSpace(responseBody.ErrorMessage))
			{
				return true;
			}

			if (strict)
			{
				throw new InvalidOperationException("DTS cache refresh returned a server error.");
			}
		}
		catch when (!strict)
		{
			// The view cache refresh is advisory for non-strict callers.
		}

		// Reached in non-strict mode after a server error message or a swallowed exception.
		return false;
	}

	/// <summary>
	/// Packs the arguments into a FetchDataDtsCall. DownloadProgress is left unset, so calls made
	/// through this overload always use the buffered path.
	/// </summary>
	public static async Task<Data?> FetchDataDts(HttpClient httpClient, string token, DtsInfo? dtsInfo,
		DataSourceRequest dtsRequest, string[] sumColumns, CancellationToken cancelToken, bool isGrouped = false, GetViewQueryResponse? viewQueryResponse = null, string? searchString = null, FetchDataDtsRequest? request = null)
	{
		return await FetchDataDts(new FetchDataDtsCall
		{
			HttpClient = httpClient,
			Token = token,
			DtsInfo = dtsInfo,
			DtsRequest = dtsRequest,
			SumColumns = sumColumns,
			CancelToken = cancelToken,
			IsGrouped = isGrouped,
			ViewQueryResponse = viewQueryResponse,
			SearchString = searchString,
			Request = request
		});
	}

	/// <summary>
	/// Returns null only when the client, token or SumColumns is missing. Otherwise it returns a
	/// Data object, which stays empty when the HTTP status is unsuccessful; transport exceptions
	/// propagate to the caller.
	/// </summary>
	public static async Task<Data?> FetchDataDts(FetchDataDtsCall call)
	{
		if (call.HttpClient == null)
		{
			return null;
		}

		//token
		if (string.IsNullOrEmpty(call.Token))
		{
			return null;
		}

		if (call.SumColumns == null)
		{
			return null;
		}

		Data result = new();

		JsonSerializerOptions serializerOptions = new()
		{
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
			WriteIndented = true
		};

		// The paging, sorting and filtering request is serialized to camelCase JSON and carried as
		// bytes inside the outer request; System.Text.Json writes those bytes as a base64 string
		// when the outer request is serialized.
		byte[]? dtsRequestData = null;
		if (call.DtsRequest != null)
		{
			dtsRequestData = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(call.DtsRequest, serializerOptions));
		}

		// A caller-supplied request object is reused, so extra fields the caller set survive while
		// the fields below are overwritten from the call. ViewName becomes null when there is no
		// DtsInfo.
		call.Request ??= new FetchDataDtsRequest();
		call.Request.Token = call.Token;
		call.Request.ViewName = call.DtsInfo?.ViewName;
		call.Request.DtsRequest = dtsRequestData;
		call.Request.IsGrouped = call.IsGrouped;
		call.Request.SearchString = call.SearchString;
		call.Request.ViewQueryResponse = call.ViewQueryResponse;
		// An empty SumColumns array leaves the request's SumColumns as it was instead of sending
		// an empty array.
		if (call.SumColumns.Length > 0)
		{
			call.Request.SumColumns = call.SumColumns;
		}

		StringContent jsonContent = new(JsonSerializer.Serialize(call.Request, serializerOptions), Encoding.UTF8, "application/json");
		string uri = call.HttpClient.BaseAddress?.ToString() + "OpenViewAdvanced/FetchDataDts";

		// Streaming is opt-in: without a progress sink we keep the plain
		// buffered PostAsync path.
		using HttpRequestMessage? streamingRequest = call.DownloadProgress != null
			? new HttpRequestMessage(HttpMethod.Post, uri) { Content = jsonContent }
			: null;

		using HttpResponseMessage msg = streamingRequest == null
			? await call.HttpClient.PostAsync(uri, jsonContent, call.CancelToken)
			: await call.HttpClient.SendAsync(
				streamingRequest,
				HttpCompletionOption.ResponseHeadersRead,
				call.CancelToken);

		// On the streaming path only the headers have been read at this point, so the body is
		// consumed below through the progress wrapper.
		if (msg.IsSuccessStatusCode)
		{
			FetchDataDtsResponse? fetchResponse = call.DownloadProgress == null
				? await msg.Content.ReadFromJsonAsync<FetchDataDtsResponse>(serializerOptions, call.CancelToken)
				: await ReadFetchDataDtsWithProgressAsync(msg, serializerOptions, call.DownloadProgress, call.CancelToken);
			// ErrorMessage is copied even when null, so callers can check it on any successful
			// response. The envelope and sum columns are copied only when present, and an empty
			// sum list keeps the Data default.
			result.ErrorMessage = fetchResponse?.ErrorMessage;
			if (fetchResponse?.DataEnvelope != null)
			{
				result.DataEnvelope = fetchResponse.DataEnvelope;
			}

			if (fetchResponse?.SumColumns != null && fetchResponse.SumColumns.Count > 0)
			{
				result.SumColumns = fetchResponse.SumColumns;
			}
		}

		return result;
	}

	// Streaming read with download progress. The expected length comes from
	// Content-Length or, when absent, from the X-Seltavan-Payload-Length header
	// converted to its base64 wire length (4*ceil(n/3) chars).
	private static async Task<FetchDataDtsResponse?> ReadFetchDataDtsWithProgressAsync(
		HttpResponseMessage msg,
		JsonSerializerOptions serializerOptions,
		Action<ResponseDownloadProgress> downloadProgress,
		CancellationToken cancelToken)
	{
		// The expected total comes from Content-Length or, failing that, from the payload-length
		// header. NumberStyles.None rejects signs and whitespace. Example: a payload of 10 bytes
		// gives 4*((10+2)/3) = 16 base64 chars. When neither header is usable, the total stays
		// null and is reported as null.
		long? expected = msg.Content.Headers.ContentLength;
		if (expected == null &&
			msg.Headers.TryGetValues("X-Seltavan-Payload-Length", out IEnumerable<string>? lengthHeader) &&
			long.TryParse(lengthHeader.FirstOrDefault(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long payloadBytes))
		{
			// Base64 of the raw DataEnvelope; best-effort estimate for denominator.
			expected = 4 * ((payloadBytes + 2) / 3);
		}

		// Zero progress raised before the first body byte is read.
		downloadProgress(new ResponseDownloadProgress(0, expected, false));

		// The JSON reader pulls the body through the wrapper, so each chunk it reads triggers a
		// progress callback with the running byte count and the completion flag.
		Stream raw = await msg.Content.ReadAsStreamAsync(cancelToken);
		ProgressReadStream body = new(raw, (received, complete) =>
			downloadProgress(new ResponseDownloadProgress(received, expected, complete)));
		await using (body)
		{
			return await JsonSerializer.DeserializeAsync<FetchDataDtsResponse>(
				body,
				serializerOptions,
				cancelToken);
		}
	}

	/// <summary>
	/// Opens a view on the server and returns a DtsInfo with the server's view name and column
	/// types, which later data fetches and cache refreshes send back. Columns first get date
	/// formats from CreateServerRequestColumnsAsync; that call and the notification id lookup run
	/// outside the try, so their exceptions propagate in both modes. Inside the try, non-strict
	/// mode logs and returns null, while strict mode throws InvalidOperationException.
	/// </summary>
	public static async Task<DtsInfo?> GetViewDataAdvancedDtsAsync(IAccountManagement stateProvider, HttpClient httpClient, string token, ChildView childView, DtsInfo? dtsInfo, string viewQuery, List<GridViewColumn>? columns, int? objectId, ViewSettingsObject? viewSettings, List<string>? subQueries, bool clearCache = false, CancellationToken? cancelToken = null, ViewDialogViewIdentity? settingsIdentity = null, bool strict = false)
	{
		DtsInfo? dtsInfoResult = null;

		string notificationOwnerClientId = await childView.GetNotificationOwnerClientId();
		List<GridViewColumn>? serverViewSettings = await CreateServerRequestColumnsAsync(stateProvider, columns);
		// The settings identity's view name takes precedence over the child view's ParentId.
		// DatabaseViewName carries the previous DtsInfo's server view name, and the identity is
		// copied field by field into a new object.
		OpenViewAdvancedDtsRequest request = new()
		{
			Token = token,
			ViewName = settingsIdentity?.ViewName ?? childView.ParentId,
			ViewQuery = viewQuery,
			ViewSettings = serverViewSettings,
			ObjectId = objectId,
			ViewKeyName = childView.GetKeyName(),
			DatabaseViewName = dtsInfo?.ViewName,
			NotificationOwnerClientId = notificationOwnerClientId,
			IsMobile = stateProvider.DeviceMode switch
			{
				DeviceClass.Phone => true,
				DeviceClass.Tablet => true,
				_ => false
			},
			ViewSettingsObject = viewSettings,
			SettingsIdentity = settingsIdentity == null ? null : new ViewDialogViewIdentity
			{
				ViewName = settingsIdentity.ViewName,
				IsMobile = settingsIdentity.IsMobile,
				LinkParentClassId = settingsIdentity.LinkParentClassId,
				LinkChildClassId = settingsIdentity.LinkChildClassId,
				LinkObjectId = settingsIdentity.LinkObjectId,
				LinkDirection = settingsIdentity.LinkDirection
			},
			SubQueryXml = subQueries,
			ClearCache = clearCache
		};

		try
		{
			JsonSerializerOptions serializerOptions = new()
			{
				PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
				WriteIndented = true
			};

			StringContent jsonContent = new(JsonSerializer.Serialize(request, serializerOptions), Encoding.UTF8, "application/json");
			HttpResponseMessage response = await httpClient.PostAsync(httpClient.BaseAddress?.ToString() + "OpenViewAdvanced/OpenViewAdvancedDts", jsonContent, cancelToken ?? CancellationToken.None);
			if (response.IsSuccessStatusCode)
			{
				OpenViewAdvancedDtsResponse? responseBody = await response.Content.ReadFromJsonAsync<OpenViewAdvancedDtsResponse>(serializerOptions, cancelToken ?? CancellationToken.None);
				if (responseBody != null)
				{
					List<ColumnType>? columnTypeList = null;
					// Column types arrive as UTF-8 JSON bytes and are deserialized with default
					// System.Text.Json options, not the camelCase options used for the request.
					if (responseBody.Columns != null && responseBody.Columns.Length > 0)
					{
						columnTypeList = JsonSerializer.Deserialize<List<ColumnType>>(Encoding.UTF8.GetString(responseBody.Columns));
					}

					// Any non-null body yields a DtsInfo, even when ViewName and ColumnTypes keep
					// their defaults.
					dtsInfoResult = new DtsInfo();
					if (!string.IsNullOrEmpty(responseBody.ViewName))
					{
						dtsInfoResult.ViewName = responseBody.ViewName;
					}

					if (columnTypeList != null)
					{
						dtsInfoResult.ColumnTypes = columnTypeList;
					}
				}
			}
			else if (strict)
			{
				throw new InvalidOperationException("DTS view load returned an unsuccessful response.");
			}
		}
		catch (Exception ex)
		{
			// In strict mode this also catches the unsuccessful-response exception thrown inside
			// the try and rewraps it as a general load failure, with the original as inner
			// exception.
			if (strict)
			{
				throw new InvalidOperationException("DTS view load failed.", ex);
			}

			Log4NetLogger.Debug(typeof(SmGridHelper), "GetViewDataAdvancedDtsAsync failed", ex);
		}

		// Reached in strict mode when the call succeeded but the body deserialized to null.
		if (strict && dtsInfoResult == null)
		{
			throw new InvalidOperationException("DTS view load returned no metadata.");
		}

		return dtsInfoResult;
	}

	/// <summary>
	/// Case-insensitive: "1" and "true" give true, "0" and "false" give false. Blank or anything
	/// else, such as "yes" or " 1" with a leading space, gives null so callers can fall back.
	/// </summary>
	private static bool? ParsePersistedFlag(string? value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return null;
		}

		if (string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
			string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}

		if (string.Equals(value, "0", StringComparison.OrdinalIgnoreCase) ||
			string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}

		return null;
	}

	/// <summary>
	/// Maps stored attribute names onto flags, for example ShowParents to ShowParentInLinkList and
	/// HopObject to SaveLastSelection. Each listed flag is overwritten, with null when the stored
	/// text is blank or unrecognised. NaturalSort instead defaults to true, so only an explicit 0
	/// or false in CustomSorting turns it off.
	/// </summary>
	internal static void ApplyPersistedViewSettings(ViewSettingsObject target, ViewSettingsData data)
	{
		target.ShowParentInLinkList = ParsePersistedFlag(data.ShowParents);
		target.ShowClassIcons = ParsePersistedFlag(data.ShowClassIcon);
		target.ShowDocStatus = ParsePersistedFlag(data.ShowStatusIcon);
		target.ShowOnlyValid = ParsePersistedFlag(data.EffectiveDateOnly);
		target.ShowOnlyNewestVersion = ParsePersistedFlag(data.NewestRevision);
		target.SaveLastSelection = ParsePersistedFlag(data.HopObject);
		target.NaturalSort = string.IsNullOrWhiteSpace(data.CustomSorting)
			? true
			: (ParsePersistedFlag(data.CustomSorting) ?? true);
	}

	/// <summary>
	/// Null settings and a null flag both count as shown; only an explicit false hides the class
	/// icon.
	/// </summary>
	internal static bool ShouldRenderClassIcon(ViewSettingsObject? settings)
	{
		if (settings == null)
		{
			return true;
		}

		return settings.ShowClassIcons != false;
	}

	/// <summary>
	/// Same rule as ShouldRenderClassIcon, applied to the document status flag.
	/// </summary>
	internal static bool ShouldRenderDocumentStatus(ViewSettingsObject? settings)
	{
		if (settings == null)
		{
			return true;
		}

		return settings.ShowDocStatus != false;
	}

	/// <summary>
	/// Example: with class icons hidden, a file-managed view that shows status gives true; the same
	/// settings in a view that is not file-managed give false unless a header action still needs
	/// the column.
	/// </summary>
	internal static bool ShouldRenderClassIdColumn(ViewSettingsObject? settings, bool fileManagedView, bool hasActiveHeaderAction = false)
	{
		bool hasVisibleContent = ShouldRenderClassIcon(settings) ||
			(fileManagedView && ShouldRenderDocumentStatus(settings));

		// Keep the column alive when an active sort/filter action must be exposed.
		return hasVisibleContent || hasActiveHeaderAction;
	}

	/// <summary>
	/// Clears stored column widths and the table width so columns fill the grid. The column with id
	/// root-ClassId keeps its width when preserveClassIdWidth is true. The list is copied and
	/// reassigned so the state receives a new collection.
	/// </summary>
	internal static void ApplyWholeGridFillRuntimeState<TItem>(GridState<TItem> state, bool preserveClassIdWidth)
	{
		List<GridColumnState> columnStates = state.ColumnStates.ToList();
		for (int i = 0; i < columnStates.Count; i++)
		{
			if (columnStates[i].Id == "root-ClassId" && preserveClassIdWidth)
			{
				continue;
			}

			columnStates[i].Width = null;
		}

		state.ColumnStates = columnStates;
		state.TableWidth = null;
	}

	/// <summary>
	/// Base64 is decoded to UTF-8 XML. Invalid base64 throws FormatException and malformed XML
	/// throws XmlException; neither is caught here.
	/// </summary>
	private static bool? ExtractAutoSizeGridFromBase64(string base64, string viewName, bool isMobile)
	{
		return ExtractAutoSizeGridFromXml(Encoding.UTF8.GetString(Convert.FromBase64String(base64)), viewName, isMobile);
	}

	internal static bool? ExtractAutoSizeGridFromXml(string xml, string viewName, bool isMobile)
	{
		if (string.IsNullOrWhiteSpace(xml))
		{
			return null;
		}

		XmlDocument xmlDoc = new();
		xmlDoc.LoadXml(xml);

		// Both names are canonicalised, for example "Orders" and, on mobile, "Orders - Mobile".
		// XPathLiteral turns each into a quoted XPath literal for the Viewname attribute match.
		string originalViewName = GetCanonicalSettingsResponseViewName(viewName, mobile: false);
		string canonicalViewName = GetCanonicalSettingsResponseViewName(viewName, isMobile);
		XmlNodeList? nodelist = xmlDoc.DocumentElement?.SelectNodes(
			$"/Views/View[@Viewname={PririDex.Common.Objects.HelpFunctions.XPathLiteral(canonicalViewName)}]/GridViewSettings");

		// On mobile, fall back to the original view node when the mobile node
		// has no GridViewSettings yet.
		if (isMobile && (nodelist == null || nodelist.Count == 0))
		{
			nodelist = xmlDoc.DocumentElement?.SelectNodes(
				$"/Views/View[@Viewname={PririDex.Common.Objects.HelpFunctions.XPathLiteral(originalViewName)}]/GridViewSettings");
		}

		if (nodelist == null || nodelist.Count <= 0)
		{
			return null;
		}

		// Only the first matching GridViewSettings node is read, and its AutoSize attribute goes
		// through the same flag parser, so a missing attribute gives null.
		return ParsePersistedFlag(nodelist[0]?.Attributes?["AutoSize"]?.Value);
	}

	public static ViewSettingsData? ExtractViewSettingsFromBase64(string base64, string viewName, bool isMobile)
	{
		return ExtractViewSettingsFromXml(Encoding.UTF8.GetString(Convert.FromBase64String(base64)), viewName, isMobile);
	}

	/// <summary>
	/// Returns null for blank XML, for a matching view node without a Version attribute, or when
	/// the node has no ViewSettings child. Each ViewSettingsData field is the raw attribute text,
	/// or null when the attribute is absent.
	/// </summary>
	public static ViewSettingsData? ExtractViewSettingsFromXml(string xml, string viewName, bool isMobile)
	{
		ViewSettingsData? vsData = null;
		string originalViewName = GetCanonicalSettingsResponseViewName(viewName, mobile: false);
		viewName = GetCanonicalSettingsResponseViewName(viewName, isMobile);

		if (string.IsNullOrWhiteSpace(xml))
		{
			return vsData;
		}

		XmlDocument xmlDoc = new();
		xmlDoc.LoadXml(xml);

		if (xmlDoc.DocumentElement != null)
		{
			// The selector may switch viewName to an alternative mobile name through ref, and the
			// ViewSettings lookup below then uses that name.
			XmlNodeList? nodelist = SelectSettingsResponseViewNodes(
				xmlDoc.DocumentElement,
				ref viewName,
				originalViewName,
				isMobile);

			string? version = null;
			if (nodelist is not null && nodelist.Count > 0 && nodelist[0] != null)
			{
				version = nodelist[0]?.Attributes?["Version"]?.Value;
			}

			// On mobile, fall back to the original view node when no mobile node exists.
			if (isMobile && (nodelist == null || nodelist.Count <= 0))
			{
				// The recursive call runs with mobile set to false, so this fallback happens at
				// most once.
				return ExtractViewSettingsFromXml(xml, originalViewName, isMobile: false);
			}

			// The Version attribute gates reading; a view node without it is treated as having no
			// saved settings.
			if (!string.IsNullOrEmpty(version))
			{
				XmlNodeList? viewSettings = xmlDoc.DocumentElement.SelectNodes(
					$"/Views/View[@Viewname={PririDex.Common.Objects.HelpFunctions.XPathLiteral(viewName)}]/ViewSettings");
				if (viewSettings != null && viewSettings.Count > 0 && viewSettings[0] != null)
				{
					vsData = new ViewSettingsData
					{
						TabPages = viewSettings[0]?.Attributes?["TabPages"]?.InnerText,
						CustomSorting = viewSettings[0]?.Attributes?["CustomSorting"]?.InnerText,
						Ablagereihenfolge = viewSettings[0]?.Attributes?["Ablagereihenfolge"]?.InnerText,
						SplitterPosition = viewSettings[0]?.Attributes?["SplitterPosition"]?.InnerText,
						LinkSplitterPosition = viewSettings[0]?.Attributes?["LinkSplitterPosition"]?.InnerText,
						ShowLinkListAsGrid = viewSettings[0]?.Attributes?["ShowLinkListAsGrid"]?.InnerText,
						NewestRevision = viewSettings[0]?.Attributes?["NewestRevision"]?.InnerText,
						ViewType = viewSettings[0]?.Attributes?["ViewType"]?.InnerText,
						EffectiveDateOnly = viewSettings[0]?.Attributes?["EffectiveDateOnly"]?.InnerText,
						TreeFilter = viewSettings[0]?.Attributes?["TreeFilter"]?.InnerText,
						ShowClassIcon = viewSettings[0]?.Attributes?["ShowClassIcon"]?.InnerText,
						ShowStatusIcon = viewSettings[0]?.Attributes?["ShowStatusIcon"]?.InnerText,
						HorizontalView = viewSettings[0]?.Attributes?["HorizontalView"]?.InnerText,
						HopToObject = viewSettings[0]?.Attributes?["HopToObject"]?.InnerText,
						ShowParents = viewSettings[0]?.Attributes?["ShowParents"]?.InnerText,
						HopObject = viewSettings[0]?.Attributes?["HopObject"]?.InnerText,
						OpenLinkList = viewSettings[0]?.Attributes?["OpenLinkList"]?.InnerText,
						Docking = viewSettings[0]?.Attributes?["Docking"]?.InnerText,
						LinkOrder = viewSettings[0]?.Attributes?["LinkOrder"]?.InnerText,
						OpenNodesLl = viewSettings[0]?.Attributes?["OpenNodesLL"]?.InnerText
					};
				}
			}
		}

		return vsData;
	}

	/// <summary>
	/// Looks up the View nodes by the canonical name. On mobile, when nothing matches and the
	/// canonical name differs from both the plain name and "&lt;original&gt; - Mobile", it retries
	/// with the latter and reports that name back through viewName. Example: original
	/// "Orders(LL-Item)" has the canonical form "Orders - Mobile(LL-Item)", and the retry uses
	/// "Orders(LL-Item) - Mobile".
	/// </summary>
	private static XmlNodeList? SelectSettingsResponseViewNodes(
		XmlElement documentElement,
		ref string viewName,
		string originalViewName,
		bool mobile)
	{
		XmlNodeList? nodelist = documentElement.SelectNodes($"/Views/View[@Viewname={PririDex.Common.Objects.HelpFunctions.XPathLiteral(viewName)}]");
		string mobileViewName = $"{originalViewName} - Mobile";
		if (mobile && (nodelist == null || nodelist.Count <= 0) &&
			!string.Equals(viewName, originalViewName, StringComparison.Ordinal) &&
			!string.Equals(viewName, mobileViewName, StringComparison.Ordinal))
		{
			nodelist = documentElement.SelectNodes($"/Views/View[@Viewname={PririDex.Common.Objects.HelpFunctions.XPathLiteral(mobileViewName)}]");
			if (nodelist != null && nodelist.Count > 0)
			{
				viewName = mobileViewName;
			}
		}

		return nodelist;
	}

	/// <summary>
	/// Normalises a view name for settings lookup. A child-grid tail from " - $" onward is cut off
	/// and a leading "RTC." loses its dot. For example, "RTC.Orders - $child" becomes "RTCOrders",
	/// and on mobile "RTCOrders - Mobile". Names starting with _classdefaults_ return after these
	/// two steps in both modes.
	/// </summary>
	private static string GetCanonicalSettingsResponseViewName(string viewName, bool mobile)
	{
		int childGridMarker = viewName.IndexOf(" - $", StringComparison.Ordinal);
		if (childGridMarker >= 0)
		{
			viewName = viewName[..childGridMarker];
		}

		if (viewName.StartsWith("RTC.", StringComparison.Ordinal))
		{
			viewName = "RTC" + viewName[4..];
		}

		if (viewName.StartsWith("_classdefaults_", StringComparison.Ordinal))
		{
			return viewName;
		}

		// A link-relation marker counts only when a ")" follows it. The mobile suffix is then
		// placed before the marker, so "Orders(LL-Item)" becomes "Orders - Mobile(LL-Item)".
		int linkRelationMarker = viewName.IndexOf("(LL", StringComparison.Ordinal);
		bool hasClosingLinkRelationMarker = linkRelationMarker >= 0 &&
			viewName.IndexOf(")", linkRelationMarker, StringComparison.Ordinal) > linkRelationMarker;
		string baseViewName = hasClosingLinkRelationMarker ? viewName[..linkRelationMarker] : viewName;
		if (!mobile)
		{
			return viewName;
		}

		return $"{baseViewName} - Mobile" + (hasClosingLinkRelationMarker ? viewName[linkRelationMarker..] : string.Empty);
	}

	/// <summary>
	/// Fetches the view query and base64 settings XML from the server, then decodes columns, filter
	/// and group state and view flags for the current device class. It also builds a ViewSettings
	/// column list, fills in missing display names from the class model, and finds the primary
	/// class for profile cards. A null or blank server response leaves Columns and ViewSettings
	/// null.
	/// </summary>
	public static async Task<LoadGridViewSettingsResponse> LoadGridViewSettings(IAccountManagement stateProvider, ClassManager? clsMng, string viewName, string viewQuery, Class? childClass = null, Class? parentClass = null, int? objectId = null, CancellationToken cancelToken = default, bool showRecycled = false, LinkViewDirection direction = LinkViewDirection.Backward, string? runtimeViewKey = null, string? notificationOwnerClientId = null)
	{
		LoadGridViewSettingsResponse response = new();

		// Child-grid names containing "- $" drop the current query, which makes the blank-query
		// check below ask the server to supply the query.
		if (viewName.IndexOf("- $", StringComparison.Ordinal) > -1)
		{
			viewQuery = string.Empty;
		}

		List<GridViewColumn>? columns = null;
		GetViewQueryResponse? viewQueryResponse = await GetGridViewSettingsAsync(stateProvider, viewName, string.IsNullOrWhiteSpace(viewQuery), viewQuery, parentClass, childClass, objectId, cancelToken, showRecycled, direction, runtimeViewKey, notificationOwnerClientId);
		if (viewQueryResponse != null && !string.IsNullOrWhiteSpace(viewQueryResponse.ViewSettings))
		{
			columns = GridViewColumn.ExtractGridViewColumnsFromBase64(viewQueryResponse.ViewSettings, viewName, stateProvider.DeviceMode is DeviceClass.Phone or DeviceClass.Tablet);
			response.GridState = GridViewColumn.ExtractFilterAndGroupFromBase64(viewQueryResponse.ViewSettings, viewName, stateProvider.DeviceMode is DeviceClass.Phone or DeviceClass.Tablet);
			// Phones and tablets both count as mobile, so they read the mobile view node.
			bool mobileViewSettings = stateProvider.DeviceMode is DeviceClass.Phone or DeviceClass.Tablet;
			ViewSettingsData? persistedViewSettings = ExtractViewSettingsFromBase64(viewQueryResponse.ViewSettings, viewName, mobileViewSettings);
			response.ViewSettings = GridViewColumn.ExtractViewSettingsFromBase64(viewQueryResponse.ViewSettings, viewName, mobileViewSettings);
			if (persistedViewSettings != null)
			{
				// Persisted attribute flags are applied after the extracted settings, so the seven
				// mapped flags overwrite whatever the extraction set.
				response.ViewSettings ??= new ViewSettingsObject();
				ApplyPersistedViewSettings(response.ViewSettings, persistedViewSettings);
			}

			if (response.ViewSettings != null)
			{
				// AutoSizeGrid always comes from the stored XML, while ShowRecycled reflects the
				// caller's argument rather than stored data.
				response.ViewSettings.AutoSizeGrid = ExtractAutoSizeGridFromBase64(viewQueryResponse.ViewSettings, viewName, mobileViewSettings);
				response.ViewSettings.ShowRecycled = showRecycled;
			}

			if (!string.IsNullOrEmpty(viewQueryResponse.DialogClass))
			{
				response.DialogClass = viewQueryResponse.DialogClass;
			}

			// The first column's FilterGroupMode decides the toolbar flags for the whole view. All
			// three flags start false. The combined Filter and Grouping mode is tested first, then
			// each mode alone, and GridFilter is checked independently of the other two.
			if (columns != null && columns.Count > 0 && response.ViewSettings != null)
			{
				response.ViewSettings.ShowGrouping = false;
				response.ViewSettings.ShowFilter = false;
				response.ViewSettings.ShowGridFilter = false;

				if (FilterGroupModeHelper.HasMode(columns[0].FilterGroupMode, FilterGroupMode.Filter | FilterGroupMode.Grouping))
				{
					response.ViewSettings.ShowGrouping = true;
					response.ViewSettings.ShowFilter = true;
				}
				else if (FilterGroupModeHelper.HasMode(columns[0].FilterGroupMode, FilterGroupMode.Filter))
				{
					response.ViewSettings.ShowFilter = true;
				}
				else if (FilterGroupModeHelper.HasMode(columns[0].FilterGroupMode, FilterGroupMode.Grouping))
				{
					response.ViewSettings.ShowGrouping = true;
				}

				if (FilterGroupModeHelper.HasMode(columns[0].FilterGroupMode, FilterGroupMode.GridFilter))
				{
					response.ViewSettings.ShowGridFilter = true;
				}
			}
		}

		// A single ColumnSettings entry lists the column names in order. Its ClassId is
		// overwritten on each iteration, so it ends up holding the last column's class id, which
		// also becomes ProfileCardClassId.
		PririDex.Common.Objects.Views.ViewSettings viewSettings = new()
		{
			ViewName = viewName
		};

		viewSettings.ColumnSettings = [new() ];
		ColumnSettings[] cSettings = viewSettings.ColumnSettings;

		if (columns != null)
		{
			cSettings[0].Columns = new string[columns.Count];
			for (int i = 0; i < columns.Count; i++)
			{
				if (columns[i].ColName == "CLASS_ID")
				{
					//force CLASS_ID Column to allways have a width of 32
					columns[i].Width = "32";
					columns[i].AutoSizeColumn = "0";
				}

				// Display names fall back to the class attribute's name; columns whose class or
				// attribute cannot be resolved keep an empty display name.
				if (string.IsNullOrEmpty(columns[i].Display) && clsMng != null)
				{
					ClassColumn? col = clsMng.GetColumn(await clsMng.GetClassAsync(columns[i].ClassId), columns[i].ColName);
					if (col != null)
					{
						// Default to the attribute display name when none was persisted.
						columns[i].Display = col.DisplayName;
					}
				}

				cSettings[0].Columns[i] = columns[i].ColName;
				cSettings[0].ClassId = columns[i].ClassId;
			}

			response.ProfileCardClassId = cSettings[0].ClassId;
			if (clsMng != null)
			{
				Class? cachedClass = await clsMng.GetClassAsync(cSettings[0].ClassId);
				if (cachedClass != null)
				{
					response.PrimaryClassName = cachedClass.Name;
				}
			}
		}

		// Fallback: take the primary result class from the query XML when the
		// columns yielded no class id.
		if (clsMng != null && response.ProfileCardClassId <= 0)
		{
			// Fallback that scans ResultClasses entries marked ISPRIMARY exactly as "TRUE". The
			// loop does not stop at a match, so the last primary entry processed decides the id.
			// An id that parses to zero or is not cached is reset to 0. A non-numeric id makes
			// int.Parse throw, which lands in the catch below.
			string? queryXml = viewQueryResponse?.QueryXml;
			if (!string.IsNullOrEmpty(queryXml))
			{
				try
				{
					XmlDocument queryDoc = new();
					queryDoc.LoadXml(queryXml);
					XmlNodeList? resultClasses = queryDoc.SelectNodes("root/ResultClasses/CLASS");

					for (int i = 0; resultClasses != null && i < resultClasses.Count; i++)
					{
						XmlAttributeCollection? attrs = resultClasses[i].Attributes;
						if (attrs?["CLASS_ID"] == null)
						{
							continue;
						}

						if (attrs["ISPRIMARY"]?.Value != "TRUE")
						{
							continue;
						}

						response.ProfileCardClassId = int.Parse(attrs["CLASS_ID"]?.Value ?? "0");
						if (response.ProfileCardClassId <= 0)
						{
							continue;
						}

						Class? cachedClass = await clsMng.GetClassAsync(response.ProfileCardClassId);
						if (cachedClass != null)
						{
							response.PrimaryClassName = cachedClass.Name;
						}
						else
						{
							// Uncached class: treat as no class id.
							response.ProfileCardClassId = 0;
						}
					}
				}
				catch
				{
					// Ignore an unparseable QueryXml and leave the response
					// without a ProfileCard class id.
				}
			}
		}

		// The raw server response is returned too, so callers can reuse its query and settings
		// without another request.
		response.Columns = columns;
		response.ViewQueryResponse = viewQueryResponse;
		return response;
	}

	/// <summary>
	/// Asks the server for the stored view type of a view or link view. A server value of -2 is
	/// mapped to Grid. A null payload, or the server's specific missing-settings message, yields a
	/// new response that echoes the request with type Grid. Other errors, HTTP failures and
	/// exceptions return null.
	/// </summary>
	public static async Task<GetViewInformationResponse?> GetViewInformationAsync(IAccountManagement stateProvider, string viewName, bool isLinkView, int parentClassId, int childClassId, int classId, int objectId, CancellationToken cancelToken = default)
	{
		GetViewInformationResponse? getViewInformationResponse = null;

		try
		{
			// The user token is optional and is sent only when a user is known.
			User? user = stateProvider.GetUser();
			UserToken? userToken = null;
			if (user != null)
			{
				userToken = new UserToken
				{
					Id = user.Id,
					Login = user.Login
				};
			}

			GetViewInformationRequest request = new()
			{
				Token = stateProvider.GetTokenId(),
				ViewName = viewName,
				IsLinkView = isLinkView,
				ParentClassId = parentClassId,
				ChildClassId = childClassId,
				ObjectId = objectId,
				ClassId = classId,
				User = userToken
			};

			string requestUri = stateProvider.GetHttpClient().BaseAddress?.ToString() + "OpenViewAdvanced/GetViewInformation";
			JsonSerializerOptions serializerOptions = new()
			{
				PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
				WriteIndented = true
			};

			StringContent jsonContent = new(JsonSerializer.Serialize(request, serializerOptions), Encoding.UTF8, "application/json");

			HttpResponseMessage response = await stateProvider.GetHttpClient().PostAsync(requestUri, jsonContent, cancelToken);
			if (response.IsSuccessStatusCode)
			{
				// The wrapper is read with default serializer options, unlike the camelCase
				// options used to write the request.
				SeltavanApiResponse<GetViewInformationResponse>? responseBody = await response.Content.ReadFromJsonAsync<SeltavanApiResponse<GetViewInformationResponse>>(cancelToken);
				if (responseBody?.IsSuccessStatusCode == true)
				{
					getViewInformationResponse = responseBody.Response;
					if (getViewInformationResponse != null && getViewInformationResponse.ViewType == -2)
					{
						getViewInformationResponse.ViewType = (int)GridViewType.Grid;
					}
					else if (getViewInformationResponse == null)
					{
						getViewInformationResponse = new GetViewInformationResponse
						{
							Request = request
						};
						if (request.IsLinkView.GetValueOrDefault())
						{
							getViewInformationResponse.ViewType = (int)GridViewType.Grid;
						}
						else
						{
							getViewInformationResponse.ViewType = (int)GridViewType.Grid;
						}
					}
				}
				else if (responseBody?.ErrorMessage == "Keine Vieweinstellungen vorhanden.")
				{
					// Missing settings for the queried view name are treated as empty.
					getViewInformationResponse = new GetViewInformationResponse
					{
						Request = request
					};
					if (request.IsLinkView.GetValueOrDefault())
					{
						getViewInformationResponse.ViewType = (int)GridViewType.Grid;
					}
					else
					{
						getViewInformationResponse.ViewType = (int)GridViewType.Grid;
					}
				}
			}
		}
		catch (Exception)
		{
			// Tolerated transport failure: the caller falls back to grid rendering.
		}

		return getViewInformationResponse;
	}

	/// <summary>
	/// Stores the given view type for a view or link view, with the same response handling as
	/// GetViewInformationAsync: -2 becomes Grid, and a null payload or the missing-settings message
	/// yields a Grid response that echoes the request.
	/// </summary>
	public static async Task<SetViewInformationResponse?> SetViewInformationAsync(IAccountManagement stateProvider, string viewName, bool isLinkView, int parentClassId, int childClassId, int classId, int objectId, int viewType, CancellationToken cancelToken = default)
	{
		SetViewInformationResponse? setViewInformationResponse = null;

		try
		{
			User? user = stateProvider.GetUser();
			UserToken? userToken = null;
			if (user != null)
			{
				userToken = new UserToken
				{
					Id = user.Id,
					Login = user.Login
				};
			}

			SetViewInformationRequest request = new()
			{
				Token = stateProvider.GetTokenId(),
				ViewName = viewName,
				IsLinkView = isLinkView,
				ParentClassId = parentClassId,
				ChildClassId = childClassId,
				ObjectId = objectId,
				ClassId = classId,
				User = userToken,

				ViewType = viewType
			};

			string requestUri = stateProvider.GetHttpClient().BaseAddress?.ToString() + "OpenViewAdvanced/SetViewInformation";
			JsonSerializerOptions serializerOptions = new()
			{
				PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
				WriteIndented = true
			};

			StringContent jsonContent = new(JsonSerializer.Serialize(request, serializerOptions), Encoding.UTF8, "application/json");

			HttpResponseMessage response = await stateProvider.GetHttpClient().PostAsync(requestUri, jsonContent, cancelToken);
			if (response.IsSuccessStatusCode)
			{
				SeltavanApiResponse<SetViewInformationResponse>? responseBody = await response.Content.ReadFromJsonAsync<SeltavanApiResponse<SetViewInformationResponse>>(cancelToken);
				if (responseBody?.IsSuccessStatusCode == true)
				{
					setViewInformationResponse = responseBody.Response;
					if (setViewInformationResponse != null && setViewInformationResponse.ViewType == -2)
					{
						setViewInformationResponse.ViewType = (int)GridViewType.Grid;
					}
					else if (setViewInformationResponse == null)
					{
						setViewInformationResponse = new SetViewInformationResponse
						{
							Request = request
						};
						if (request.IsLinkView.GetValueOrDefault())
						{
							setViewInformationResponse.ViewType = (int)GridViewType.Grid;
						}
						else
						{
							setViewInformationResponse.ViewType = (int)GridViewType.Grid;
						}
					}
				}
				else if (responseBody?.ErrorMessage == "Keine Vieweinstellungen vorhanden.")
				{
					setViewInformationResponse = new SetViewInformationResponse
					{
						Request = request
					};
					if (request.IsLinkView.GetValueOrDefault())
					{
						setViewInformationResponse.ViewType = (int)GridViewType.Grid;
					}
					else
					{
						setViewInformationResponse.ViewType = (int)GridViewType.Grid;
					}
				}
			}
		}
		catch (Exception)
		{
			// Tolerated transport failure mirrors GetViewInformationAsync.
		}

		return setViewInformationResponse;
	}

	/// <summary>
	/// Drop cached per-view settings for the current user so the next
	/// GetViewQuery call rebuilds them.
	/// </summary>
	public static async Task<bool> ResetViewSettingsAsync(IAccountManagement stateProvider, string viewName, string? databaseViewName)
	{
		try
		{
			// Every query value is URL-encoded, and isMobile is written as the bool's text (True
			// or False). databaseViewName is appended only when it is not blank, and the POST body
			// is empty.
			bool isMobile = stateProvider.DeviceMode is DeviceClass.Phone or DeviceClass.Tablet;
			string token = HttpUtility.UrlEncode(stateProvider.GetTokenId());
			string encodedViewName = HttpUtility.UrlEncode(viewName);
			string encodedDatabaseViewName = string.IsNullOrWhiteSpace(databaseViewName)
				? string.Empty
				: "&databaseViewName=" + HttpUtility.UrlEncode(databaseViewName);
			string url =
				stateProvider.GetHttpClient().BaseAddress?.ToString() +
				$"ViewSettings/ResetViewSettings?token={token}&viewName={encodedViewName}&isMobile={isMobile}{encodedDatabaseViewName}";

			using HttpResponseMessage response = await stateProvider
				.GetHttpClient()
				.PostAsync(url, null);
			// Only the HTTP status counts; any exception returns false instead of reaching the
			// caller.
			return response.IsSuccessStatusCode;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Requests the view settings and, when getViewQuery is true, the view query. Link parent, link
	/// child and object id are sent only when both classes are given. ShowRecycled is set only when
	/// true, so otherwise the request's own default applies. Returns null on a non-success status
	/// or any exception.
	/// </summary>
	public static async Task<GetViewQueryResponse?> GetGridViewSettingsAsync(IAccountManagement stateProvider, string viewName, bool getViewQuery, string currentViewQuery, Class? parentClass, Class? childClass, int? objectId, CancellationToken cancelToken, bool showRecycled = false, LinkViewDirection direction = LinkViewDirection.Backward, string? runtimeViewKey = null, string? notificationOwnerClientId = null)
	{
		GetViewQueryResponse? getViewQueryResponse = null;

		try
		{
			GetViewQueryRequest request = new()
			{
				Token = stateProvider.GetTokenId()
			};

			if (childClass != null && parentClass != null)
			{
				request.ObjectId = objectId;
				request.LinkChild = childClass.Id;
				request.LinkParent = parentClass.Id;
			}

			request.ViewName = viewName;
			request.GetViewSettings = true;
			request.GetViewQuery = getViewQuery;
			request.ViewQuery = currentViewQuery;
			request.IsMobile = stateProvider.DeviceMode is DeviceClass.Phone or DeviceClass.Tablet;
			request.Direction = direction;
			request.ViewKeyName = runtimeViewKey;
			request.NotificationOwnerClientId = notificationOwnerClientId;
			if (showRecycled)
			{
				request.ShowRecycled = true;
			}

			string requestUri = stateProvider.GetHttpClient().BaseAddress?.ToString() + "OpenViewAdvanced/GetViewQuery";
			JsonSerializerOptions serializerOptions = new()
			{
				PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
				WriteIndented = true
			};

			StringContent jsonContent = new(JsonSerializer.Serialize(request, serializerOptions), Encoding.UTF8, "application/json");
			HttpResponseMessage response = await stateProvider.GetHttpClient().PostAsync(requestUri, jsonContent, cancelToken);
			if (response.IsSuccessStatusCode)
			{
				getViewQueryResponse = await response.Content.ReadFromJsonAsync<GetViewQueryResponse>(cancelToken);
			}
		}
		catch (Exception)
		{
			// Tolerated transport failure: callers fall back to view defaults.
		}

		return getViewQueryResponse;
	}

	/// <summary>
	/// Convenience overload that discards the name reported through the ref parameter.
	/// </summary>
	public static string GetViewName(string viewName, Class? childClass)
	{
		string oldViewName = string.Empty;
		return GetViewName(viewName, childClass, ref oldViewName);
	}

	/// <summary>
	/// Appends a link-list suffix "(LL-&lt;child class name&gt;)" when a child class is given. If
	/// the name already ends in a suffix for the same class, the name is returned unchanged and
	/// oldViewName receives the part before the suffix. A different class appends another suffix,
	/// so "Orders(LL-Item)" with child Part becomes "Orders(LL-Item)(LL-Part)".
	/// </summary>
	public static string GetViewName(string viewName, Class? childClass, ref string oldViewName)
	{
		if (childClass != null)
		{
			if (viewName.IndexOf("(LL-", StringComparison.Ordinal) > -1)
			{
				string extText = viewName[..(viewName.LastIndexOf("(LL-", StringComparison.Ordinal))];
				string className = viewName[(viewName.LastIndexOf("(LL-", StringComparison.Ordinal) + 4)..];
				className = className[..(className.LastIndexOf(")", StringComparison.Ordinal))];
				if (childClass.Name == className)
				{
					oldViewName = extText;
				}
				else
				{
					viewName += "(LL-" + childClass.Name + ")";
				}
			}
			else
			{
				viewName += "(LL-" + childClass.Name + ")";
			}
		}

		return viewName;
	}
#endregion



	/// <summary>
	/// Saves the column layout, plus an optional settings object, with a PUT. The child-grid tail
	/// from " - $" is cut off first, so settings are stored under the parent view name.
	/// linkSettings sets both LinkParent and LinkChild to 1. With null columns the body is an empty
	/// string, and any exception is logged and returns false.
	/// </summary>
	public static async Task<bool> SaveViewSettingsAsync(IAccountManagement stateProvider, string viewName, bool linkSettings, List<GridViewColumn>? columns, ViewSettingsObject? vso = null)
	{
		try
		{
			if (viewName.IndexOf(" - $", StringComparison.Ordinal) > -1)
			{
				viewName = viewName[..(viewName.IndexOf(" - $", StringComparison.Ordinal))];
			}

			JsonSerializerOptions cSOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

			string token = HttpUtility.UrlEncode(stateProvider.GetTokenId());

			string httpComment = stateProvider.GetHttpClient().BaseAddress?.ToString() + "ViewSettings/SaveGridColumns?";
			httpComment += "token=" + token;

			string strJson = string.Empty;
			if (columns != null)
			{
				UpdateColumnSettingsRequest updateCSettings = new()
				{
					Token = token,
					ViewName = viewName,
					LinkParent = linkSettings ? 1 : 0,
					LinkChild = linkSettings ? 1 : 0,
					Columns = columns,
					IsMobile = stateProvider.DeviceMode is DeviceClass.Phone or DeviceClass.Tablet,
					SettingsObject = vso
				};

				// Columns are serialized with the custom TypeConverter and the default naming
				// policy, not camelCase.
				strJson = JsonSerializer.Serialize(updateCSettings, new JsonSerializerOptions() { WriteIndented = false, Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() } });
			}

			HttpResponseMessage msg = await stateProvider.GetHttpClient().PutAsync(httpComment, new StringContent(strJson, Encoding.UTF8, "application/json"));

			if (msg != null && !msg.IsSuccessStatusCode)
			{
				string strError = await msg.Content.ReadAsStringAsync();
			}

			return msg != null && msg.IsSuccessStatusCode;
		}
		catch (Exception ex)
		{
			Log4NetLogger.Debug(typeof(SmGridHelper), "SaveViewSettingsAsync failed", ex);
		}

		return false;
	}

	/// <summary>
	/// Saves the grid state with a PUT, passing view name and linkSettings in the query string.
	/// IsMobile is written onto the caller's gridState object before serialization, so the caller
	/// sees that change. A null state sends an empty body, and exceptions are logged and return
	/// false.
	/// </summary>
	public static async Task<bool> SaveViewSettingsAsync(IAccountManagement stateProvider, string viewName, bool linkSettings, GridState? gridState)
	{
		try
		{
			JsonSerializerOptions cSOptions = new()
			{
				PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
				WriteIndented = true
			};

			string token = HttpUtility.UrlEncode(stateProvider.GetTokenId());

			string httpComment = stateProvider.GetHttpClient().BaseAddress?.ToString() + "ViewSettings/SaveGridState?";
			httpComment += "token=" + token;
			httpComment += "&linkSettings=" + linkSettings;
			httpComment += "&viewName=" + HttpUtility.UrlEncode(viewName);

			string strJson = string.Empty;
			if (gridState != null)
			{
				gridState.IsMobile = stateProvider.DeviceMode is DeviceClass.Phone or DeviceClass.Tablet;
				strJson = JsonSerializer.Serialize(gridState, cSOptions);
				// The body that is sent is this second serialization, which uses the TypeConverter
				// and no naming policy.
				strJson = JsonSerializer.Serialize(gridState, new JsonSerializerOptions() { WriteIndented = false, Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() } });
			}

			return (await stateProvider.GetHttpClient().PutAsync(httpComment, new StringContent(strJson, Encoding.UTF8, "application/json"))).IsSuccessStatusCode;
		}
		catch (Exception ex)
		{
			Log4NetLogger.Debug(typeof(SmGridHelper), "SaveViewSettingsAsync failed", ex);
		}

		return false;
	}
}
