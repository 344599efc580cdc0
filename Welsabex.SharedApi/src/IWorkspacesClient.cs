namespace Welsabex.SharedApi;

/// <summary>
/// Reads the workspaces the signed-in person can reach.
/// </summary>
public interface IWorkspacesClient
{
    /// <summary>
    /// Lists the signed-in account's workspaces. The Companion's own access
    /// token is the only authority.
    /// </summary>
    /// <returns>
    /// The account's workspaces, in the server's order.
    /// </returns>
    Task<IReadOnlyList<SharedWorkspaceSummary>> ListWorkspacesAsync(
        Uri baseUrl, string accessToken,
        CancellationToken cancellationToken = default);
}
