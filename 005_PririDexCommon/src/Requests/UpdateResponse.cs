/*
 * Returns a version path and the current version, both as strings.
 */
namespace PririDex.Common.Requests;

public class UpdateResponse
{
	public string VersionPath { get; set; }
	public string CurrentVersion { get; set; }
}
