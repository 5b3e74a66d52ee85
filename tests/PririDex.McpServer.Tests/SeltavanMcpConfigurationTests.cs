/*
 * Checks how SeltavanMcpConfiguration.Load combines command-line arguments, an environment lookup
 * and a credential store into one configuration. There are two sources. One is the command-line
 * server URL plus a credential target, with the key read from the store. The other is the
 * server-URL and API-key environment variables. Mixing them, or giving a malformed or incomplete
 * command line, makes Load throw a SeltavanMcpStartupException whose message the tests match. The
 * nested Store and the Environment helper are fakes, so no real environment is read, except in the
 * last test, which uses the Windows credential store.
 */
using PririDex.McpIntegration;
using PririDex.McpServer;

namespace PririDex.McpServer.Tests;

public class SeltavanMcpConfigurationTests
{
    /// <summary>
    /// Returns the same key whatever target is asked for, so a test only controls whether a key
    /// exists at all.
    /// </summary>
    sealed class Store(string? key) : ILlmCredentialStore
    {
        public string? Read(string target) => key;
    }

    /// <summary>
    /// Maps the two configuration variable names to the given values and every other name to null.
    /// </summary>
    static Func<string, string?> Environment(string? url, string? key) =>
        name => name switch
        {
            SeltavanMcpConfiguration.ServerUrlVariable => url,
            SeltavanMcpConfiguration.ApiKeyVariable => key,
            _ => null
        };

    [Fact]
    public void CommandSourceReadsKeyFromStore()
    {
        // Mixes the "--name=value" and "--name value" forms; the API-key variable holds only a
        // space, and Load still succeeds, so a blank variable does not count as a second source.
        var configuration = SeltavanMcpConfiguration.Load(
            ["--server-url=http://127.0.0.1:5230/WebApi", "--credential-target", "PririDex:LlmApi", "--diagnose"],
            Environment(null, " "),
            new Store("stored-key"));

        // The trailing slash is added to the parsed server URL.
        Assert.Equal(new Uri("http://127.0.0.1:5230/WebApi/"), configuration.ServerUrl);
        Assert.Equal("stored-key", configuration.ApiKey);
        Assert.True(configuration.DiagnosticMode);
        // The formatted configuration must not include the key read from the store.
        Assert.DoesNotContain("stored-key", configuration.ToString());
    }

    [Fact]
    public void EnvironmentSourceNeedsNoStore()
    {
        // The environment source alone is enough; the store returning null does not matter, and no
        // credential target is recorded.
        var configuration = SeltavanMcpConfiguration.Load([], Environment("https://host/WebApi/", "env-key"), new Store(null));

        Assert.Equal("env-key", configuration.ApiKey);
        Assert.Null(configuration.CredentialTarget);
    }

    [Theory]
    [InlineData("http://127.0.0.1/WebApi/", null, "cannot be combined")]
    [InlineData(null, "env-key", "cannot be combined")]
    public void SourcesAreNeverMixed(string? url, string? key, string expected)
    {
        // The same command line is refused when either variable is also set, whether it is the URL
        // or the key.
        var exception = Assert.Throws<SeltavanMcpStartupException>(() => SeltavanMcpConfiguration.Load(
            ["--server-url", "http://127.0.0.1/WebApi/", "--credential-target", "t"], Environment(url, key), new Store("k")));

        Assert.Contains(expected, exception.Message);
    }

    /// <summary>
    /// The cases are: a URL without a credential target, a non-HTTP scheme, user info in the URL, a
    /// repeated option, an unknown option, an option without its value, and no source at all.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--server-url", "http://127.0.0.1/" }, "must be supplied together")]
    [InlineData(new[] { "--server-url", "ftp://host/", "--credential-target", "t" }, "--server-url must be an absolute")]
    [InlineData(new[] { "--server-url", "http://u:p@host/", "--credential-target", "t" }, "--server-url must be an absolute")]
    [InlineData(new[] { "--credential-target", "t", "--credential-target", "u" }, "more than once")]
    [InlineData(new[] { "--port", "1" }, "Unknown Seltavan MCP option")]
    [InlineData(new[] { "--server-url" }, "requires a value")]
    [InlineData(new string[0], "SELTAVAN_SERVER_URL is required")]
    public void InvalidCommandLinesAreRefused(string[] arguments, string expected)
    {
        var exception = Assert.Throws<SeltavanMcpStartupException>(() =>
            SeltavanMcpConfiguration.Load(arguments, Environment(null, null), new Store("k")));

        Assert.Contains(expected, exception.Message);
    }

    [Fact]
    public void MissingStoredKeyIsAStartupError()
    {
        // The real Windows store is asked for target "t", which is expected to hold no key, so
        // startup fails with "missing or empty".
        var exception = Assert.Throws<SeltavanMcpStartupException>(() => SeltavanMcpConfiguration.Load(
            ["--server-url", "http://host/", "--credential-target", "t"], Environment(null, null), new WindowsLlmCredentialStore()));

        Assert.Contains("missing or empty", exception.Message);
    }
}
