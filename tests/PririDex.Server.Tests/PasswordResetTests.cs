/*
 * Checks the password reset's rate limiter and code store with a settable clock, so time-based
 * rules run without waiting. It also checks the USERS lookup against a real PostgreSQL schema.
 */
using Microsoft.Extensions.Configuration;
using PririDex.Server.WebApi.Services.PasswordReset;
using static PririDex.Server.Tests.TestDatabase;

namespace PririDex.Server.Tests;

public class PasswordResetTests
{
    /// <summary>
    /// GetUtcNow returns whatever Now holds, so a test moves time forward by adding to Now.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 1, 1, 8, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void RateLimiter_CoolsDownAddressesAndEscalatesBlocks()
    {
        var clock = new Clock();
        var limiter = new PasswordResetRateLimiter(clock);

        // Each address is new, so all PermitsPerWindow requests pass.
        for (int i = 0; i < PasswordResetRateLimiter.PermitsPerWindow; i++)
            Assert.Equal(PasswordResetRateOutcome.Allowed, limiter.TryAcquire("user" + i + "@x").Outcome);
        // Repeating an address already used in the window gives Cooldown for that address alone.
        Assert.Equal(PasswordResetRateOutcome.Cooldown, limiter.TryAcquire("user0@x").Outcome);

        // A new address after the permits are spent hits the shared limit and is blocked for 60
        // seconds.
        var blocked = limiter.TryAcquire("other@x");
        Assert.Equal(new PasswordResetRateDecision(PasswordResetRateOutcome.Blocked, 60), blocked);

        // Retrying during the block moves one rung down the ladder (5 minutes).
        clock.Now += TimeSpan.FromSeconds(10);
        Assert.Equal(300, limiter.TryAcquire("other@x").RetryAfterSeconds);

        // After the block and a quiet rung, requests pass again.
        clock.Now += TimeSpan.FromMinutes(11);
        Assert.Equal(PasswordResetRateOutcome.Allowed, limiter.TryAcquire("other@x").Outcome);
    }

    [Fact]
    public void CodeStore_CountsWrongGuessesReservesAndExpires()
    {
        var clock = new Clock();
        // The number source always returns 4217, so every issued code is "004217", zero-padded to
        // six digits.
        var store = new PasswordResetCodeStore(clock, () => 4217);

        var issued = store.Issue(7);
        Assert.Equal("004217", issued.Code);
        // MaxAttempts minus one wrong guesses each return Wrong.
        for (int i = 1; i < PasswordResetCodeStore.MaxAttempts; i++)
            Assert.Equal(PasswordResetRedeemResult.Wrong, store.Verify(7, "000000", out _));
        // The last allowed wrong guess kills the code; after that even the right code gives None
        // because no code is left for the user.
        Assert.Equal(PasswordResetRedeemResult.Dead, store.Verify(7, "000000", out _));
        Assert.Equal(PasswordResetRedeemResult.None, store.Verify(7, "004217", out _));

        issued = store.Issue(7);
        // A successful verify reports the generation of the code it redeemed.
        Assert.Equal(PasswordResetRedeemResult.Success, store.Verify(7, "004217", out long generation));
        Assert.Equal(issued.Generation, generation);
        // While that redeem is held, verifying again gives Busy.
        Assert.Equal(PasswordResetRedeemResult.Busy, store.Verify(7, "004217", out _));
        // Release succeeds only once for the same generation.
        Assert.True(store.Release(7, generation));
        Assert.False(store.Release(7, generation));

        // A newer code replaces the generation the old redeem holds.
        var newer = store.Issue(7);
        // Consuming with the older generation fails.
        Assert.False(store.Consume(7, generation));
        Assert.True(store.IsCurrent(7, newer.Generation));

        // After exactly CodeLifetime the code is no longer current, so the boundary itself counts
        // as expired.
        clock.Now += PasswordResetCodeStore.CodeLifetime;
        Assert.False(store.IsCurrent(7, newer.Generation));
        Assert.Equal(PasswordResetRedeemResult.Expired, store.Verify(7, "004217", out _));
    }
}

/// <summary>The reset's USERS lookup against PostgreSQL through ODBC, in a schema of its own.</summary>
public class PasswordResetUserLookupTests
{
    /// <summary>
    /// User 1's address has spaces and mixed case but is found by the lowercase query, so matching
    /// trims and ignores case. User 2 is locked and is Ineligible. Users 3 and 4 differ only in
    /// case and give Duplicate, and an unknown address gives None.
    /// </summary>
    [Fact]
    public async Task Lookup_ClassifiesOwnersByEmailAndExpiresPassword()
    {
        string schema = "pr_test_" + Guid.NewGuid().ToString("N")[..8];
        await PririDex.Server.WebApi.Communication.ConnectionManager.ExecuteCommandAsync(Odbc,
            "CREATE SCHEMA " + schema + "; CREATE TABLE " + schema + ".\"USERS\" (\"OBJECT_ID\" int, \"LOGIN\" varchar(40), \"USER_EMAIL\" varchar(80), \"USER_LOCKED\" int, \"USER_PASSWORD\" varchar(40)); " +
            "INSERT INTO " + schema + ".\"USERS\" VALUES (1, 'anna', ' Anna@X.de ', 0, 'pw'), (2, 'bob', 'bob@x.de', 1, 'pw'), (3, 'c1', 'dup@x.de', NULL, 'pw'), (4, 'c2', 'DUP@x.de', NULL, 'pw')");
        try
        {
            string scoped = Odbc + "ConnSettings=SET search_path TO " + schema + ";";
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["SeltavanConfiguration:ConnectionString"] = scoped }).Build();
            var lookup = new PasswordResetUserLookup(configuration);

            PasswordResetLookupResult anna = await lookup.FindByEmailAsync("anna@x.de", CancellationToken.None);
            Assert.Equal(PasswordResetLookupKind.Eligible, anna.Kind);
            Assert.Equal((1, "anna"), (anna.User!.ObjectId, anna.User.Login));
            Assert.Equal(PasswordResetLookupKind.Ineligible, (await lookup.FindByEmailAsync("bob@x.de", CancellationToken.None)).Kind);
            Assert.Equal(PasswordResetLookupKind.Duplicate, (await lookup.FindByEmailAsync("dup@x.de", CancellationToken.None)).Kind);
            Assert.Equal(PasswordResetLookupKind.None, (await lookup.FindByEmailAsync("nobody@x.de", CancellationToken.None)).Kind);

            // ExpirePasswordAsync returns the number of rows it changed: 1 for an existing user, 0
            // for id 99.
            Assert.Equal(1, await lookup.ExpirePasswordAsync(1, CancellationToken.None));
            Assert.Equal(0, await lookup.ExpirePasswordAsync(99, CancellationToken.None));
            // Afterwards only user 1 has a NULL password, so no other row was touched.
            var left = await PririDex.Server.WebApi.Communication.ConnectionManager.ReadDictionaryAsync(scoped, "SELECT \"OBJECT_ID\" FROM \"USERS\" WHERE \"USER_PASSWORD\" IS NULL");
            Assert.Equal(1, Convert.ToInt32(Assert.Single(left.Data!)["OBJECT_ID"]));
        }
        finally
        {
            await PririDex.Server.WebApi.Communication.ConnectionManager.ExecuteCommandAsync(Odbc, "DROP SCHEMA " + schema + " CASCADE");
        }
    }
}
