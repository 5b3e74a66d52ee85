/*
 * Exception carrying a status, a code and a user-facing message for a failed chat turn; the code
 * also serves as its Message.
 */
namespace PririDex.Server.WebApi.Services.AiChat;

internal sealed class AiChatTurnException : Exception
{
    public AiChatTurnException(string status, string code, string userMessage)
        : base(code)
    {
        Status = status;
        Code = code;
        UserMessage = userMessage;
    }

    public string Status { get; }
    public string Code { get; }
    public string UserMessage { get; }
}
