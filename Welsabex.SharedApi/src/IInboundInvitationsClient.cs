namespace Welsabex.SharedApi;

/// <summary>
/// The signed-in person's own unanswered invitations — project invites and
/// company invitations.
/// </summary>
public interface IInboundInvitationsClient
{
    /// <summary>
    /// Project invitations addressed to the signed-in person.
    /// </summary>
    Task<IReadOnlyList<PendingProjectInvite>> ListPendingProjectInvitesAsync(Uri baseUrl, string accessToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Accepts a Project invitation and returns the workspace it grants access to.
    /// </summary>
    Task<SharedWorkspaceWithProjects> AcceptProjectInviteAsync(Uri baseUrl, string accessToken, Guid inviteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Company invitations addressed to the signed-in person.
    /// </summary>
    Task<IReadOnlyList<PendingCompanyInvitation>> ListPendingCompanyInvitationsAsync(Uri baseUrl, string accessToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Accepts a company invitation, joining its company.
    /// </summary>
    Task AcceptCompanyInvitationAsync(Uri baseUrl, string accessToken, Guid companyId, Guid invitationId, CancellationToken cancellationToken = default);
}
