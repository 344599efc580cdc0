using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Auth;

/// <summary>
/// Email-code sign-in against a Clerk instance's Frontend API. Start sends a code to an address,
/// Verify turns the code into the provider token the auth API exchanges, Sign out ends the
/// provider's session. The attempt and the session are held between calls.
/// </summary>
/// <remarks>
/// Routes, relative to <see cref="ClerkInstance.FrontendApiBaseUrl"/>:
/// <c>POST /v1/email_codes</c> <c>{"email"}</c> answers <c>{"attempt_id"}</c>;
/// <c>POST /v1/email_codes/{attempt_id}/verify</c> <c>{"code"}</c> answers <c>{"session_id","token"}</c>;
/// <c>POST /v1/sessions/{session_id}/sign_out</c>. A refusal is <c>{"detail":{"code","message"}}</c>.
/// </remarks>
public sealed class ClerkRestClient : IClerkClient, IDisposable
{
    private readonly HttpClient _http;
    private readonly ClerkInstance _instance;
    private string? _attemptId;
    private string? _sessionId;

    public ClerkRestClient(ClerkInstance instance)
        : this(instance, new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) })
    {
    }

    /// <summary>This client takes ownership of <paramref name="http"/>.</summary>
    internal ClerkRestClient(ClerkInstance instance, HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(instance);
        _instance = instance;
        _http = http;
    }

    public async Task StartEmailCodeSignInAsync(string email, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(email);
        var reply = await SendAsync<StartReply>("/v1/email_codes", new Dictionary<string, string> { ["email"] = email.Trim() }, cancellationToken)
            .ConfigureAwait(false);
        _attemptId = string.IsNullOrEmpty(reply.AttemptId) ? throw new AuthException(AuthError.InvalidResponse.Instance) : reply.AttemptId;
    }

    public async Task<ProviderToken> VerifyEmailCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        var attempt = _attemptId ?? throw new InvalidOperationException("Start an email-code sign-in before verifying a code.");
        var reply = await SendAsync<VerifyReply>(
            "/v1/email_codes/" + Uri.EscapeDataString(attempt) + "/verify",
            new Dictionary<string, string> { ["code"] = code.Trim() },
            cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrEmpty(reply.Token))
            throw new AuthException(AuthError.InvalidResponse.Instance);
        _attemptId = null;
        _sessionId = reply.SessionId;
        return new ProviderToken(AuthProviderKind.Clerk, reply.Token);
    }

    /// <summary>Ends the provider's session, if this client holds one.</summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        _attemptId = null;
        if (Interlocked.Exchange(ref _sessionId, null) is not { } session) return;
        await SendAsync<JsonElement?>("/v1/sessions/" + Uri.EscapeDataString(session) + "/sign_out", null, cancellationToken, readReply: false)
            .ConfigureAwait(false);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// A status that is not success is <see cref="AuthError.Provider"/> with the server's sentence;
    /// a success reply that is not the expected JSON is <see cref="AuthError.InvalidResponse"/>.
    /// </summary>
    private async Task<T> SendAsync<T>(string path, object? body, CancellationToken cancellationToken, bool readReply = true)
    {
        var (status, text) = await AuthApiClient.ExchangeTextAsync(
            _http, HttpMethod.Post, new Uri(_instance.FrontendApiBaseUrl, path), null, body, cancellationToken).ConfigureAwait(false);
        if (status is < 200 or > 299)
            throw new AuthException(new AuthError.Provider(AuthWire.ReadErrorMessage(text) ?? $"Sign-in was refused ({status})."));
        if (!readReply) return default!;
        try
        {
            return JsonSerializer.Deserialize<T>(text, AuthJson.Options) ?? throw new AuthException(AuthError.InvalidResponse.Instance);
        }
        catch (JsonException)
        {
            throw new AuthException(AuthError.InvalidResponse.Instance);
        }
    }

    private sealed record StartReply([property: JsonPropertyName("attempt_id")] string? AttemptId);

    private sealed record VerifyReply(
        [property: JsonPropertyName("session_id")] string? SessionId,
        [property: JsonPropertyName("token")] string? Token)
    {
        public override string ToString() => "VerifyReply { <redacted> }";
    }
}
