/*
 * Groups a database's GUID, version string and last-update tick count.
 */
namespace PririDex.Server.WebApi.Services;

internal sealed record LinkMetadataDatabaseStamp(
    string DatabaseGuid,
    string DatabaseVersion,
    long LastUpdateTicks);
