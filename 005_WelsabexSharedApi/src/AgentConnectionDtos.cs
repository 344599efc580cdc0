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
    Disconnected
}

public enum AgentConsentStatus
{
    Unknown,
    Pending,
    Approved,
    Denied
}
