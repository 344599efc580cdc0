using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// A shared Bidi project no selectable DuckEnd target is linked to —
/// the row the app fills in by linking a local project to the
/// project's server id, per target.
/// </summary>
public sealed record UnboundSharedProject
{
    /// <summary>
    /// Every string defaults to empty rather than null, so rows are safe to render without null
    /// checks.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("projectName")] public string ProjectName { get; init; } = "";
    /// <summary>
    /// Server id the local project is linked to; empty when the server omits it, so empty must not
    /// be treated as a linkable id.
    /// </summary>
    [JsonPropertyName("serverProjectID")] public string ServerProjectId { get; init; } = "";
    [JsonPropertyName("workspaceID")] public string WorkspaceId { get; init; } = "";
    [JsonPropertyName("workspaceName")] public string WorkspaceName { get; init; } = "";
}
