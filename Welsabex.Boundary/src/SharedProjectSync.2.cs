using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// Boundary DTO for the shared-project session. The caller is bound by its
/// PAT; nothing here names an identity the caller did not prove.
/// </summary>
public sealed record SharedProjectSync
{
    /// <summary>True when the project is a shared one — the blank <c>id</c>
    /// must not be read as a shared session when this is false.</summary>
    [JsonPropertyName("isSwitchable")] public bool? IsSwitchable { get; init; }
    /// <summary>
    /// Empty string is the default when the server omits the field, so a blank id cannot by itself
    /// tell a shared session from a local one; check IsSwitchable.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("workspaceID")] public string WorkspaceId { get; init; } = "";
    [JsonPropertyName("serverProjectID")] public string ServerProjectId { get; init; } = "";
    [JsonPropertyName("workspaceName")] public string WorkspaceName { get; init; } = "";
    [JsonPropertyName("projectName")] public string ProjectName { get; init; } = "";
    /// <summary>
    /// Drives RequiresClaimToMove; only the Collective mode demands a claim before a move.
    /// </summary>
    [JsonPropertyName("boardMode")] public ProjectBoardMode BoardMode { get; init; }
    /// <summary>
    /// Drives MayReleaseAnothersTask; any role other than Owner is refused.
    /// </summary>
    [JsonPropertyName("role")] public SharedWorkspaceRole Role { get; init; }

    /// <summary>Collective work is claim-gated.</summary>
    [JsonIgnore] public bool RequiresClaimToMove => BoardMode == ProjectBoardMode.Collective;

    /// <summary>Only the owner may release another member's task.</summary>
    [JsonIgnore] public bool MayReleaseAnothersTask => Role == SharedWorkspaceRole.Owner;
}
