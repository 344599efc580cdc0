namespace Welsabex.SharedApi;

/// <summary>
/// The team-ownership writes. Never on <see cref="IWorkspacesClient"/>.
/// </summary>
public interface ITeamWritesClient
{
    /// <summary>
    /// Mint a new account-level Team owned by the signed-in person, with a
    /// client-minted creation id.
    /// </summary>
    Task CreateTeamAsync(Uri baseUrl, string accessToken, string name, Guid clientCreationId, CancellationToken cancellationToken = default);

    /// <summary>Invite a person to a Team by email.</summary>
    Task InviteAsync(Uri baseUrl, string accessToken, Guid teamId, string email, CancellationToken cancellationToken = default);

    /// <summary>Change a member's role.</summary>
    Task SetMemberRoleAsync(Uri baseUrl, string accessToken, Guid teamId, Guid memberUserId, TeamRole role, CancellationToken cancellationToken = default);

    /// <summary>Set who may create Build Teams.</summary>
    Task SetCreationPolicyAsync(Uri baseUrl, string accessToken, Guid teamId, TeamCreationPolicy policy, CancellationToken cancellationToken = default);

    /// <summary>Leave a Team by its id.</summary>
    Task LeaveAsync(Uri baseUrl, string accessToken, Guid teamId, CancellationToken cancellationToken = default);

    /// <summary>Link a Team to the person's company.</summary>
    Task LinkCompanyAsync(Uri baseUrl, string accessToken, Guid teamId, CancellationToken cancellationToken = default);

    /// <summary>Unlink a Team from the person's company. The peer to <see cref="LinkCompanyAsync"/>.</summary>
    Task UnlinkCompanyAsync(Uri baseUrl, string accessToken, Guid teamId, CancellationToken cancellationToken = default);
}
