/*
 * Checks a user's access to classes against the database, reads owner user ids and a
 * "PositiveLogik" setting through layered fallback queries, and resolves tree display settings
 * from a list of snapshot records. The database helpers take a factory that yields a fresh
 * command, run one query on it and dispose it, so no command or reader is shared between queries.
 * The snapshot resolvers locate records by key prefix through FindRecord and read fields
 * case-insensitively through ReadField. A missing record, row or field, or a DBNull value, all
 * become null, and each resolver then maps null to its own default. Mask text is turned into
 * ordered editable rows by ParseTreeMask.
 */
using System.Data;
using System.Globalization;
using System.Text;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Objects.Seltavan;
using Class = PririDex.Common.Objects.Seltavan.Class;

namespace PririDex.Server.WebApi.Communication;

internal static partial class ViewDialogService {
   /// <summary>
   /// Runs one query that returns a CAN_SELECT flag per requested class and throws
   /// ViewDialogRequestException unless every requested id comes back flagged 1.
   /// </summary>
   private static void ValidateClassRights(Func<IDbCommand> freshCommand, int userId, IReadOnlyList<int> classIds) {
      // The positive-logic setting is read first, on its own commands, before the rights command
      // is created.
      bool positiveLogic = ReadPositiveLogic(freshCommand, userId);
      using IDbCommand rightsCommand = freshCommand();
      // Builds one placeholder per id, so three ids give "@class0,@class1,@class2". The values
      // themselves are bound as parameters further down, not spliced into the text.
      StringBuilder parameters = new();
      for (int index = 0; index < classIds.Count; index++) {
         if (index > 0) parameters.Append(',');
         parameters.Append("@class")
            .Append(index.ToString(CultureInfo.InvariantCulture));
      }

      // A class is selectable if any of the user's groups is an admin group, or none of the user's
      // groups has a rights row for it, or any rights row has ALLOW_SELECT other than 'N' or null,
      // or positive logic is on and some group lacks a row. Example: a user in groups 5 and 7
      // where only group 5 has a row with 'N' gets 0 normally, but 1 with positive logic, since 1
      // distinct rights group is fewer than 2 member groups.
      rightsCommand.CommandText =
         "SELECT C.\"CLASS_ID\", CASE WHEN MAX(CASE WHEN G.\"IS_AWADMIN\" = 1 THEN 1 ELSE 0 END) = 1 " +
         "THEN 1 WHEN COUNT(R.\"CLASS_ID\") = 0 THEN 1 WHEN MAX(CASE WHEN R.\"CLASS_ID\" " +
         "IS NOT NULL AND (R.\"ALLOW_SELECT\" <> 'N' OR R.\"ALLOW_SELECT\" IS NULL) THEN 1 " +
         "ELSE 0 END) = 1 THEN 1 WHEN @positiveLogic = 1 AND COUNT(DISTINCT R.\"UG_OBJECT_ID\") " +
         "< COUNT(DISTINCT M.\"GRP_OBJECT_ID\") THEN 1 ELSE 0 END AS \"CAN_SELECT\" FROM " +
         "\"TDM_CLASS\" C LEFT JOIN \"USER_GROUP\" M ON M.\"USR_OBJECT_ID\" = @currentUserId LEFT JOIN " +
         "\"AUTH_GROUPS\" G ON G.\"OBJECT_ID\" = M.\"GRP_OBJECT_ID\" LEFT JOIN " +
         "\"GO_CLASS_GROUP_RIGHTS\" R ON R.\"UG_OBJECT_ID\" = M.\"GRP_OBJECT_ID\" AND R.\"CLASS_ID\" = " +
         "C.\"CLASS_ID\" WHERE C.\"CLASS_ID\" IN (" + parameters + ") GROUP BY C.\"CLASS_ID\" ORDER BY " +
         "C.\"CLASS_ID\"";
      // The parameter names must match the placeholders in the command text exactly.
      AddParameter(rightsCommand, "@currentUserId", DbType.Int32, userId);
      AddParameter(rightsCommand, "@positiveLogic", DbType.Int32, positiveLogic ? 1 : 0);
      for (int index = 0; index < classIds.Count; index++) {
         AddParameter(rightsCommand, "@class" + index.ToString(CultureInfo.InvariantCulture),
            DbType.Int32, classIds[index]);
      }

      // Only the ids whose flag equals 1 are collected.
      HashSet<int> allowed = [];
      using IDataReader reader = rightsCommand.ExecuteReader();
      while (reader.Read()) {
         if (Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture) == 1)
            allowed.Add(Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture));
      }

      // An id with no TDM_CLASS row returns no result row, so it is rejected like a denied one. A
      // duplicate id is simply checked twice.
      if (classIds.Any(classId => !allowed.Contains(classId))) {
         throw new ViewDialogRequestException("class-not-accessible",
            "A visited class is not accessible.");
      }

   }

   /// <summary>
   /// Tries the per-user setting, then the non-recycled system setting, then the common setting;
   /// the first value that is not blank wins.
   /// </summary>
   private static bool ReadPositiveLogic(Func<IDbCommand> freshCommand, int userId) {
      string? value = ReadOptionalString(freshCommand,
         "SELECT TOP (1) \"VALUE\" FROM \"GO_USER_SETTINGS\" WHERE \"APPLICATION\" = 'IXVONIXClient' " +
         "AND \"SECTION\" = 'Application' AND \"KEY\" = 'PositiveLogik' AND \"USER_ID\" = @currentUserId " +
         "ORDER BY \"USER_ID\"", userId);
      // A null, empty or whitespace-only value from one tier falls through to the next.
      if (string.IsNullOrWhiteSpace(value)) {
         value = ReadOptionalString(freshCommand,
            "SELECT TOP (1) S.\"GO_VALUE\" FROM \"TN_SYSTEM_SETTINGS\" S INNER JOIN \"TN_S_PARAMETER\" P " +
            "ON P.\"OBJECT_ID\" = S.\"OBJECT_ID\" WHERE S.\"GO_APPLICATION\" = 'IXVONIXClient' AND " +
            "S.\"GO_SECTION\" = 'Application' AND S.\"GO_KEY\" = 'PositiveLogik' AND " +
            "(S.\"GO_RECYCLED\" = 0 OR S.\"GO_RECYCLED\" IS NULL) ORDER BY S.\"OBJECT_ID\"", null);
      }

      if (string.IsNullOrWhiteSpace(value)) {
         value = ReadOptionalString(freshCommand,
            "SELECT TOP (1) \"VALUE\" FROM \"GO_COMMON_SETTINGS\" WHERE \"APPLICATION\" = 'IXVONIXClient' " +
            "AND \"SECTION\" = 'Application' AND \"KEY\" = 'PositiveLogik' ORDER BY \"APPLICATION\", " +
            "\"SECTION\", \"KEY\"", null);
      }

      // The result is true only for text starting with T in any case, such as "True" or "t". "1",
      // "Y" or no value at all give false.
      return value?.StartsWith("T", StringComparison.OrdinalIgnoreCase) == true;
   }

   /// <summary>
   /// Returns the first column of the first row as invariant text, or null when there is no row or
   /// the value is DBNull.
   /// </summary>
   private static string? ReadOptionalString(Func<IDbCommand> freshCommand, string sql,
      int? userId) {
      using IDbCommand command = freshCommand();
      command.CommandText = sql;
      // The user parameter is bound only when an id is passed; the system and common queries pass
      // null and contain no placeholder.
      if (userId is { } currentUserId) {
         AddParameter(command, "@currentUserId", DbType.Int32, currentUserId);
      }

      object? value = command.ExecuteScalar();
      return value is null || value == DBNull.Value
         ? null
         : Convert.ToString(value, CultureInfo.InvariantCulture);
   }

   /// <summary>
   /// The tree fallback owner is the VIEWEINSTELLUNGEN user when present, else IXVONIX. The expand
   /// fallback owner is the VIEWEINSTELLUNGEN user only when action code 14 exists, else the admin
   /// owner.
   /// </summary>
   private static ViewDialogOwnerIds ReadOwnerIds(Func<IDbCommand> freshCommand) {
      // The IXVONIX login must exist with a positive id, otherwise ReadRequiredScalar throws.
      int ixvonixOwnerId = ReadRequiredScalar(freshCommand,
         "SELECT TOP (1) \"OBJECT_ID\" FROM \"USERS\" WHERE UPPER(\"LOGIN\") = 'IXVONIX' ORDER BY " +
         "\"OBJECT_ID\"");
      // COALESCE turns a missing VIEWEINSTELLUNGEN user into 0, and allowZero lets that 0 through
      // as "absent" instead of throwing.
      int viewSettingsOwnerId = ReadRequiredScalar(freshCommand,
         "SELECT COALESCE((SELECT TOP (1) \"OBJECT_ID\" FROM \"USERS\" WHERE UPPER(\"LOGIN\") = " +
         "'VIEWEINSTELLUNGEN' ORDER BY \"OBJECT_ID\"), 0)", true);
      int adminOwnerId = ReadAdminOwnerId(freshCommand);
      // Zero matching rows is allowed here; only a positive count enables the view-settings owner
      // for expand settings.
      int tablePresent = ReadRequiredScalar(freshCommand,
         "SELECT COUNT(*) FROM \"GO_SD_ACTIONS\" WHERE \"ACTIONCODE\" = 14", true);
      int treeFallbackOwnerId = viewSettingsOwnerId > 0 ? viewSettingsOwnerId : ixvonixOwnerId;
      int expandFallbackOwnerId = tablePresent > 0 && viewSettingsOwnerId > 0
         ? viewSettingsOwnerId
         : adminOwnerId;
      return new ViewDialogOwnerIds(ixvonixOwnerId, treeFallbackOwnerId, expandFallbackOwnerId);
   }

   /// <summary>
   /// Picks one user holding the ADMIN operation, or 1 when no such user exists.
   /// </summary>
   private static int ReadAdminOwnerId(Func<IDbCommand> freshCommand) {
      using IDbCommand command = freshCommand();
      command.CommandText =
         "SELECT DISTINCT U.\"CLASS_ID\", U.\"OBJECT_ID\" FROM \"USERS\" U INNER JOIN " +
         "\"USER_AUTH\" A ON A.\"USR_OBJECT_ID\" = U.\"OBJECT_ID\" INNER JOIN " +
         "\"TDM_OPERATIONS\" O ON O.\"OPERATION_ID\" = A.\"OPERATION_ID\" WHERE " +
         "UPPER(O.\"OPERATION_NAME\") = 'ADMIN'";
      // Each candidate is keyed by "classId,userId" text, so the keys sort as text and not as
      // numbers.
      List<(string Key, int UserId)> candidates = [];
      using IDataReader reader = command.ExecuteReader();
      while (reader.Read()) {
         int classId = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
         int userId = Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture);
         candidates.Add((classId.ToString(CultureInfo.InvariantCulture) + "," +
                         userId.ToString(CultureInfo.InvariantCulture), userId));
      }

      // The comparison is culture-sensitive string ordering, so "10,3" sorts before "9,4" and user
      // 3 wins. FirstOrDefault(1) supplies 1 when the list is empty.
      return candidates.OrderBy(item => item.Key, Comparer<string>.Default)
         .Select(item => item.UserId).FirstOrDefault(1);
   }

   /// <summary>
   /// Reads one integer scalar and throws InvalidOperationException if it is absent, negative, or
   /// zero when allowZero is false.
   /// </summary>
   private static int ReadRequiredScalar(Func<IDbCommand> freshCommand, string sql,
      bool allowZero = false) {
      using IDbCommand command = freshCommand();
      command.CommandText = sql;
      object? value = command.ExecuteScalar();
      // A missing row or DBNull becomes -1, so it always fails the check below, even when
      // allowZero is true.
      int result = value is null || value == DBNull.Value
         ? -1
         : Convert.ToInt32(value, CultureInfo.InvariantCulture);
      if (result < 0 || (!allowZero && result == 0))
         throw new InvalidOperationException("A required view-dialog owner is missing.");
      return result;
   }

   /// <summary>
   /// Creates an input parameter with the given type and value and appends it to the command.
   /// </summary>
   private static void AddParameter(IDbCommand command, string name, DbType type,
      object value) {
      IDataParameter parameter = command.CreateParameter();
      parameter.ParameterName = name;
      parameter.DbType = type;
      parameter.Direction = ParameterDirection.Input;
      parameter.Value = value;
      command.Parameters.Add(parameter);
   }

   /// <summary>
   /// Combines the class id, a fingerprint of all the records, and the parsed rows of the mask
   /// chosen by ResolveTreeMask. Throws on a null class or a null record list.
   /// </summary>
   internal static ViewDialogTreeClassDraft ResolveTreeClassDraft(Class metadataClass,
      IReadOnlyList<ViewDialogSnapshotRecord> records) {
      ArgumentNullException.ThrowIfNull(metadataClass);
      ArgumentNullException.ThrowIfNull(records);
      string mask = ResolveTreeMask(records);
      return new ViewDialogTreeClassDraft {
         ClassId = metadataClass.Id,
         BaselineFingerprint = ViewDialogFingerprint.Compute(records),
         MaskEntries = ParseTreeMask(metadataClass.Id, metadataClass.Name, mask)
      };
   }

   /// <summary>
   /// Takes the first usable mask in this order: personal, tree fallback, historical defaults,
   /// defaults, and finally the literal "{}".
   /// </summary>
   internal static string ResolveTreeMask(IReadOnlyList<ViewDialogSnapshotRecord> records) {
      ArgumentNullException.ThrowIfNull(records);
      ViewDialogSnapshotRecord? row = FindRecord(records, "tree/class/personal/");
      // For the personal record, only the first row's mask is used, and an empty string falls
      // through.
      string? value = ReadMask(row);
      if (!string.IsNullOrEmpty(value)) {
         return value;
      }

      ViewDialogSnapshotRecord? fallbackRow = FindRecord(records, "tree/class/tree-fallback/");
      string? fallback = ReadMask(fallbackRow);
      // The tree fallback record must be marked Exists, and here an empty string does count as a
      // chosen mask.
      if (fallbackRow?.Exists == true && fallback is not null) {
         return fallback;
      }

      ViewDialogSnapshotRecord? historical = FindRecord(records, "tree/class/historical-defaults/");
      // For historical defaults, every row is scanned and the first non-null mask is taken, even
      // an empty one.
      string? historicalMask = historical is null
         ? null
         : historical.Rows.Select(ReadMask).FirstOrDefault(mask => mask is not null);
      if (historicalMask is not null) {
         return historicalMask;
      }

      ViewDialogSnapshotRecord? defaults = FindRecord(records, "tree/class/defaults/");
      string? defaultsMask = defaults is null
         ? null
         : defaults.Rows.Select(ReadMask).FirstOrDefault(mask => mask is not null);
      return defaultsMask ?? "{}";
   }

   /// <summary>
   /// Splits a mask into ordered rows. Text outside braces becomes one field reference and text
   /// inside braces becomes one literal. Example with class 7: "Name{ - }Rev" gives field "Name" as
   /// 7:0, literal " - " as 7:1 and field "Rev" as 7:2.
   /// </summary>
   internal static List<ViewDialogTreeMaskEntry> ParseTreeMask(int classId, string classKey,
      string mask) {
      ArgumentNullException.ThrowIfNull(mask);
      List<ViewDialogTreeMaskEntry> entries = [];
      int cursor = 0;
      int row = 0;
      // Both local functions share the row counter, so RowIds run in sequence across both kinds.
      // Empty field text returns before a number is used.
      void AddField(string value) {
         if (value.Length == 0) return;
         entries.Add(new ViewDialogTreeMaskEntry {
            RowId = classId.ToString(CultureInfo.InvariantCulture) + ":" +
                    (row++).ToString(CultureInfo.InvariantCulture),
            Kind = ViewDialogTreeMaskEntryKind.FieldReference,
            Field = new ViewDialogTreeFieldIdentity {
               ClassId = classId, ClassKey = classKey, FieldName = value
            }
         });
      }

      void AddLiteral(string value) {
         // Each literal becomes its own editable separator row.
         entries.Add(new ViewDialogTreeMaskEntry {
            RowId = classId.ToString(CultureInfo.InvariantCulture) + ":" +
                    (row++).ToString(CultureInfo.InvariantCulture),
            Kind = ViewDialogTreeMaskEntryKind.Literal, Literal = value
         });
      }

      // Brace literals are not nestable. Empty sections and trailing
      // separators never create phantom rows, and unterminated braces keep
      // their original literal text instead of shifting the rest of the mask.
      while (cursor < mask.Length) {
         // With no brace left, the rest of the mask, spaces included, becomes a single field.
         int open = mask.IndexOf('{', cursor);
         if (open < 0) {
            AddField(mask[cursor..]);
            break;
         }

         // Adjacent braces such as "{a}{b}" have no text between them, so no field row is added.
         if (open > cursor) AddField(mask[cursor..open]);
         // The search starts after the opening brace, so "{a{b}" yields the literal "a{b".
         int close = mask.IndexOf('}', open + 1);
         if (close < 0) {
            // The literal keeps its opening brace, so "A{B" gives field "A" and literal "{B".
            AddLiteral(mask[open..]);
            break;
         }

         AddLiteral(mask[(open + 1)..close]);
         cursor = close + 1;
      }

      return entries;
   }

   /// <summary>
   /// Returns the current user's linked class ids, then the fallback owner's, as sorted distinct
   /// positive ids. An explicit empty marker at either level returns an empty list before the list
   /// at that level is read.
   /// </summary>
   internal static List<int> ResolveEffectiveLinkClassIds(
      IReadOnlyList<ViewDialogSnapshotRecord> records, int currentUserId,
      int fallbackOwnerId) {
      ArgumentNullException.ThrowIfNull(records);
      // Each key ends with "/", so user 1 does not match a key for user 12.
      if (FindRecord(records,
             "shared/tree-links-empty/current/" +
             currentUserId.ToString(CultureInfo.InvariantCulture) + "/")?.Exists == true) {
         return [];
      }

      ViewDialogSnapshotRecord? current = FindRecord(records,
         "shared/tree-links/current/" + currentUserId.ToString(CultureInfo.InvariantCulture) + "/");
      if (current?.Exists == true) {
         return ReadDistinctIntegers(current, "CLASS_ID");
      }

      ViewDialogSnapshotRecord? fallbackEmpty = FindRecord(records,
         "shared/tree-links-empty/fallback/" +
         fallbackOwnerId.ToString(CultureInfo.InvariantCulture) + "/");
      if (fallbackEmpty?.Exists == true) {
         return [];
      }

      ViewDialogSnapshotRecord? fallback = FindRecord(records,
         "shared/tree-links/fallback/" + fallbackOwnerId.ToString(CultureInfo.InvariantCulture) + "/");
      return fallback?.Exists == true
         ? ReadDistinctIntegers(fallback, "CLASS_ID")
         : [];
   }

   /// <summary>
   /// Each flag comes from the first owner row found for the current user, then the view-settings
   /// owner, then IXVONIX. With no row, every flag stays null.
   /// </summary>
   private static ViewDialogViewOptions ResolveTreeViewOptions(
      IReadOnlyList<ViewDialogSnapshotRecord> records, int currentUserId,
      ViewDialogOwnerIds owners) {
      ViewDialogSnapshotRecord? global = FindRecord(records, "shared/view-settings/");
      // The whole first matching row is used, so a null flag in it is not filled in from the next
      // owner.
      ViewDialogSnapshotRow? row = FindOwnerRow(global, currentUserId)
                                   ?? FindOwnerRow(global, owners.ViewSettingsOwnerId)
                                   ?? FindOwnerRow(global, owners.IxvonixOwnerId);
      // ExpandLevel is resolved from separate records through ResolveExpandLevel, not from this
      // row. The boolean flags map 1 to true, any other number to false, and a missing value to
      // null.
      return new ViewDialogViewOptions {
         ShowClassIcons = ReadNullableBoolean(row, "SHOW_CLASS_ICON"),
         ShowOnlyValid = ReadNullableBoolean(row, "EFFECTIVE_DATE_ONLY"),
         ShowOnlyNewestVersion = ReadNullableBoolean(row, "NEWEST_REVISION"),
         SaveLastSelection = ReadNullableBoolean(row, "HOPOBJECT"),
         AblageReihenfolge = ReadNullableBoolean(row, "USE_ABLAGE_SORT"),
         ExpandLevel = ResolveExpandLevel(records, currentUserId,
            owners.TreeFallbackOwnerId),
         ExpandLevelLinkList = ReadNullableInteger(row, "OPEN_NODES_LL")
      };
   }

   /// <summary>
   /// Order: current user's explicit value, current user's historical depth, fallback owner's
   /// explicit value, fallback owner's historical depth, and then 0.
   /// </summary>
   internal static int ResolveExpandLevel(
      IReadOnlyList<ViewDialogSnapshotRecord> records, int currentUserId,
      int fallbackOwnerId) {
      ViewDialogSnapshotRecord? currentGlobal = FindRecord(records,
         "shared/tree-view-settings/current-" +
         currentUserId.ToString(CultureInfo.InvariantCulture) + "/class-0/");
      // Only the first row of the record is read.
      int? explicitValue =
         ReadNullableInteger(currentGlobal?.Rows.FirstOrDefault(), "EXPAND_LEVEL");
      // An explicit Global row is used even when its value is zero.
      if (explicitValue is { } valueFromGlobal) {
         return valueFromGlobal;
      }

      ViewDialogSnapshotRecord? historicalCandidates = FindRecord(records,
         "shared/tree-view-depth-candidates/");
      // Historical candidates recover a missing Global value;
      // candidate zero remains zero and never falls through.
      int? historicalCurrent = FindHistoricalDepth(historicalCandidates, currentUserId);
      if (historicalCurrent is { } currentDepth) {
         return currentDepth;
      }

      ViewDialogSnapshotRecord? fallbackRow = FindRecord(records,
         "shared/tree-view-settings/fallback-" +
         fallbackOwnerId.ToString(CultureInfo.InvariantCulture) + "/class-0/");
      // The fallback row and its EXPAND_LEVEL value are treated as one unit.
      int? fallbackExpand = ReadNullableInteger(fallbackRow?.Rows.FirstOrDefault(),
         "EXPAND_LEVEL");
      // Example: with nothing for the current user and a fallback row holding 2, the result is 2.
      // With no fallback value and no historical depth either, it is 0.
      return fallbackExpand ??
             FindHistoricalDepth(historicalCandidates, fallbackOwnerId) ?? 0;
   }

   /// <summary>
   /// Owners are tried in order: current user, view-settings owner, IXVONIX, system. Only live base
   /// rows whose OBJECT_ID also appears in the same owner's leaf record count. With no match
   /// anywhere the result is false.
   /// </summary>
   internal static bool ResolveShowDisplayName(
      IReadOnlyList<ViewDialogSnapshotRecord> records, int currentUserId,
      int viewSettingsOwnerId, int ixvonixOwnerId) {
      // Each owner's base and leaf records are looked up under the same prefix.
      foreach (string prefix in new[] {
                  "preference/u-parameter/current-" +
                  currentUserId.ToString(CultureInfo.InvariantCulture),
                  "preference/u-parameter/view-settings-" +
                  viewSettingsOwnerId.ToString(CultureInfo.InvariantCulture),
                  "preference/u-parameter/ixvonix-" +
                  ixvonixOwnerId.ToString(CultureInfo.InvariantCulture),
                  "preference/s-parameter/system-0"
               }) {
         ViewDialogSnapshotRecord? parameters = FindRecord(records, prefix + "/base");
         ViewDialogSnapshotRecord? flags = FindRecord(records, prefix + "/leaf");
         // Only base rows whose GO_RECYCLED is null or 0 are considered, in record order.
         foreach (ViewDialogSnapshotRow row in parameters?.Rows.Where(IsLiveParameterRow) ??
                                               []) {
            int? objectId = ReadNullableInteger(row, "OBJECT_ID");
            if (objectId is null ||
                flags?.Rows.FirstOrDefault(flag =>
                   ReadNullableInteger(flag, "OBJECT_ID") == objectId) is null) {
               // A base row without a matching leaf row is skipped, and the search moves on to the
               // next row and then to the next owner.
               continue;
            }

            // The first paired parameter with a leaf row wins; any recorded
            // value starting with T is treated as true, others as false.
            string? value = Convert.ToString(ReadField(row, "GO_VALUE"),
               CultureInfo.InvariantCulture) ?? string.Empty;
            // This return ends the whole search, so a non-T value at the current user gives false
            // without consulting later owners.
            return value.StartsWith("T", StringComparison.OrdinalIgnoreCase);
         }
      }

      return false;
   }

   /// <summary>
   /// Takes the first record in list order whose key starts with the prefix, compared ordinally.
   /// </summary>
   private static ViewDialogSnapshotRecord? FindRecord(
      IEnumerable<ViewDialogSnapshotRecord> records, string prefix) =>
      records.FirstOrDefault(record => record.Key.StartsWith(prefix, StringComparison.Ordinal));

   /// <summary>
   /// Reads the mask from the first row only; a missing record or a record with no rows gives null.
   /// </summary>
   private static string? ReadMask(ViewDialogSnapshotRecord? record) =>
      record?.Rows.Count > 0 ? ReadMask(record.Rows[0]) : null;

   /// <summary>
   /// DBNull becomes null, but an empty string stays empty, which lets the callers tell "no mask"
   /// apart from "empty mask".
   /// </summary>
   private static string? ReadMask(ViewDialogSnapshotRow? row) {
      object? value = ReadField(row, "DISPLAY_MASK");
      return value is null || value == DBNull.Value
         ? null
         : Convert.ToString(value, CultureInfo.InvariantCulture);
   }

   /// <summary>
   /// Field names match case-insensitively, the first match is used, and a missing row or field
   /// gives null.
   /// </summary>
   private static object? ReadField(ViewDialogSnapshotRow? row, string name) =>
      row?.Fields.FirstOrDefault(field =>
         string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;

   /// <summary>
   /// Picks the first row whose USER_ID equals the owner; rows with a null USER_ID never match.
   /// </summary>
   private static ViewDialogSnapshotRow? FindOwnerRow(ViewDialogSnapshotRecord? record,
      int ownerId) => record?.Rows.FirstOrDefault(row =>
      ReadNullableInteger(row, "USER_ID") == ownerId);

   /// <summary>
   /// Non-numeric text makes Convert.ToInt32 throw rather than yield null.
   /// </summary>
   private static int? ReadNullableInteger(ViewDialogSnapshotRow? row, string name) {
      object? value = ReadField(row, name);
      return value is null || value == DBNull.Value
         ? null
         : Convert.ToInt32(value, CultureInfo.InvariantCulture);
   }

   /// <summary>
   /// Only 1 is true, so 2 gives false, and a missing value gives null.
   /// </summary>
   private static bool? ReadNullableBoolean(ViewDialogSnapshotRow? row, string name) {
      int? value = ReadNullableInteger(row, name);
      return value is null ? null : value.Value == 1;
   }

   private static bool IsLiveParameterRow(ViewDialogSnapshotRow row) {
      int? recycled = ReadNullableInteger(row, "GO_RECYCLED");
      return recycled is null or 0;
   }

   /// <summary>
   /// Takes the first non-null EXPAND_LEVEL among the owner's rows with CLASS_ID above 0. Rows with
   /// class 0 or a null class are ignored.
   /// </summary>
   private static int? FindHistoricalDepth(ViewDialogSnapshotRecord? record, int ownerId) =>
      record?.Rows
         .Where(row => ReadNullableInteger(row, "USER_ID") == ownerId &&
                       ReadNullableInteger(row, "CLASS_ID") > 0)
         .Select(row => ReadNullableInteger(row, "EXPAND_LEVEL"))
         .FirstOrDefault(value => value is not null);

   /// <summary>
   /// Nulls become 0 and are dropped together with other non-positive values, then duplicates are
   /// removed and the rest sorted. Example: 5, null, 3, 5 gives [3, 5].
   /// </summary>
   private static List<int> ReadDistinctIntegers(ViewDialogSnapshotRecord record,
      string name) => record.Rows
      .Select(row => ReadNullableInteger(row, name) ?? 0)
      .Where(value => value > 0)
      .Distinct()
      .OrderBy(value => value)
      .ToList();
}
