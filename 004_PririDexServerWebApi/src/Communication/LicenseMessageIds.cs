/*
 * Holds the numeric message ids for two licensing outcomes: no license and no free seat.
 */
namespace PririDex.Server.WebApi.Communication;

public static class LicenseMessageIds
{
	public const int NoLicense = 249;

	public const int NoFreeSeat = 88;
}
