/*
 * Request for a message box: type, text, caption, buttons and a WindowId string.
 */
using PririDex.Common.Dialog;

namespace PririDex.Common.Infrastructure;

public class ShowMessageBoxMessage
{
    public MessageType MessageType { get; set; }
    public string Text { get; set; }
    public string Caption { get; set; }
    public MessageBoxButtons Buttons { get; set; }
    public string WindowId { get; set; }
}
