/*
 * Header passed with client messages through SendMessage and CallMethod: token, sender, recipient,
 * method, two callback names, and SentryTrace and Baggage as strings.
 */
namespace PririDex.Common.Infrastructure;

public class SeltavanClientHeader
{
    public string Token { get; set; }
    public string Sender { get; set; }
    public string Recipient { get; set; }
    public string Method { get; set; }
    public string CallBack { get; set; }
    public string AckCallBack { get; set; }
    public string SentryTrace { get; set; }
    public string Baggage { get; set; }
}
