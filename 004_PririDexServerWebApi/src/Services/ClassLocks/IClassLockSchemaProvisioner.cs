/*
 * Ensures the storage schema used for class locks exists; the call is cancellable.
 */
namespace PririDex.Server.WebApi.Services.ClassLocks;

public interface IClassLockSchemaProvisioner
{
    Task EnsureSchemaAsync(CancellationToken cancellationToken);
}
