// ReSharper disable InconsistentNaming


namespace PririDex.Common.Dialog
{
    /// <summary>
    /// This is separate from PririDex.Common.Enum.DialogResult, whose values differ; the two are not
    /// interchangeable.
    /// </summary>
    public enum DialogResult
    {
        /// <summary>
        /// None is 0, so a default DialogResult means no choice; Ok is 1, Cancel 2, and the other
        /// members follow in order.
        /// </summary>
        None,
        Ok,
        Cancel,
        Abort,
        Retry,
        Ignore,
        Yes,
        No,

        // Names other callers use.
        OK = Ok,
        YES = Yes,
        /// <summary>
        /// Accept is an alias of Ok here, so it equals 1 and compares equal to Ok and OK.
        /// </summary>
        Accept = Ok,
    }

    public interface IDragDropTarget
    {
        string TargetId { get; }
        Task OnItemDropped(DragDropArgs args, Objects.SeltavanItem item);
    }

    public interface IMouseInfo
    {
        Task<ScreenSize> GetScreenSizeAsync();
        MousePosition GetMousePosition();
    }
    
    public interface IWaitWindow
    {
        void ShowWindow();
        void CancelShowWindow();
    }

    /// <summary>
    /// Values start at 1, so default(MessageBoxButtons) is 0 and matches no named member.
    /// </summary>
    public enum MessageBoxButtons
    {
        Ok = 1
        , OkCancel = 2
        , AbortRetryIgnore = 3
        , YesNoCancel = 4
        , YesNo = 5
        , RetryCancel = 6
        , YesCancel = 7,

        // Names other callers use.
        OK = Ok,
        OKCancel = OkCancel,
        /// <summary>
        /// These two take new values 8 and 9 instead of aliasing an existing layout.
        /// </summary>
        YesNoCancelIgnore = 8,
        YesNoWarning = 9,
    }

    public enum MessageType
    {
        Information = 1,
        Question = 2,
        Error = 3,
        /// <summary>
        /// Internal sits at 99, apart from the 1–5 range.
        /// </summary>
        Internal = 99,

        // Names other callers use.
        Warning = 4,
        Plain = 5,
        /// <summary>
        /// Unknown and M5_PLAIN share Plain's value 5, so at run time they cannot be told apart and
        /// ToString may print any of these names.
        /// </summary>
        Unknown = Plain,
        M5_PLAIN = Plain,
        Info = Information,
        Hint = Information,
        Message = Information,
        M1_INFORMATION = Information,
        M2_QUESTION = Question,
        YesNo = Question,
        M3_ERROR = Error,
        Critical = Error,
        DMS_ERROR = Error,
        error = Error,
    }
}
