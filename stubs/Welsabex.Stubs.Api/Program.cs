// Stands in for the product's API service (http://127.0.0.1:<port>), Clerk's Frontend API for
// email-code sign-in (https://localhost:<clerk-port>, a self-signed certificate made at start) and
// billing, in one process with its state in memory.
// Arguments: --port <n> (0 picks one), --clerk-port <n> (0 picks one), --cert <file> (where the
// certificate's public part is written as PEM), --test-billing (lets a test's own call set a paid plan),
// --test-agents (lets a test's own calls make what agents make: a connection, an access request, a brief
// proposal, a sprint's coordinator, a report on a task).
// Prints "ready api=<url> clerk=<url> cert=<file>" once both listen; each email code is printed too.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Welsabex.Stubs.Api;

var port = int.Parse(Option("--port") ?? "5080");
var clerkPort = int.Parse(Option("--clerk-port") ?? "0");
var clerkPortPicked = clerkPort == 0;
var certPath = Path.GetFullPath(Option("--cert") ?? Path.Combine(Path.GetTempPath(), $"welsabex-stubs-{Environment.ProcessId}.pem"));

var state = new State();
var certificate = LocalhostCertificate();
File.WriteAllText(certPath, certificate.ExportCertificatePem());

var api = Build(kestrel => kestrel.Listen(IPAddress.Loopback, port));
ApiRoutes.Map(api, state, args.Contains("--test-billing"));
if (args.Contains("--test-agents")) AgentRoutes.MapTest(api, state);

await api.StartAsync();
WebApplication clerk;
while (true)
{
    if (clerkPortPicked) clerkPort = FreePort();
    clerk = Build(kestrel => kestrel.ListenLocalhost(clerkPort, listen => listen.UseHttps(certificate)));
    ClerkRoutes.Map(clerk, state);
    try
    {
        await clerk.StartAsync();
        break;
    }
    catch (IOException) when (clerkPortPicked)
    {
        // Another process took the picked port between the probe and this bind: pick again.
        await clerk.DisposeAsync();
    }
}
Console.WriteLine($"ready api={api.Urls.First()} clerk=https://localhost:{clerkPort} cert={certPath}");
await Task.WhenAll(api.WaitForShutdownAsync(), clerk.WaitForShutdownAsync());

string? Option(string name) => Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;

// Kestrel binds both loopbacks for "localhost" and so takes no port 0: one free port is picked here,
// again when another process binds it first.
static int FreePort()
{
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    var free = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
    return free;
}

static WebApplication Build(Action<KestrelServerOptions> listen)
{
    var builder = WebApplication.CreateSlimBuilder();
    builder.Logging.SetMinimumLevel(LogLevel.Warning);
    builder.WebHost.ConfigureKestrel(listen);
    builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
    var app = builder.Build();
    app.Use(async (context, next) =>
    {
        try
        {
            await next(context);
        }
        catch (Refused refusal)
        {
            await refusal.Result.ExecuteAsync(context);
        }
    });
    return app;
}

// A certificate for the DNS name localhost, made anew at each start; reloaded from PKCS#12 so that
// its key is one the TLS stack of every platform takes.
static X509Certificate2 LocalhostCertificate()
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
}
