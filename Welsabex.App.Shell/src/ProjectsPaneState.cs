using System.Collections.Frozen;
using System.Globalization;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>The project a switch is heading for, named so the switching surface can say it.</summary>
public sealed record ProjectSwitchTarget(string ProjectId, string Name);

/// <summary>One project of this computer's catalog as the Projects pane and switcher list it.</summary>
public sealed record ProjectRow(string Id, string Name, string? Detail, bool CanSwitch)
{
    /// <summary>The catalog's rows, the active one not offered as a switch.</summary>
    public static IReadOnlyList<ProjectRow> From(CatalogCondition catalog) =>
        catalog is CatalogCondition.Ready ready
            ? [.. ready.Catalog.Projects.Select(project => new ProjectRow(
                project.Id,
                project.Name,
                project.Id == ready.Catalog.ActiveProjectID ? "Open now" : null,
                project.Id != ready.Catalog.ActiveProjectID))]
            : [];
}

/// <summary>The one line a project's card shows after a write: what happened, or why it was refused.</summary>
public sealed record ProjectCardMessage(string Text, bool Refused);

/// <summary>An action chosen from a project's menu that waits on a form or a confirmation.</summary>
public sealed record ProjectPendingAction(Guid WorkspaceId, ProjectMenuActionKind Kind);

/// <summary>The Projects pane's own state: the selection, the open action, per-project lines and reporting reads.</summary>
public sealed record ProjectsPaneState
{
    public static ProjectsPaneState Empty { get; } = new();

    public bool IsWorking { get; init; }

    public ProjectsPaneSelection? Selection { get; init; }

    public ProjectPendingAction? Pending { get; init; }

    public FrozenDictionary<Guid, ProjectCardMessage> Messages { get; init; } = FrozenDictionary<Guid, ProjectCardMessage>.Empty;

    public AgentReportingReads Reporting { get; init; } = AgentReportingReads.Initial;

    /// <summary>The line shown on that project's card, if any.</summary>
    public ProjectCardMessage? Message(Guid workspaceId) => Messages.GetValueOrDefault(workspaceId);

    /// <summary>Sets or clears one project's line; the same line keeps this instance.</summary>
    public ProjectsPaneState WithMessage(Guid workspaceId, ProjectCardMessage? message)
    {
        if (Message(workspaceId) == message)
        {
            return this;
        }

        var messages = new Dictionary<Guid, ProjectCardMessage>(Messages);
        if (message is null)
        {
            messages.Remove(workspaceId);
        }
        else
        {
            messages[workspaceId] = message;
        }

        return this with { Messages = messages.ToFrozenDictionary() };
    }
}

/// <summary>The account's shared workspaces as last fetched.</summary>
public sealed record WorkspacesState
{
    public static WorkspacesState Empty { get; } = new();

    public IReadOnlyList<SharedWorkspaceSummary> Workspaces { get; init; } = [];

    /// <summary>The project invitations addressed to the account, not yet accepted.</summary>
    public IReadOnlyList<PendingProjectInvite> Invitations { get; init; } = [];

    public bool IsRefreshing { get; init; }

    public string? Error { get; init; }

    /// <summary>Counts fetches, so an answer from an older one is dropped.</summary>
    public int FetchAttempt { get; init; }
}

/// <summary>The form or confirmation an open project action shows under the project's card.</summary>
public sealed record ProjectActionPanel(
    Guid WorkspaceId,
    ProjectMenuActionKind Kind,
    string Title,
    string Message,
    string ConfirmTitle,
    bool IsDestructive,
    IReadOnlyList<ProjectActionChoice> Choices,
    bool CanConfirm)
{
    public const string CancelTitle = "Cancel";

    /// <summary>The panel of the pending action, when it is this workspace's.</summary>
    public static ProjectActionPanel? For(
        ProjectPendingAction? pending,
        SharedWorkspaceSummary workspace,
        IReadOnlyList<BillingTeam> teams,
        Guid? viewerUserId,
        bool isWorking)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        if (pending is null || pending.WorkspaceId != workspace.Id)
        {
            return null;
        }

        IReadOnlyList<ProjectActionChoice> choices = pending.Kind switch
        {
            ProjectMenuActionKind.Transfer => [.. workspace.Members
                .Where(member => member.UserId != viewerUserId)
                .Select(member => new ProjectActionChoice(member.UserId, WorkspaceRoster.DisplayName(member.DisplayName, member.Email)))],
            ProjectMenuActionKind.Move => [.. teams
                .Where(team => team.ViewerIsOwner && team.Id != workspace.OwnerTeamId)
                .Select(team => new ProjectActionChoice(team.Id, team.Name))],
            _ => [],
        };
        var (title, message, confirm) = pending.Kind switch
        {
            ProjectMenuActionKind.Delete => ($"Delete {workspace.Name}?",
                $"Everyone loses access. You can restore it within {WorkspaceActionRules.RetentionPhrase}.", "Delete"),
            ProjectMenuActionKind.Leave => ($"Leave {workspace.Name}?",
                "You lose access until someone invites you again.", "Leave"),
            ProjectMenuActionKind.Transfer => ($"Transfer {workspace.Name}",
                "Choose who owns this project next. You stay on as a member.", "Transfer"),
            ProjectMenuActionKind.Move => ($"Move {workspace.Name} to a team",
                "The team's plan covers the project once it moves.", "Move"),
            _ => (new ProjectMenuItem(pending.Kind).Title, string.Empty, new ProjectMenuItem(pending.Kind).Title),
        };
        var destructive = pending.Kind is ProjectMenuActionKind.Delete or ProjectMenuActionKind.Leave;
        var needsChoice = pending.Kind is ProjectMenuActionKind.Transfer or ProjectMenuActionKind.Move;
        return new ProjectActionPanel(
            workspace.Id, pending.Kind, title, message, confirm, destructive, choices,
            !isWorking && (!needsChoice || choices.Count > 0));
    }
}

/// <summary>One person or team an action panel offers.</summary>
public sealed record ProjectActionChoice(Guid Id, string Name);

/// <summary>What a project row's card offers beside its menu.</summary>
public static class ProjectRowActions
{
    /// <summary>The invite field, for a project the viewer may invite to.</summary>
    public static ProjectInviteField? Invite(SharedWorkspaceSummary workspace, ProjectsPaneState pane)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(pane);
        // The reset key changes with the card's line, so a sent invite clears the field.
        return ProjectDetailRules.OffersInvite(workspace)
            ? new ProjectInviteField(pane.Message(workspace.Id)?.GetHashCode() ?? 0)
            : null;
    }
}

/// <summary>The rules on what can be done with a shared workspace, and the words for them.</summary>
public static class WorkspaceActionRules
{
    /// <summary>How long a deleted project can be restored.</summary>
    public static readonly TimeSpan RetentionWindow = TimeSpan.FromDays(30);

    public const string RetentionPhrase = "30 days";

    public static bool IsRestorable(DateTimeOffset deletedAt, DateTimeOffset now) => now < deletedAt + RetentionWindow;

    /// <summary>"Restorable for 3 more days", "Restorable until tomorrow", or that it can no longer be.</summary>
    public static string RestoreWindowPhrase(DateTimeOffset deletedAt, DateTimeOffset now)
    {
        var left = deletedAt + RetentionWindow - now;
        if (left <= TimeSpan.Zero)
        {
            return "No longer restorable";
        }

        var days = (int)Math.Ceiling(left.TotalDays);
        return days <= 1
            ? "Restorable for less than a day"
            : $"Restorable for {days.ToString(CultureInfo.InvariantCulture)} more days";
    }

    /// <summary>Moving to a team needs an owner who owns a team; a team project is already there.</summary>
    public static (bool IsEnabled, string? DisabledReason) MoveAffordance(SharedWorkspaceSummary workspace, Guid? viewerUserId)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        if (viewerUserId is null || !workspace.ViewerIsOwner)
        {
            return (false, "Only the project's owner can move it.");
        }

        return workspace.OwnerTeamId is not null
            ? (false, "This project already belongs to a team.")
            : (true, null);
    }

    /// <summary>Anyone but the last owner may leave.</summary>
    public static (bool IsEnabled, string? DisabledReason) LeaveAffordance(SharedWorkspaceSummary workspace, Guid? viewerUserId)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        if (viewerUserId is not { } me)
        {
            return (false, "Sign in to leave this project.");
        }

        var owners = workspace.Members.Count(member => member.IsOwner);
        return workspace.Members.Any(member => member.UserId == me && member.IsOwner) && owners <= 1
            ? (false, "Transfer ownership before leaving.")
            : (true, null);
    }

    /// <summary>Why nobody can be invited, or null when an invite may be sent.</summary>
    public static string? InviteRefusalReason(SharedWorkspaceSummary workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        if (workspace.DeletedAt is not null)
        {
            return "A deleted project takes no invitations.";
        }

        return workspace.ViewerIsOwner ? null : "Only the project's owner can invite people.";
    }
}

/// <summary>How people on a shared workspace are named.</summary>
public static class WorkspaceRoster
{
    /// <summary>The display name when there is one, else the email.</summary>
    public static string DisplayName(string? displayName, string email) =>
        string.IsNullOrWhiteSpace(displayName) ? email : displayName.Trim();
}

/// <summary>The Projects settings panel: the list and detail, and the refusal of a rename.</summary>
public sealed record ProjectsPanelPresentation(ProjectsListPresentation List, FailurePresentation? RenameRefusal)
{
    public static ProjectsPanelPresentation From(
        CatalogCondition catalog,
        IReadOnlyList<SharedProjectSync> sharedProjects,
        ProjectRenameRefusal? renameRefusal,
        PlanState plan,
        WorkspacesState workspaces,
        Guid? viewerUserId,
        ProjectsPaneState pane,
        DateTimeOffset now,
        CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var rows = ProjectRow.From(catalog);
        // Local rows are the catalog's projects that no shared binding covers.
        var bound = sharedProjects.Select(binding => binding.Id).ToHashSet(StringComparer.Ordinal);
        var active = (catalog as CatalogCondition.Ready)?.Catalog.ActiveProjectID;
        var list = ProjectsListPresentation.From(
            rows, [.. rows.Where(row => !bound.Contains(row.Id))], sharedProjects, active,
            workspaces, plan.Teams, viewerUserId, pane, now, culture);
        return new ProjectsPanelPresentation(list, renameRefusal?.Failure);
    }
}
