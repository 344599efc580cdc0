namespace Welsabex.SharedApi;

/// <summary>An account-level Team the signed-in person belongs to, as the teams list describes it.</summary>
public sealed record BillingTeam
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public bool ViewerIsOwner { get; init; }

    /// <summary>The team carries a paid plan.</summary>
    public bool IsPaid { get; init; }

    public TeamCreationPolicy CreationPolicy { get; init; }

    /// <summary>Null when the team is linked to no company.</summary>
    public TeamCompanyLink? CompanyLink { get; init; }

    public IReadOnlyList<BillingTeamMember> Members { get; init; } = [];
    public IReadOnlyList<string> PendingInviteEmails { get; init; } = [];

    /// <summary>A member may leave unless they are the team's only owner.</summary>
    public bool ViewerMayLeave(Guid viewer) =>
        Members.FirstOrDefault(member => member.UserId == viewer) is { } self
        && (self.Role != TeamRole.Owner || Members.Count(member => member.Role == TeamRole.Owner) > 1);
}

public sealed record BillingTeamMember(Guid UserId, string Email, string? DisplayName, TeamRole Role);

/// <summary>A team's link to a company: linked (its name when the server gave one), or a link that could not be read.</summary>
public abstract record TeamCompanyLink
{
    private TeamCompanyLink() { }

    public sealed record Linked(string? CompanyName) : TeamCompanyLink;

    public sealed record Unreadable : TeamCompanyLink
    {
        public static Unreadable Instance { get; } = new();
    }
}
