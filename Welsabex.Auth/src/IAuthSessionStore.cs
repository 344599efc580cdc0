/*
 * Holds the observable sign-in state and raises StateChanged when it changes. Bootstrap, sign-in
 * and profile updates return a nullable AuthError. ValidSessionAsync takes the current time and an
 * optional refresh window, and returns a nullable session.
 */
namespace Welsabex.Auth;

public interface IAuthSessionStore
{
    event EventHandler<AuthSessionState>? StateChanged;

    AuthSessionState State { get; }

    string? LastPersistenceFailure { get; }

    Task<AuthError?> BootstrapAsync(CancellationToken cancellationToken = default);

    Task<AuthError?> SignInAsync(ProviderToken token, CancellationToken cancellationToken = default);

    Task<AuthError?> UpdateProfileNameAsync(
        string displayName,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);

    Task<AuthSession?> ValidSessionAsync(
        DateTimeOffset now,
        TimeSpan? refreshWindow = null,
        CancellationToken cancellationToken = default);

    Task SignOutAsync(CancellationToken cancellationToken = default);
}
