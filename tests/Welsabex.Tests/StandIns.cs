using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Welsabex.Auth;

namespace Welsabex.Tests;

/// <summary>
/// Starts the API, Clerk and billing stand-ins (stubs/Welsabex.Stubs.Api) once for the tests that use it,
/// and trusts exactly the certificate it made, pinned by the hash read from the file it wrote.
/// </summary>
public sealed class StandIns : IAsyncLifetime
{
    private readonly Process _process = new()
    {
        StartInfo = new(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardOutput = true, UseShellExecute = false },
    };
    private readonly List<string> _lines = [];
    private string _certificateHash = "";

    public Uri Api { get; private set; } = null!;

    public ClerkInstance Clerk { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var certificate = Path.Combine(Path.GetTempPath(), $"welsabex-stubs-{Guid.NewGuid():N}.pem");
        var dll = typeof(StandIns).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(meta => meta.Key == "StubsApi").Value!;
        foreach (var argument in new[] { dll, "--port", "0", "--clerk-port", "0", "--cert", certificate, "--test-agents" })
            _process.StartInfo.ArgumentList.Add(argument);
        _process.OutputDataReceived += (_, line) => { lock (_lines) if (line.Data is not null) _lines.Add(line.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        var ready = await LineAsync("^ready api=(\\S+) clerk=(\\S+)");
        Api = new Uri(ready.Groups[1].Value);
        // The code's own rule: an https Frontend API; the key names localhost as the stand-in does.
        Clerk = new ClerkInstance { FrontendApiBaseUrl = new Uri(ready.Groups[2].Value), PublishableKey = "pk_test_bG9jYWxob3N0JA" };
        _certificateHash = X509Certificate2.CreateFromPem(await File.ReadAllTextAsync(certificate)).GetCertHashString(HashAlgorithmName.SHA256);
        File.Delete(certificate);
    }

    public Task DisposeAsync()
    {
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
        return Task.CompletedTask;
    }

    public ClerkRestClient NewClerk() => new(Clerk, new HttpClient(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.GetCertHashString(HashAlgorithmName.SHA256) == _certificateHash,
    }));

    /// <summary>The last email code the Clerk stand-in printed for <paramref name="email"/>.</summary>
    public async Task<string> CodeAsync(string email) => (await LineAsync($"email code for {Regex.Escape(email)}: (\\d+)$")).Groups[1].Value;

    /// <summary>Signs a new account in by email code and answers its access token.</summary>
    public async Task<string> TokenAsync(string email)
    {
        using var clerk = NewClerk();
        using var api = new AuthApiClient(Api);
        await clerk.StartEmailCodeSignInAsync(email);
        return (await api.ExchangeAsync(await clerk.VerifyEmailCodeAsync(await CodeAsync(email)))).Tokens.AccessToken;
    }

    /// <summary>Makes what an agent makes, through the test-only route <c>/test/agents/&lt;what&gt;</c> with <paramref name="token"/>; answers its reply.</summary>
    public async Task<JsonObject> AgentAsync(string token, string what, JsonObject body)
    {
        using HttpClient http = new();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        var reply = (await http.PostAsJsonAsync(new Uri(Api, "/test/agents/" + what), body)).EnsureSuccessStatusCode();
        return reply.StatusCode == HttpStatusCode.NoContent ? [] : (await reply.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    private async Task<Match> LineAsync(string pattern)
    {
        for (var wait = 0; wait < 600; wait++)
        {
            lock (_lines)
                if (_lines.Select(line => Regex.Match(line, pattern)).LastOrDefault(match => match.Success) is { } found)
                    return found;
            if (_process.HasExited) break;
            await Task.Delay(50);
        }
        lock (_lines) throw new TimeoutException($"The stand-ins printed no line like '{pattern}':\n" + string.Join('\n', _lines));
    }
}
