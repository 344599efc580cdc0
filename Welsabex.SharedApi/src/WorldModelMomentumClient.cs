using System.Globalization;

namespace Welsabex.SharedApi;

/// <summary>
/// HTTP client for a shared project's momentum report.
/// </summary>
/// <remarks>
/// <c>GET /api/v1/workspaces/{ws}/projects/{p}/world-model/momentum?as_of={instant}</c> answers the newest
/// report as of that instant, handed on as its text; a project with no report yet answers 204 No Content.
/// </remarks>
public sealed class WorldModelMomentumClient : IWorldModelMomentumClient, IDisposable
{
    public const long MaxBodyBytes = 1024 * 1024; // 1 MiB cap.

    private static readonly RequestSentences ReadSentences = new(
        timeout: "Workspace momentum signals timed out. Try again.",
        couldNotFetchPrefix: "Workspace momentum signals could not be fetched: ",
        subject: "momentum report",
        isMutation: false);

    private readonly HttpClient _http;

    public WorldModelMomentumClient() : this(new HttpClient(CappedJsonRequest.CreateNonRedirectingHandler())) { }

    /// <summary>This client takes ownership of <paramref name="http"/>.</summary>
    internal WorldModelMomentumClient(HttpClient http) => _http = http;

    public async Task<string?> FetchMomentumAsync(Uri baseUrl, string workspaceId, string serverProjectId, DateTimeOffset asOf, string accessToken,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(serverProjectId);
        var path = $"/api/v1/workspaces/{Uri.EscapeDataString(workspaceId)}/projects/{Uri.EscapeDataString(serverProjectId)}/world-model/momentum"
            + "?as_of=" + Uri.EscapeDataString(asOf.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        var payload = await CappedJsonRequest.SendAsync(_http, HttpMethod.Get, baseUrl, path, accessToken, null, MaxBodyBytes, ReadSentences, cancellationToken)
            .ConfigureAwait(false);
        return payload.Length == 0 ? null : payload;
    }

    public void Dispose() => _http.Dispose();
}
