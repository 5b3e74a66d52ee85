/*
 * Tests JWT handling in TokenHelper. Tokens are issued with signing material found through the
 * KeyStore configuration entry. CheckToken accepts only tokens signed under the same configuration
 * and left unchanged, while CheckTokenTime checks only the validity window. The read helpers take
 * the user, the user id, the server token and the group ids from the claims.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.Extensions.Configuration;
using PririDex.Infrastructure.Jwt;

namespace PririDex.Infrastructure.Tests;

public class TokenHelperTests
{
    /// <summary>
    /// Each call points KeyStore at a new temporary folder. A token issued under another call's
    /// configuration is rejected by CheckToken.
    /// </summary>
    private static IConfiguration KeyStoreConfiguration()
    {
        var keyStore = Directory.CreateTempSubdirectory("keystore-").FullName;
        return new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["KeyStore"] = keyStore }).Build();
    }

    private static readonly Claim[] Claims =
    [
        new(JwtRegisteredClaimNames.UniqueName, "MEIER"),
        new(JwtRegisteredClaimNames.NameId, "42"),
        new("serverToken", "S1"),
        new("seltavanGroup", "12#Admins"),
        new("seltavanGroup", "7#Users")
    ];

    [Fact]
    public void IssuedToken_IsAcceptedHere_AndCarriesUserAndGroups()
    {
        var configuration = KeyStoreConfiguration();
        var token = TokenHelper.GenerateToken(Claims, configuration);

        Assert.True(TokenHelper.CheckToken(token, configuration));
        Assert.True(TokenHelper.CheckTokenTime(token));
        Assert.Equal("MEIER", TokenHelper.ReadUserFromToken(token));
        Assert.Equal(42, TokenHelper.ReadUserIdFromToken(token));
        Assert.Equal("S1", TokenHelper.ReadServerToken(token));
        Assert.Equal([12, 7], TokenHelper.ReadGroupIdsFromToken(token));
    }

    [Fact]
    public void TokenSignedElsewhereOrAltered_IsRejected_AndExpiredTokenFailsTimeCheck()
    {
        var configuration = KeyStoreConfiguration();
        var foreign = TokenHelper.GenerateToken(Claims, KeyStoreConfiguration());
        var own = TokenHelper.GenerateToken(Claims, configuration);
        var parts = own.Split('.');
        // The altered token keeps the original header and signature around a new payload, so the
        // signature no longer matches.
        var altered = parts[0] + "." + Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode("{\"unique_name\":\"ADMIN\",\"nameid\":\"1\"}") + "." + parts[2];
        // The expired token is built without the helper, valid from two hours ago until one hour
        // ago. It is used only for the time check.
        var expired = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: Claims, notBefore: DateTime.UtcNow.AddHours(-2), expires: DateTime.UtcNow.AddHours(-1)));

        Assert.False(TokenHelper.CheckToken(foreign, configuration));
        Assert.False(TokenHelper.CheckToken(altered, configuration));
        // Malformed input returns false rather than throwing.
        Assert.False(TokenHelper.CheckToken("not a token", configuration));
        Assert.False(TokenHelper.CheckTokenTime(expired));
    }
}
