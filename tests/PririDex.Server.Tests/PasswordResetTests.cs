using PririDex.Server.WebApi.Services.PasswordReset;

namespace PririDex.Server.Tests;

public class PasswordResetTests
{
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

        for (int i = 0; i < PasswordResetRateLimiter.PermitsPerWindow; i++)
            Assert.Equal(PasswordResetRateOutcome.Allowed, limiter.TryAcquire("user" + i + "@x").Outcome);
        Assert.Equal(PasswordResetRateOutcome.Cooldown, limiter.TryAcquire("user0@x").Outcome);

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
        var store = new PasswordResetCodeStore(clock, () => 4217);

        var issued = store.Issue(7);
        Assert.Equal("004217", issued.Code);
        for (int i = 1; i < PasswordResetCodeStore.MaxAttempts; i++)
            Assert.Equal(PasswordResetRedeemResult.Wrong, store.Verify(7, "000000", out _));
        Assert.Equal(PasswordResetRedeemResult.Dead, store.Verify(7, "000000", out _));
        Assert.Equal(PasswordResetRedeemResult.None, store.Verify(7, "004217", out _));

        issued = store.Issue(7);
        Assert.Equal(PasswordResetRedeemResult.Success, store.Verify(7, "004217", out long generation));
        Assert.Equal(issued.Generation, generation);
        Assert.Equal(PasswordResetRedeemResult.Busy, store.Verify(7, "004217", out _));
        Assert.True(store.Release(7, generation));
        Assert.False(store.Release(7, generation));

        // A newer code replaces the generation the old redeem holds.
        var newer = store.Issue(7);
        Assert.False(store.Consume(7, generation));
        Assert.True(store.IsCurrent(7, newer.Generation));

        clock.Now += PasswordResetCodeStore.CodeLifetime;
        Assert.False(store.IsCurrent(7, newer.Generation));
        Assert.Equal(PasswordResetRedeemResult.Expired, store.Verify(7, "004217", out _));
    }
}
