/*
 * Checks ClientCom.CheckToken against tokens made by TokenHelper.GenerateToken. Each configuration
 * points at its own fresh temporary key store, so two configurations act as two different servers.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.Extensions.Configuration;
using PririDex.Infrastructure.Jwt;
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.Tests;

/// <summary>ClientCom.CheckToken, the check every controller runs on the session token.</summary>
public class TokenCheckTests
{
    private static IConfiguration KeyStoreConfig()
    {
        // Each call gets a new empty directory, which is what lets the second configuration sign a
        // token the first one refuses.
        string keyStore = Directory.CreateTempSubdirectory("pririx-keys-").FullName;
        return new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["KeyStore"] = keyStore }).Build();
    }

    [Fact]
    public void CheckToken_AcceptsOwnTokensOnly()
    {
        IConfiguration server = KeyStoreConfig();
        Claim[] claims = [new(JwtRegisteredClaimNames.UniqueName, "anna"), new(JwtRegisteredClaimNames.NameId, "7"), new("serverToken", "S1")];
        string token = TokenHelper.GenerateToken(claims, server);

        string error = string.Empty, userName = string.Empty;
        int userId = 0;
        // On success the name and id come from the UniqueName and NameId claims: "anna" and 7,
        // with no error text.
        Assert.True(ClientCom.CheckToken(server, token, ref error, ref userName, ref userId));
        Assert.Equal(("", "anna", 7), (error, userName, userId));

        // Signed with another server's key, cut short, missing, or the API-key placeholder: refused.
        string foreign = TokenHelper.GenerateToken(claims, KeyStoreConfig());
        foreach (string bad in new[] { foreign, token[..^5], "" })
        {
            error = string.Empty;
            Assert.False(ClientCom.CheckToken(server, bad, ref error));
            Assert.Equal("Ungültiges Token.", error);
        }
        error = string.Empty;
        userName = string.Empty;
        // The placeholder is refused without any error text, and userName is still filled with
        // IXVONIX.
        Assert.False(ClientCom.CheckToken(server, "APIKEY", ref error, ref userName));
        Assert.Equal(("", "IXVONIX"), (error, userName));
    }
}
