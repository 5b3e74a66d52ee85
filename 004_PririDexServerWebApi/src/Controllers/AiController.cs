/*
 * Exposes POST endpoints for AI features: sending, cancelling and closing chats, cleaning up text,
 * and reporting which features are enabled. Each action starts its response envelope with
 * StatusCode "400" and sets it to "200" only after authentication, validation and the service call
 * succeed. Every path shown returns HTTP 200 with that envelope, so callers must read StatusCode
 * and ErrorMessage instead of the HTTP status. Chat actions authenticate through the LLM auth
 * service and pass the resulting caller context to the chat service. Cleanup and the enabled check
 * validate the token with ClientCom against configuration instead.
 */
using Microsoft.AspNetCore.Mvc;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Services;
using PririDex.Server.WebApi.Services.AiChat;
using PririDex.Server.WebApi.Services.Llm;

namespace PririDex.Server.WebApi.Controllers;

[ApiController]
[Route("[controller]")]
public class AiController : ControllerBase
{
    private readonly ITextCleanupService _cleanup;
    private readonly IConfiguration _configuration;
    private readonly ILlmAuthService _llmAuth;
    private readonly IAiChatService _chat;
    private readonly log4net.ILog _logger;

    public AiController(ITextCleanupService cleanup, IConfiguration configuration, ILlmAuthService llmAuth, IAiChatService chat)
    {
        _cleanup = cleanup;
        _configuration = configuration;
        _llmAuth = llmAuth;
        _chat = chat;
        _logger = log4net.LogManager.GetLogger("AiController");
    }

    /// <summary>
    /// Wraps ClientCom.CheckToken. Any non-blank text the check writes into its ref argument
    /// becomes the error message; otherwise the generic "Invalid Token." is used.
    /// </summary>
    private bool TryAuthenticate(string token, out string error)
    {
        string tokenBefore = string.Empty;
        bool isValid = ClientCom.CheckToken(_configuration, token, ref tokenBefore);
        error = string.IsNullOrWhiteSpace(tokenBefore) ? "Invalid Token." : tokenBefore;
        return isValid;
    }

    /// <summary>
    /// Validates a session token and yields the caller context that the chat service needs. A blank
    /// token fails without calling the auth service. Only LlmAuthenticationException becomes a
    /// false result, so other exceptions from validation reach the calling action. On failure,
    /// caller stays null.
    /// </summary>
    private bool TryAuthenticateChat(string token, out LlmCallerContext caller, out string error)
    {
        caller = null!;
        error = "Invalid Token.";
        if (string.IsNullOrWhiteSpace(token))
            return false;

        try
        {
            caller = _llmAuth.ValidateSessionCaller(token);
            return true;
        }
        catch (LlmAuthenticationException)
        {
            error = "Ungültiges Token.";
            return false;
        }
    }

    [HttpPost("Chat")]
    public async Task<IActionResult> Chat([FromBody] AiChatRequest request, CancellationToken ct)
    {
        SeltavanApiResponse<AiChatResponse> result = new SeltavanApiResponse<AiChatResponse>
        {
            StatusCode = "400"
        };

        if (!TryAuthenticateChat(request.Token, out var caller, out var authError))
        {
            result.ErrorMessage = authError;
            return Ok(result);
        }

        // StatusCode becomes "200" only after SendAsync completes; an exception from the chat
        // service is not caught here and leaves the action.
        result.Response = await _chat.SendAsync(caller, request, ct);
        result.StatusCode = "200";
        return Ok(result);
    }

    [HttpPost("CancelChat")]
    public async Task<IActionResult> CancelChat([FromBody] AiChatCancelRequest request)
    {
        SeltavanApiResponse<AiChatResponse> result = new SeltavanApiResponse<AiChatResponse>
        {
            StatusCode = "400"
        };

        if (!TryAuthenticateChat(request.Token, out var caller, out var authError))
        {
            result.ErrorMessage = authError;
            return Ok(result);
        }

        await _chat.CancelAsync(caller, request);
        result.StatusCode = "200";
        return Ok(result);
    }

    [HttpPost("CloseConversation")]
    public async Task<IActionResult> CloseConversation([FromBody] AiChatCloseRequest request)
    {
        SeltavanApiResponse<AiChatResponse> result = new SeltavanApiResponse<AiChatResponse>
        {
            StatusCode = "400"
        };

        if (!TryAuthenticateChat(request.Token, out var caller, out var authError))
        {
            result.ErrorMessage = authError;
            return Ok(result);
        }

        await _chat.CloseAsync(caller, request);
        result.StatusCode = "200";
        return Ok(result);
    }

    [HttpPost("CleanupText")]
    public async Task<IActionResult> CleanupText([FromBody] CleanupTextRequest request, CancellationToken ct)
    {
        SeltavanApiResponse<CleanupTextResponse> result = new SeltavanApiResponse<CleanupTextResponse>
        {
            StatusCode = "400"
        };

        // A blank token is rejected before CheckToken is ever called.
        if (string.IsNullOrWhiteSpace(request.Token))
        {
            result.ErrorMessage = "Invalid Token.";
            result.Response = null!;
            return Ok(result);
        }

        if (!TryAuthenticate(request.Token, out string error))
        {
            result.ErrorMessage = error;
            return Ok(result);
        }

        if (string.IsNullOrWhiteSpace(request.Text))
        {
            result.ErrorMessage = "Text is required.";
            return Ok(result);
        }

        // Length counts UTF-16 characters: a text of 8000 passes, and 8001 is rejected.
        if (request.Text.Length > 8000)
        {
            result.ErrorMessage = "Text too long (max 8000 characters).";
            return Ok(result);
        }

        // Any failure in the cleanup service is reported in ErrorMessage with the exception text,
        // and StatusCode stays "400".
        try
        {
            string cleaned = await _cleanup.CleanupAsync(request.Text, request.Language, ct);
            result.Response = new CleanupTextResponse { CleanedText = cleaned };
            result.StatusCode = "200";
        }
        catch (Exception ex)
        {
            result.ErrorMessage = "Error: " + ex.Message;
        }

        return Ok(result);
    }

    [HttpPost("IsEnabled")]
    public IActionResult IsEnabled([FromBody] SeltavanApiRequest request)
    {
        SeltavanApiResponse<AiEnabledResponse> result = new SeltavanApiResponse<AiEnabledResponse>
        {
            StatusCode = "400"
        };

        if (string.IsNullOrWhiteSpace(request.Token))
        {
            result.ErrorMessage = "Invalid Token.";
            return Ok(result);
        }

        if (!TryAuthenticate(request.Token, out string error))
        {
            result.ErrorMessage = error;
            return Ok(result);
        }

        string? aiEnabledCfg = _configuration["AzureOpenAI:AiEnabled"];
        // The setting counts as enabled only when it starts with T in any case. For example,
        // "true", "True" and "T" enable it, while "yes", "1" or a missing key do not.
        bool enabled = !string.IsNullOrEmpty(aiEnabledCfg) && aiEnabledCfg!.ToUpper().StartsWith("T");
        // Chat availability is decided separately, from options loaded out of the same
        // configuration.
        bool chatEnabled = AiChatOptions.Load(_configuration).IsAvailable;

        result.Response = new AiEnabledResponse { Enabled = enabled, ChatEnabled = chatEnabled };
        result.StatusCode = "200";
        return Ok(result);
    }
}
