/*
 * Returns a fixed department table without touching the database, once the token has been checked.
 * Each entry becomes one object with a HAUPTABTEILUNG field holding the key and an UNTERABTEILUNG
 * field holding its value. A value may list several sub-departments separated by semicolons.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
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
// Using Dictionary for Table Abteilung

[ApiController]
[Route("[controller]")]
public class OpenLookupAbteilungController : ControllerBase
{
    private readonly IConfiguration configuration;

    public OpenLookupAbteilungController(IConfiguration iConfig)
    {
        configuration = iConfig;
    }

    /// <summary>
    /// POST on the controller route; the token comes as a parameter.
    /// </summary>
    [HttpPost]
    public IActionResult OpenLookupAbteilung(string token)
    {
        try
        {
            string ErrorMessage = string.Empty;
            ClientCom.CheckToken(configuration, token, ref ErrorMessage);
            if (!string.IsNullOrWhiteSpace(ErrorMessage))
            {
                return BadRequest(ErrorMessage);
            }
            SeltavanObjects seltavanObjects = new SeltavanObjects();
            List<SeltavanObject> seltavanObjectValues = new List<SeltavanObject>();

            // The output order follows Hashtable enumeration, not the order of the Add calls. A
            // duplicate key would make Add throw, which the catch turns into 400.
            Hashtable ht = new Hashtable();

            ht.Add("Betriebsingenieur SM", "Betriebsingenieur SM");
            ht.Add("Betriebsingenieur IM", "Betriebsingenieur IM");
            ht.Add("Brandmeister", "Brandmeister");
            // Several sub-departments are joined in one string with semicolons and passed on
            // unchanged.
            ht.Add("Instandhaltung-E/MSR", "IH E-Werkstatt;IH Leittechnik;MSR-Technik");
            ht.Add("Instandhaltung-MT", "IH MT IM-Bereich & ZWL;IH MT SM & Infrastruktur");
            ht.Add("Instandhaltung-TA", "IH Techn. Anlagenpflege");
            ht.Add("Instandhaltung-RPA", "IH RPA");
            ht.Add("Zwischenlager", "Zwischenlager");
            ht.Add("Technisches Büro", "TB WKP MT;TB WKP ET");
            ht.Add("AGR ZFFM", "AGR-ZFFM LS;AGR-ZFFM ZD");
            ht.Add("AGR-KAKO", "AGR-KAKO");

            // The keys are copied to a list so they can be indexed while values are read back from
            // ht.
            ArrayList arrayList = new ArrayList(ht.Keys);
            for (int i = 0; i < arrayList.Count; i++)
            {
                var key = arrayList[i];

                List<SeltavanObjectValue> seltavanObjectList = new List<SeltavanObjectValue>();

                SeltavanObjectValue seltavanObjectValue = new SeltavanObjectValue();
                seltavanObjectValue.FieldName = "HAUPTABTEILUNG";
                seltavanObjectValue.Value = key.ToString();
                seltavanObjectList.Add(seltavanObjectValue);

                seltavanObjectValue = new SeltavanObjectValue();
                seltavanObjectValue.FieldName = "UNTERABTEILUNG";
                seltavanObjectValue.Value = ht[key]?.ToString();
                seltavanObjectList.Add(seltavanObjectValue);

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
            // Any exception yields 400 with its message.
            return BadRequest("Fehler: " + ex.Message);
        }
    }
}
