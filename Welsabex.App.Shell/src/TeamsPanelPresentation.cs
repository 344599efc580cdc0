/*
 * Builds the Teams settings panel's view model from the shell state. The panel's For reads the
 * sign-in, the plan's teams and the teams pane, chooses the body line, and has the card's For
 * build one card per team with member rows, role controls and invite and leave permissions. While
 * the pane is working, submitting, inviting, leaving and changing roles are all turned off. Both
 * records compare their lists item by item, so two models built from the same state are equal even
 * though each build makes new lists.
 */
using Welsabex.Auth;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// The Teams settings panel: one card per team the viewer belongs to, and the create form when it
/// is open. Cards and Create are settable so a view can flatten typed text out of a copy.
/// </summary>
public sealed record TeamsPanelPresentation
{
    public IReadOnlyList<TeamCardPresentation> Cards { get; set; } = [];

    public TeamCreatePresentation? Create { get; set; }

    /// <summary>The line shown when there are no cards (loading, signed out, or none yet), else null.</summary>
    public string? BodyLine { get; init; }

    public bool ShowsNewTeam { get; init; }

    public bool CanStartCreate { get; init; }

    /// <summary>
    /// Lists are compared with SequenceEqual, because record equality would compare the list
    /// objects themselves and treat every rebuilt panel as changed.
    /// </summary>
    public bool Equals(TeamsPanelPresentation? other) =>
        other is not null && Cards.SequenceEqual(other.Cards) && Create == other.Create
        && BodyLine == other.BodyLine && ShowsNewTeam == other.ShowsNewTeam && CanStartCreate == other.CanStartCreate;

    /// <summary>
    /// Hashes the card count rather than the cards; equal panels have equal counts, so this agrees
    /// with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Cards.Count, Create, BodyLine, ShowsNewTeam, CanStartCreate);

    public static TeamsPanelPresentation For(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var pane = state.TeamsPane;
        // The signed-in user's id, or null when signed out.
        var viewer = (state.Auth as AuthSessionState.SignedIn)?.Session.User.Id;
        var signedIn = viewer is not null;
        // A signed-out viewer gets no cards even if the plan still holds teams.
        var teams = signedIn ? state.Plan.Teams : [];
        // Checked in order: signed out, then any team (no body line), then loading only before the
        // first load finishes, then the plan's error or the empty text. A refresh after a load
        // that found zero teams shows the error or "not on a team yet", not "Loading teams…".
        string? body = !signedIn ? "Sign in to see your teams."
            : teams.Count > 0 ? null
            : state.Plan.IsRefreshing && !state.Plan.HasLoaded ? "Loading teams…"
            : state.Plan.Error ?? "You are not on a team yet.";
        // viewer!.Value is only reached for a team, and teams is empty unless signed in. A name of
        // only spaces trims to length 0, so the form cannot be submitted.
        return new TeamsPanelPresentation
        {
            Cards = [.. teams.Select(team => TeamCardPresentation.For(team, viewer!.Value, pane))],
            Create = pane.Create is { } create
                ? new TeamCreatePresentation(create.Name, create.Name.Trim().Length > 0 && !pane.IsWorking, create.Error)
                : null,
            BodyLine = body,
            ShowsNewTeam = signedIn && pane.Create is null,
            CanStartCreate = signedIn && !pane.IsWorking,
        };
    }
}

/// <summary>The open create-a-team form.</summary>
public sealed record TeamCreatePresentation(string Name, bool CanSubmit, string? Error);

/// <summary>One team's card.</summary>
public sealed record TeamCardPresentation
{
    public required Guid TeamId { get; init; }

    public required string Name { get; init; }

    public required string SummaryLine { get; init; }

    public required string PlanChip { get; init; }

    public required bool IsPaid { get; init; }

    public required IReadOnlyList<TeamMemberRowPresentation> Members { get; init; }

    public required IReadOnlyList<string> PendingInvites { get; init; }

    public required bool ShowsOwnerControls { get; init; }

    public required string? NonOwnerNotice { get; init; }

    public required TeamCreationPolicy Policy { get; init; }

    public required TeamCompanyLinkPresentation CompanyLink { get; init; }

    public required string InviteDraft { get; init; }

    public required bool CanInvite { get; init; }

    public required bool ControlsEnabled { get; init; }

    public required bool CanLeave { get; init; }

    public required string? LeaveHelp { get; init; }

    public required TeamLeaveConfirmation? LeaveConfirmation { get; init; }

    public required TeamCardMessage? Message { get; init; }

    public bool Equals(TeamCardPresentation? other) =>
        other is not null && TeamId == other.TeamId && Name == other.Name && SummaryLine == other.SummaryLine
        && PlanChip == other.PlanChip && IsPaid == other.IsPaid && Members.SequenceEqual(other.Members)
        && PendingInvites.SequenceEqual(other.PendingInvites) && ShowsOwnerControls == other.ShowsOwnerControls
        && NonOwnerNotice == other.NonOwnerNotice && Policy == other.Policy && CompanyLink == other.CompanyLink
        && InviteDraft == other.InviteDraft && CanInvite == other.CanInvite && ControlsEnabled == other.ControlsEnabled
        && CanLeave == other.CanLeave && LeaveHelp == other.LeaveHelp && LeaveConfirmation == other.LeaveConfirmation
        && Message == other.Message;

    /// <summary>
    /// Hashes only a subset of the fields; equal cards share them, so this agrees with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(TeamId, Name, Members.Count, InviteDraft, Message);

    internal static TeamCardPresentation For(BillingTeam team, Guid viewer, TeamsPaneState pane)
    {
        // The owner count decides whether an owner is the last one and keeps the OnlyOwner
        // control.
        var owners = team.Members.Count(member => member.Role == TeamRole.Owner);
        var mayLeave = team.ViewerMayLeave(viewer);
        var draft = pane.InviteDraft(team.Id);
        // An owner viewer gets a Change control on each member row except the sole owner's. An
        // owner is offered Member and everyone else Admin. A draft without '@' cannot be invited.
        // The count reads "1 member" or, for 3, "3 members". Only the team whose id matches the
        // pane's ConfirmingLeave shows the leave prompt.
        return new TeamCardPresentation
        {
            TeamId = team.Id,
            Name = team.Name,
            SummaryLine = team.Members.Count == 1 ? "1 member" : $"{team.Members.Count} members",
            PlanChip = team.IsPaid ? "Team" : "Free",
            IsPaid = team.IsPaid,
            Members = [.. team.Members.Select(member => new TeamMemberRowPresentation(
                member.UserId,
                WorkspaceRoster.DisplayName(member.DisplayName, member.Email),
                member.Role == TeamRole.Owner,
                !team.ViewerIsOwner ? TeamRoleControl.None.Instance
                    : member.Role == TeamRole.Owner && owners <= 1 ? TeamRoleControl.OnlyOwner.Instance
                    : new TeamRoleControl.Change(member.Role == TeamRole.Owner ? TeamRole.Member : TeamRole.Admin, !pane.IsWorking)))],
            PendingInvites = [.. team.PendingInviteEmails.Select(email => $"{email} (invited)")],
            ShowsOwnerControls = team.ViewerIsOwner,
            NonOwnerNotice = team.ViewerIsOwner ? null : "Only a team owner can invite people or change roles.",
            Policy = team.CreationPolicy,
            CompanyLink = TeamCompanyLinkPresentation.For(team),
            InviteDraft = draft,
            CanInvite = team.ViewerIsOwner && !pane.IsWorking && draft.Contains('@', StringComparison.Ordinal),
            ControlsEnabled = !pane.IsWorking,
            CanLeave = mayLeave && !pane.IsWorking,
            LeaveHelp = mayLeave ? null : TeamRoleControl.OnlyOwner.Help,
            LeaveConfirmation = pane.ConfirmingLeave == team.Id
                ? new TeamLeaveConfirmation($"Leave {team.Name}?", "You lose access to the team's projects until someone invites you again.")
                : null,
            Message = pane.Messages.GetValueOrDefault(team.Id),
        };
    }
}
