namespace Welsabex.SharedApi;

/// <summary>
/// Account-level Team reads. The Companion's own access token is the only
/// authority; this client never names an account.
/// </summary>
public interface ITeamsClient
{
    /// <summary>
    /// Lists the Teams the signed-in person belongs to, in the server's order.
    /// </summary>
    Task<IReadOnlyList<BillingTeam>> ListTeamsAsync(Uri baseUrl, string accessToken, CancellationToken cancellationToken = default);
}
