using System.Text.Json;
using System.Text.Json.Serialization;
using Welsabex.Auth;

namespace Welsabex.SharedApi;

public sealed partial class WorkspacesClient
{
/// <summary>
/// One shared workspace, as named by the workspaces response.
/// </summary>
internal sealed record WorkspaceDto
{
    [JsonPropertyName("id")] public Guid Id { get; init; }
    [JsonPropertyName("name")] public string? Name { get; init; }
    [JsonPropertyName("role")] public string? Role { get; init; }
    [JsonPropertyName("plan")] public string? Plan { get; init; }
    [JsonPropertyName("owner_team_id")] public string? OwnerTeamId { get; init; }
    /// <summary>
    /// Kept as a raw element because ReadOwnerTeam reads it by hand.
    /// </summary>
    [JsonPropertyName("team")] public JsonElement? Team { get; init; }
    [JsonPropertyName("members")] public List<MemberDto>? Members { get; init; }
    [JsonPropertyName("invites")] public List<InviteDto>? Invites { get; init; }
    [JsonPropertyName("deleted_at"), JsonConverter(typeof(FlexibleInstantConverter))] public DateTimeOffset? DeletedAt { get; init; }
    [JsonPropertyName("created_at"), JsonConverter(typeof(FlexibleInstantConverter))] public DateTimeOffset? CreatedAt { get; init; }
    [JsonPropertyName("updated_at"), JsonConverter(typeof(FlexibleInstantConverter))] public DateTimeOffset? UpdatedAt { get; init; }
    [JsonPropertyName("projects")] public JsonElement? Projects { get; init; }

    /// <summary>
    /// Returns null when the row has no usable id; missing JSON "id" leaves Id as Guid.Empty and
    /// lands here too.
    /// </summary>
    internal SharedWorkspaceSummary? ToDomain()
    {
        if (Id == Guid.Empty)
        {
            return null;
        }

        // OwnerTeamId prefers the team object's id and falls back to parsing owner_team_id, e.g.
        // no team and "abc" gives null. InviteCount counts every invite, pending or not, while
        // PendingInviteEmails keeps only pending ones with an email. Projects stop at the first
        // unreadable entry, so [good, bad, good] yields one project.
        return new SharedWorkspaceSummary
        {
            Id = Id,
            Name = Name ?? string.Empty,
            ViewerIsOwner = IsOwnerWord(Role),
            RawPlan = Plan,
            OwnerTeam = ReadOwnerTeam(Team),
            OwnerTeamId = ReadOwnerTeam(Team)?.Id
                ?? (Guid.TryParse(OwnerTeamId, out var parsedOwnerTeamId) && parsedOwnerTeamId != Guid.Empty
                    ? parsedOwnerTeamId
                    : null),
            Members = Members?.OfType<MemberDto>()
                .Where(member => member.ParsedUserId is not null && !string.IsNullOrWhiteSpace(member.Email))
                .Select(member => new SharedWorkspaceMemberSummary(
                    member.ParsedUserId!.Value,
                    member.Email!,
                    member.DisplayName,
                    IsOwnerWord(member.Role)))
                .ToList()
                ?? [],
            PendingInviteEmails = Invites?.OfType<InviteDto>()
                .Where(invite => string.Equals(invite.Status, PendingStatus, StringComparison.Ordinal)
                    && !string.IsNullOrWhiteSpace(invite.InvitedEmail))
                .Select(invite => invite.InvitedEmail!)
                .ToList()
                ?? [],
            DeletedAt = DeletedAt,
            CreatedAt = CreatedAt,
            UpdatedAt = UpdatedAt,
            InviteCount = Invites?.OfType<InviteDto>().Count() ?? 0,
            Projects = Projects is { ValueKind: JsonValueKind.Array } projects
                ? projects.EnumerateArray()
                    .Select(ReadProject)
                    .TakeWhile(project => project is not null)
                    .OfType<SharedWorkspaceProjectSummary>()
                    .ToList()
                : [],
        };
    }
}

/// <summary>
/// One member of a shared workspace.
/// </summary>
internal sealed record MemberDto
{
    [JsonPropertyName("user_id")] public string? UserId { get; init; }
    internal Guid? ParsedUserId => Guid.TryParse(UserId, out var id) && id != Guid.Empty ? id : null;

    [JsonPropertyName("email")] public string? Email { get; init; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; init; }
    [JsonPropertyName("role")] public string? Role { get; init; }
}

// `status` is what lets a caller tell a still-pending invite apart from any
// other.
/// <summary>
/// One invitation for a shared workspace.
/// </summary>
internal sealed record InviteDto
{
    [JsonPropertyName("invited_email")] public string? InvitedEmail { get; init; }
    /// <summary>
    /// Matched against PendingStatus with an ordinal, case-sensitive compare, so "PENDING" does not
    /// count as pending.
    /// </summary>
    [JsonPropertyName("status")] public string? Status { get; init; }
}
}
