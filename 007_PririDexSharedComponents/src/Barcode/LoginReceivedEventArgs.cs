/*
 * Holds the details of a received login as settable properties: a no-cameras flag, a validity
 * flag, credentials, URLs, a code and the receipt time.
 */
namespace PririDex.SharedComponents.Barcode
{
    public class LoginReceivedEventArgs : EventArgs
    {
        public bool NoCameras { get; set; }
        public bool ValidLogin { get; set; }
        public string? Login { get; set; }
        public string? Password { get; set; }
        public string? Url { get; set; }
        public string? Code { get; set; }
        public string? BaseUrl { get; set; }
        public DateTime TimeReceived { get; set; }
    }
}
