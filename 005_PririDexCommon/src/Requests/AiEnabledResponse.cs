/*
 * Response flags reporting whether AI features and AI chat are enabled.
 */
namespace PririDex.Common.Requests;

public class AiEnabledResponse
{
    public bool Enabled { get; set; }
    public bool ChatEnabled { get; set; }
}
