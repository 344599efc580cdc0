using System.Text;
using System.Text.Json;

namespace Welsabex.Auth;

/// <summary>
/// The app's sign-in state. Restores the session from the stored refresh token, signs in with a
/// provider token, renews the access token before it expires, renames the profile and signs out.
/// A refresh token that cannot be stored or read is reported through
/// <see cref="LastPersistenceFailure"/>; the session in memory still works.
/// </summary>
public sealed class AuthSessionStore : IAuthSessionStore
{
    /// <summary>How long before the access token's expiry a session is renewed.</summary>
    public static readonly TimeSpan DefaultRefreshWindow = TimeSpan.FromMinutes(2);

    private readonly IAuthApiClient _api;
    private readonly IRefreshTokenStore _tokens;
    private readonly IClerkClient _clerk;

    /// <summary>One renewal at a time: refresh tokens are single-use.</summary>
    private readonly SemaphoreSlim _renewal = new(1, 1);

    private AuthSessionState _state = AuthSessionState.Unknown.Instance;

    public AuthSessionStore(IAuthApiClient api, IRefreshTokenStore tokens, IClerkClient clerk)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(clerk);
        _api = api;
        _tokens = tokens;
        _clerk = clerk;
    }

    public event EventHandler<AuthSessionState>? StateChanged;

    public AuthSessionState State => Volatile.Read(ref _state);

    public string? LastPersistenceFailure { get; private set; }

    /// <summary>
    /// Renews the stored refresh token into a session. With none stored the state is signed out
    /// and the answer <see cref="AuthError.MissingRefreshToken"/>.
    /// </summary>
    public async Task<AuthError?> BootstrapAsync(CancellationToken cancellationToken = default)
    {
        string? stored = Persist(() => _tokens.Load());
        if (string.IsNullOrEmpty(stored))
        {
            Publish(AuthSessionState.SignedOut.Instance);
            return AuthError.MissingRefreshToken.Instance;
        }

        await _renewal.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await RenewAsync(stored, cancellationToken).ConfigureAwait(false);
            return null;
        }
        catch (AuthException failure)
        {
            // A refusal ends the session for good; a failure to reach the server keeps the token
            // for the next launch.
            if (State is not AuthSessionState.SignedIn) Publish(AuthSessionState.SignedOut.Instance);
            return failure.Error;
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            Publish(AuthSessionState.SignedOut.Instance);
            return new AuthError.Unexpected(failure.Message);
        }
        finally
        {
            _renewal.Release();
        }
    }

    public async Task<AuthError?> SignInAsync(ProviderToken token, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(token);
        try
        {
            Adopt(await _api.ExchangeAsync(token, cancellationToken).ConfigureAwait(false));
            return null;
        }
        catch (AuthException failure)
        {
            return failure.Error;
        }
    }

    public async Task<AuthError?> UpdateProfileNameAsync(string displayName, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        try
        {
            var session = await ValidSessionAsync(now, null, cancellationToken).ConfigureAwait(false)
                ?? throw new AuthException(AuthError.SignedOut.Instance);
            var user = await _api.UpdateProfileAsync(displayName, session.Tokens.AccessToken, cancellationToken).ConfigureAwait(false);
            // The rename applies only while the same account is still signed in.
            if (State.CurrentSession is { } current && current.User.Id == user.Id)
                Publish(new AuthSessionState.SignedIn(current with { User = user }));
            return null;
        }
        catch (AuthException failure)
        {
            return failure.Error;
        }
    }

    /// <summary>
    /// The current session, renewed first when its access token expires within
    /// <paramref name="refreshWindow"/> of <paramref name="now"/>. Throws
    /// <see cref="AuthException"/> when no one is signed in or the renewal fails; a renewal the
    /// server refuses signs out.
    /// </summary>
    public async Task<AuthSession?> ValidSessionAsync(DateTimeOffset now, TimeSpan? refreshWindow = null, CancellationToken cancellationToken = default)
    {
        var session = State.CurrentSession ?? throw new AuthException(AuthError.SignedOut.Instance);
        if (!NeedsRenewal(session, now, refreshWindow ?? DefaultRefreshWindow)) return session;

        await _renewal.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Another caller may have renewed it while this one waited.
            session = State.CurrentSession ?? throw new AuthException(AuthError.SignedOut.Instance);
            if (!NeedsRenewal(session, now, refreshWindow ?? DefaultRefreshWindow)) return session;
            return await RenewAsync(session.Tokens.RefreshToken, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _renewal.Release();
        }
    }

    /// <summary>
    /// Signs out here first, so the app is signed out whatever the servers answer; then tells the
    /// auth API and the provider, best effort.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        var session = State.CurrentSession;
        Forget();
        try
        {
            if (session is not null) await _api.LogoutAsync(session.Tokens.AccessToken, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is AuthException or HttpRequestException)
        {
        }
        try
        {
            await _clerk.SignOutAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is AuthException or HttpRequestException)
        {
        }
    }

    /// <summary>The access token's expiry, read from a JWT-shaped token's <c>exp</c> claim; null when it has none.</summary>
    internal static DateTimeOffset? AccessTokenExpiry(string accessToken)
    {
        var parts = accessToken.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var claims = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return claims.RootElement.ValueKind is JsonValueKind.Object
                && claims.RootElement.TryGetProperty("exp", out var exp)
                && exp.TryGetInt64(out var seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                : null;
        }
        catch (Exception failure) when (failure is FormatException or JsonException or ArgumentOutOfRangeException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>A token without a readable expiry is used as it is; the server says when it stops.</summary>
    private static bool NeedsRenewal(AuthSession session, DateTimeOffset now, TimeSpan window) =>
        AccessTokenExpiry(session.Tokens.AccessToken) is { } expiry && expiry - window <= now;

    /// <summary>Runs under <see cref="_renewal"/>. A refusal of the refresh token signs out.</summary>
    private async Task<AuthSession> RenewAsync(string refreshToken, CancellationToken cancellationToken)
    {
        AuthSession renewed;
        try
        {
            renewed = await _api.RefreshAsync(refreshToken, cancellationToken).ConfigureAwait(false);
        }
        catch (AuthException failure) when (failure.Error is AuthError.Http { Status: 400 or 401 or 403 })
        {
            Forget();
            throw new AuthException(AuthError.SessionExpired.Instance);
        }
        Adopt(renewed);
        return renewed;
    }

    private void Adopt(AuthSession session)
    {
        Persist(() => { _tokens.Save(session.Tokens.RefreshToken); return session.Tokens.RefreshToken; });
        Publish(new AuthSessionState.SignedIn(session));
    }

    private void Forget()
    {
        Persist(() => { _tokens.Delete(); return null; });
        Publish(AuthSessionState.SignedOut.Instance);
    }

    /// <summary>Runs one token-store step; a failure is kept as <see cref="LastPersistenceFailure"/>.</summary>
    private string? Persist(Func<string?> step)
    {
        try
        {
            var result = step();
            LastPersistenceFailure = null;
            return result;
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            LastPersistenceFailure = failure.Message;
            return null;
        }
    }

    private void Publish(AuthSessionState state)
    {
        Volatile.Write(ref _state, state);
        StateChanged?.Invoke(this, state);
    }
}
