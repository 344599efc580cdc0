/*
 * Checks whether a project can be agent-enabled and then enables it, each call scoped to one
 * workspace and project pair.
 */
namespace Welsabex.SharedApi;

/// <summary>Companion agent-enablement preflight read + explicit enable.</summary>
public interface IAgentEnablementClient
{
    Task<AgentEnablement> GetEnablementAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same ids as GetEnablementAsync, so a caller can run the preflight first.
    /// </summary>
    Task<AgentEnablementResult> EnableAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, CancellationToken cancellationToken = default);
}
