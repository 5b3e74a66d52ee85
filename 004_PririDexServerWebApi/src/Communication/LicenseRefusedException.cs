namespace PririDex.Server.WebApi.Communication
{
    /// <summary>
    /// Thrown when the license server refuses the server license.
    /// </summary>
    public class LicenseRefusedException(string message, int messageId) : Exception(message)
    {
        /// <summary>
        /// The id of the message the license server sent with the refusal.
        /// </summary>
        public int MessageId { get; } = messageId;
    }
}
