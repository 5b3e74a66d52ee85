using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace PririDex.ClientMaui.Tests;

public sealed class ClientStartTests
{
    [Fact]
    public void StartBuildsTheClientWithItsEmbeddedServerSettings()
    {
        var app = MauiProgram.CreateMauiApp();

        var configuration = app.Services.GetRequiredService<IConfiguration>();
        Assert.Equal("http://localhost:5230/WebApi/", configuration["SeltavanConfiguration:ApiAdress"]);
        Assert.Equal("http://localhost:5230/WebApi/samtechub", configuration["SeltavanConfiguration:SignalRHub"]);
    }
}
