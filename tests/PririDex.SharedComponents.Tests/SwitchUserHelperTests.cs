using System.Reflection;
using PririDex.Common.Identity;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.HelpFunctions;

namespace PririDex.SharedComponents.Tests;

// The profile card's "switch user" button: when it is offered, and that it needs a card object.
public class SwitchUserHelperTests
{
    // The account provider as far as the helper reads it: online state, token and current user.
    public class Account : DispatchProxy
    {
        public bool? Online = true;
        public string Token = "t1";
        public User? User = new() { PersonnelGroup = "Pflege" };

        /// <summary>
        /// Calls are matched by member name, and a property getter arrives as "get_IsOnline". Any
        /// other member throws, so a test fails at once if the helper reads more than these three.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_IsOnline" => Online,
            "GetTokenId" => Token,
            "GetUser" => User,
            _ => throw new NotSupportedException(method.Name)
        };

        public static (IAccountManagement Provider, Account State) Create()
        {
            // The proxy returned here is itself an Account instance, so the cast below yields the
            // same object, and setting its fields changes what the provider answers.
            var provider = DispatchProxy.Create<IAccountManagement, Account>();
            return (provider, (Account)(object)provider);
        }
    }

    /// <summary>
    /// Third row: a group of only a space gives false even while online.
    /// </summary>
    [Theory]
    [InlineData(true, "Pflege", true)]
    [InlineData(false, "Pflege", false)]
    [InlineData(true, " ", false)]
    public async Task Offered_only_online_with_a_personnel_group(bool? online, string? group, bool expected)
    {
        var (provider, account) = Account.Create();
        account.Online = online;
        account.User = new User { PersonnelGroup = group };
        Assert.Equal(expected, await SwitchUserHelper.IsSwitchUserEnabledAsync(provider));
    }

    [Fact]
    public async Task Answer_is_kept_per_token_and_asked_again_after_a_new_login()
    {
        var (provider, account) = Account.Create();
        Assert.True(await SwitchUserHelper.IsSwitchUserEnabledAsync(provider));

        // A user with no group would now give false, but the token is still "t1", so the kept true
        // comes back.
        account.User = new User();
        Assert.True(await SwitchUserHelper.IsSwitchUserEnabledAsync(provider));

        // A new token forces a fresh check, which now sees the group-less user.
        account.Token = "t2";
        Assert.False(await SwitchUserHelper.IsSwitchUserEnabledAsync(provider));
    }

    [Fact]
    public async Task Without_a_card_object_nothing_is_sent()
    {
        var (provider, _) = Account.Create();
        // null! passes null past nullable analysis so the no-card branch is reached.
        Assert.Equal(SwitchUserOutcome.SkippedNoCard, await SwitchUserHelper.ExecuteSwitchUserAsync(provider, null!));
    }
}
