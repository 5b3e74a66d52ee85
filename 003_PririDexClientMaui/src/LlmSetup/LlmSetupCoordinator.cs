/*
 * Each public operation takes the single-slot gate, does its work through the private helpers, and
 * ends with RefreshCoreAsync. That call rebuilds the whole LlmSetupState from the identity, the
 * server, both local stores, the executable locator and every adapter, stores it in _state and
 * raises StateChanged. The private helpers never take the gate, and public methods never call each
 * other. The credential target is taken from readable metadata when it names one, otherwise
 * derived from server, user and installation id. That target is what adapters, the credential
 * store and the removal path all use.
 */
using System.Security.Cryptography;
using System.Text;
using PririDex.Common.Requests.Llm;
using PririDex.Infrastructure.LlmSetup;
using PririDex.McpIntegration;

namespace PririDex.ClientMaui;

/// <summary>
/// Owns the LLM setup of this device for the signed-in user: asks the server whether the LLM API is
/// offered, checks the locally deployed key against the server, finds the MCP adapter and asks
/// every desktop-client adapter for its registration. Deploying mints a key on the server, stores
/// it in the credential store under its target and the key's metadata beside it, and checks it with
/// WhoAmI; a key that fails on the way is removed again and revoked on the server. One operation
/// runs at a time; every change of state is published through <see cref="StateChanged"/>.
/// </summary>
public sealed class LlmSetupCoordinator : ILlmSetupCoordinator
{
    private readonly ILlmDesktopIntegrationSupport _support;
    private readonly ILlmSetupIdentityContext _identity;
    private readonly ILlmSetupApiClient _apiClient;
    private readonly ILlmCredentialStore _credentialStore;
    private readonly ILlmCredentialMetadataStore _metadataStore;
    private readonly ILlmClientInstallationIdProvider _installationIdProvider;
    private readonly ILlmMcpExecutableLocator _executableLocator;
    private readonly IReadOnlyList<ILlmClientRegistrationAdapter> _adapters;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// SemaphoreSlim is not re-entrant: a gated method that awaited another gated method would wait
    /// for itself.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until the first RefreshCoreAsync; until then CurrentState builds a placeholder marked
    /// Initial.
    /// </summary>
    private LlmSetupState? _state;

    public LlmSetupCoordinator(
        ILlmDesktopIntegrationSupport support,
        ILlmSetupIdentityContext identity,
        ILlmSetupApiClient apiClient,
        ILlmCredentialStore credentialStore,
        ILlmCredentialMetadataStore metadataStore,
        ILlmClientInstallationIdProvider installationIdProvider,
        ILlmMcpExecutableLocator executableLocator,
        IEnumerable<ILlmClientRegistrationAdapter> adapters,
        TimeProvider timeProvider)
    {
        _support = support ?? throw new ArgumentNullException(nameof(support));
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _credentialStore = credentialStore ?? throw new ArgumentNullException(nameof(credentialStore));
        _metadataStore = metadataStore ?? throw new ArgumentNullException(nameof(metadataStore));
        _installationIdProvider = installationIdProvider ?? throw new ArgumentNullException(nameof(installationIdProvider));
        _executableLocator = executableLocator ?? throw new ArgumentNullException(nameof(executableLocator));
        // The adapters are copied into an array once, so the sequence is enumerated only here.
        _adapters = adapters?.ToArray() ?? throw new ArgumentNullException(nameof(adapters));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>
    /// Raised synchronously at the end of RefreshCoreAsync while the gate is held, so a handler
    /// that waits for a gated method blocks.
    /// </summary>
    public event Action<LlmSetupState>? StateChanged;

    /// <summary>The last refreshed state; before the first refresh nothing has been checked yet.</summary>
    public LlmSetupState CurrentState => _state ?? new LlmSetupState(
        _support.IsSupported,
        _identity.ServerUrl,
        _identity.UserId,
        new LlmServerSetupStatus(LlmServerSetupState.Unavailable, null, string.Empty, "Not checked yet."),
        new LlmCredentialDeploymentStatus(LlmCredentialDeploymentState.NotDeployed, "Not checked yet."),
        new LlmMcpExecutableStatus(LlmMcpExecutableState.Missing, null, null, "Not checked yet."),
        [],
        LlmSetupRefreshReason.Initial,
        _timeProvider.GetUtcNow());

    public async Task<LlmSetupState> RefreshAsync(LlmSetupRefreshReason reason, CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try, so a cancelled wait throws without reaching the Release
        // in finally; only an acquired gate is released.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await RefreshCoreAsync(reason, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LlmCredentialDeploymentResult> DeployAsync(int? lifetimeDays = null, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            Uri serverUrl = _identity.ServerUrl;
            // A refused request still refreshes, so the published state shows the current sign-in
            // and support.
            if (!_support.IsSupported || _identity.UserId is not { } userId)
            {
                LlmSetupState refused = await RefreshCoreAsync(LlmSetupRefreshReason.DeploymentChanged, cancellationToken);
                return new LlmCredentialDeploymentResult(false, false, refused.Credential, "A key can only be deployed for a signed-in user on a supported device.");
            }

            // The machine name in the label lets a key be told apart from others in the server's
            // key list.
            LlmSetupApiResult<LlmMintedApiKey> minted = await _apiClient.CreateApiKeyAsync(
                "PririDex Desktop (" + Environment.MachineName + ")", lifetimeDays, cancellationToken);
            // Nothing has been stored locally at this point, so a failed mint only needs a
            // refresh.
            if (!minted.Success || minted.Value is null)
            {
                LlmSetupState unchanged = await RefreshCoreAsync(LlmSetupRefreshReason.DeploymentChanged, cancellationToken);
                return new LlmCredentialDeploymentResult(false, false, unchanged.Credential, minted.Message);
            }

            LlmMintedApiKey key = minted.Value;
            Guid installationId = await _installationIdProvider.GetInstallationIdAsync(cancellationToken);
            // A new deployment always uses the derived target for this installation, even if older
            // metadata named another one; the metadata written below replaces the old entry for
            // this server and user.
            string target = BuildCredentialTarget(serverUrl, userId, installationId);
            string? failure = null;
            try
            {
                // The secret is written before the metadata, so a failing metadata write leaves a
                // stored secret, which the failure path below deletes again.
                _credentialStore.Write(target, key.Token);
                // The server's DateTime is marked UTC without conversion, so a value received as
                // Unspecified is read as UTC.
                await _metadataStore.WriteAsync(new LlmCredentialMetadata(
                    serverUrl, userId, key.KeyId, target, new DateTimeOffset(DateTime.SpecifyKind(key.ExpiresUtc, DateTimeKind.Utc)), installationId),
                    cancellationToken);
                LlmSetupApiResult<LlmWhoAmIResponse> whoAmI = await _apiClient.WhoAmIAsync(key.Token, cancellationToken);
                // A null value or a different user id both fail the check; only the other-user
                // case gets its own message.
                if (!whoAmI.Success || whoAmI.Value?.UserId != userId)
                {
                    failure = whoAmI.Success ? "The new key answers for another user." : whoAmI.Message;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or PlatformNotSupportedException or System.ComponentModel.Win32Exception)
            {
                failure = "The key could not be stored on this device: " + exception.Message;
            }

            bool serverCleanupRequired = false;
            if (failure is not null)
            {
                // A key that is not usable here must neither stay on the device nor stay active.
                await RemoveLocalAsync(serverUrl, userId, target, cancellationToken);
                // KeyNotFoundOrForbidden counts as already gone; any other failed revoke sets
                // serverCleanupRequired, telling the caller the new key may still be active on the
                // server.
                LlmSetupApiResult<bool> revoked = await _apiClient.RevokeApiKeyAsync(key.KeyId, cancellationToken);
                serverCleanupRequired = !revoked.Success && revoked.Failure != LlmSetupApiFailure.KeyNotFoundOrForbidden;
            }

            // The refresh runs after either outcome, so the returned credential status comes from
            // a second read of the stores and a second WhoAmI, not from the checks above.
            LlmSetupState state = await RefreshCoreAsync(LlmSetupRefreshReason.DeploymentChanged, cancellationToken);
            return failure is null
                ? new LlmCredentialDeploymentResult(true, false, state.Credential, "The key was deployed and checked.")
                : new LlmCredentialDeploymentResult(false, serverCleanupRequired, state.Credential, failure);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Revokes the deployed key on the server and only then removes it here; a key the server no
    /// longer knows counts as revoked. When the server does not confirm, the local data is kept.
    /// </summary>
    public async Task<LlmCredentialRemovalResult> RevokeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Null here covers no signed-in user, no metadata file and an unreadable file alike.
            LlmCredentialMetadata? metadata = await ReadMetadataAsync(cancellationToken);
            if (metadata is null)
            {
                LlmSetupState none = await RefreshCoreAsync(LlmSetupRefreshReason.DeploymentChanged, cancellationToken);
                return new LlmCredentialRemovalResult(false, false, false, none.Credential, "No readable key is deployed on this device.");
            }

            LlmSetupApiResult<bool> revoked = await _apiClient.RevokeApiKeyAsync(metadata.KeyId, cancellationToken);
            // Any failure other than KeyNotFoundOrForbidden returns with the local secret and
            // metadata untouched, so a later attempt can still find the key id.
            if (!revoked.Success && revoked.Failure != LlmSetupApiFailure.KeyNotFoundOrForbidden)
            {
                LlmSetupState kept = await RefreshCoreAsync(LlmSetupRefreshReason.DeploymentChanged, cancellationToken);
                return new LlmCredentialRemovalResult(false, false, true, kept.Credential, revoked.Message);
            }

            // The metadata's own server, user and target are used for deletion, not the values
            // derived from the current identity.
            bool removed = await RemoveLocalAsync(metadata.ServerUrl, metadata.UserId, metadata.CredentialTarget, cancellationToken);
            LlmSetupState state = await RefreshCoreAsync(LlmSetupRefreshReason.DeploymentChanged, cancellationToken);
            return new LlmCredentialRemovalResult(removed, removed, false, state.Credential,
                removed ? "The key was revoked and removed from this device." : "The key was revoked, but the local data could not be removed.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removes the key and its metadata from this device without asking the server, so the server
    /// key may stay active until it expires.
    /// </summary>
    public async Task<LlmCredentialRemovalResult> RemoveLocalCredentialAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            bool removed = false;
            if (_identity.UserId is { } userId)
            {
                Uri serverUrl = _identity.ServerUrl;
                // Readable metadata supplies the target; when metadata is missing or unreadable,
                // the derived target is deleted instead.
                string target = await GetCredentialTargetAsync(serverUrl, userId, cancellationToken);
                removed = await RemoveLocalAsync(serverUrl, userId, target, cancellationToken);
            }

            LlmSetupState state = await RefreshCoreAsync(LlmSetupRefreshReason.DeploymentChanged, cancellationToken);
            return new LlmCredentialRemovalResult(removed, removed, true, state.Credential,
                removed ? "The local key data was removed." : "The local key data could not be removed.");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LlmClientRegistrationResult> RegisterClientAsync(string clientId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The adapter's result is returned as it is; the refresh afterwards only updates the
            // published state.
            LlmClientRegistrationResult result = await ChangeRegistrationAsync(clientId, register: true, cancellationToken);
            await RefreshCoreAsync(LlmSetupRefreshReason.RegistrationChanged, cancellationToken);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Registers every installed client that is not registered yet or needs a repair.</summary>
    public async Task<IReadOnlyDictionary<string, LlmClientRegistrationResult>> RegisterAllDetectedAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Candidates come from a fresh refresh. A CredentialMissing client gets a result as
            // well, which is CredentialMissing again while its secret is still absent.
            LlmSetupState before = await RefreshCoreAsync(LlmSetupRefreshReason.RegistrationChanged, cancellationToken);
            var results = new Dictionary<string, LlmClientRegistrationResult>(StringComparer.Ordinal);
            foreach (LlmClientRegistrationStatus client in before.Clients.Where(c => c.State is LlmClientRegistrationState.NotRegistered
                         or LlmClientRegistrationState.RepairRequired or LlmClientRegistrationState.CredentialMissing))
            {
                results[client.ClientId] = await ChangeRegistrationAsync(client.ClientId, register: true, cancellationToken);
            }

            // The state is refreshed a second time only when something was attempted; for example,
            // with every client already Registered, the result is empty and only the first refresh
            // runs.
            if (results.Count > 0)
            {
                await RefreshCoreAsync(LlmSetupRefreshReason.RegistrationChanged, cancellationToken);
            }

            return results;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LlmClientRegistrationResult> UnregisterClientAsync(string clientId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            LlmClientRegistrationResult result = await ChangeRegistrationAsync(clientId, register: false, cancellationToken);
            await RefreshCoreAsync(LlmSetupRefreshReason.RegistrationChanged, cancellationToken);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LlmClientLaunchResult> LaunchClientAsync(string clientId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            ILlmClientRegistrationAdapter? adapter = FindAdapter(clientId);
            // No refresh runs on this early return, so the published state stays as it was.
            if (adapter is null || _identity.UserId is not { } userId)
            {
                return new LlmClientLaunchResult(false, "The client is unknown or no user is signed in.");
            }

            LlmClientRegistrationRequest request = await BuildRequestAsync(_identity.ServerUrl, userId, cancellationToken);
            LlmClientLaunchResult result = await adapter.LaunchAsync(request, cancellationToken);
            // The refresh reason records that the user may come back from the client, so the next
            // state reflects any change the client made.
            await RefreshCoreAsync(LlmSetupRefreshReason.ReturnedFromClient, cancellationToken);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The credential manager target of the key for one server and user on this installation; the
    /// MCP adapter gets it as --credential-target. Only a hash of server and user is part of it.
    /// </summary>
    internal static string BuildCredentialTarget(Uri serverUrl, int userId, Guid installationId)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(serverUrl.AbsoluteUri + "|" + userId));
        string target = "PririDex:LlmApi:" + installationId.ToString("N") + ":" + Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
        LlmCredentialTarget.ValidateValue(target);
        return target;
    }

    private async Task<LlmClientRegistrationResult> ChangeRegistrationAsync(string clientId, bool register, CancellationToken cancellationToken)
    {
        ILlmClientRegistrationAdapter? adapter = FindAdapter(clientId);
        if (adapter is null)
        {
            // An unknown client id yields Unsupported without touching any store or adapter.
            return new LlmClientRegistrationResult(false, LlmClientRegistrationState.Unsupported, false, "The client is unknown.");
        }

        if (!_support.IsSupported || _identity.UserId is not { } userId)
        {
            return new LlmClientRegistrationResult(false, LlmClientRegistrationState.Unsupported, false, "No user is signed in on a supported device.");
        }

        LlmClientRegistrationRequest request = await BuildRequestAsync(_identity.ServerUrl, userId, cancellationToken);
        // BuildRequestAsync blanks the path unless the executable is Ready, so a found adapter
        // that is not Ready also stops a register here; an unregister goes on with an empty path.
        if (register && string.IsNullOrEmpty(request.McpExecutablePath))
        {
            return new LlmClientRegistrationResult(false, LlmClientRegistrationState.Error, false, "The MCP adapter is not installed.");
        }

        // A register needs the secret under the request's target; an unregister works without it.
        if (register && _credentialStore.Read(request.CredentialTarget) is null)
        {
            return new LlmClientRegistrationResult(false, LlmClientRegistrationState.CredentialMissing, false, "No key is deployed on this device.");
        }

        return register
            ? await adapter.RegisterAsync(request, cancellationToken)
            : await adapter.UnregisterAsync(request, cancellationToken);
    }

    private async Task<LlmSetupState> RefreshCoreAsync(LlmSetupRefreshReason reason, CancellationToken cancellationToken)
    {
        // Identity is read once, so all parts of one state describe the same server and user, even
        // if sign-in changes during the awaits.
        Uri serverUrl = _identity.ServerUrl;
        int? userId = _identity.UserId;
        LlmSetupState state;
        if (!_support.IsSupported)
        {
            state = new LlmSetupState(false, serverUrl, userId,
                new LlmServerSetupStatus(LlmServerSetupState.Unsupported, null, string.Empty, "This device does not support the LLM setup."),
                new LlmCredentialDeploymentStatus(LlmCredentialDeploymentState.Unsupported, "This device does not support the LLM setup."),
                new LlmMcpExecutableStatus(LlmMcpExecutableState.Unsupported, null, null, "This device does not support the LLM setup."),
                [], reason, _timeProvider.GetUtcNow());
        }
        else
        {
            // The server is asked only for a signed-in user, because the setup routes need the
            // session token.
            LlmServerSetupStatus server = userId is null
                ? new LlmServerSetupStatus(LlmServerSetupState.AuthenticationRequired, null, string.Empty, "No user is signed in.")
                : await GetServerStatusAsync(cancellationToken);
            LlmCredentialDeploymentStatus credential = userId is { } id
                ? await GetCredentialStatusAsync(serverUrl, id, cancellationToken)
                : new LlmCredentialDeploymentStatus(LlmCredentialDeploymentState.NotDeployed, "No user is signed in.");
            LlmMcpExecutableStatus executable = await _executableLocator.GetStatusAsync(cancellationToken);
            var clients = new List<LlmClientRegistrationStatus>();
            if (userId is { } user)
            {
                Guid installationId = await _installationIdProvider.GetInstallationIdAsync(cancellationToken);
                // This is the same target choice as GetCredentialTargetAsync: readable metadata
                // first, otherwise the derived target.
                string target = (await TryReadMetadataAsync(serverUrl, user, cancellationToken))?.CredentialTarget
                    ?? BuildCredentialTarget(serverUrl, user, installationId);
                // Here the located path is passed whatever the executable state is, whereas
                // BuildRequestAsync blanks it unless Ready; adapters compare their stored entries
                // against this path.
                var request = new LlmClientRegistrationRequest(serverUrl, target, executable.ExecutablePath ?? string.Empty);
                // Adapters are asked one after another in their registration order. The exception
                // types GetClientStatusAsync catches become an Error entry instead of ending the
                // refresh.
                foreach (ILlmClientRegistrationAdapter adapter in _adapters)
                {
                    clients.Add(await GetClientStatusAsync(adapter, request, credential, cancellationToken));
                }
            }

            state = new LlmSetupState(true, serverUrl, userId, server, credential, executable, clients, reason, _timeProvider.GetUtcNow());
        }

        // The state is stored before the event fires, so a handler reading CurrentState sees the
        // new value.
        _state = state;
        StateChanged?.Invoke(state);
        return state;
    }

    private async Task<LlmServerSetupStatus> GetServerStatusAsync(CancellationToken cancellationToken)
    {
        LlmSetupApiResult<LlmSetupStatusResponse> result = await _apiClient.GetSetupStatusAsync(cancellationToken);
        if (result.Success && result.Value is { } status)
        {
            // Enabled is checked before Available, and the key lifetime is passed on only in the
            // Ready case.
            return !status.Enabled
                ? new LlmServerSetupStatus(LlmServerSetupState.Disabled, null, status.ReasonCode ?? string.Empty, "The LLM API is disabled on this server.")
                : !status.Available
                    ? new LlmServerSetupStatus(LlmServerSetupState.Unavailable, null, status.ReasonCode ?? string.Empty, "The server's key service is not available.")
                    : new LlmServerSetupStatus(LlmServerSetupState.Ready, status.ApiKeyLifetimeDays, status.ReasonCode ?? string.Empty, "The server offers the LLM API.");
        }

        // Transport failures such as Timeout or ServerUnreachable become Error; the failure name
        // becomes the reason code.
        LlmServerSetupState state = result.Failure switch
        {
            LlmSetupApiFailure.InvalidSession => LlmServerSetupState.AuthenticationRequired,
            LlmSetupApiFailure.FeatureDisabled => LlmServerSetupState.Disabled,
            LlmSetupApiFailure.FeatureUnavailable => LlmServerSetupState.Unavailable,
            _ => LlmServerSetupState.Error,
        };
        return new LlmServerSetupStatus(state, null, result.Failure.ToString(), result.Message);
    }

    /// <summary>
    /// Metadata and secret have to exist together; the key must not be past its expiry and the
    /// server has to confirm it for the same user.
    /// </summary>
    private async Task<LlmCredentialDeploymentStatus> GetCredentialStatusAsync(Uri serverUrl, int userId, CancellationToken cancellationToken)
    {
        LlmCredentialMetadata? metadata;
        try
        {
            metadata = await _metadataStore.ReadAsync(serverUrl, userId, cancellationToken);
        }
        catch (InvalidDataException)
        {
            // Unreadable metadata is reported before the secret is read, so the credential store
            // is not asked in this case.
            return new LlmCredentialDeploymentStatus(LlmCredentialDeploymentState.MetadataInconsistent, "The local key data cannot be read.");
        }

        Guid installationId = await _installationIdProvider.GetInstallationIdAsync(cancellationToken);
        string target = metadata?.CredentialTarget ?? BuildCredentialTarget(serverUrl, userId, installationId);
        string? secret = _credentialStore.Read(target);
        // Four combinations of metadata and secret: neither gives NotDeployed, exactly one gives
        // MetadataInconsistent, and both go on to the expiry and server checks.
        if (metadata is null)
        {
            return secret is null
                ? new LlmCredentialDeploymentStatus(LlmCredentialDeploymentState.NotDeployed, "No key is deployed on this device.")
                : new LlmCredentialDeploymentStatus(LlmCredentialDeploymentState.MetadataInconsistent, "A key is stored without its metadata.");
        }

        if (secret is null)
        {
            return new LlmCredentialDeploymentStatus(LlmCredentialDeploymentState.MetadataInconsistent, "The stored key is missing.", metadata.ExpiresUtc);
        }

        // Expiry is checked locally before any call, so an expired key is never sent; at exactly
        // the expiry instant it already counts as expired.
        if (metadata.ExpiresUtc <= _timeProvider.GetUtcNow())
        {
            return new LlmCredentialDeploymentStatus(LlmCredentialDeploymentState.Expired, "The key has expired.", metadata.ExpiresUtc);
        }

        LlmSetupApiResult<LlmWhoAmIResponse> whoAmI = await _apiClient.WhoAmIAsync(secret, cancellationToken);
        if (whoAmI.Success && whoAmI.Value is { } identity)
        {
            // Valid carries the expiry the server reports, not the one in the metadata.
            return identity.UserId == userId
                ? new LlmCredentialDeploymentStatus(LlmCredentialDeploymentState.Valid, "The key is valid.",
                    new DateTimeOffset(DateTime.SpecifyKind(identity.ExpiresUtc, DateTimeKind.Utc)))
                : new LlmCredentialDeploymentStatus(LlmCredentialDeploymentState.MetadataInconsistent, "The key belongs to another user.", metadata.ExpiresUtc);
        }

        // Only a refused key, InvalidApiKey or KeyNotFoundOrForbidden, gives RevokedOrInvalid; a
        // timeout or an unreachable server gives ServerUnavailable, so the key is not treated as
        // invalid.
        return whoAmI.Failure is LlmSetupApiFailure.InvalidApiKey or LlmSetupApiFailure.KeyNotFoundOrForbidden
            ? new LlmCredentialDeploymentStatus(LlmCredentialDeploymentState.RevokedOrInvalid, whoAmI.Message, metadata.ExpiresUtc)
            : new LlmCredentialDeploymentStatus(LlmCredentialDeploymentState.ServerUnavailable, whoAmI.Message, metadata.ExpiresUtc);
    }

    /// <summary>
    /// A registration that is in place but has no usable key behind it needs the key, not a repair.
    /// </summary>
    private static async Task<LlmClientRegistrationStatus> GetClientStatusAsync(ILlmClientRegistrationAdapter adapter,
        LlmClientRegistrationRequest request, LlmCredentialDeploymentStatus credential, CancellationToken cancellationToken)
    {
        LlmClientRegistrationStatus status;
        try
        {
            status = await adapter.GetStatusAsync(request, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Other exception types propagate out of the refresh and out of the public operation
            // that called it.
            return new LlmClientRegistrationStatus(adapter.ClientId, adapter.DisplayName, LlmClientRegistrationState.Error, false, false, exception.Message);
        }

        // For example, an adapter reporting Registered while the credential is NotDeployed becomes
        // CredentialMissing. Expired, RevokedOrInvalid and ServerUnavailable keep the adapter's
        // own state.
        return status.State is LlmClientRegistrationState.Registered or LlmClientRegistrationState.RestartRequired
               && credential.State is LlmCredentialDeploymentState.NotDeployed or LlmCredentialDeploymentState.MetadataInconsistent
            ? status with { State = LlmClientRegistrationState.CredentialMissing, Message = "The registration is in place, but the key is missing." }
            : status;
    }

    private async Task<LlmClientRegistrationRequest> BuildRequestAsync(Uri serverUrl, int userId, CancellationToken cancellationToken)
    {
        LlmMcpExecutableStatus executable = await _executableLocator.GetStatusAsync(cancellationToken);
        string target = await GetCredentialTargetAsync(serverUrl, userId, cancellationToken);
        // Only a Ready executable contributes its path; ChangeRegistrationAsync treats the empty
        // string as "not installed" when registering.
        return new LlmClientRegistrationRequest(serverUrl, target,
            executable.State == LlmMcpExecutableState.Ready ? executable.ExecutablePath ?? string.Empty : string.Empty);
    }

    private async Task<string> GetCredentialTargetAsync(Uri serverUrl, int userId, CancellationToken cancellationToken)
        => (await TryReadMetadataAsync(serverUrl, userId, cancellationToken))?.CredentialTarget
           ?? BuildCredentialTarget(serverUrl, userId, await _installationIdProvider.GetInstallationIdAsync(cancellationToken));

    private async Task<LlmCredentialMetadata?> ReadMetadataAsync(CancellationToken cancellationToken)
        => _identity.UserId is { } userId ? await TryReadMetadataAsync(_identity.ServerUrl, userId, cancellationToken) : null;

    /// <summary>
    /// An unreadable metadata file counts as none here, so callers fall back to the derived target
    /// instead of failing.
    /// </summary>
    private async Task<LlmCredentialMetadata?> TryReadMetadataAsync(Uri serverUrl, int userId, CancellationToken cancellationToken)
    {
        try
        {
            return await _metadataStore.ReadAsync(serverUrl, userId, cancellationToken);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>Deletes the stored key and its metadata; true when nothing of them is left.</summary>
    private async Task<bool> RemoveLocalAsync(Uri serverUrl, int userId, string target, CancellationToken cancellationToken)
    {
        try
        {
            // The secret is deleted before the metadata, so if the credential store throws, the
            // metadata stays and false is returned. The result of DeleteAsync is not checked, so
            // true is returned even when no metadata file existed.
            _credentialStore.Delete(target);
            await _metadataStore.DeleteAsync(serverUrl, userId, cancellationToken);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// An exact ordinal match is required, and the first adapter wins if two share an id.
    /// </summary>
    private ILlmClientRegistrationAdapter? FindAdapter(string clientId)
        => _adapters.FirstOrDefault(adapter => string.Equals(adapter.ClientId, clientId, StringComparison.Ordinal));
}
