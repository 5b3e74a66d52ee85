/*
 * CallBackId and RequestId start empty and the other strings null; DialogResult is non-nullable,
 * so it holds its enum default until set, and Password carries the entered text.
 */
using PririDex.Common.Dialog;

namespace PririDex.Common.Infrastructure
{
    /// <summary>Render/close message for the SAP login password dialog.</summary>
    public sealed class SapLoginWindowMessage
    {
        public string CallBackId { get; set; } = string.Empty;
        public string RequestId { get; set; } = string.Empty;
        public string Caption { get; set; }
        public string UserName { get; set; }
        public string Host { get; set; }
        public string ErrorMessage { get; set; }
        public bool AllowCancel { get; set; }
        public DialogResult DialogResult { get; set; }
        public string Password { get; set; }
    }
}
