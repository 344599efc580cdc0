/*
 * Unit-tests AuthSessionStore with hand-written fakes in place of the auth API, the refresh-token
 * store and the email-code provider. The Api fake returns queued sessions from RefreshAsync in
 * order and logs every call. Its LogoutAsync always throws, so sign-out is tested while offline.
 * Tokens keeps the refresh token in memory and can refuse to save. Clerk counts sign-outs. Session
 * builds a session whose access token expires a given span after the fixed Now, so each test
 * decides whether the store sees it as near expiry.
 */
using Welsabex.Auth;

namespace Welsabex.Tests;

public class AuthSessionStoreTests
{
    /// <summary>
    /// A fixed clock: every expiry is measured from this instant, as is the `now` passed to
    /// ValidSessionAsync.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly AuthUser Ana = new(Guid.NewGuid(), "ana@example.com", null, Now);

    private sealed class Api : IAuthApiClient
    {
        /// <summary>
        /// Each RefreshAsync dequeues the next factory and runs it, so a queued entry can throw
        /// instead of returning. An empty queue throws InvalidOperationException.
        /// </summary>
        public Queue<Func<AuthSession>> Refreshes { get; } = new();
        public List<string> Calls { get; } = [];
        public Uri BaseUrl { get; } = new("http://127.0.0.1");
        public Task<AuthSession> ExchangeAsync(ProviderToken token, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<AuthSession> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
        {
            Calls.Add("refresh " + refreshToken);
            return Task.FromResult(Refreshes.Dequeue()());
        }
        public Task<AuthUser> MeAsync(string accessToken, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<AuthUser> UpdateProfileAsync(string displayName, string accessToken, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task LogoutAsync(string accessToken, CancellationToken cancellationToken = default)
        {
            Calls.Add("logout " + accessToken);
            // Logout always fails after logging the call, standing for an offline server.
            throw new HttpRequestException("offline");
        }
    }

    internal sealed class Tokens(string? stored, bool canSave = true) : IRefreshTokenStore
    {
        public string? Stored { get; private set; } = stored;
        public string? Load() => Stored;
        /// <summary>
        /// With canSave false, Save throws and Stored keeps its old value.
        /// </summary>
        public void Save(string refreshToken) => Stored = canSave ? refreshToken : throw new PlatformNotSupportedException("No DPAPI here.");
        public void Delete() => Stored = null;
    }

    private sealed class Clerk : IClerkClient
    {
        public int SignOuts { get; private set; }
        public Task StartEmailCodeSignInAsync(string email, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<ProviderToken> VerifyEmailCodeAsync(string code, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task SignOutAsync(CancellationToken cancellationToken = default) { SignOuts++; return Task.CompletedTask; }
    }

    /// <summary>
    /// The access token is a JWT whose exp claim is Now plus `life`. The refresh token is the given
    /// string.
    /// </summary>
    private static AuthSession Session(string refresh, TimeSpan life) => new(Ana, new AuthTokens(AuthTests.Jwt(Now + life), refresh));

    [Fact]
    public async Task Bootstrap_without_a_stored_token_is_signed_out()
    {
        var store = new AuthSessionStore(new Api(), new Tokens(null), new Clerk());

        // No stored refresh token gives MissingRefreshToken and a signed-out state.
        Assert.Equal(AuthError.MissingRefreshToken.Instance, await store.BootstrapAsync());
        Assert.Equal(AuthSessionState.SignedOut.Instance, store.State);
    }

    [Fact]
    public async Task Bootstrap_restores_and_renews_only_near_expiry()
    {
        var api = new Api();
        // The first renewal lives one minute, which counts as near expiry. The second lives an
        // hour.
        api.Refreshes.Enqueue(() => Session("r2", TimeSpan.FromMinutes(1)));
        api.Refreshes.Enqueue(() => Session("r3", TimeSpan.FromHours(1)));
        var tokens = new Tokens("r1");
        var store = new AuthSessionStore(api, tokens, new Clerk());
        var states = new List<AuthSessionState>();
        store.StateChanged += (_, state) => states.Add(state);

        // Bootstrap refreshes with r1 and gets the one-minute session holding r2.
        Assert.Null(await store.BootstrapAsync());
        // At Now the one-minute session is near expiry, so it is renewed with r2 and yields the r3
        // session.
        var renewed = await store.ValidSessionAsync(Now);
        // The hour-long session is not near expiry, so no refresh call is made and the same
        // instance comes back.
        var kept = await store.ValidSessionAsync(Now);

        Assert.Equal("r3", renewed!.Tokens.RefreshToken);
        Assert.Same(renewed, kept);
        Assert.Equal(["refresh r1", "refresh r2"], api.Calls);
        Assert.Equal("r3", tokens.Stored);
        // There are two state changes, one from bootstrap and one from the renewal.
        Assert.Equal(2, states.Count);
    }

    [Fact]
    public async Task A_refused_renewal_signs_out_and_forgets_the_token()
    {
        var api = new Api();
        api.Refreshes.Enqueue(() => Session("r2", TimeSpan.FromMinutes(1)));
        // The second refresh is refused with HTTP 401.
        api.Refreshes.Enqueue(() => throw new AuthException(new AuthError.Http(401, null)));
        var tokens = new Tokens("r1");
        var store = new AuthSessionStore(api, tokens, new Clerk());
        await store.BootstrapAsync();

        var failure = await Assert.ThrowsAsync<AuthException>(() => store.ValidSessionAsync(Now));

        // The 401 refusal is reported as SessionExpired, the store signs out and the stored token
        // is deleted.
        Assert.Equal(AuthError.SessionExpired.Instance, failure.Error);
        Assert.Equal(AuthSessionState.SignedOut.Instance, store.State);
        Assert.Null(tokens.Stored);
        // Once signed out, later calls keep failing.
        await Assert.ThrowsAsync<AuthException>(() => store.ValidSessionAsync(Now));
    }

    [Fact]
    public async Task A_store_that_cannot_persist_is_reported_and_sign_out_still_completes()
    {
        var api = new Api();
        api.Refreshes.Enqueue(() => Session("r2", TimeSpan.FromHours(1)));
        var clerk = new Clerk();
        var store = new AuthSessionStore(api, new Tokens("r1", canSave: false), clerk);

        Assert.Null(await store.BootstrapAsync());
        Assert.IsType<AuthSessionState.SignedIn>(store.State);
        // Saving fails, yet the session stays signed in and the exception's message is kept.
        Assert.Equal("No DPAPI here.", store.LastPersistenceFailure);

        // Sign-out completes although the logout call throws: the state is signed out and the
        // provider was still signed out once.
        await store.SignOutAsync();

        Assert.Equal(AuthSessionState.SignedOut.Instance, store.State);
        Assert.Contains(api.Calls, call => call.StartsWith("logout "));
        Assert.Equal(1, clerk.SignOuts);
    }
}
