/*
 * Settles one Brief proposal by id in one of three ways: accept it as proposed, accept it with the
 * owner's edited sections, or reject it. Each call carries a commandId.
 */
namespace Welsabex.SharedApi;

public interface IBriefProposalsClient
{
    /// <summary>
    /// Unlike AcceptEditedAsync, this takes no baseRevision or sections.
    /// </summary>
    Task AcceptAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, Guid proposalId, Guid commandId, string? reason = null, CancellationToken cancellationToken = default);

    /// <param name="sections">The owner's chosen text.</param>
    Task AcceptEditedAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, Guid proposalId, Guid commandId, long baseRevision, IReadOnlyList<BriefSection> sections, string? reason = null, CancellationToken cancellationToken = default);

    Task RejectAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, Guid proposalId, Guid commandId, CancellationToken cancellationToken = default);
}
