/*
 * Declares one cancellable asynchronous step for making sure the schema exists.
 */
namespace PririDex.Server.WebApi.Services.QrLogin
{
    public interface IQrLoginSchemaProvisioner
    {
        Task EnsureSchemaAsync(CancellationToken cancellationToken);
    }
}
