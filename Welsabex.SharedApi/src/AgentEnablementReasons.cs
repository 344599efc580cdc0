namespace Welsabex.SharedApi;

/// <summary>Reasons a project is not (or would not be) agent-enabled.</summary>
public static class AgentEnablementReasons
{
    /// <summary>
    /// These are plain strings, not an enum, so callers compare the values exactly.
    /// </summary>
    public const string HasHistory = "has_history";
    public const string CollieBound = "collie_bound";
    public const string NotOwner = "not_owner";
}
