using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>One per-project slice of <c>sync-status.json</c>.
/// <b>Distinct stable-identity concepts</b>, intentionally never merged: <see cref="Id"/> is the
/// project's own on-disk folder-name key; <see cref="ServerProjectId"/> is its server-side id.</summary>
public sealed record SharedProjectSync
{
    /// <summary>
    /// Nullable, so an absent key stays null and is distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("isSwitchable")] public bool? IsSwitchable { get; init; }
    /// <summary>
    /// Empty-string defaults mean a missing key yields "" rather than null.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("workspaceID")] public string WorkspaceId { get; init; } = "";
    [JsonPropertyName("serverProjectID")] public string ServerProjectId { get; init; } = "";
    [JsonPropertyName("workspaceName")] public string WorkspaceName { get; init; } = "";
    [JsonPropertyName("projectName")] public string ProjectName { get; init; } = "";
    /// <summary>
    /// A missing boardMode or role deserializes as the enum's default value, which then drives the
    /// two computed checks below.
    /// </summary>
    [JsonPropertyName("boardMode")] public ProjectBoardMode BoardMode { get; init; }
    [JsonPropertyName("role")] public SharedWorkspaceRole Role { get; init; }

    /// <summary>Only Collective projects expose a kind of board movement that should report a
    /// "claim first" refusal.</summary>
    [JsonIgnore] public bool RequiresClaimToMove => BoardMode == ProjectBoardMode.Collective;

    /// <summary>
    /// Only Owner passes. Every other role, including a default from a missing key, cannot release
    /// another's task.
    /// </summary>
    [JsonIgnore] public bool MayReleaseAnothersTask => Role == SharedWorkspaceRole.Owner;
}
