/*
 * Response carrying the list of views returned to the caller.
 */
using PririDex.Common.Objects.Views;

namespace PririDex.Common.Requests;

public class GetViewsResponse
{
    public List<View> Views { get; set; }
}
