/*
 * Exercises four server controllers directly, without a web host, against PostgreSQL reached
 * through ODBC. Each database test creates a throw-away schema and points the connection string at
 * it by appending a search_path ConnSettings entry. It drops the schema with CASCADE in a finally
 * block, so a failing assertion still removes it. Resources() supplies the shared resources
 * service, into whose managers each test adds the classes and language items it needs. Session()
 * supplies the configuration handed to a controller together with a token generated from that same
 * configuration.
 */
using System.Collections;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Enum;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Jwt;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Controllers;
using PririDex.Server.WebApi.Services;
using static PririDex.Server.Tests.TestDatabase;

namespace PririDex.Server.Tests;

/// <summary>
/// OpenLookupController, GridRowPositionController, OpenViewController's error answer and HandleObjectController's lock query on the
/// server's shared resources (the singleton, started without a model; tests put their classes into it).
/// </summary>
public class ControllerJobTests
{
    /// <summary>
    /// Builds a configuration whose only entry is a new temporary resource store folder, so every
    /// call gets a fresh folder, and passes it to Initialize.
    /// </summary>
    private static StaticSeltavanResourcesService Resources()
    {
        var config = new ConfigurationManager();
        config.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["SeltavanConfiguration:ResourceStore"] = Directory.CreateTempSubdirectory("pririx-res-").FullName
        });
        return StaticSeltavanResourcesService.Initialize(config);
    }

    /// <summary>
    /// The token is generated from the same configuration object the controller receives, so both
    /// read the same freshly created KeyStore folder and the same connection string.
    /// </summary>
    private static (IConfiguration Config, string Token) Session(string connectionString)
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["KeyStore"] = Directory.CreateTempSubdirectory("pririx-keys-").FullName,
            ["SeltavanConfiguration:ConnectionString"] = connectionString
        }).Build();
        // The session claims a login name, user id 7 and a server token claim.
        Claim[] claims = [new(JwtRegisteredClaimNames.UniqueName, "anna"), new(JwtRegisteredClaimNames.NameId, "7"), new("serverToken", "S1")];
        return (config, TokenHelper.GenerateToken(claims, config));
    }

    [Fact]
    public async Task GetLookupByName_ReadsLookupTableInValueOrderWithTranslatedTexts()
    {
        // The "N" format has no hyphens, so the prefix plus eight hex characters is a valid
        // unquoted identifier that differs between runs.
        string schema = "lkp_test_" + Guid.NewGuid().ToString("N")[..8];
        // The two rows of class 901 have VALUE_ORDER opposite to OBJECT_ID: object 2 has order 1
        // and object 1 has order 2. The test can therefore tell value order from id order.
        await ConnectionManager.ExecuteCommandAsync(Odbc,
            "CREATE SCHEMA " + schema + "; CREATE TABLE " + schema + ".\"LKP_STATE\" (\"CLASS_ID\" int, \"OBJECT_ID\" int, \"TDM_NAME\" varchar(20), \"DESCRIPTION\" varchar(40), \"VALUE_ORDER\" int); " +
            "INSERT INTO " + schema + ".\"LKP_STATE\" VALUES (901, 1, 'OPEN', 'open', 2), (901, 2, 'DONE', 'done', 1)");
        try
        {
            var resources = Resources();
            string[] columns = ["OBJECT_ID", "DESCRIPTION"];
            // Class 901 is a Lookup with only OBJECT_ID and DESCRIPTION as columns, so each
            // answered row carries exactly those two values.
            resources.ClassManager.AllClasses.Add(new Class { Id = 901, Type = (int)ClassType.Lookup, Name = "LKP_STATE", TableName = "LKP_STATE", Columns = columns.Select(c => new ClassColumn { Name = c }).ToList() });
            // Class 902 reads the same table but is typed Logical, which lets the test check that
            // the lookup endpoint refuses classes of other types.
            resources.ClassManager.AllClasses.Add(new Class { Id = 902, Type = (int)ClassType.Logical, Name = "NOT_A_LOOKUP", TableName = "LKP_STATE" });
            // Only the DONE row of class 901 gets a caption for this key, so only that row's text
            // is translated and the other keeps its DESCRIPTION.
            resources.LanguageManager.Languages.Add(new Language { Id = 9, Items = [new LanguageItem { Key = "901.DONE", Caption = "Erledigt" }] });
            var (config, token) = Session(Odbc + "ConnSettings=SET search_path TO " + schema + ";");
            var controller = new OpenLookupController(config, resources);

            // The controller answers synchronously; the Ok value is cast to SeltavanObjects and
            // each value is turned into a string for comparison.
            var objects = (SeltavanObjects)Assert.IsType<OkObjectResult>(controller.GetLookupByName("LKP_STATE", token)).Value!;
            var rows = objects.Objects.Select(o => o.Values.Select(v => v.Value?.ToString()).ToArray()).ToList();
            // Traced: VALUE_ORDER 1 is object 2 (DONE), shown with its translated caption; then
            // comes object 1 (OPEN) with order 2, whose description is untranslated.
            Assert.Equal([["2", "Erledigt"], ["1", "open"]], rows);
            Assert.IsType<BadRequestObjectResult>(controller.GetLookupByName("NOT_A_LOOKUP", token));
        }
        finally
        {
            await ConnectionManager.ExecuteCommandAsync(Odbc, "DROP SCHEMA " + schema + " CASCADE");
        }
    }

    /// <summary>
    /// The first case names a view that is not cached; the endpoint still answers with status null,
    /// read as 200, and the given reason. The other three use the cached V_GRID. They send an
    /// interval without groups, a group without an interval, and a Week interval on the string
    /// column NAME, and each is refused as invalid-request.
    /// </summary>
    [Theory]
    [InlineData("V_UNKNOWN", "{}", null, 200, "view-cache-unavailable")]
    [InlineData("V_GRID", "{}", "NAME", 400, "invalid-request")]
    [InlineData("V_GRID", "{\"groups\":[{\"member\":\"NAME\"}]}", null, 400, "invalid-request")]
    [InlineData("V_GRID", "{\"groups\":[{\"member\":\"NAME\"}]}", "Week", 400, "invalid-request")]
    public async Task Locate_RefusesRequestsItCannotPlace(string viewName, string dts, string? interval, int status, string reason)
    {
        var resources = Resources();
        // A class with id 903 may already be present from an earlier case of this theory, so it is
        // added only when GetClass finds none.
        if (resources.ClassManager.GetClass(903) == null)
            resources.ClassManager.AllClasses.Add(new Class { Id = 903, Name = "ORDERS" });
        var (config, token) = Session(Odbc);
        // Caches a view named V_GRID under this token with three typed columns and an empty
        // advanced DTS request, so the locator has something to place rows in.
        var view = resources.ViewCache.CreateViewData(token, "V_GRID")!;
        view.Columns = new ArrayList { "OBJECT_ID", "CLASS_ID", "NAME" };
        view.Types = new ArrayList { typeof(int), typeof(int), typeof(string) };
        view.OpenViewAdvancedDtsRequest = new OpenViewAdvancedDtsRequest();
        var controller = new GridRowPositionController(config, resources);
        var request = new LocateGridRowRequest
        {
            Token = token, ViewName = viewName, ClassId = 903, ObjectId = 5, DtsRequest = Encoding.UTF8.GetBytes(dts),
            GroupIntervals = interval == null ? null : new Dictionary<string, string> { ["NAME"] = interval }
        };

        // Locate returns an ActionResult, whose Result is read as an ObjectResult; a null
        // StatusCode counts as 200.
        var result = (await controller.Locate(request, CancellationToken.None)).Result as ObjectResult;
        Assert.Equal((status, reason), (result!.StatusCode ?? 200, ((LocateGridRowResponse)result.Value!).Reason));
        // Cutting the last five characters corrupts the token's signature, so the same otherwise
        // valid request must now be refused as Unauthorized.
        request.Token = token[..^5];
        Assert.IsType<UnauthorizedObjectResult>((await controller.Locate(request, CancellationToken.None)).Result);
    }

    [Fact]
    public async Task OpenView_AnswersADatabaseErrorWithItsOwnMessage()
    {
        // The schema is left empty, so the view query fails inside the database.
        string schema = "openview_test_" + Guid.NewGuid().ToString("N")[..8];
        await ConnectionManager.ExecuteCommandAsync(Odbc, "CREATE SCHEMA " + schema);
        try
        {
            var (config, token) = Session(Odbc + "ConnSettings=SET search_path TO " + schema + ";");

            // OpenViewController takes only the configuration; the error is answered as BadRequest
            // with a string value.
            var result = Assert.IsType<BadRequestObjectResult>(new OpenViewController(config).OpenView("Alle KKS", "", "-1", "-1", token));
            // The database's message names the missing table; the comparison ignores case so the
            // test does not depend on how that message spells the name.
            Assert.Contains("tn_documentation", (string)result.Value!, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            await ConnectionManager.ExecuteCommandAsync(Odbc, "DROP SCHEMA " + schema + " CASCADE");
        }
    }

    [Fact]
    public async Task GetObjectLock_NamesTheUserAndMachineHoldingTheLock()
    {
        // The lock table holds one lock, on class 5 object 10, by user 8, with a timestamp, client
        // machine and OS user. User 7, the session user, is a different person. The group tables
        // are created empty.
        string schema = "lock_test_" + Guid.NewGuid().ToString("N")[..8];
        await ConnectionManager.ExecuteCommandAsync(Odbc,
            "CREATE SCHEMA " + schema + "; CREATE TABLE " + schema + ".\"USERS\" (\"OBJECT_ID\" int, \"LOGIN\" varchar(40)); " +
            "CREATE TABLE " + schema + ".\"GO_OBJECT_LOCKS\" (\"CLASS_ID\" int, \"OBJECT_ID\" int, \"USER_ID\" int, \"TIMESTAMP\" timestamp, \"CLIENT\" varchar(40), \"OSUSER\" varchar(40)); " +
            "CREATE TABLE " + schema + ".\"USER_GROUP\" (\"USR_OBJECT_ID\" int, \"GRP_OBJECT_ID\" int); CREATE TABLE " + schema + ".\"AUTH_GROUPS\" (\"OBJECT_ID\" int); " +
            "INSERT INTO " + schema + ".\"USERS\" VALUES (7, 'anna'), (8, 'bob'); " +
            "INSERT INTO " + schema + ".\"GO_OBJECT_LOCKS\" VALUES (5, 10, 8, '2026-12-13 10:30:00', 'PC-BOB', 'bob.os')");
        try
        {
            var (config, token) = Session(Odbc + "ConnSettings=SET search_path TO " + schema + ";");
            // The third constructor argument is passed as null.
            var controller = new HandleObjectController(config, Resources(), null!);

            // The holder is reported by login, resolved through USERS from USER_ID 8, together
            // with the stored machine, OS user and timestamp.
            var locked = (SeltavanApiResponse<ObjectLockInformation>)Assert.IsType<OkObjectResult>(controller.GetObjectLock(5, 10, token)).Value!;
            Assert.Equal(("200", "bob", "PC-BOB", "bob.os", new DateTime(2026, 12, 13, 10, 30, 0)),
                (locked.StatusCode, locked.Response!.Login, locked.Response.ClientMachine, locked.Response.OsUser, locked.Response.TimeStamp));
            // Object 11 has no lock row; that is still an Ok answer, with a null Response rather
            // than an error.
            var free = (SeltavanApiResponse<ObjectLockInformation>)Assert.IsType<OkObjectResult>(controller.GetObjectLock(5, 11, token)).Value!;
            Assert.Null(free.Response);
        }
        finally
        {
            await ConnectionManager.ExecuteCommandAsync(Odbc, "DROP SCHEMA " + schema + " CASCADE");
        }
    }
}
