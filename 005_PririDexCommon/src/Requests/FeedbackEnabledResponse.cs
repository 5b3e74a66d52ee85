/*
 * Response flag reporting whether feedback is enabled.
 */
namespace PririDex.Common.Requests;

public class FeedbackEnabledResponse
{
    public bool Enabled { get; set; }
}
