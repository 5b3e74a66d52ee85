/*
 * Arguments for RequestClipboardFile: a file name and a sender object.
 */
namespace PririDex.Common.Models.Identity;

public class RequestClipboardArgs
{
    public string FileName { get; set; }
    public object Sender { get; set; }
}
