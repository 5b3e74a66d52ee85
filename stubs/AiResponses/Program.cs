// Stand-in for the Azure OpenAI Responses endpoint (a model can't be had here; no model is rebuilt).
// Serves over https on loopback the one route the server's AiResponsesClient posts to, checks the
// api-key header against its own ApiKey setting and answers in the shape AiResponsesClient parses:
// one assistant "message" item whose output_text repeats the last user input, and usage counts
// computed from the request. It never calls a function. Its certificate is made at start and its
// public part written to CertificateFile, for the caller to trust through SSL_CERT_FILE.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
string apiKey = builder.Configuration["ApiKey"] ?? "";
if (apiKey.Length == 0)
{
    Console.Error.WriteLine("ApiKey is not set (e.g. ApiKey=<key> in the environment).");
    return 1;
}

string certificateFile = builder.Configuration["CertificateFile"] is { Length: > 0 } file
    ? Path.GetFullPath(file)
    : Path.Combine(Path.GetTempPath(), "airesponses-cert.pem");
using var certificate = CreateCertificate();
File.WriteAllText(certificateFile, certificate.ExportCertificatePem());
Console.WriteLine("Certificate written to " + certificateFile);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));

var app = builder.Build();
app.MapPost("/openai/v1/responses", async (HttpRequest request) =>
{
    if (request.Headers["api-key"] != apiKey)
        return Error(401, "authentication_error", "invalid_api_key", "Access denied: wrong or missing api-key.");

    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    JsonDocument document;
    try
    {
        document = JsonDocument.Parse(body.ToArray());
    }
    catch (JsonException)
    {
        return Error(400, "invalid_request_error", "invalid_json", "The body is not valid JSON.");
    }

    using (document)
    {
        List<string> userTexts = document.RootElement.TryGetProperty("input", out var input) && input.ValueKind == JsonValueKind.Array
            ? input.EnumerateArray().Where(IsUserItem).Select(ContentText).ToList()
            : [];
        if (userTexts.Count == 0)
            return Error(400, "invalid_request_error", "missing_required_parameter", "Missing required parameter: 'input' (no user input).");

        string text = $"Nachricht {userTexts.Count} dieses Gesprächs: {userTexts[^1]}";
        long inputTokens = (body.Length + 3) / 4, outputTokens = (Encoding.UTF8.GetByteCount(text) + 3) / 4;
        return Results.Json(new
        {
            id = "resp_" + Guid.NewGuid().ToString("N"),
            @object = "response",
            status = "completed",
            model = document.RootElement.TryGetProperty("model", out var model) ? model.GetString() : null,
            output = new[]
            {
                new
                {
                    type = "message",
                    id = "msg_" + Guid.NewGuid().ToString("N"),
                    status = "completed",
                    role = "assistant",
                    content = new[] { new { type = "output_text", text, annotations = Array.Empty<object>() } }
                }
            },
            usage = new
            {
                input_tokens = inputTokens,
                input_tokens_details = new { cached_tokens = 0 },
                output_tokens = outputTokens,
                output_tokens_details = new { reasoning_tokens = 0 },
                total_tokens = inputTokens + outputTokens
            }
        });
    }
});
app.Run();
return 0;

static bool IsUserItem(JsonElement item) =>
    item.ValueKind == JsonValueKind.Object && item.TryGetProperty("role", out var role) && role.ValueEquals("user");

// A user item's content is a string or a list of input_text parts.
static string ContentText(JsonElement item)
{
    if (!item.TryGetProperty("content", out var content))
        return "";
    if (content.ValueKind == JsonValueKind.String)
        return content.GetString()!;
    return content.ValueKind == JsonValueKind.Array
        ? string.Concat(content.EnumerateArray().Select(part =>
            part.ValueKind == JsonValueKind.Object && part.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String ? text.GetString() : ""))
        : "";
}

static IResult Error(int status, string type, string code, string message) =>
    Results.Json(new { error = new { type, code, message } }, statusCode: status);

// Self-signed for 127.0.0.1 and localhost, valid for a week from now.
static X509Certificate2 CreateCertificate()
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(7));
}
