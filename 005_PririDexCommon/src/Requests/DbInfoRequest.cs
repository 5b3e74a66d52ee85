/*
 * Defines an API request carrying optional DbInfo, and a response that holds such a request.
 */
using PririDex.Common.Database;

namespace PririDex.Common.Requests;

public class DbInfoRequest : SeltavanApiRequest
{
    public DbInfo? DbInfo { get; set; }
}

public class DbInfoResponse
{
    public DbInfoRequest? Request { get; set; }
}
