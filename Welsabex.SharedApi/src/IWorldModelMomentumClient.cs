namespace Welsabex.SharedApi;

/// <summary>
/// Reads the newest momentum report for a shared project.
/// </summary>
public interface IWorldModelMomentumClient
{
    /// <summary>
    /// Fetches the newest momentum report for one server project in one
    /// workspace.
    /// </summary>
    Task<string?> FetchMomentumAsync(Uri baseUrl, string workspaceId,
        string serverProjectId, DateTimeOffset asOf, string accessToken,
        CancellationToken cancellationToken = default);
}
