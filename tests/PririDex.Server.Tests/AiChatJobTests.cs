/*
 * Runs the AI chat request through the whole server via WebApplicationFactory<Program>, with the
 * named HttpClient used by AiResponsesClient routed to an in-process fake. The test creates a
 * throwaway schema holding empty user and group tables and points the connection's search_path at
 * it. It signs a token from the same in-memory settings the server receives, then posts two
 * messages, the second reusing the first's conversation id. It checks both answers, the key and
 * model on every upstream call, and that the second call carries the earlier message. The schema
 * is dropped even when the test fails.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Jwt;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Services.AiChat;
using static PririDex.Server.Tests.TestDatabase;

namespace PririDex.Server.Tests;

/// <summary>
/// The chat job through the server as Program joins it (AiController → AiChatService → AiResponsesClient),
/// with the "AiChatResponses" HTTP client answered by a fake standing for the Responses endpoint.
/// </summary>
public class AiChatJobTests
{
    [Fact]
    public async Task Chat_AnswersTwoMessagesInOneConversation_SendingTheEarlierMessageAlong()
    {
        // The caller's groups are read live from these tables (a user without groups).
        string schema = "chat_test_" + Guid.NewGuid().ToString("N")[..8];
        await ConnectionManager.ExecuteCommandAsync(Odbc, "CREATE SCHEMA " + schema + "; CREATE TABLE " + schema + ".\"USERS\" (\"OBJECT_ID\" int); " +
            "CREATE TABLE " + schema + ".\"AUTH_GROUPS\" (\"OBJECT_ID\" int); CREATE TABLE " + schema + ".\"USER_GROUP\" (\"USR_OBJECT_ID\" int, \"GRP_OBJECT_ID\" int)");
        try
        {
            var settings = new Dictionary<string, string?>
            {
                ["KeyStore"] = Directory.CreateTempSubdirectory("pririx-keys-").FullName,
                ["SeltavanConfiguration:ResourceStore"] = Directory.CreateTempSubdirectory("pririx-res-").FullName,
                ["SeltavanConfiguration:ConnectionString"] = Odbc + "ConnSettings=SET search_path TO " + schema + ";",
                ["AiChat:Enabled"] = "true",
                ["AiChat:ResponsesEndpoint"] = "https://responses.test/openai/v1/responses",
                ["AiChat:Deployment"] = "chat",
                ["AiChat:ApiKey"] = "test-key"
            };
            Claim[] claims = [new(JwtRegisteredClaimNames.UniqueName, "anna"), new(JwtRegisteredClaimNames.NameId, "7"), new("serverToken", "S1")];
            // The token is built from a configuration over the same settings dictionary the server
            // receives, so signer and server see the same values.
            string token = TokenHelper.GenerateToken(claims, new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
            var responses = new FakeResponsesEndpoint();
            await using var server = new ChatServer(settings, responses);
            using var client = server.CreateClient();

            // Posts one message and unwraps the SeltavanApiResponse envelope; any StatusCode other
            // than "200" fails the test here.
            async Task<AiChatResponse> Chat(string message, string? conversationId, string requestId)
            {
                var answer = await client.PostAsJsonAsync("/WebApi/Ai/Chat", new AiChatRequest { Token = token, Message = message, ConversationId = conversationId, RequestId = requestId });
                var body = await answer.Content.ReadFromJsonAsync<SeltavanApiResponse<AiChatResponse>>();
                Assert.Equal("200", body!.StatusCode);
                return body.Response!;
            }

            var first = await Chat("Wie viele Kunden gibt es?", null, "r1");
            var second = await Chat("Und in Berlin?", first.ConversationId, "r2");

            Assert.Equal(("answered", "Echo: Wie viele Kunden gibt es?"), (first.Status, first.Answer));
            Assert.NotEmpty(first.ConversationId);
            // The second answer must keep the conversation id and echo only the newest message.
            Assert.Equal((first.ConversationId, "answered", "Echo: Und in Berlin?"), (second.ConversationId, second.Status, second.Answer));
            Assert.All(responses.Requests, sent => Assert.Equal(("test-key", "chat"), (sent.ApiKey, (string?)sent.Body["model"])));
            // Requests[1] is the second upstream call. Its input must list both user messages in
            // order, which shows the earlier turn is sent along.
            Assert.Equal(["Wie viele Kunden gibt es?", "Und in Berlin?"], FakeResponsesEndpoint.UserInputs(responses.Requests[1].Body));
        }
        finally
        {
            await ConnectionManager.ExecuteCommandAsync(Odbc, "DROP SCHEMA " + schema + " CASCADE");
        }
    }

    private sealed class ChatServer(Dictionary<string, string?> settings, HttpMessageHandler responses) : WebApplicationFactory<Program>
    {
        // Host settings reach Program.Main as its arguments, so they are there before Build (AddAiChat reads them then).
        protected override IHost CreateHost(IHostBuilder builder)
        {
            builder.ConfigureHostConfiguration(config => config.AddInMemoryCollection(settings));
            return base.CreateHost(builder);
        }

        /// <summary>
        /// Test services are applied after Program's own registrations, so the named client's
        /// primary handler is replaced and every upstream call lands in the fake.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.ConfigureTestServices(services =>
            services.AddHttpClient(AiResponsesClient.HttpClientName).ConfigurePrimaryHttpMessageHandler(() => responses));
    }

    /// <summary>Stands for the Responses endpoint: answers with the last user input, keeps what was sent.</summary>
    private sealed class FakeResponsesEndpoint : HttpMessageHandler
    {
        /// <summary>
        /// Each entry pairs the api-key header value with the parsed JSON body, in call order.
        /// </summary>
        public List<(string? ApiKey, JsonNode Body)> Requests { get; } = [];

        /// <summary>
        /// Collects the content of each input item whose role is user, in order, reading content as
        /// a plain string.
        /// </summary>
        public static List<string> UserInputs(JsonNode body) =>
            body["input"]!.AsArray().Where(item => (string?)item!["role"] == "user").Select(item => (string)item!["content"]!).ToList();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read once as text and parsed. GetValues throws if the api-key header is
            // absent, which fails the call.
            var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(cancellationToken))!;
            Requests.Add((request.Headers.GetValues("api-key").SingleOrDefault(), body));
            // Shaped as a completed Responses result: one assistant message whose output_text
            // echoes the last user input, plus token usage.
            var answer = new
            {
                status = "completed",
                output = new[] { new { type = "message", role = "assistant", content = new[] { new { type = "output_text", text = "Echo: " + UserInputs(body)[^1] } } } },
                usage = new { input_tokens = 120, output_tokens = 8 }
            };
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(answer) };
        }
    }
}
