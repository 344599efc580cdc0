/*
 * Reads a pending pairing authorization by id and sends the owner's decision on it.
 */
namespace Welsabex.SharedApi;

/// <summary>Companion owner-approval for a pending agent pairing claim.</summary>
public interface IAgentConsentClient
{
    Task<AgentConsent> ReadConsentAsync(Uri baseUrl, string accessToken, Guid authorizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same authorizationId that ReadConsentAsync reads and returns an
    /// AgentConsentCallback.
    /// </summary>
    Task<AgentConsentCallback> DecideConsentAsync(Uri baseUrl, string accessToken, Guid authorizationId, AgentConsentDecision decision, CancellationToken cancellationToken = default);
}
