/*
 * Carries screenshot bytes to ShowFeedbackWindow handlers.
 */
namespace PririDex.Common.Models.Identity;

public class FeedbackWindowArgs
{
    public byte[] Screenshot { get; set; }
}
