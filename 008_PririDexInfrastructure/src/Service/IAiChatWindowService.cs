/*
 * Declares opening a chat window with a token and API base URL, closing it, and activating the
 * main window.
 */
namespace PririDex.Infrastructure.Service
{
    public interface IAiChatWindowService
    {
        void OpenChatWindow(string token, string apiBaseUrl);
        void CloseChatWindow();
        void ActivateMainWindow();
    }
}
