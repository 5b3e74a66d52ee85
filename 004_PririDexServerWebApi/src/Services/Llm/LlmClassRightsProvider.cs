/*
 * Gets the live class rights for a token by passing the stored configuration, the token and a true
 * flag to DatamodelService.GetClassRights, and returns its result unchanged, including null.
 */
using Microsoft.Extensions.Configuration;
using PririDex.Common.Requests;
using PririDex.Server.WebApi;

namespace PririDex.Server.WebApi.Services.Llm;

public sealed class LlmClassRightsProvider : ILlmClassRightsProvider
{
    private readonly IConfiguration _configuration;

    public LlmClassRightsProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public ClassRightsResponse? GetLiveRights(string token)
    {
        return DatamodelService.GetClassRights(_configuration, token, true);
    }
}
