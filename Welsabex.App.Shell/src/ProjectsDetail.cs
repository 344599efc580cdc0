/*
 * Models the closed set of things the projects pane's detail area can show, and builds the full
 * detail for a shared workspace. ProjectDetailPresentation.For combines the workspace summary,
 * catalog rows, billing teams, viewer id and pane state into one immutable value. It asks the rule
 * helpers for the titles, actions, invite field, message and panel. Equality compares list
 * contents, so two values built from the same data compare equal.
 */
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public abstract record ProjectsDetail
{
    /// <summary>
    /// The private constructor means only the records nested here can derive, which keeps the set
    /// of detail cases fixed.
    /// </summary>
    private ProjectsDetail() { }

    public sealed record Project(ProjectDetailPresentation Value) : ProjectsDetail;
    public sealed record Local(ProjectRow Row) : ProjectsDetail;
    public sealed record RecentlyDeleted(RecentlyDeletedPresentation Value) : ProjectsDetail;

    /// <summary>The project invitations addressed to the account, each accepted on its own.</summary>
    public sealed record Invitations(IReadOnlyList<PendingProjectInvite> Invites) : ProjectsDetail;

    public sealed record Empty : ProjectsDetail
    {
        private Empty() { }

        /// <summary>
        /// Empty is a single shared instance because its private constructor allows no others, and
        /// its texts are fixed.
        /// </summary>
        public static Empty Instance { get; } = new();
        public static string Title => "No shared projects yet";
        public static string Message => "Create one to work with other people. You can invite them once it exists.";
        public static string ButtonTitle => "New Project…";
    }
}

public sealed record ProjectDetailPresentation
{
    public required Guid WorkspaceId { get; init; }
    public required string Title { get; init; }
    public required string OwnerLine { get; init; }
    public required string RoleTitle { get; init; }
    public required string TaskSetup { get; init; }
    public required ReportingGroupPresentation? Reporting { get; init; }
    public required IReadOnlyList<MemberRowPresentation> Members { get; init; }
    public required ProjectInviteField? Invite { get; init; }
    public required ProjectCardMessage? Message { get; init; }
    public required ProjectActionItem? Primary { get; init; }
    public required IReadOnlyList<ProjectDetailMenuItem> Menu { get; init; }
    public required string? LocalProjectId { get; init; }
    public required ProjectActionPanel? Panel { get; init; }
    public required bool IsWorking { get; init; }

    /// <summary>
    /// Record equality on its own would compare the two lists by reference. This compares them
    /// element by element and compares every other property with ==.
    /// </summary>
    public bool Equals(ProjectDetailPresentation? other) =>
        other is not null && WorkspaceId == other.WorkspaceId && Title == other.Title && OwnerLine == other.OwnerLine && RoleTitle == other.RoleTitle
        && TaskSetup == other.TaskSetup && Reporting == other.Reporting && Invite == other.Invite && Message == other.Message && Primary == other.Primary
        && LocalProjectId == other.LocalProjectId && Panel == other.Panel && IsWorking == other.IsWorking
        && Members.SequenceEqual(other.Members) && Menu.SequenceEqual(other.Menu);

    /// <summary>
    /// Uses only some of the properties that Equals compares, and list counts instead of contents,
    /// so equal values still produce equal hashes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(WorkspaceId, Title, Reporting, Primary, Members.Count, Menu.Count);

    internal static ProjectDetailPresentation For(
        SharedWorkspaceSummary workspace,
        string localProjectId,
        bool isOpen,
        IReadOnlyList<ProjectRow> catalogRows,
        IReadOnlyList<BillingTeam> teams,
        Guid? viewerUserId,
        ProjectsPaneState pane
    )
    {
        // Actions are always computed for the PC device. A local project counts as present
        // whenever localProjectId is not null.
        var actions = ProjectDetailRules.Actions(workspace, viewerUserId, localProjectId is not null, pane.IsWorking, SettingsDevice.Pc);
        // Switching is offered only when the catalog holds a row with this local id that allows
        // switching.
        var canSwitch = localProjectId is not null && catalogRows.Any(row => row.Id == localProjectId && row.CanSwitch);
        // Reporting is null for a workspace with no projects and otherwise uses the first
        // project's id. Member rows list workspace members first, then each pending invite email
        // as an "Invited"/"Pending" row. The menu puts an optional Switch item first, enabled
        // while the pane is not working. The last flag is set on the first action item when Switch
        // precedes it, and on destructive items after index 0. For example, with Switch and the
        // actions Rename and Delete (destructive), the flags are false, true, true; without Switch
        // they are false, true.
        return new ProjectDetailPresentation
        {
            WorkspaceId = workspace.Id,
            Title = workspace.Name,
            OwnerLine = ProjectsPaneRules.OwnerLine(workspace),
            RoleTitle = ProjectsPaneRules.RoleTitle(workspace),
            TaskSetup = ProjectsPaneRules.BoardModeTitle(workspace),
            Reporting = workspace.Projects.Count == 0
                ? null
                : ReportingGroupPresentation.For(
                    workspace.Name,
                    workspace.Projects[0].Id,
                    isOpen,
                    viewerUserId is not null,
                    pane.Reporting
                ),
            Members = new[]
            {
                workspace.Members.Select(member => new MemberRowPresentation(
                    WorkspaceRoster.DisplayName(member.DisplayName, member.Email),
                    member.Email,
                    ProjectDetailRules.MemberRoleTitle(member, viewerUserId)
                )),
                workspace.PendingInviteEmails.Select(email => new MemberRowPresentation(email, "Invited", "Pending")),
            }.SelectMany(rows => rows).ToArray(),
            Invite = ProjectRowActions.Invite(workspace, pane),
            Message = pane.Message(workspace.Id),
            Primary = actions.Primary,
            Menu = (canSwitch ? new[] { new ProjectDetailMenuItem(ProjectMenuActionKind.Switch, !pane.IsWorking, null, false) } : [])
                .Concat(
                    actions.Menu.Select((item, index) => new ProjectDetailMenuItem(
                        item.Kind,
                        item.IsEnabled,
                        item.DisabledReason,
                        (index == 0 && canSwitch) || (item.IsDestructive && index > 0)
                    ))
                )
                .ToArray(),
            LocalProjectId = localProjectId,
            Panel = ProjectActionPanel.For(pane.Pending, workspace, teams, viewerUserId, pane.IsWorking),
            IsWorking = pane.IsWorking,
        };
    }
}
