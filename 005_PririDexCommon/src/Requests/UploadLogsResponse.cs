/*
 * Reports through a nullable flag whether the logs were logged.
 */
namespace PririDex.Common.Requests;

public class UploadLogsResponse
{
	public bool? Logged { get; set; }
}
