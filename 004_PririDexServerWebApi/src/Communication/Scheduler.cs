/*
 * Reads a user's planning view settings and the users that serve as scheduler resources. Setting
 * rows come from GO_PLANVIEW_SETTINGS for the requested view and for the default view UIScheduler,
 * each for the user and for the IXVONIX login, and one row is chosen by precedence. That row fills
 * the response's date, resource and title fields and may restrict the USERS query to rows whose
 * resource field matches one of its listed values. The response stays null only when no settings
 * row is chosen and no user is read.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Database;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Services;
using log4net;

namespace PririDex.Server.WebApi.Communication
{
    public static class Scheduler
    {
        public static async Task<SchedulerSettingsResponse?> ReadSettings(IConfiguration configuration, ILog logger, StaticSeltavanResourcesService seltavanResources, SchedulerSettingsRequest settingsRequest, string userName)
        {
            // Created only once a settings row is chosen or a user is read.
            SchedulerSettingsResponse? schedulerSettingsResponse = null;

            // The request is serialized for the log only when debug logging is on.
            if (logger.IsDebugEnabled)
            {
                logger.Debug("ReadSettings In: " + ConfigureLog4Net.ConvertJsonObjectToString(settingsRequest));
            }

            // --- Check settings of table view ---
            string query = "select U.LOGIN, P.* FROM GO_PLANVIEW_SETTINGS P, USERS U WHERE U.OBJECT_ID = P.GO_USER_ID AND P.GO_VIEWNAME = @1 AND (U.LOGIN = @2 OR U.LOGIN = 'IXVONIX')";
            // Both settings queries share these placeholders: @1 is the view name and @2 the
            // login. Rows of the IXVONIX login match as well, so one query yields both the user's
            // and the shared settings.
            string? viewName = settingsRequest.ViewName;
            DataResult? result = null;
            List<Dictionary<string, object?>> settingsData = new List<Dictionary<string, object?>>();
            Dictionary<string, Dictionary<string, object?>> sortedSettingsData = new Dictionary<string, Dictionary<string, object?>>();

            // A missing or empty requested view skips this query, leaving only the default view's
            // rows.
            if (!string.IsNullOrEmpty(viewName))
            {
                List<System.Data.IDataParameter> parameterList = new List<System.Data.IDataParameter>();
                var parameter = ConnectionManager.CreateParameter("@1", viewName);
                if (parameter != null) parameterList.Add(parameter);
                parameter = ConnectionManager.CreateParameter("@2", userName);
                if (parameter != null) parameterList.Add(parameter);

                result = await ConnectionManager.ReadDictionaryAsync(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"), query, parameterList);

                if (result.Data != null && result.Data.Count > 0)
                {
                    settingsData.AddRange(result.Data);
                }
            }

            // The default view is always queried as well, so the condition below always holds; its
            // rows are appended after the requested view's rows.
            viewName = "UIScheduler";

            if (!string.IsNullOrEmpty(viewName))
            {
                List<System.Data.IDataParameter> parameterList = new List<System.Data.IDataParameter>();
                var parameter = ConnectionManager.CreateParameter("@1", viewName);
                if (parameter != null) parameterList.Add(parameter);
                parameter = ConnectionManager.CreateParameter("@2", userName);
                if (parameter != null) parameterList.Add(parameter);

                result = await ConnectionManager.ReadDictionaryAsync(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"), query, parameterList);

                if (result.Data != null && result.Data.Count > 0)
                {
                    settingsData.AddRange(result.Data);
                }
            }

            foreach (Dictionary<string, object?> rowData in settingsData)
            {
                if (rowData.ContainsKey("GO_VIEWNAME") && rowData["GO_VIEWNAME"] != null && rowData["GO_VIEWNAME"] != DBNull.Value && rowData.ContainsKey("LOGIN") && rowData["LOGIN"] != null && rowData["LOGIN"] != DBNull.Value)
                {
                    string key = rowData["LOGIN"]?.ToString() ?? "";
                    string subKey = rowData["GO_VIEWNAME"]?.ToString() ?? "";
                    // Rows are keyed '<LOGIN>_<GO_VIEWNAME>' and TryAdd keeps the first row per
                    // key, so the earliest row read wins. A request for UIScheduler itself reads
                    // those rows twice, and the duplicates are dropped here. Rows without a view
                    // name or login are ignored.
                    sortedSettingsData.TryAdd(key + "_" + subKey, rowData);
                }
            }

            Dictionary<string, object?>? selectedSettingsRow = null;

            // Precedence: the user's requested view, then IXVONIX's requested view, then the user's
            // default view, then IXVONIX's default view.
            if (!string.IsNullOrEmpty(settingsRequest.ViewName) && sortedSettingsData.ContainsKey(userName + "_" + settingsRequest.ViewName))
            {
                selectedSettingsRow = sortedSettingsData[userName + "_" + settingsRequest.ViewName];
            }
            else if (!string.IsNullOrEmpty(settingsRequest.ViewName) && sortedSettingsData.ContainsKey("IXVONIX_" + settingsRequest.ViewName))
            {
                selectedSettingsRow = sortedSettingsData["IXVONIX_" + settingsRequest.ViewName];
            }
            else if (sortedSettingsData.ContainsKey(userName + "_UIScheduler"))
            {
                selectedSettingsRow = sortedSettingsData[userName + "_UIScheduler"];
            }
            else if (sortedSettingsData.ContainsKey("IXVONIX_UIScheduler"))
            {
                selectedSettingsRow = sortedSettingsData["IXVONIX_UIScheduler"];
            }

            // Only cells that are present and neither null nor DBNull are copied; the other fields
            // keep the response's defaults.
            if (selectedSettingsRow != null)
            {
                schedulerSettingsResponse = new SchedulerSettingsResponse();

                if (selectedSettingsRow.ContainsKey("GO_STARTDATE") && selectedSettingsRow["GO_STARTDATE"] != DBNull.Value && selectedSettingsRow["GO_STARTDATE"] != null)
                {
                    schedulerSettingsResponse.StartDateField = selectedSettingsRow["GO_STARTDATE"]?.ToString();
                }

                if (selectedSettingsRow.ContainsKey("GO_ENDDATE") && selectedSettingsRow["GO_ENDDATE"] != DBNull.Value && selectedSettingsRow["GO_ENDDATE"] != null)
                {
                    schedulerSettingsResponse.EndDateField = selectedSettingsRow["GO_ENDDATE"]?.ToString();
                }

                if (selectedSettingsRow.ContainsKey("GO_RESSOURCE") && selectedSettingsRow["GO_RESSOURCE"] != DBNull.Value && selectedSettingsRow["GO_RESSOURCE"] != null)
                {
                    schedulerSettingsResponse.ResourceField = selectedSettingsRow["GO_RESSOURCE"]?.ToString();
                }

                if (selectedSettingsRow.ContainsKey("GO_FILTERFIELD") && selectedSettingsRow["GO_FILTERFIELD"] != DBNull.Value && selectedSettingsRow["GO_FILTERFIELD"] != null)
                {
                    // The filter field and filter value are returned as Title1 and Title2.
                    schedulerSettingsResponse.Title1 = selectedSettingsRow["GO_FILTERFIELD"]?.ToString();
                }

                if (selectedSettingsRow.ContainsKey("GO_FILTERVALUE") && selectedSettingsRow["GO_FILTERVALUE"] != DBNull.Value && selectedSettingsRow["GO_FILTERVALUE"] != null)
                {
                    schedulerSettingsResponse.Title2 = selectedSettingsRow["GO_FILTERVALUE"]?.ToString();
                }
            }

            // --- Fetch the users, filtered by the resource field's values ---
            query = "SELECT * FROM USERS";
            // Stays empty unless the chosen row names both a resource field and its values; it
            // then becomes 'field = @i OR …'.
            string whereStatement = "";
            List<System.Data.IDataParameter> whereParameterList = new List<System.Data.IDataParameter>();

            if (selectedSettingsRow != null && selectedSettingsRow.ContainsKey("GO_RESSOURCE_FIELD") && selectedSettingsRow["GO_RESSOURCE_FIELD"] != DBNull.Value && selectedSettingsRow["GO_RESSOURCE_FIELD"] != null && selectedSettingsRow.ContainsKey("GO_RESSOURCE_VALUE") && selectedSettingsRow["GO_RESSOURCE_VALUE"] != DBNull.Value && selectedSettingsRow["GO_RESSOURCE_VALUE"] != null)
            {
                string fieldName = selectedSettingsRow["GO_RESSOURCE_FIELD"]?.ToString() ?? "";
                // A column name cannot be bound as a parameter, so it is wrapped in double quotes,
                // and any double quote inside the name is doubled.
                string quotedFieldName = "\"" + fieldName.Replace("\"", "\"\"") + "\"";
                string valueString = selectedSettingsRow["GO_RESSOURCE_VALUE"]?.ToString() ?? "";
                // Values are separated by ';'. Example: 'A;;B' yields @0 = 'A' and @2 = 'B',
                // because the placeholder number is the part's index and blank parts are skipped.
                // Parts are bound as they stand, without trimming.
                string[] valueArray = valueString.Split(";");
                for (int i = 0; i < valueArray.Length; ++i)
                {
                    if (string.IsNullOrWhiteSpace(valueArray[i].Trim()))
                        continue;

                    var parameter = ConnectionManager.CreateParameter("@" + i.ToString(), valueArray[i]);

                    if (parameter != null)
                    {
                        whereParameterList.Add(parameter);
                        whereStatement += quotedFieldName + " = @" + i.ToString() + " OR ";
                    }
                }

                // Removes the trailing 'OR ' left by the last clause.
                if (whereStatement.EndsWith("OR "))
                {
                    whereStatement = whereStatement.Substring(0, whereStatement.Length - 3);
                }
            }

            if (whereParameterList.Count > 0 && !string.IsNullOrWhiteSpace(whereStatement))
            {
                query += " WHERE " + whereStatement;
            }
            else
            {
                // With no usable value the query runs without WHERE and reads every user, and null
                // is passed instead of an empty parameter list.
                whereParameterList = null;
            }

            result = await ConnectionManager.ReadDictionaryAsync(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"), query, whereParameterList);

            if (result.Data != null && result.Data.Count > 0)
            {
                foreach (Dictionary<string, object?> rowData in result.Data)
                {
                    User? user = null;
                    if (rowData.ContainsKey("LOGIN") && rowData["LOGIN"] != null && rowData["LOGIN"] != DBNull.Value)
                    {
                        // OBJECT_ID must hold integer text: int.Parse throws otherwise, and
                        // nothing in this method catches it. Rows without a LOGIN add no user.
                        user = new User()
                        {
                            Login = rowData["LOGIN"]?.ToString(),
                            Id = int.Parse(rowData["OBJECT_ID"]!.ToString() ?? "-1")
                        };

                        // CN_ABTEILUNG is optional: GetValueOrDefault yields null when the column
                        // is absent. A present department is trimmed of surrounding white space.
                        var department = rowData.GetValueOrDefault("CN_ABTEILUNG");
                        if (department != null && department != DBNull.Value)
                        {
                            user.Department = department.ToString()?.Trim();
                        }
                    }

                    if (user != null)
                    {
                        // The response is created here when no settings row was chosen, so it may
                        // carry users alone.
                        schedulerSettingsResponse ??= new SchedulerSettingsResponse();
                        schedulerSettingsResponse.Users ??= new List<User>();
                        schedulerSettingsResponse.Users.Add(user);
                    }
                }
            }

            return schedulerSettingsResponse;
        }
    }
}
