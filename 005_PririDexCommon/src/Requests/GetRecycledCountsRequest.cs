/*
 * Request for recycled counts under a super class id. The response holds one class id and count
 * per entry.
 */
using System.Collections.Generic;

namespace PririDex.Common.Requests;

public class GetRecycledCountsRequest
{
    public string? Token { get; set; }
    public int SuperClassId { get; set; }
}

public class GetRecycledCountsResponse
{
    public List<RecycledClassCount> Counts { get; set; } = new();
}

public class RecycledClassCount
{
    public int ClassId { get; set; }
    public int Count { get; set; }
}
