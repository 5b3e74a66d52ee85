/*
 * Answers POST GetRecycledCounts with per-class counts of recycled objects stored in a super
 * class's table. It does so only after a valid token, the recycle-bin system setting, a resolvable
 * super class table and both recycle columns have all been confirmed. Any unmet condition or
 * failure yields 200 with an empty or partly filled response instead of an error. The remaining
 * static helpers build and read a recycled-link query and add possible links only when the caller
 * has select rights on every class involved. Every table name interpolated into SQL here first
 * passes IsSafeSqlIdentifier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using log4net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Enum;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.WebApi.Controllers
{
    [ApiController]
    [Route("/")]
    public class TrashBinController : ControllerBase
    {
        private readonly IConfiguration _configuration;
        private readonly StaticSeltavanResourcesService _seltavanResources;
        private readonly ILog _logger;

        public TrashBinController(IConfiguration configuration, StaticSeltavanResourcesService seltavanResources)
        {
            _configuration = configuration;
            _seltavanResources = seltavanResources;
            _logger = LogManager.GetLogger(typeof(TrashBinController));
        }

        [HttpPost("GetRecycledCounts")]
        public IActionResult GetRecycledCounts([FromBody] GetRecycledCountsRequest request)
        {
            var response = new GetRecycledCountsResponse();
            var tokenError = string.Empty;
            // A null token is passed as an empty string; the check reports problems through
            // tokenError, and any non-blank message ends the request with 400.
            ClientCom.CheckToken(_configuration, request.Token ?? string.Empty, ref tokenError);
            if (!string.IsNullOrWhiteSpace(tokenError))
            {
                return BadRequest(tokenError);
            }

            // Zero or negative ids cannot name a super class, so the empty response is returned
            // without opening a connection.
            if (request.SuperClassId <= 0)
            {
                return Ok(response);
            }

            System.Data.IDbConnection? connection = null;
            try
            {
                // A missing connection string setting becomes an empty string rather than null.
                connection = ConnectionManager.CreateConnection(_configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);
                var provider = ConnectionManager.GetProvider();
                // The checks short-circuit in order: setting, table lookup, then column probe. The
                // probe runs only with a table name that passed the identifier check.
                if (!IsRecycleBinEnabled(connection, provider) ||
                    !TryGetSuperClassTable(connection, provider, request.SuperClassId, out var tableName) ||
                    tableName == null ||
                    !HasRecycleMechanismColumns(connection, provider, tableName))
                {
                    return Ok(response);
                }

                // Rights are fetched with live groups; a null result returns the empty response
                // rather than counting without a rights filter.
                var rights = DatamodelService.GetClassRights(_configuration, request.Token ?? string.Empty, liveGroups: true);
                if (rights == null)
                {
                    return Ok(response);
                }

                // The table name here came from TryGetSuperClassTable, so it holds only ASCII
                // letters, digits and underscores inside the quotes.
                foreach (var row in ConnectionManager.ReadCollection(connection, provider,
                             $"SELECT \"CLASS_ID\", COUNT(*) AS \"COUNT\" FROM \"{tableName}\" WHERE \"GO_RECYCLED\" = 1 GROUP BY \"CLASS_ID\"").OfType<Hashtable>())
                {
                    // Rows with a missing, non-numeric or non-positive id or count are skipped;
                    // for example CLASS_ID "12" with COUNT "0" adds nothing.
                    if (!TryGetCount(row, out var classId, out var count))
                    {
                        continue;
                    }

                    // Classes the caller may not select are left out, so the response never
                    // reveals their recycled counts.
                    if (!ClassRightsAuthorization.HasSelectRight(rights, classId))
                    {
                        continue;
                    }

                    response.Counts.Add(new RecycledClassCount { ClassId = classId, Count = count });
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and answered with 200 and the response as built so far.
                _logger.Warn($"Recycled object count lookup failed for SuperClassId={request.SuperClassId}", ex);
                return Ok(response);
            }
            finally
            {
                // Also runs after the early returns inside the try, so every opened connection is
                // closed and disposed.
                if (connection != null)
                {
                    connection.Close();
                    connection.Dispose();
                }
            }

            return Ok(response);
        }

        /// <summary>
        /// True when any matching setting row has a GO_VALUE that, after trimming, starts with "T"
        /// in either case: "True" or " t" count, while "1", "Yes", null or no rows give false.
        /// </summary>
        private static bool IsRecycleBinEnabled(IDbConnection connection, Provider provider)
        {
            foreach (Hashtable row in ConnectionManager.ReadCollection(connection, provider,
                         "SELECT S.\"GO_VALUE\" FROM \"TN_SYSTEM_SETTINGS\" S, \"TN_S_PARAMETER\" C WHERE S.\"OBJECT_ID\" = C.\"OBJECT_ID\" AND S.\"GO_APPLICATION\" = 'IXVONIXClient' AND S.\"GO_SECTION\" = 'Version7' AND S.\"GO_KEY\" = 'RecycleBin'").OfType<Hashtable>())
            {
                if (row.ContainsKey("GO_VALUE") && (row["GO_VALUE"]?.ToString()?.Trim().StartsWith("T", StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves a class's table only when exactly one row comes back, which requires the class
        /// to be the super class of at least one other class. On any failure tableName stays null.
        /// </summary>
        private static bool TryGetSuperClassTable(IDbConnection connection, Provider provider, int superClassId, out string? tableName)
        {
            tableName = null;
            var parameters = new ArrayList
            {
                ConnectionManager.CreateParameter("@1", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", superClassId)
            };

            var rows = ConnectionManager.ReadCollection(connection, provider,
                "SELECT \"TABLE_NAME\" FROM \"TDM_CLASS\" WHERE \"CLASS_ID\" = @1 AND EXISTS (SELECT 1 FROM \"TDM_CLASS\" Child WHERE Child.\"SUPER_CLASS_ID\" = \"TDM_CLASS\".\"CLASS_ID\")",
                parameters);

            // A row that is not a Hashtable or lacks TABLE_NAME is treated like no match.
            if (rows.Count != 1 || rows[0] is not Hashtable row || !row.ContainsKey("TABLE_NAME"))
            {
                return false;
            }

            var candidate = row["TABLE_NAME"]?.ToString() ?? string.Empty;
            if (!IsSafeSqlIdentifier(candidate))
            {
                return false;
            }

            tableName = candidate;
            return true;
        }

        /// <summary>
        /// Probes whether the recycle-bin mechanism columns exist on a table.
        /// </summary>
        private static bool HasRecycleMechanismColumns(IDbConnection connection, Provider provider, string tableName)
        {
            var names = new ArrayList();
            var values = new ArrayList();
            Exception? error = null;
            // The probe returns no rows, but the reported column names show whether both columns
            // exist.
            ConnectionManager.ReadCollection(connection, provider, BuildRecycleMechanismProbeSql(tableName),
                new ArrayList(), ref names, ref values, ref error);
            // True only when no error is reported and both names appear among the returned
            // columns, compared ignoring case.
            return error == null
                && names.OfType<string>().Contains("GO_RECYCLED", StringComparer.OrdinalIgnoreCase)
                && names.OfType<string>().Contains("GO_REC_DATE", StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the parameterless column probe. An empty predicate keeps it to a compile-and-execute.
        /// </summary>
        public static string BuildRecycleMechanismProbeSql(string tableName)
        {
            // Throws rather than returning a query; for table TN_X the result is SELECT
            // "GO_RECYCLED", "GO_REC_DATE" FROM "TN_X" WHERE 1 = 0.
            if (!IsSafeSqlIdentifier(tableName))
            {
                throw new ArgumentException("Unsafe SQL identifier.", nameof(tableName));
            }

            return $"SELECT \"GO_RECYCLED\", \"GO_REC_DATE\" FROM \"{tableName}\" WHERE 1 = 0";
        }

        private static bool TryGetCount(Hashtable row, out int classId, out int count)
        {
            classId = 0;
            count = 0;
            return row.ContainsKey("CLASS_ID") &&
                   row.ContainsKey("COUNT") &&
                   int.TryParse(row["CLASS_ID"]?.ToString(), out classId) &&
                   classId > 0 &&
                   int.TryParse(row["COUNT"]?.ToString(), out count) &&
                   count > 0;
        }

        internal static string BuildRecycledLinkSql(string tableName)
        {
            if (!IsSafeSqlIdentifier(tableName))
            {
                throw new ArgumentException("The link table name is not a safe SQL identifier.", nameof(tableName));
            }

            return "SELECT DISTINCT " +
                   "CASE WHEN \"CLASS_ID1\" = @1 AND \"OBJECT_ID1\" = @2 THEN \"CLASS_ID2\" ELSE \"CLASS_ID1\" END AS \"LINKED_CLASS_ID\", " +
                   "\"CLASS_ID\" " +
                   $"FROM \"{tableName}\" " +
                   "WHERE \"CLASS_ID\" = @3 " +
                   "AND \"GO_RECYCLED\" = 1 " +
                   "AND ((\"CLASS_ID1\" = @1 AND \"OBJECT_ID1\" = @2) " +
                   "OR (\"CLASS_ID2\" = @1 AND \"OBJECT_ID2\" = @2))";
        }

        private static ArrayList CreateRecycledLinkParameters(PossibleLinkRequest request, int linkClassId)
        {
            return new ArrayList
            {
                ConnectionManager.CreateParameter("@1", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", request.ClassId),
                ConnectionManager.CreateParameter("@2", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", request.ObjectId),
                ConnectionManager.CreateParameter("@3", DbType.Int32, 10, ParameterDirection.Input, "LINK_CLASS_ID", linkClassId)
            };
        }

        /// <summary>
        /// Succeeds only when both columns are present and parse to positive ints; on failure
        /// possibleLink is null despite the non-nullable type.
        /// </summary>
        internal static bool TryGetRecycledPossibleLink(Hashtable row, out PossibleLinkIds possibleLink)
        {
            possibleLink = null!;
            if (!row.ContainsKey("LINKED_CLASS_ID") ||
                !row.ContainsKey("CLASS_ID") ||
                !int.TryParse(row["LINKED_CLASS_ID"]?.ToString(), out var linkedClassId) ||
                linkedClassId <= 0 ||
                !int.TryParse(row["CLASS_ID"]?.ToString(), out var linkClassId) ||
                linkClassId <= 0)
            {
                return false;
            }

            possibleLink = new PossibleLinkIds
            {
                LinkedClassId = linkedClassId,
                LinkClassId = linkClassId
            };
            return true;
        }

        internal static void AddOpenableAuthorizedPossibleLink(PossibleLinkResponse response, PossibleLinkIds possibleLink,
            Class parentClass, Class childClass, LinkedClassCache linkedClassCache, ClassRightsResponse rights)
        {
            // A link is added only if the cache knows a link view between the two classes, looked
            // up by their ids and super class ids; parentClass.Id is then the class checked for
            // rights.
            var linkView = linkedClassCache.FindLinkView(parentClass.Id, childClass.Id,
                parentClass.SuperClassId, childClass.SuperClassId);
            if (linkView == null)
            {
                return;
            }

            AddAuthorizedPossibleLink(response, possibleLink, parentClass.Id, rights);
        }

        internal static void AddAuthorizedPossibleLink(PossibleLinkResponse response, PossibleLinkIds possibleLink,
            int requestedClassId, ClassRightsResponse rights)
        {
            // The pattern "is not > 0" rejects both null and non-positive ids before .Value is
            // read. Select rights are required on the requested, linked and link classes.
            if (possibleLink.LinkedClassId is not > 0 || possibleLink.LinkClassId is not > 0 ||
                !ClassRightsAuthorization.HasSelectRight(rights, requestedClassId) ||
                !ClassRightsAuthorization.HasSelectRight(rights, possibleLink.LinkedClassId.Value) ||
                !ClassRightsAuthorization.HasSelectRight(rights, possibleLink.LinkClassId.Value))
            {
                return;
            }

            // The list is created only when the first link is added, so a response that gets no
            // link keeps its existing value.
            response.PossibleLinkClassIds ??= new List<PossibleLinkIds>();
            // Pairs already present are not added again, so repeated rows from several sources
            // give one entry.
            if (!response.PossibleLinkClassIds.Exists(item =>
                    item.LinkedClassId == possibleLink.LinkedClassId && item.LinkClassId == possibleLink.LinkClassId))
            {
                response.PossibleLinkClassIds.Add(possibleLink);
            }
        }

        internal static bool TryGetLinkTableName(Class linkClass, out string tableName)
        {
            // RealTableName takes precedence unless it is null or whitespace, in which case
            // TableName is used.
            var candidate = string.IsNullOrWhiteSpace(linkClass.RealTableName)
                ? linkClass.TableName
                : linkClass.RealTableName;
            if (!IsSafeSqlIdentifier(candidate))
            {
                tableName = null!;
                return false;
            }

            tableName = candidate;
            return true;
        }

        /// <summary>
        /// Requires at least one non-whitespace character and only ASCII letters, digits or
        /// underscores: "TN_OBJ1" passes, while "TN-OBJ", "TN OBJ" and non-ASCII letters fail.
        /// </summary>
        internal static bool IsSafeSqlIdentifier(string value) =>
            !string.IsNullOrWhiteSpace(value) && value.All(character => char.IsAsciiLetterOrDigit(character) || character == '_');
    }
}
