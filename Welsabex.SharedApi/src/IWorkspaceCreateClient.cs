/*
 * Creates a workspace from a WorkspaceCreateRequest and returns it together with its projects.
 */
namespace Welsabex.SharedApi;

public interface IWorkspaceCreateClient
{
    Task<SharedWorkspaceWithProjects> CreateAsync(
        Uri baseUrl, string accessToken, WorkspaceCreateRequest request,
        CancellationToken cancellationToken = default);
}
