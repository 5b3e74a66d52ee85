/*
 * Looks up one message text in GO_MESSAGES by message type and ID, preferring the row of the
 * requested language ID. One query unites the rows of a fixed language name with the rows of the
 * given language ID. The loop then keeps the requested language's text when it reaches that row,
 * and otherwise the text of the last row it read. A failure puts its message in the ref error
 * argument instead of throwing, and the connection is released in every case.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Database;
using PririDex.Common.Dialog;
using PririDex.Common.Enum;
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Server.WebApi.Communication
{
    public class Messages
    {
        public static string GetMessageText(IConfiguration configuration, int msgId, MessageType msgType, ref string error, int langId = -1)
        {
            string text = string.Empty;
            // Declared outside the try so the finally block can reach it when creation or the
            // query fails; it stays null if CreateConnection throws, hence the null-conditional
            // calls there.
            IDbConnection connection = null;

            try
            {
                // get connection
                connection = ConnectionManager.CreateConnection(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);

                Provider provider = ConnectionManager.GetProvider();

                // read language data from database
                string query = @"SELECT M.""LANG_ID"", M.""MSG_TYPE"", M.""MSG_ID"", M.""TEXT"", M.""GO_HIDEMSG"" " +
                    @"FROM ""GO_MESSAGES"" M, ""TDM_LANGUAGE"" L WHERE L.""LANGUAGE_NAME"" = " + ConnectionManager.ParameterName(1) +
                    @" AND M.""LANG_ID"" = L.""LANG_OBJECT_ID"" " +
                    @" AND M.""MSG_TYPE"" = " + ConnectionManager.ParameterName(3) +
                    @" AND M.""MSG_ID"" = " + ConnectionManager.ParameterName(4) + " " +
                    "UNION " +
                    @"SELECT M.""LANG_ID"", M.""MSG_TYPE"", M.""MSG_ID"", M.""TEXT"", M.""GO_HIDEMSG"" " +
                    @"FROM ""GO_MESSAGES"" M, ""TDM_LANGUAGE"" L WHERE M.""LANG_ID"" = " + ConnectionManager.ParameterName(2) +
                    @" AND M.""LANG_ID"" = L.""LANG_OBJECT_ID"" " +
                    @" AND M.""MSG_TYPE"" = " + ConnectionManager.ParameterName(3) +
                    @" AND M.""MSG_ID"" = " + ConnectionManager.ParameterName(4);


                ArrayList parameters = new ArrayList();

                // Parameter 1 binds the fixed language name, so its rows form the fallback half of
                // the UNION; parameters 3 and 4 are shared by both halves.
                parameters.Add(ConnectionManager.CreateParameter(ConnectionManager.ParameterName(1),
                   DbType.String, "Deutsch".Length, ParameterDirection.Input, "LANGUAGE_NAME", "Deutsch"));
                parameters.Add(ConnectionManager.CreateParameter(ConnectionManager.ParameterName(2),
                   DbType.Int32, 10, ParameterDirection.Input, "LANG_ID", langId));
                parameters.Add(ConnectionManager.CreateParameter(ConnectionManager.ParameterName(3),
                   DbType.Int32, 10, ParameterDirection.Input, "MSG_TYPE", (int)msgType));
                parameters.Add(ConnectionManager.CreateParameter(ConnectionManager.ParameterName(4),
                   DbType.Int32, 10, ParameterDirection.Input, "MSG_ID", msgId));

                ArrayList resultData = ConnectionManager.ReadCollection(connection, provider, query, parameters);

                if (resultData.Count > 0)
                {
                    for (int i = 0; i < resultData.Count; i++)
                    {
                        Hashtable tempHashTable = (Hashtable)resultData[i];

                        if (tempHashTable.ContainsKey("TEXT"))
                        {
                            text = tempHashTable["TEXT"]?.ToString();
                        }

                        if (tempHashTable.ContainsKey("LANG_ID"))
                        {
                            // The loop stops once a row's language ID equals langId, and that
                            // row's text, just stored, is kept. Example: rows for language 1 then
                            // 5 with langId 5 return language 5's text; with langId 7 they return
                            // the last row's text.
                            if (int.Parse(tempHashTable["LANG_ID"]?.ToString()!) == langId)
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any text stored before the failure is still returned.
                error = ex.Message;
            }
            finally
            {
                connection?.Close();
                connection?.Dispose();
            }

            return text;
        }
    }
}
