/*
 * Reads lookup tables through two endpoints. GetLookupByName resolves the class through the shared
 * ClassManager and requires it to be a lookup. It reads all rows ordered by VALUE_ORDER, may
 * attach SVG icons from GO_ICON_TABLE, swaps in English descriptions, and emits exactly the
 * class's declared columns. OpenLookup finds the table name with a TDM_CLASS query and returns
 * every column of each row as read. Both close the connection before building the response, and a
 * failing row query yields an empty list rather than an error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Enum;
using PririDex.Common.Models;
using PririDex.Common.Objects;
using PririDex.Common.Requests;
using PririDex.Infrastructure;
using PririDex.Server.WebApi.Communication;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Seltavan;
using PririDex.Server.WebApi.Services;
using log4net;
using System.Xml.XPath;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.SignalR;
using PririDex.Server.WebApi.Hubs;

namespace PririDex.Server.WebApi.Controllers;

[ApiController]
[Route("[controller]")]
public class OpenLookupController : ControllerBase
{
    private IConfiguration configuration;
    private StaticSeltavanResourcesService _seltavanResources;

    public OpenLookupController(IConfiguration config, StaticSeltavanResourcesService seltavanResources)
    {
        configuration = config;
        _seltavanResources = seltavanResources;
    }

    /// <summary>
    /// This action has no outer catch, so exceptions from the connection or the icon query leave
    /// the action, unlike in OpenLookup.
    /// </summary>
    [HttpGet("GetLookupByName", Name = "GetLookupByName")]
    public IActionResult GetLookupByName(string lookupName, string token)
    {
        String ErrorMessage = string.Empty;
        ClientCom.CheckToken(configuration, token, ref ErrorMessage);
        if (!String.IsNullOrWhiteSpace(ErrorMessage))
        {
            return BadRequest(ErrorMessage);
        }

        // Returns null when no class has this name, which gives 400.
        Class? cls = _seltavanResources.ClassManager.GetClassByClassName(lookupName);
        if (cls == null)
        {
            return BadRequest("Lookup '" + lookupName + "' nicht gefunden.");
        }

        if(cls.Type != (int)ClassType.Lookup)
        {
            return BadRequest("Die Klasse '" + lookupName + "' ist kein Lookup.");
        }

        // Lade alle Einträge aus der Lookup-Tabelle mit dem SQL
        // VALUE_ORDER gibt die Reihenfolge manuell vor
        IDbConnection? conn = null;
        ArrayList arrayList = new ArrayList();
        // Maps the last underscore-separated part of each GO_KEY to its SVG content.
        Dictionary<String, String> svgContent = new Dictionary<string, string>();
        try
        {
            conn = ConnectionManager.CreateConnection(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);
            Provider provider = ConnectionManager.GetProvider();

            // A table name cannot be a parameter, so it is quoted and concatenated into the SQL.
            String tableName = ConnectionManager.QuoteIdentifier(cls.TableName);
            String sSQL = "SELECT * FROM " + tableName + " ORDER BY \"VALUE_ORDER\"";

            // A failed read leaves arrayList empty, so the response is 200 with no objects.
            try
            {
                arrayList = ConnectionManager.ReadCollection(conn, provider, sSQL);
            }
            catch
            {
                // Fehler bei mindestens eindeutigem Kurzzeichenschlüssel wird hier ignoriert.
            }

            // Lade Icons aus der Datenbank
            // Es könnte mehrere Versionen für Status geben
            // Filtere: GO_KEY like 'LKP_<TableName>_%' AND GO_ORDER = 1
            if (_seltavanResources.ClassManager.UseSvgIcons == true)
            {
                List<IDataParameter> parameters = new List<IDataParameter>();
                // The pattern is LKP_ followed by the class name, an underscore and the LIKE
                // wildcard %. The parameter length is set to the pattern's length.
                String key = "LKP_" + cls.Name + "_%";
                parameters.Add(ConnectionManager.CreateParameter(ConnectionManager.ParameterName(1), DbType.String, key.Length, ParameterDirection.Input, "GO_KEY", key));
                sSQL = "SELECT * FROM GO_ICON_TABLE WHERE GO_ORDER = 1 AND GO_KEY like " + ConnectionManager.ParameterName(1);

                // ReadDictionary takes the connection string, not conn.
                var iconTableData = ConnectionManager.ReadDictionary(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"), sSQL, parameters);
                if (iconTableData.Data != null)
                {
                    for (int i = 0; i < iconTableData.Data.Count; i++)
                    {
                        if (iconTableData.Data[i].ContainsKey("GO_KEY") == true && iconTableData.Data[i].ContainsKey("GO_ICON") == true)
                        {
                            // For a key such as "LKP_STATUS_OPEN" the part "OPEN" is used. TryAdd
                            // keeps the first icon when two keys end in the same part.
                            String[] keyElements = (iconTableData.Data[i]["GO_KEY"].ToString() ?? "").Split("_");
                            String svgContentForKey = iconTableData.Data[i]["GO_ICON"].ToString() ?? "";
                            svgContent.TryAdd(keyElements[keyElements.Length - 1], svgContentForKey);
                        }
                    }
                }
            }
        }
        finally
        {
            if (conn != null)
            {
                conn.Close();
                conn.Dispose();
            }
        }

        // Erstelle SeltavanObject mit alle gefundenen Einträge
        List<SeltavanObject> list = new List<SeltavanObject>();
        for (int i = 0; i < arrayList.Count; i++)
        {
            var seltavanObject = new SeltavanObject();
            Hashtable? ht = (Hashtable?)arrayList[i];
            if (ht != null)
            {
                // Translation and icons apply only to rows with CLASS_ID, TDM_NAME and
                // DESCRIPTION, and only when a language manager exists.
                if (ht.ContainsKey("CLASS_ID") == true && ht.ContainsKey("TDM_NAME") == true && ht.ContainsKey("DESCRIPTION") == true && _seltavanResources.LanguageManager != null)
                {
                    string translationID = ht["TDM_NAME"]?.ToString() ?? string.Empty;
                    // The text id is CLASS_ID, a dot and TDM_NAME; a row with 17 and OPEN looks up
                    // "17.OPEN".
                    string nameID = ht["CLASS_ID"]?.ToString() + "." + translationID;
                    LanguageItem? textLanguageItem = _seltavanResources.LanguageManager.GetLanguageItem((int)SSLanguageType.English, nameID);
                    if (textLanguageItem != null && textLanguageItem.HasText())
                    {
                        // DESCRIPTION is replaced only when an English text exists; otherwise the
                        // stored value stays.
                        ht["DESCRIPTION"] = textLanguageItem.GetText();
                    }

                    // An icon matches when its key suffix equals TDM_NAME, and it overwrites or
                    // adds TDM_IMAGE in the row.
                    if (svgContent.ContainsKey(translationID))
                    {
                        if (ht.ContainsKey("TDM_IMAGE"))
                            ht["TDM_IMAGE"] = svgContent[translationID];
                        else       
                            ht.Add("TDM_IMAGE", svgContent[translationID]);
                        
                    }
                }

                List<SeltavanObjectValue> seltavanObjectList = new List<SeltavanObjectValue>();
                // The output follows the class's column list. A column missing from the row gets
                // no Value, and row keys such as TDM_IMAGE appear only if the class has a column
                // of that name.
                for (int j = 0; j < cls.Columns.Count; j++)
                {
                    SeltavanObjectValue seltavanObjectValue = new SeltavanObjectValue();
                    string key = cls.Columns[j].Name ?? string.Empty;
                    seltavanObjectValue.FieldName = key;
                    if (ht.ContainsKey(key))
                    {
                        seltavanObjectValue.Value = ht[key];
                    }
                    seltavanObjectValue.ClassId = cls.Id;
                    seltavanObjectValue.ClassName = cls.Name;

                    seltavanObjectList.Add(seltavanObjectValue);
                }
                seltavanObject.Values = seltavanObjectList;

                list.Add(seltavanObject);
            }
        }

        SeltavanObjects seltavanObjects = new SeltavanObjects();
        seltavanObjects.Objects = list.AsEnumerable();

        return Ok(seltavanObjects);
    }

    /// <summary>
    /// POST on the controller route, for a lookup named by its class name.
    /// </summary>
    [HttpPost]
    public IActionResult OpenLookup(string lookupName, string token)
    {
        try
        {
            string ErrorMessage = string.Empty;
            ClientCom.CheckToken(configuration, token, ref ErrorMessage);
            if (!String.IsNullOrWhiteSpace(ErrorMessage))
            {
                return BadRequest(ErrorMessage);
            }

            // This connection is closed in a finally block. An exception is caught below and
            // returns the generic error.
            IDbConnection conn = ConnectionManager.CreateConnection(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);
            ArrayList arrayList2 = new ArrayList();
            try
            {
            Provider provider = ConnectionManager.GetProvider();

            string tableName = string.Empty;
            // A blank name skips the query, leaving tableName empty and ErrorMessage empty, so the
            // result is 200 with no objects.
            if (!string.IsNullOrWhiteSpace(lookupName))
            {
                // The class name is passed as a parameter, not concatenated.
                string sSQL = "select \"TABLE_NAME\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = " + ConnectionManager.ParameterName(1);
                ArrayList arrayList = ConnectionManager.ReadCollection(conn, provider, sSQL, new ArrayList() { ConnectionManager.CreateParameter(ConnectionManager.ParameterName(1), DbType.String, lookupName.Length, ParameterDirection.Input, "CLASS_NAME", lookupName) });
                // A found row without a TABLE_NAME column leaves tableName empty, which also
                // returns an empty list without error.
                if (arrayList.Count > 0)
                {
                    var ht = (Hashtable?)arrayList[0];
                    if (ht != null)
                    {
                        if (ht.ContainsKey("TABLE_NAME"))
                        {
                            tableName = ht["TABLE_NAME"]?.ToString() ?? string.Empty;
                        }
                    }
                }
                else
                {
                    ErrorMessage = "Lookup '" + lookupName + "' nicht gefunden.";
                }
            }

            // Rows are read only after the table name is resolved; ErrorMessage is checked after
            // the connection is closed.
            if (!string.IsNullOrWhiteSpace(tableName))
            {
                String quotedTableName = ConnectionManager.QuoteIdentifier(tableName);
                string sSQL = "SELECT * FROM " + quotedTableName + " ORDER BY \"VALUE_ORDER\"";
                try
                {
                    arrayList2 = ConnectionManager.ReadCollection(conn, provider, sSQL);
                }
                catch
                {
                    // Fehler bei mindestens eindeutigem Kurzzeichenschlüssel wird hier ignoriert.
                }
            }
            }
            finally
            {
                conn.Close();
                conn.Dispose();
            }

            if (!string.IsNullOrWhiteSpace(ErrorMessage))
            {
                return BadRequest(ErrorMessage);
            }

            SeltavanObjects seltavanObjects = new SeltavanObjects();
            List<SeltavanObject> seltavanObjectValues = new List<SeltavanObject>();
            for (int i = 0; i < arrayList2.Count; i++)
            {
                Hashtable ht = (Hashtable)arrayList2[i];

                List<SeltavanObjectValue> seltavanObjectList = new List<SeltavanObjectValue>();

                // Every column of the row is passed with its name and value, with no class id or
                // class name.
                foreach (String key in ht.Keys)
                {
                    SeltavanObjectValue seltavanObjectValue = new SeltavanObjectValue();
                    seltavanObjectValue.FieldName = key;
                    seltavanObjectValue.Value = ht[key];
                    seltavanObjectList.Add(seltavanObjectValue);
                }

                var seltavanObject = new SeltavanObject
                {
                    Values = seltavanObjectList.AsEnumerable()
                };

                seltavanObjectValues.Add(seltavanObject);
            }

            seltavanObjects.Objects = seltavanObjectValues.AsEnumerable();

            return Ok(seltavanObjects);
        }
        catch (Exception ex)
        {
            return BadRequest("Fehler: " + ex.Message);
        }
    }
}
