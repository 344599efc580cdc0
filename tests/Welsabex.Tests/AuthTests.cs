/*
 * Tests the HTTP-facing auth pieces against StubHttp, which records each request. The tests cover
 * AuthApiClient's exchange and the mapping of refresh failures to AuthError, ClerkRestClient's
 * start, verify and sign-out sequence and its refusal text, ClerkInstance's checks on keys and
 * URLs, and AuthSettingsStore's loading of migrated settings with ApiBaseUrl.SyncOverride. Jwt
 * builds a token whose middle part holds only an exp claim, and AuthSessionStoreTests use it to
 * set expiry.
 */
using System.Net;
using System.Text;
using Welsabex.Auth;

namespace Welsabex.Tests;

public class AuthTests
{
    private static readonly Uri Api = new("http://127.0.0.1:5080");

    /// <summary>
    /// A full session body with snake_case field names, as the client reads it.
    /// </summary>
    internal const string SessionJson =
        """{"user":{"id":"6f1c0c8e-4b8e-4d8a-9a57-0d6c3c1e2f10","email":"ana@example.com","display_name":"Ana","created_at":"2025-01-02T03:04:05Z"},"access_token":"a1","refresh_token":"r1"}""";

    /// <summary>
    /// base64url-encodes the payload: padding is trimmed and '+' and '/' become '-' and '_'. The
    /// "h" and "s" parts are placeholders, so only exp is meaningful.
    /// </summary>
    internal static string Jwt(DateTimeOffset expiry) =>
        "h." + Convert.ToBase64String(Encoding.UTF8.GetBytes($$"""{"exp":{{expiry.ToUnixTimeSeconds()}}}""")).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".s";

    [Fact]
    public async Task Exchange_posts_the_provider_token_and_reads_the_session()
    {
        var http = StubHttp.Json(HttpStatusCode.OK, SessionJson);
        using var client = new AuthApiClient(Api, http.Client());

        var session = await client.ExchangeAsync(new ProviderToken(AuthProviderKind.Clerk, "pt"));

        var sent = Assert.Single(http.Sent);
        Assert.Equal("http://127.0.0.1:5080/api/v1/auth/exchange", sent.Url);
        // The request body names the provider, carries its token and adds a fixed client field.
        Assert.Equal("""{"provider":"clerk","provider_token":"pt","client":"welsabex-buzz"}""", sent.Body);
        Assert.Equal(("ana@example.com", "Ana", "a1", "r1"), (session.User.Email, session.User.DisplayName, session.Tokens.AccessToken, session.Tokens.RefreshToken));
    }

    [Theory]
    [InlineData(200, """{"user":{"id":"6f1c0c8e-4b8e-4d8a-9a57-0d6c3c1e2f10"},"access_token":"a1"}""", "InvalidResponse")]
    [InlineData(200, "<html>", "InvalidResponse")]
    [InlineData(401, """{"detail":{"code":"AUTH_EXPIRED","message":"Session over."}}""", "Http 401 Session over.")]
    public async Task Refresh_refusals_become_auth_errors(int status, string body, string expected)
    {
        using var client = new AuthApiClient(Api, StubHttp.Json((HttpStatusCode)status, body).Client());

        var failure = await Assert.ThrowsAsync<AuthException>(() => client.RefreshAsync("r1"));

        // Http errors are shown as status plus message, any other error as its type name.
        Assert.Equal(expected, failure.Error switch
        {
            AuthError.Http http => $"Http {http.Status} {http.Message}",
            var other => other.GetType().Name,
        });
    }

    [Fact]
    public async Task Clerk_verifies_the_code_of_the_attempt_it_started()
    {
        // The stub answers any path ending in "/verify" with a session and token, and every other
        // request with an attempt id that contains a space.
        var http = new StubHttp(request => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(request.RequestUri!.AbsolutePath.EndsWith("/verify")
                ? """{"session_id":"s1","token":"clerk-jwt"}""" : """{"attempt_id":"att 1"}"""),
        });
        using var clerk = new ClerkRestClient(ClerkInstance.Development, http.Client());

        // Verifying before any attempt has started throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => clerk.VerifyEmailCodeAsync("123456"));
        // The email is given with spaces, and the recorded body shows it trimmed.
        await clerk.StartEmailCodeSignInAsync(" ana@example.com ");
        var token = await clerk.VerifyEmailCodeAsync("123456");
        await clerk.SignOutAsync();

        Assert.Equal(new ProviderToken(AuthProviderKind.Clerk, "clerk-jwt"), token);
        // The attempt id is percent-encoded in the verify path, and sign-out posts with an empty
        // body to the session returned by verify.
        Assert.Equal(
            ["https://clerk.dev.example/v1/email_codes {\"email\":\"ana@example.com\"}",
             "https://clerk.dev.example/v1/email_codes/att%201/verify {\"code\":\"123456\"}",
             "https://clerk.dev.example/v1/sessions/s1/sign_out "],
            http.Sent.Select(sent => sent.Url + " " + sent.Body));
    }

    [Fact]
    public async Task Clerk_refusal_carries_its_sentence()
    {
        using var clerk = new ClerkRestClient(ClerkInstance.Development,
            StubHttp.Json(HttpStatusCode.UnprocessableEntity, """{"detail":{"message":"That code is wrong."}}""").Client());

        var failure = await Assert.ThrowsAsync<AuthException>(() => clerk.StartEmailCodeSignInAsync("ana@example.com"));

        // The provider's detail message is carried as a Provider error.
        Assert.Equal(new AuthError.Provider("That code is wrong."), failure.Error);
    }

    [Fact]
    public void Clerk_instance_keys_name_an_https_dns_host()
    {
        // A pk_test key yields an https frontend URL.
        Assert.Equal(new Uri("https://localhost"), ClerkInstance.FromPublishableKey("pk_test_bG9jYWxob3N0JA").FrontendApiBaseUrl);
        Assert.Equal(new Uri("https://clerk.app.example"), ClerkInstance.Production.FrontendApiBaseUrl);
        // ForProduction refuses a test key.
        Assert.Throws<ArgumentException>(() => ClerkInstance.ForProduction("pk_test_bG9jYWxob3N0JA"));
        // "127.0.0.1$": an address is not a DNS name.
        Assert.Throws<ArgumentException>(() => ClerkInstance.FromPublishableKey("pk_test_MTI3LjAuMC4xJA"));
        // A key with the sk_ prefix is refused.
        Assert.Throws<ArgumentException>(() => ClerkInstance.FromPublishableKey("sk_test_bG9jYWxob3N0JA"));
        // An http base URL is refused when the instance is initialised.
        Assert.Throws<ArgumentException>(() => new ClerkInstance { FrontendApiBaseUrl = new Uri("http://localhost"), PublishableKey = "k" });
    }

    [Fact]
    public void Settings_default_to_production_and_point_the_sync_host_elsewhere_only_when_overridden()
    {
        // A fresh directory under the temp path keeps each run's settings file apart.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), AuthSettingsStore.FileName);
        var store = new AuthSettingsStore(path);

        // The first load finds no file and writes the production URL into a new one.
        Assert.Equal(ApiBaseUrl.Production, store.LoadMigratedBaseUrl());
        Assert.Contains(ApiBaseUrl.Production, File.ReadAllText(path));
        File.WriteAllText(path, """{"api_base_url":"http://127.0.0.1:5080","clerk_publishable_key":"sk_test_bG9jYWxob3N0JA","other":1}""");
        Assert.Equal("http://127.0.0.1:5080", store.LoadMigratedBaseUrl());
        // The sk_ key is not accepted, so the production instance is used.
        Assert.Equal(ClerkInstance.Production, store.LoadMigratedClerkInstance());
        File.WriteAllText(path, File.ReadAllText(path).Replace(ClerkInstance.Production.PublishableKey, "pk_test_bG9jYWxob3N0JA"));
        // Once the key is a pk_test key, it builds the instance, and the overridden API URL is
        // still kept.
        Assert.Equal(new Uri("https://localhost"), store.LoadMigratedClerkInstance().FrontendApiBaseUrl);
        Assert.Equal("http://127.0.0.1:5080", store.LoadMigratedBaseUrl());

        // The production URL with a trailing slash still counts as production, so there is no sync
        // override.
        Assert.Null(ApiBaseUrl.SyncOverride(ApiBaseUrl.Production + "/"));
        Assert.Equal("http://127.0.0.1:5080", ApiBaseUrl.SyncOverride("http://127.0.0.1:5080"));
        // Deletes the temporary directory and its settings file.
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
