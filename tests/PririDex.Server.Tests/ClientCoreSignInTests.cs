using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using PririDex.Server.WebApi.Communication;
using static PririDex.Server.Tests.TestDatabase;

namespace PririDex.Server.Tests;

/// <summary>
/// The server started as its own process (its singleton start-up loads the data model from the shipped
/// schema, in a fresh PostgreSQL schema through ODBC) with AppPath's Exec folder holding the ClientCore
/// helper as this build placed it: a sign-in of a known user, its login in any case, reaches the helper and is refused.
/// </summary>
public class ClientCoreSignInTests
{
    [Theory]
    [InlineData("anna")]
    [InlineData("Anna")]
    public async Task AuthenticateJwt_KnownUser_ReachesHelperAndIsRefusedForLicence(string userName)
    {
        string schema = "auth_test_" + Guid.NewGuid().ToString("N")[..8];
        string connection = await CreateShippedSchemaAsync(schema);
        var root = Directory.CreateTempSubdirectory("pririx-auth-");
        Process? process = null;
        try
        {
            await ConnectionManager.ExecuteCommandAsync(connection, "INSERT INTO \"USERS\" (\"OBJECT_ID\", \"LOGIN\", \"USER_LOCKED\", \"USER_PASSWORD\") VALUES (42, 'anna', 0, '')");
            process = TestServer.Start(root, connection, out string url);

            using var http = new HttpClient();
            HttpResponseMessage? response = null;
            string body = "Server startet noch.";
            // The data model loads in the background; until then sign-in answers 401 "Server startet noch.".
            for (var waited = Stopwatch.StartNew(); body == "Server startet noch." && waited.Elapsed < TimeSpan.FromSeconds(90); await Task.Delay(500))
            {
                try
                {
                    response = await http.PostAsJsonAsync(url + "/WebApi/AuthenticateJwt", new { username = userName, password = "geheim" });
                    body = await response.Content.ReadAsStringAsync();
                }
                catch (HttpRequestException) { }
            }

            Assert.Equal(HttpStatusCode.BadRequest, response?.StatusCode);
            Assert.StartsWith("MSG:", body);
        }
        finally
        {
            process?.Kill(true);
            process?.WaitForExit();
            await ConnectionManager.ExecuteCommandAsync(Odbc, "DROP SCHEMA " + schema + " CASCADE");
            root.Delete(true);
        }
    }
}
