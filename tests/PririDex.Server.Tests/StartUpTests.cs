/*
 * Starts the real resources service on the shipped schema and checks that the data model loads and
 * is served to a session. The server assembly is loaded by file path into a new
 * AssemblyLoadContext, which gives it its own copies of the types and their static state. The
 * service is reached by reflection and dynamic. xUnit creates the fixture once for the test class
 * through IClassFixture and calls InitializeAsync before the tests and DisposeAsync after them.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Jwt;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Controllers;
using PririDex.Server.WebApi.Services;
using static PririDex.Server.Tests.TestDatabase;

namespace PririDex.Server.Tests;

/// <summary>
/// The server's start-up on the shipped schema (004 Database/schema.sql, applied here to a PostgreSQL schema of
/// its own through ODBC) with the ClientCore stand-in that the build places in 004's Exec folder. The server
/// assembly is loaded into a load context of its own, so this start-up gets its own resources singleton.
/// </summary>
public sealed class ShippedSchemaStartUp : IAsyncLifetime
{
    /// <summary>
    /// Eight hex characters of a new GUID give each fixture its own schema name.
    /// </summary>
    private readonly string _schema = "startup_test_" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The tests read the same configuration to generate tokens the service will accept.
    /// </summary>
    internal ConfigurationManager Config { get; } = new();
    internal Assembly Server { get; private set; } = null!;
    internal dynamic Resources { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        string connectionString = await CreateShippedSchemaAsync(_schema);
        // AppPath points at the server project folder, the stores are fresh temporary folders, and
        // CacheAppClientCount is set to zero.
        Config.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["SeltavanConfiguration:ConnectionString"] = connectionString,
            ["SeltavanConfiguration:AppPath"] = ServerFolder,
            ["SeltavanConfiguration:ResourceStore"] = Directory.CreateTempSubdirectory("pririx-res-").FullName,
            ["SeltavanConfiguration:CacheAppClientCount"] = "0",
            ["KeyStore"] = Directory.CreateTempSubdirectory("pririx-keys-").FullName
        });
        // Loading from the assembly's file location into a named context yields a second copy of
        // the server types.
        Server = new AssemblyLoadContext("startup").LoadFromAssemblyPath(typeof(StaticSeltavanResourcesService).Assembly.Location);
        // Reflection must supply every parameter, so the optional second parameter of Initialize
        // is passed explicitly as null.
        Resources = Server.GetType(typeof(StaticSeltavanResourcesService).FullName!)!.GetMethod("Initialize")!.Invoke(null, [Config, null])!;
        // Polls every 100 ms, at most 600 times (about a minute). The loop does not fail on
        // timeout; the first test asserts initialization itself.
        for (int i = 0; i < 600 && !Resources.IsInialized(); i++)
            await Task.Delay(100);
    }

    public async Task DisposeAsync()
    {
        // The service is disposed before its schema is dropped.
        Resources.Dispose();
        await ConnectionManager.ExecuteCommandAsync(Odbc, "DROP SCHEMA " + _schema + " CASCADE");
    }
}

public class StartUpTests(ShippedSchemaStartUp started) : IClassFixture<ShippedSchemaStartUp>
{
    [Fact]
    public void StartUp_LoadsTheDataModelFromTheShippedSchema()
    {
        Assert.True(started.Resources.IsInialized());
        Assert.Equal("USERS", ((ClassManager)started.Resources.ClassManager).GetClass(1)?.TableName);
    }

    [Fact]
    public async Task GetDatamodel_AnswersTheLoadedModelForASessionToken()
    {
        // This token carries only a login name and a user id, without a server token claim.
        string token = TokenHelper.GenerateToken([new(JwtRegisteredClaimNames.UniqueName, "anna"), new(JwtRegisteredClaimNames.NameId, "7")], started.Config);
        // The controller type comes from the loaded assembly, so it is constructed with that
        // context's resources; the third argument is null.
        dynamic controller = Activator.CreateInstance(started.Server.GetType(typeof(DatamodelController).FullName!)!, started.Config, started.Resources, null)!;

        IActionResult result = await controller.GetDatamodel("X", token);

        var answer = (SeltavanApiResponse<ClassManager>)Assert.IsType<OkObjectResult>(result).Value!;
        // The answer carries the loaded model, in which class 1 is USERS.
        Assert.Equal(("200", "USERS"), (answer.StatusCode, answer.Response!.GetClass(1)?.Name));
    }
}
