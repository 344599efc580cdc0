/*
 * Holds the string values sent in the code field of errors from the agent-management endpoints,
 * grouped by the endpoint family each section heading names. Callers compare a response's code
 * against these constants, so each value must stay spelled exactly as the server sends it. Because
 * they are const, each value is copied into every assembly that reads it when that assembly is
 * built, so changing one also means rebuilding those assemblies.
 */
namespace Welsabex.SharedApi;

/// <summary>Stable <c>code</c> identifiers on the Companion-private agent-management surface.</summary>
public static class AgentApiCodes
{
    // ---------------- connection management (GET/DELETE …/agent-connections[/{id}]) ----------------
    public const string AgentConnectionsUnavailable = "AGENT_CONNECTIONS_UNAVAILABLE";
    public const string AgentTasksUnavailable = "AGENT_TASKS_UNAVAILABLE";

    // ---------------- overview auth/access ----------------
    public const string AuthRequired = "AUTH_REQUIRED";
    /// <summary>
    /// Expired and invalid tokens get codes of their own, so a caller can tell them apart from the
    /// missing-token case under AuthRequired and from a suspended account.
    /// </summary>
    public const string AuthExpired = "AUTH_EXPIRED";
    public const string AuthInvalid = "AUTH_INVALID";
    public const string AuthAccountSuspended = "AUTH_ACCOUNT_SUSPENDED";
    public const string ProjectAccessRequired = "PROJECT_ACCESS_REQUIRED";
    public const string Forbidden = "FORBIDDEN";
    public const string OwnerRequired = "OWNER_REQUIRED";
    public const string ProjectNotFound = "PROJECT_NOT_FOUND";
    /// <summary>
    /// A deleted workspace has its own code, separate from the project codes above, so a caller can
    /// handle it on its own.
    /// </summary>
    public const string WorkspaceDeleted = "WORKSPACE_DELETED";
    /// <summary>404 on Disconnect: unknown connection_id, or not yours to disconnect.</summary>
    public const string ConnectionNotFound = "CONNECTION_NOT_FOUND";

    // ---------------- agent enablement (GET/POST …/agent-enablement) ----------------
    public const string EmptyPilotProjectRequired = "EMPTY_PILOT_PROJECT_REQUIRED";
    public const string UnboundPilotProjectRequired = "UNBOUND_PILOT_PROJECT_REQUIRED";

    // ---------------- pairing-consent (GET/POST …/agent-authorizations) ----------------
    public const string AuthorizationNotFound = "AUTHORIZATION_NOT_FOUND";
    public const string AuthorizationExpired = "AUTHORIZATION_EXPIRED";
    /// <summary>
    /// The three AUTHORIZATION_ codes are separate values, so a consent screen can react to each
    /// one differently instead of treating every failure alike.
    /// </summary>
    public const string AuthorizationDecided = "AUTHORIZATION_DECIDED";
    public const string ScopesNotRequested = "SCOPES_NOT_REQUESTED";
    public const string ReadScopeRequired = "READ_SCOPE_REQUIRED";

    // ---------------- idempotent re-authorisation ----------------
    public const string AgentRequired = "AGENT_REQUIRED";
    public const string AgentNotFound = "AGENT_NOT_FOUND";
    public const string AgentProviderConflict = "AGENT_PROVIDER_CONFLICT";
    public const string AgentHasLocalCredential = "AGENT_HAS_LOCAL_CREDENTIAL";
    public const string ReplacementMismatch = "REPLACEMENT_MISMATCH";
    public const string ReplacesLiveConnection = "REPLACES_LIVE_CONNECTION";
}
