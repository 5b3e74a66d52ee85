/*
 * Declares one cancellable asynchronous step for making sure the view-dialog schema exists.
 */
namespace PririDex.Server.WebApi.Services.ViewDialogs;

public interface IViewDialogSchemaProvisioner
{
    Task EnsureSchemaAsync(CancellationToken cancellationToken);
}
