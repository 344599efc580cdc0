/*
 * Backend calls that turn a provider token or a refresh token into a session, read or rename the
 * user, and log out. Each user call takes the access token as an argument.
 */
namespace Welsabex.Auth;

public interface IAuthApiClient
{
    Uri BaseUrl { get; }

    Task<AuthSession> ExchangeAsync(ProviderToken token, CancellationToken cancellationToken = default);

    Task<AuthSession> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default);

    Task<AuthUser> MeAsync(string accessToken, CancellationToken cancellationToken = default);

    Task<AuthUser> UpdateProfileAsync(
        string displayName,
        string accessToken,
        CancellationToken cancellationToken = default);

    Task LogoutAsync(string accessToken, CancellationToken cancellationToken = default);
}
