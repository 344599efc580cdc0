using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

// What the shell can do to a project, and the guards that keep it doing so both sensibly and safely.
// Pure decisions here.

/// <summary>
/// One menu entry, settled: which action, whether it's available — and why not, when it isn't — and
/// whether it opens a group of its own. The list says everything about a project's menu at once.
/// </summary>
public sealed record ProjectDetailMenuItem(ProjectMenuActionKind Kind, bool IsEnabled, string? DisabledReason, bool StartsGroup)
{
    /// <summary>The entry's label.</summary>
    public string Title => new ProjectMenuItem(Kind).Title;

    /// <summary>Whether this entry is a destructive one to mark.</summary>
    public bool IsDestructive => Kind is ProjectMenuActionKind.Delete or ProjectMenuActionKind.StopSharing;
}

/// <summary>
/// A project's agent-reporting group, settled for a screen: the status control, whatever detail the
/// computer listed after the name, and how this project reports.
/// </summary>
public sealed record ReportingGroupPresentation
{
    /// <summary>The group's heading.</summary>
    public const string Heading = "Agent reporting";

    /// <summary>The status control's label.</summary>
    public const string StatusLabel = "Status";

    /// <summary>The link out, named for the screen it leads to.</summary>
    public const string ManageTitle = "Manage in Connections";

    internal static ReportingGroupPresentation For(
        string projectName,
        Guid projectId,
        bool isOpen,
        bool isSignedIn,
        AgentReportingReads reporting)
    {
        var state = reporting.State(projectId);
        var turningOn = reporting.IsTurningOn(projectId);

        // The row is made without connections, so it is fed by the state, the id and whether
        // the project is open.
        var row = AgentReportingRow.Make(state, projectId, connections: null, isOpen);

        // The conditional binds looser than ||. So the error is looked up only when the row shows
        // a turn-on error or offers Retry, and otherwise TurnOnError stays null even if one is
        // recorded.
        return new ReportingGroupPresentation
        {
            Control = row.Control(projectName, turningOn, isSignedIn),
            Detail = row.Detail,
            Footnote = row.Footnote,
            TurnOnError = row.ShowsTurnOnError || row.Trailing == AgentReportingTrailing.Retry
                ? reporting.TurnOnErrorFor(projectId)
                : null,
            ManagesConnections = row.ManagesConnections,
            AccessibleName = "Agent reporting for " + projectName,
            ManageAccessibleName = "Manage " + projectName + "'s connections",
        };
    }

    public required AgentReportingControl Control { get; init; }
    /// <summary>What the computer listed after the name.</summary>
    public required string? Detail { get; init; }
    public required string? Footnote { get; init; }
    /// <summary>
    /// Null unless the row shows a turn-on error or has a Retry trailing.
    /// </summary>
    public required string? TurnOnError { get; init; }
    public required bool ManagesConnections { get; init; }

    /// <summary>Whether <see cref="ManagesConnections"/> can be reached from here.</summary>
    public bool ShowsManageInConnections => ManagesConnections && SettingsTabs.IsAvailable(SettingsTab.Connections);

    /// <summary>
    /// The group's name for assistive tools, such as "Agent reporting for Atlas" for a project
    /// named Atlas.
    /// </summary>
    public required string AccessibleName { get; init; }

    /// <summary>The link out, named for its target.</summary>
    public required string ManageAccessibleName { get; init; }
}

/// <summary>
/// One member's row: name, detail and role, read together as one accessible line.
/// </summary>
public sealed record MemberRowPresentation(string Name, string Detail, string Role)
{
    /// <summary>
    /// An empty Detail still keeps both separators, so Name "A", Detail "" and Role "C" read as "A,
    /// , C".
    /// </summary>
    public string AccessibleName => $"{Name}, {Detail}, {Role}";
}

/// <summary>
/// The Recently Deleted list: projects that were deleted but can still be restored, one row each,
/// with whether this computer can restore them.
/// </summary>
public sealed record RecentlyDeletedPresentation
{
    public const string Title = "Recently Deleted";
    /// <summary>The line under the title.</summary>
    public static string Subtitle => "Restore a deleted project within " + WorkspaceActionRules.RetentionPhrase + ". After that it's gone for good.";
    public const string SharedHeading = "Shared";
    public const string LocalUnavailable = "Projects deleted on this PC can't be restored from Windows yet.";
    /// <summary>Deleted projects that were kept on this PC wait under its heading; the rest are Shared's.</summary>
    public static string LocalHeading => ProjectsPaneRules.LocalGroupTitle(SettingsDevice.Pc);

    /// <summary>
    /// Every workspace in deleted must have DeletedAt set, because a null one throws at .Value.
    /// Rows keep the input order. CanRestore is false while the pane is working or when no viewer
    /// is signed in.
    /// </summary>
    internal static RecentlyDeletedPresentation For(
        IReadOnlyList<SharedWorkspaceSummary> deleted,
        Func<Guid, string?> localCopy,
        Guid? viewerUserId,
        ProjectsPaneState pane,
        DateTimeOffset now)
        => new()
        {
            Rows = [.. deleted.Select(workspace => new DeletedProjectRow(
                workspace.Id,
                workspace.Name,
                Countdown: WorkspaceActionRules.RestoreWindowPhrase(workspace.DeletedAt!.Value, now),
                Restore: ProjectDetailRules.Restore(
                    workspace.ViewerIsOwner,
                    localCopy(workspace.Id) is not null,
                    SettingsDevice.Pc),
                CanRestore: !pane.IsWorking && viewerUserId is not null,
                Message: pane.Message(workspace.Id)))],
        };

    /// <summary>One row per deleted project.</summary>
    public required IReadOnlyList<DeletedProjectRow> Rows { get; init; }

    /// <inheritdoc/>
    public bool Equals(RecentlyDeletedPresentation? other)
        => other is not null && Rows.SequenceEqual(other.Rows);

    /// <inheritdoc/>
    public override int GetHashCode() => Rows.Count;
}

/// <summary>One row of <see cref="RecentlyDeletedPresentation"/>.</summary>
public sealed record DeletedProjectRow(Guid WorkspaceId, string Name, string Countdown, RecentlyDeletedRestore Restore, bool CanRestore, ProjectCardMessage? Message)
{
    public const string RestoreTitle = "Restore";
}

/// <summary>
/// A project creation that hasn't finished, with the failure to show for it.
/// </summary>
public sealed record PendingProjectCreate(string ProjectId, string Name, FailurePresentation Failure);
