/*
 * Runs the password reset end to end against the server started as a separate process. It builds
 * the shipped schema and inserts one unlocked user with an e-mail address, a class row for the
 * settings table and four mail server settings. It then drives the server over HTTP, waits for the
 * mail file and checks the mail against the shipped templates, and redeems the code it contains.
 * The finally block kills the process tree and waits for it before dropping the schema and
 * deleting the temporary root, so the server no longer holds connections or files.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Services.PasswordReset;
using static PririDex.Server.Tests.TestDatabase;

namespace PririDex.Server.Tests;

/// <summary>
/// The password reset job through the server started as its own process, with the mail settings rows that
/// PasswordResetAvailabilityInitializer reads: the ClientCore stand-in writes the mail rendered from the shipped
/// templates, and redeeming its code reaches the helper and is refused for licence.
/// </summary>
public class PasswordResetMailJobTests
{
    [Fact]
    public async Task RequestWritesMailFromShippedTemplates_RedeemIsRefusedForLicence()
    {
        string schema = "reset_test_" + Guid.NewGuid().ToString("N")[..8];
        string connection = await CreateShippedSchemaAsync(schema);
        var root = Directory.CreateTempSubdirectory("pririx-reset-");
        Process? process = null;
        try
        {
            // The user is unlocked (USER_LOCKED 0), which makes it eligible for a reset.
            await ConnectionManager.ExecuteCommandAsync(connection, "INSERT INTO \"USERS\" (\"OBJECT_ID\", \"LOGIN\", \"USER_EMAIL\", \"USER_LOCKED\", \"USER_PASSWORD\") VALUES (@id, @login, @mail, 0, '')",
                new[] { ConnectionManager.CreateParameter("@id", 42), ConnectionManager.CreateParameter("@login", "anna"), ConnectionManager.CreateParameter("@mail", "anna@example.invalid") });
            // Registers class 2 for the TN_S_PARAMETER table; the settings rows below carry
            // CLASS_ID 2.
            await ConnectionManager.ExecuteCommandAsync(connection, "INSERT INTO \"TDM_CLASS\" (\"CLASS_ID\", \"CLASS_NAME\", \"CLASS_TYPE\", \"SUPER_CLASS_ID\", \"TABLE_NAME\") VALUES (@id, @name, 0, 0, @table)",
                new[] { ConnectionManager.CreateParameter("@id", 2), ConnectionManager.CreateParameter("@name", "S_Parameter"), ConnectionManager.CreateParameter("@table", "TN_S_PARAMETER") });
            // Four keys in the Mailserver section of the IXVONIXClient application describe an
            // SMTP server.
            foreach (var (key, value) in new[] { ("ClientType", "SMTP"), ("Serveradress", "smtp.example.invalid"), ("Username", "pririx"), ("Password", "geheim") })
            {
                await ConnectionManager.ExecuteCommandAsync(connection, "INSERT INTO \"TN_SYSTEM_SETTINGS\" (\"CLASS_ID\", \"GO_APPLICATION\", \"GO_SECTION\", \"GO_KEY\", \"GO_VALUE\") VALUES (@class, @application, @section, @key, @value)",
                    new[] { ConnectionManager.CreateParameter("@class", 2), ConnectionManager.CreateParameter("@application", "IXVONIXClient"), ConnectionManager.CreateParameter("@section", "Mailserver"),
                        ConnectionManager.CreateParameter("@key", key), ConnectionManager.CreateParameter("@value", value) });
            }
            // TestServer picks a free loopback port and returns the base url through the out
            // parameter.
            process = TestServer.Start(root, connection, out string url);

            using var http = new HttpClient();
            HttpResponseMessage? request = null;
            // Retries every 500 ms for up to 90 seconds. HttpRequestException means the server is
            // not listening yet. Any HTTP answer ends the loop, even a failing one, which the next
            // assertion then reports.
            for (var waited = Stopwatch.StartNew(); request is null && waited.Elapsed < TimeSpan.FromSeconds(90); await Task.Delay(500))
            {
                try { request = await http.PostAsJsonAsync(url + "/WebApi/PasswordReset/Request", new { email = "anna@example.invalid" }); }
                catch (HttpRequestException) { }
            }
            Assert.Equal(HttpStatusCode.OK, request?.StatusCode);

            // The queue renders the mail and the ClientCore stand-in writes it into Mail/ under AppPath.
            string mailFolder = Path.Combine(root.FullName, "app", "Mail");
            string[] mails = [];
            // The mail is written asynchronously after the request returns, so the folder is
            // polled every 500 ms for up to 60 seconds.
            for (var waited = Stopwatch.StartNew(); mails.Length == 0 && waited.Elapsed < TimeSpan.FromSeconds(60); await Task.Delay(500))
            {
                mails = Directory.Exists(mailFolder) ? Directory.GetFiles(mailFolder, "*.eml") : [];
            }
            // Assert.Single also fails if a second mail was written.
            string mail = await File.ReadAllTextAsync(Assert.Single(mails));
            // Takes the first standalone run of six digits as the reset code.
            string code = Regex.Match(mail, @"\b\d{6}\b").Value;
            string templates = Path.Combine(ServerFolder, "Exec", "Templates", "Email");
            // The subject line must stand between CRLF line ends exactly as the trimmed
            // Subject.txt template reads.
            Assert.Contains("\r\nSubject: " + File.ReadAllText(Path.Combine(templates, "Subject.txt")).Trim() + "\r\n", mail);
            // The body must end with the HTML template after both placeholders are replaced.
            // TotalMinutes is a double, so a whole-minute lifetime prints without decimals.
            Assert.EndsWith(File.ReadAllText(Path.Combine(templates, "Anmeldecode.html")).Replace("{{CODE}}", code)
                .Replace("{{EXPIRY_MINUTES}}", PasswordResetCodeStore.CodeLifetime.TotalMinutes.ToString()), mail);

            // Redeems with the correct code taken from the mail.
            HttpResponseMessage redeem = await http.PostAsJsonAsync(url + "/WebApi/PasswordReset/Redeem", new { email = "anna@example.invalid", code });
            Assert.Equal(HttpStatusCode.BadRequest, redeem.StatusCode);
            Assert.StartsWith("MSG:", await redeem.Content.ReadAsStringAsync());
        }
        finally
        {
            // Kill(true) ends the whole process tree, including any child the server started.
            process?.Kill(true);
            process?.WaitForExit();
            await ConnectionManager.ExecuteCommandAsync(Odbc, "DROP SCHEMA " + schema + " CASCADE");
            root.Delete(true);
        }
    }
}
