/*
 * Exposes a POST endpoint that takes a token and a semicolon-separated list of numbers, checks the
 * token, looks up class 796 through the injected resource service and sends an UPDATE request
 * through PririDexServiceCore.HandleObject together with the hub context. The first parsed number
 * becomes the OBJECT_ID key, and the cleaned-up list is written to the WKNUMMERN field. Every
 * failure path, exceptions included, answers with 400 and a message.
 */
using Microsoft.AspNetCore.Mvc;

using Microsoft.AspNetCore.SignalR;
using PririDex.Common.Objects;
using PririDex.Server.WebApi.Hubs;
using PririDex.Server.WebApi.Services;
using PririDex.Server.WebApi.Objects;
using PririDex.Server.WebApi.Communication;
using PririDex.Common;

namespace PririDex.Server.WebApi.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class VorziehenController(Microsoft.Extensions.Configuration.IConfiguration iConfig, IHubContext<IXVONIXClientHub> ixvonixClientHub, StaticSeltavanResourcesService seltavanResources) : ControllerBase
    {
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration = iConfig;
        private readonly IHubContext<IXVONIXClientHub> _hubContext = ixvonixClientHub;
        private readonly StaticSeltavanResourcesService _seltavanResources = seltavanResources;

        [HttpPost]
        public IActionResult Vorziehen(string token, string wkNummern)
        {
            try
            {
                string sError = string.Empty;

                // CheckToken reports problems only through sError, so an empty or whitespace
                // string afterwards means the token passed.
                ClientCom.CheckToken(_configuration, token, ref sError);
                if (!string.IsNullOrWhiteSpace(sError))
                {
                    return BadRequest(sError);
                }

                PririDex.Common.Objects.Seltavan.Class? cls = _seltavanResources.ClassManager.GetClass(796);
                if (cls == null)
                {
                    return BadRequest("Die Klasse Einzelmaßnahme wurde nicht gefunden.");
                }

                // A null input becomes empty, yields no entries and so ends in the "no numbers"
                // response.
                string[] wkNummernArray = (wkNummern ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                // The parameter is rebuilt from parsed integers only, dropping non-numeric parts:
                // "12; x;7" becomes "12;7;", trailing semicolon included.
                wkNummern = string.Empty;
                List<int> nummern = [];
                foreach (string val in wkNummernArray)
                {
                    if (!string.IsNullOrWhiteSpace(val) && int.TryParse(val, out int intVal))
                    {
                        nummern.Add(intVal);
                    }
                }
                foreach (int num in nummern)
                {
                    wkNummern += num + ";";
                }

                if (nummern.Count > 0)
                {
                    List<SeltavanObjectValue> updateValues = [];
                    List<SeltavanObjectValue> keys = [];
                    // Only the first number selects the object to update, while the whole list
                    // goes into WKNUMMERN.
                    keys.Add(new() { Value = nummern[0],
                        ClassName = cls.Name, ClassId = cls.Id, FieldName = "OBJECT_ID" });
                    updateValues.Add(new SeltavanObjectValue() { Value = wkNummern ?? string.Empty,
                        ClassName = cls.Name, ClassId = cls.Id, FieldName = "WKNUMMERN" });
                    
                    HandleObject handleObject = new()
                    {
                        ClassId = cls.Id,
                        ClassName = cls.Name,
                        Keys = keys,
                        Values = updateValues,
                        Mode = "UPDATE",
                        Script = "AGR_Instandhaltung.ixvonix [AA_GenerierenApi]",
                    };
                    handleObject.Token = token;
                    // The service's returned object replaces the request and becomes the response
                    // body, and sError is checked again because the service reports errors through
                    // it.
                    handleObject = PririDexServiceCore.HandleObject(_configuration, _hubContext, handleObject, ref sError);
                    if (!string.IsNullOrWhiteSpace(sError))
                    {
                        return BadRequest(sError);
                    }
                    return Ok(handleObject);
                }
                else
                {
                    //Keine WK Nummern verfügbar
                    return BadRequest("Keine WK Nummern angegeben");
                }

            }
            catch (Exception ex)
            {
                // Exceptions are turned into 400 with their message rather than a server error.
                return BadRequest("Fehler: " + ex.Message);
            }
        }

    }

}
