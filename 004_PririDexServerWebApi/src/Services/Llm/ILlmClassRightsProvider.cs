using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

public interface ILlmClassRightsProvider
{
    /// <summary>
    /// Returns class access from the live client session and projects it into
    /// the recognised Create/Read/Update/Delete bits used by allow-lists.
    /// Unknown future bits are ignored rather than mistaken for CRUD rights.
    /// </summary>
    ClassRightsResponse GetLiveRights(string token);
}
