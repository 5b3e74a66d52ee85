/*
 * Defines storage for login codes kept by hash, with target user, creator and UTC creation and
 * expiry times, along with user lookups by login or numeric id and a user listing.
 */
using PririDex.Common.Requests.QrLogin;

namespace PririDex.Server.WebApi.Services.QrLogin
{
    public interface IQrLoginCodeStore
    {
        Task InsertAsync(
            string codeHash,
            int userId,
            int createdBy,
            DateTime createdUtc,
            DateTime expiresUtc,
            CancellationToken cancellationToken);

        /// <summary>
        /// The caller passes in the current UTC time, and the result is a nullable int.
        /// </summary>
        Task<int?> TryConsumeAsync(
            string codeHash,
            DateTime nowUtc,
            CancellationToken cancellationToken);

        Task<bool> IsAwAdminAsync(int userId, CancellationToken cancellationToken);

        Task<QrLoginUserRecord?> FindUserAsync(string login, CancellationToken cancellationToken);

        Task<QrLoginUserRecord?> FindUserAsync(int userId, CancellationToken cancellationToken);

        Task<IReadOnlyList<QrLoginUserInfo>> ListUsersAsync(
            bool includeIxvonix,
            CancellationToken cancellationToken);
    }
}
