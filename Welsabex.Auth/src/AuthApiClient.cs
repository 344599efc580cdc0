using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Welsabex.Auth;

/// <summary>
/// The product API's auth routes: exchange a provider token for a session, refresh it, read and
/// rename the account, and log out. Failures are thrown as <see cref="AuthException"/>.
/// </summary>
public sealed class AuthApiClient : IAuthApiClient, IDisposable
{
    // The routes, in one place.
    internal const string ExchangePath = "/api/v1/auth/exchange";
    internal const string RefreshPath = "/api/v1/auth/refresh";
    internal const string MePath = "/api/v1/auth/me";
    internal const string ProfilePath = "/api/v1/auth/profile";
    internal const string LogoutPath = "/api/v1/auth/logout";

    private readonly HttpClient _http;

    /// <summary>Redirects are not followed, so a token is never re-sent elsewhere.</summary>
    public AuthApiClient(Uri baseUrl)
        : this(baseUrl, new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) })
    {
    }

    /// <summary>This client takes ownership of <paramref name="http"/>.</summary>
    internal AuthApiClient(Uri baseUrl, HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        BaseUrl = baseUrl;
        _http = http;
    }

    public Uri BaseUrl { get; }

    public async Task<AuthSession> ExchangeAsync(ProviderToken token, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(token);
        var body = new AuthWire.ExchangeBody(token.ProviderName, token.Token, AuthWire.ClientAppIdentifier);
        return (await SendAsync(HttpMethod.Post, ExchangePath, null, body, cancellationToken).ConfigureAwait(false)).RequireSession();
    }

    public async Task<AuthSession> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(refreshToken);
        return (await SendAsync(HttpMethod.Post, RefreshPath, null, new AuthWire.RefreshBody(refreshToken), cancellationToken)
            .ConfigureAwait(false)).RequireSession();
    }

    public async Task<AuthUser> MeAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(accessToken);
        return (await SendAsync(HttpMethod.Get, MePath, accessToken, null, cancellationToken).ConfigureAwait(false)).RequireUser();
    }

    public async Task<AuthUser> UpdateProfileAsync(string displayName, string accessToken, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(displayName);
        ArgumentException.ThrowIfNullOrEmpty(accessToken);
        return (await SendAsync(HttpMethod.Post, ProfilePath, accessToken, new AuthWire.ProfileUpdateBody(displayName), cancellationToken)
            .ConfigureAwait(false)).RequireUser();
    }

    public async Task LogoutAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(accessToken);
        await SendAsync(HttpMethod.Post, LogoutPath, accessToken, null, cancellationToken, readReply: false).ConfigureAwait(false);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// One JSON request and its reply's status and text; shared with <see cref="ClerkRestClient"/>.
    /// A timeout is <see cref="AuthError.Timeout"/>, a request that did not get through
    /// <see cref="AuthError.Transport"/>.
    /// </summary>
    internal static async Task<(int Status, string Text)> ExchangeTextAsync(
        HttpClient http, HttpMethod method, Uri url, string? accessToken, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, url);
        if (accessToken is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), AuthJson.Options), Encoding.UTF8, "application/json");
        try
        {
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new AuthException(AuthError.Timeout.Instance);
        }
        catch (HttpRequestException error)
        {
            throw new AuthException(new AuthError.Transport(error.Message));
        }
    }

    /// <summary>
    /// Sends one request and decodes a success reply into the wire DTO. A status that is not
    /// success is <see cref="AuthError.Http"/>, an unreadable success reply
    /// <see cref="AuthError.InvalidResponse"/>.
    /// </summary>
    private async Task<AuthWire.AuthResponseDto> SendAsync(
        HttpMethod method, string path, string? accessToken, object? body, CancellationToken cancellationToken, bool readReply = true)
    {
        var (status, text) = await ExchangeTextAsync(_http, method, new Uri(BaseUrl, path), accessToken, body, cancellationToken)
            .ConfigureAwait(false);
        if (status is < 200 or > 299)
            throw new AuthException(new AuthError.Http(status, AuthWire.ReadErrorMessage(text) ?? AuthWire.ReadErrorCode(text)));
        if (!readReply)
            return new AuthWire.AuthResponseDto();
        try
        {
            return JsonSerializer.Deserialize<AuthWire.AuthResponseDto>(text, AuthJson.Options)
                ?? throw new AuthException(AuthError.InvalidResponse.Instance);
        }
        catch (JsonException)
        {
            throw new AuthException(AuthError.InvalidResponse.Instance);
        }
    }
}
