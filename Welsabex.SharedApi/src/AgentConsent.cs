/*
 * Immutable record of one authorization consent: its status and expiry, the requesting client, the
 * target workspace and project, the requested scopes, an inactivity period in days, and reconnect
 * entries per client kind. Equality is overridden so the scope and reconnect lists compare by
 * content in order, scopes ordinally.
 */
namespace Welsabex.SharedApi;

public sealed record AgentConsent
{
    /// <summary>
    /// Starts Reconnects as an empty list so an object initializer may omit it; a supplied value
    /// replaces it.
    /// </summary>
    public AgentConsent()
    {
        Reconnects = [];
    }

    public required Guid AuthorizationId { get; init; }
    public required AgentConsentStatus Status { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }

    public required string ClientName { get; init; }
    public required AgentConnectionClientKind ClientKindHint { get; init; }
    public required string RedirectHost { get; init; }

    public required Guid WorkspaceId { get; init; }
    public required Guid ProjectId { get; init; }
    public required string ProjectName { get; init; }

    public required IReadOnlyList<string> RequestedScopes { get; init; }

    public required int InactivityDays { get; init; }

    /// <summary>
    /// Returns the first entry whose ClientKind matches; when none matches, FirstOrDefault yields
    /// null even though the declared return type is non-nullable.
    /// </summary>
    public AgentConsentReconnect Reconnect(AgentConnectionClientKind kind) =>
        Reconnects.FirstOrDefault(reconnect => reconnect.ClientKind == kind)!;

    public IReadOnlyList<AgentConsentReconnect> Reconnects { get; init; }

    public bool Equals(AgentConsent? other) =>
        other is not null
        && AuthorizationId == other.AuthorizationId
        && Status == other.Status
        && ExpiresAt == other.ExpiresAt
        && ClientName == other.ClientName
        && ClientKindHint == other.ClientKindHint
        && RedirectHost == other.RedirectHost
        && WorkspaceId == other.WorkspaceId
        && ProjectId == other.ProjectId
        && ProjectName == other.ProjectName
        && RequestedScopes.SequenceEqual(other.RequestedScopes, StringComparer.Ordinal)
        && InactivityDays == other.InactivityDays
        && Reconnects.SequenceEqual(other.Reconnects);

    /// <summary>
    /// Hashes only a subset of the compared fields plus the scope count, so equal instances still
    /// produce equal hashes.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(AuthorizationId, Status, ExpiresAt, RequestedScopes.Count);
}

/// <summary>
/// Uses default record value equality, which the SequenceEqual over Reconnects in
/// AgentConsent.Equals relies on.
/// </summary>
public sealed record AgentConsentReconnect(
    AgentConnectionClientKind ClientKind,
    Guid ConnectionId,
    Guid AgentId,
    string AgentLabel,
    bool SignsOut);
