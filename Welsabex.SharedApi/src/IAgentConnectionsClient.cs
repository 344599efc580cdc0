namespace Welsabex.SharedApi;

/// <summary>Companion-private agent-connection management.</summary>
public interface IAgentConnectionsClient
{
    /// <summary>
    /// Fresh per-project read; <c>projectId == null</c> (query param omitted)
    /// reads every reachable project.
    /// </summary>
    Task<IReadOnlyList<AgentConnection>> ListConnectionsAsync(Uri baseUrl, string accessToken, Guid? projectId, CancellationToken cancellationToken = default);

    Task<AgentConnectionSetup> GetSetupAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Addressed by connection id alone. An unknown id and another person's connection both fail
    /// with CONNECTION_NOT_FOUND.
    /// </summary>
    Task DisconnectAsync(Uri baseUrl, string accessToken, Guid connectionId, CancellationToken cancellationToken = default);
}
