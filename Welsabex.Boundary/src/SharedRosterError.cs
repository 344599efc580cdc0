using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// Members defaults to empty rather than null, so a roster without the key reads as having nobody.
/// </summary>
public sealed record SharedRoster
{
    /// <summary>
    /// This is not an identifier – it is a string that looks like one.
    /// </summary>
    [JsonPropertyName("projectID")] public string ProjectId { get; init; } = string.Empty;
    /// <summary>
    /// This is not an identifier – it is a string that looks like one.
    /// </summary>
    [JsonPropertyName("workspaceID")] public string WorkspaceId { get; init; } = string.Empty;
    [JsonPropertyName("members")] public IReadOnlyList<SharedRosterMember> Members { get; init; } = [];
}

public sealed record SharedRosterMember
{
    /// <summary>
    /// This is not an identifier – it is a string that looks like one.
    /// </summary>
    [JsonPropertyName("userID")] public string UserId { get; init; } = string.Empty;
    [JsonPropertyName("role")] public SharedWorkspaceRole Role { get; init; }
    /// <summary>
    /// Nullable with no default, so a member without a name stays null rather than empty.
    /// </summary>
    [JsonPropertyName("displayName")] public string? DisplayName { get; init; }
}
