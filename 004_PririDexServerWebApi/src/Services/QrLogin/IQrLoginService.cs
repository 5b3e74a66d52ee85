/*
 * Minting a code for a target login and listing users both take a session token, while redeeming
 * takes only the code and returns an AuthenticationToken; every cancellation token is optional.
 */
using PririDex.Common.Objects;
using PririDex.Common.Requests.QrLogin;

namespace PririDex.Server.WebApi.Services.QrLogin
{
    public interface IQrLoginService
    {
        Task<QrLoginCreateResponse> MintAsync(
            string sessionToken,
            string targetLogin,
            CancellationToken cancellationToken = default);

        Task<AuthenticationToken> RedeemAsync(string code, CancellationToken cancellationToken = default);

        Task<IReadOnlyList<QrLoginUserInfo>> ListUsersAsync(
            string sessionToken,
            CancellationToken cancellationToken = default);
    }
}
