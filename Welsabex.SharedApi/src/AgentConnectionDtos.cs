namespace Welsabex.SharedApi;

/// <summary>Admission class of an agent connection.</summary>
public enum AgentConnectionClientKind
{
    /// <summary>
    /// Other is the zero value, so a default-initialised kind reads as Other.
    /// </summary>
    Other,
    Claude,
    ChatGpt,
    Codex
}

/// <summary>Connection lifecycle status.</summary>
public enum AgentConnectionStatus
{
    Unknown,
    Connected,
    AwaitingVerification,
    ReconnectRequired,
    ProjectAccessRemoved,
    Disconnected,

    // The shell's own names for the statuses above.
    Active = Connected,
    Expired = ReconnectRequired,
    SignedOut = ReconnectRequired,
    NoAccess = ProjectAccessRemoved,
    Revoked = Disconnected
}

public enum AgentConsentStatus
{
    Unknown,
    Pending,
    Approved,
    Denied,

    /// <summary>The shell's name for a request still waiting for its answer.</summary>
    Active = Pending
}

/// <summary>One agent connection as the agent-connections list describes it.</summary>
public sealed record AgentConnection
{
    public required Guid Id { get; init; }
    public AgentConnectionClientKind ClientKind { get; init; }
    public required string Label { get; init; }
    public AgentConnectionAgent? Agent { get; init; }
    public required Guid WorkspaceId { get; init; }
    public required Guid ProjectId { get; init; }
    public string? ProjectName { get; init; }
    public IReadOnlyList<string> Scopes { get; init; } = [];
    public AgentConnectionStatus Status { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? VerifiedAt { get; init; }
    public DateTimeOffset? LastUsedAt { get; init; }
    public DateTimeOffset? RefreshExpiresAt { get; init; }
    public DateTimeOffset? RevokedAt { get; init; }
    public string? RevokedReason { get; init; }
    public string McpUrl { get; init; } = string.Empty;
}

/// <summary>The agent a connection reports as.</summary>
public sealed record AgentConnectionAgent(Guid AgentId, string Label, string? Provider);
