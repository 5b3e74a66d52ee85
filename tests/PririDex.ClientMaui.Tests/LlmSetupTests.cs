using PririDex.Common.Requests.Llm;
using PririDex.Infrastructure.LlmSetup;
using PririDex.McpIntegration;

namespace PririDex.ClientMaui.Tests;

public sealed class LlmSetupTests : IDisposable
{
    private static readonly Uri Server = new("http://localhost:5230/WebApi/");
    private readonly string _profile = Path.Combine(Path.GetTempPath(), "pririDex-llm-tests-" + Guid.NewGuid().ToString("N"));
    private readonly Machine _machine;

    public LlmSetupTests()
    {
        _machine = new Machine(_profile);
        Directory.CreateDirectory(_profile);
        File.WriteAllText(_machine.ClientExecutable, string.Empty);
    }

    public void Dispose() => Directory.Delete(_profile, recursive: true);

    private static LlmClientRegistrationRequest Request()
        => new(Server, "PririDex:LlmApi:t1", @"C:\PririDex\McpServer\PririDex.McpServer.exe");

    [Fact]
    public async Task CodexRegistrationWritesItsOwnTableAndRemovesOnlyThat()
    {
        var home = new WindowsCodexHomeResolver(_machine);
        string config = Path.Combine(home.Resolve(), "config.toml");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.WriteAllText(config, "model = \"m\"\n\n[mcp_servers.other]\ncommand = \"x\"\n");
        var adapter = new CodexHostLlmRegistrationAdapter(_machine, home, new WindowsCodexManagedPolicyReader(home),
            new WindowsCodexConfigurationBackupService(), new WindowsLlmAtomicFileService(), _machine);

        Assert.Equal(LlmClientRegistrationState.NotRegistered, (await adapter.GetStatusAsync(Request())).State);
        Assert.True((await adapter.RegisterAsync(Request())).Success);
        Assert.True((await adapter.LaunchAsync(Request())).Success);

        Assert.Equal(LlmClientRegistrationState.Registered, (await adapter.GetStatusAsync(Request())).State);
        Assert.Contains("args = [\"--server-url\", \"http://localhost:5230/WebApi/\", \"--credential-target\", \"PririDex:LlmApi:t1\"]", File.ReadAllText(config));

        Assert.True((await adapter.UnregisterAsync(Request())).Success);
        string left = File.ReadAllText(config);
        Assert.DoesNotContain("seltavan", left);
        Assert.Contains("[mcp_servers.other]", left);
        Assert.Contains("model = \"m\"", left);
    }

    [Fact]
    public async Task ReadinessRunsTheMcpRoundTripWithTheDeployedKeysTarget()
    {
        await new JsonLlmCredentialMetadataStore(_profile).WriteAsync(
            new LlmCredentialMetadata(Server, 7, 3, "PririDex:LlmApi:t1", DateTimeOffset.UtcNow.AddDays(1), Guid.NewGuid()));
        var service = new LlmSetupReadinessService(_machine, new JsonLlmCredentialMetadataStore(_profile), TimeProvider.System);

        LlmReadinessReport report = await service.RunAsync(State(LlmCredentialDeploymentState.Valid), ["codex"]);

        Assert.True(report.Success);
        Assert.All(report.Items, item => Assert.Equal(LlmReadinessState.Passed, item.State));
        Assert.Equal("PririDex:LlmApi:t1", _machine.ProbedTarget);
    }

    [Fact]
    public async Task DeployedKeyIsStoredCheckedAndRevokedAgain()
    {
        var server = new Account();
        var coordinator = Coordinator(server);

        LlmCredentialDeploymentResult deployed = await coordinator.DeployAsync(30);

        Assert.True(deployed.Success);
        Assert.Equal(LlmCredentialDeploymentState.Valid, coordinator.CurrentState.Credential.State);
        Assert.Equal("tok-1", Assert.Single(server.Stored).Value);
        Assert.Equal(1, (await new JsonLlmCredentialMetadataStore(_profile).ReadAsync(Server, 7))!.KeyId);

        LlmCredentialRemovalResult revoked = await coordinator.RevokeAsync();

        Assert.True(revoked.Success);
        Assert.Equal([1], server.Revoked);
        Assert.Empty(server.Stored);
        Assert.Equal(LlmCredentialDeploymentState.NotDeployed, coordinator.CurrentState.Credential.State);
    }

    private LlmSetupCoordinator Coordinator(Account server) => new(server, server, server, server,
        new JsonLlmCredentialMetadataStore(_profile), server, server, [], TimeProvider.System);

    private static LlmSetupState State(LlmCredentialDeploymentState credential) => new(
        true, Server, 7,
        new LlmServerSetupStatus(LlmServerSetupState.Ready, 90, string.Empty, "ready"),
        new LlmCredentialDeploymentStatus(credential, credential.ToString()),
        new LlmMcpExecutableStatus(LlmMcpExecutableState.Ready, @"C:\PririDex\McpServer\PririDex.McpServer.exe", null, "ready"),
        [new LlmClientRegistrationStatus("codex", "Codex", LlmClientRegistrationState.Registered, false, true, "registered")],
        LlmSetupRefreshReason.Manual, DateTimeOffset.UtcNow);

    /// <summary>This machine as the setup sees it: an isolated profile with one installed client.</summary>
    private sealed class Machine(string profile) : ILlmDesktopEnvironment, ICodexHostInstallationLocator, ILlmProcessRunner,
        ILlmMcpReadinessProbe
    {
        public string ClientExecutable => Path.Combine(profile, "client.exe");
        public string? ProbedTarget { get; private set; }
        public string InstallationDirectory => profile;
        public string RoamingApplicationDataDirectory => Path.Combine(profile, "Roaming");
        public string LocalApplicationDataDirectory => Path.Combine(profile, "Local");
        public string UserProfileDirectory => profile;
        public string MachineName => "test";
        public bool IsProfileIsolated => true;

        public Task<CodexHostInstallations> FindAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(new CodexHostInstallations([new LlmDiscoveredApplication("codex", "Codex", ClientExecutable)]));

        public Task<LlmProcessResult> RunAsync(LlmProcessRequest request, CancellationToken cancellationToken = default)
            => throw new InvalidOperationException("The setup runs no process to completion here.");

        public Task<bool> StartDetachedAsync(string executablePath, CancellationToken cancellationToken = default)
            => Task.FromResult(executablePath == ClientExecutable);

        public Task<LlmMcpReadinessProbeResult> RunAsync(LlmClientRegistrationRequest request, CancellationToken cancellationToken = default)
        {
            ProbedTarget = request.CredentialTarget;
            return Task.FromResult(new LlmMcpReadinessProbeResult(true, true, true, 12, 7, null, "ok"));
        }
    }

    /// <summary>The signed-in user 7 on a server that mints keys, and this device's credential store.</summary>
    private sealed class Account : ILlmSetupApiClient, ILlmCredentialStore, ILlmSetupIdentityContext, ILlmDesktopIntegrationSupport,
        ILlmClientInstallationIdProvider, ILlmMcpExecutableLocator
    {
        private readonly Dictionary<string, int> _keys = [];
        public Dictionary<string, string> Stored { get; } = [];
        public List<int> Revoked { get; } = [];
        public Uri ServerUrl => Server;
        public int? UserId => 7;
        public bool IsSupported => true;

        public Task<LlmSetupApiResult<LlmSetupStatusResponse>> GetSetupStatusAsync(CancellationToken cancellationToken = default)
            => Ok(new LlmSetupStatusResponse(true, true, 90, null));

        public Task<LlmSetupApiResult<IReadOnlyList<LlmApiKeyInfo>>> ListApiKeysAsync(CancellationToken cancellationToken = default)
            => Ok<IReadOnlyList<LlmApiKeyInfo>>([]);

        public Task<LlmSetupApiResult<LlmMintedApiKey>> CreateApiKeyAsync(string label, int? lifetimeDays, CancellationToken cancellationToken = default)
        {
            int id = _keys.Count + 1;
            _keys["tok-" + id] = id;
            return Ok(new LlmMintedApiKey(id, "tok-" + id, DateTime.UtcNow.AddDays(lifetimeDays ?? 90)));
        }

        public Task<LlmSetupApiResult<bool>> RevokeApiKeyAsync(int keyId, CancellationToken cancellationToken = default)
        {
            Revoked.Add(keyId);
            return Ok(true);
        }

        public Task<LlmSetupApiResult<LlmWhoAmIResponse>> WhoAmIAsync(string apiKey, CancellationToken cancellationToken = default)
            => _keys.TryGetValue(apiKey, out int id) && !Revoked.Contains(id)
                ? Ok(new LlmWhoAmIResponse("user", 7, true, "1.0", DateTime.UtcNow.AddDays(1)))
                : Task.FromResult(new LlmSetupApiResult<LlmWhoAmIResponse>(null, LlmSetupApiFailure.InvalidApiKey, "refused"));

        public string? Read(string target) => Stored.GetValueOrDefault(target);
        public void Write(string target, string secret) => Stored[target] = secret;
        public bool Delete(string target) => Stored.Remove(target);
        public Task<Guid> GetInstallationIdAsync(CancellationToken cancellationToken = default) => Task.FromResult(Guid.Empty);

        public Task<LlmMcpExecutableStatus> GetStatusAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(new LlmMcpExecutableStatus(LlmMcpExecutableState.Ready, "PririDex.McpServer.exe", null, "ready"));

        private static Task<LlmSetupApiResult<T>> Ok<T>(T value) => Task.FromResult(new LlmSetupApiResult<T>(value, LlmSetupApiFailure.None, string.Empty));
    }
}
