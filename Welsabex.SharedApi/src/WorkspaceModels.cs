namespace Welsabex.SharedApi;

/// <summary>One shared workspace as the workspaces routes describe it.</summary>
public sealed record SharedWorkspaceSummary
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public bool ViewerIsOwner { get; init; }

    /// <summary>The server's plan word, as sent.</summary>
    public string? RawPlan { get; init; }

    /// <summary>The plan <see cref="RawPlan"/> names: <c>free</c> or <c>team</c>; null for none or another word.</summary>
    public WelsabexPlan? Plan => RawPlan?.Trim().ToLowerInvariant() switch
    {
        "free" => WelsabexPlan.Free,
        "team" => WelsabexPlan.Team,
        _ => null,
    };

    public WorkspaceOwnerTeam? OwnerTeam { get; init; }
    public Guid? OwnerTeamId { get; init; }
    public IReadOnlyList<SharedWorkspaceMemberSummary> Members { get; init; } = [];
    public IReadOnlyList<string> PendingInviteEmails { get; init; } = [];
    public DateTimeOffset? DeletedAt { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>Every invite the workspace lists, whatever its status.</summary>
    public int InviteCount { get; init; }

    public IReadOnlyList<SharedWorkspaceProjectSummary> Projects { get; init; } = [];
}

public sealed record SharedWorkspaceMemberSummary(Guid UserId, string Email, string? DisplayName, bool IsOwner);

/// <summary>A workspace's project: its server id and the local project it binds to.</summary>
public sealed record SharedWorkspaceProjectSummary(Guid Id, string ClientProjectId, SharedBoardMode? BoardMode, int? EventContractVersion);

/// <summary>A create or accept reply: the workspace and its projects as one unit.</summary>
public sealed record SharedWorkspaceWithProjects(SharedWorkspaceSummary Workspace, IReadOnlyList<SharedWorkspaceProjectSummary> Projects);

/// <summary>The team that owns a workspace, and whether the viewer owns that team.</summary>
public sealed record WorkspaceOwnerTeam(Guid Id, string Name, bool ViewerIsOwner);

/// <summary>A shared project to create, stamped with the caller's creation id.</summary>
public sealed record WorkspaceCreateRequest(Guid ClientCreationId, string Name, SharedBoardMode BoardMode, Guid? OwnerTeamId);

public sealed record PendingProjectInvite(Guid Id, Guid WorkspaceId, string InvitedEmail, DateTimeOffset ExpiresAt);

public sealed record PendingCompanyInvitation(Guid Id, Guid CompanyId, string CompanyName, string InvitedEmail, DateTimeOffset ExpiresAt);
