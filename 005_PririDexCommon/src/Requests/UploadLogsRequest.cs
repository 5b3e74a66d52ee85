/*
 * Uploads a list of MemoryLoggerItem entries on top of the base request.
 */
using PririDex.Common.Logging;

namespace PririDex.Common.Requests;

public class UploadLogsRequest : SeltavanApiRequest
{
	public List<MemoryLoggerItem> LogItems { get; set; }
}
