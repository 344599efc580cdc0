/*
 * Changes one workspace by id: delete, restore, leave, hand over ownership, move it under a team,
 * or invite someone by email.
 */
namespace Welsabex.SharedApi;

/// <summary>The Workspace writes.</summary>
public interface IWorkspaceWritesClient
{
    Task DeleteAsync(Uri baseUrl, string accessToken, Guid workspaceId, CancellationToken cancellationToken = default);
    Task RestoreAsync(Uri baseUrl, string accessToken, Guid workspaceId, CancellationToken cancellationToken = default);
    Task LeaveAsync(Uri baseUrl, string accessToken, Guid workspaceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The leave flag travels in the same call as the new owner's id.
    /// </summary>
    Task TransferOwnershipAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid newOwnerUserId, bool leave, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a nullable ownerTeamId and an explicit confirmAttachmentDeletion flag, and it is the
    /// only write here that returns a value.
    /// </summary>
    Task<int> MoveOwnerAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid? ownerTeamId, bool confirmAttachmentDeletion, CancellationToken cancellationToken = default);

    /// <summary>Invite a person onto a workspace by email.</summary>
    Task InviteAsync(Uri baseUrl, string accessToken, Guid workspaceId, string email, CancellationToken cancellationToken = default);
}
