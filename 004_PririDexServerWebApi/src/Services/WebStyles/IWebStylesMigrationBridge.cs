/*
 * Declares a single synchronous Migrate call that returns its result as a string.
 */
namespace PririDex.Server.WebApi.Services.WebStyles;

public interface IWebStylesMigrationBridge
{
    string Migrate();
}
