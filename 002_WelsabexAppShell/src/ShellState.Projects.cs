using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>The shared project that is open, named as its server knows it.</summary>
public sealed record OpenProject(Guid WorkspaceId, Guid ProjectId, string Name);

// The host and the catalog, the project switch, the account's shared projects and workspaces, the
// Projects, Teams and Plan panes.
public sealed partial record ShellState
{
    public HostCondition Host { get; init; } = HostCondition.Starting.Instance;

    public CatalogCondition Catalog { get; init; } = CatalogCondition.Loading.Instance;

    /// <summary>The project a switch is heading for, while it runs.</summary>
    public ProjectSwitchTarget? SwitchTarget { get; init; }

    public bool ShowsSwitcher { get; init; }

    public ProjectRenameRefusal? RenameRefusal { get; init; }

    /// <summary>The account's shared projects and their local bindings, as the sync host last listed them.</summary>
    public IReadOnlyList<SharedProjectSync> SharedProjects { get; init; } = [];

    public WorkspacesState Workspaces { get; init; } = WorkspacesState.Empty;

    public ProjectsPaneState ProjectsPane { get; init; } = ProjectsPaneState.Empty;

    public TeamsPaneState TeamsPane { get; init; } = TeamsPaneState.Initial;

    public PlanState Plan { get; init; } = PlanState.Empty;

    /// <summary>The new-project sheet, while it is open.</summary>
    public NewProjectSheetState? NewProjectSheet { get; init; }

    /// <summary>The catalog's active project, when the catalog is read and names one.</summary>
    public string? ActiveProjectId =>
        Catalog is CatalogCondition.Ready { Catalog.ActiveProjectID: { Length: > 0 } id } ? id : null;

    /// <summary>The active project's shared binding, for a shared project.</summary>
    public SharedProjectSync? ActiveSharedBinding =>
        ActiveProjectId is { } id ? SharedProjects.FirstOrDefault(project => project.Id == id) : null;

    public bool IsActiveProjectShared => ActiveSharedBinding is not null;

    /// <summary>The active project is bound but the account may no longer switch to it.</summary>
    public bool ActiveProjectUnavailable => ActiveSharedBinding is { IsSwitchable: false };

    public string? ActiveWorkspaceId => ActiveSharedBinding?.WorkspaceId;

    /// <summary>The members of the active project's workspace, when the workspaces listing holds it.</summary>
    public IReadOnlyList<SharedWorkspaceMemberSummary>? ActiveWorkspaceMembers =>
        Guid.TryParse(ActiveWorkspaceId, out var id)
            ? Workspaces.Workspaces.FirstOrDefault(workspace => workspace.Id == id)?.Members
            : null;

    /// <summary>The open shared project, with the server's ids.</summary>
    public OpenProject? OpenSharedProject =>
        BriefTarget.Of(ActiveSharedBinding) is { } target
            ? new OpenProject(target.WorkspaceId, target.ProjectId, ActiveSharedBinding!.WorkspaceName)
            : null;

    /// <summary>The workspace, project and name of the shared project bound here with that server id.</summary>
    public (Guid WorkspaceId, Guid ProjectId, string Name)? BoundSharedProject(Guid projectId) =>
        SharedProjects
            .Select(binding => (binding, target: BriefTarget.Of(binding)))
            .Where(pair => pair.target?.ProjectId == projectId)
            .Select(pair => ((Guid, Guid, string)?)(pair.target!.WorkspaceId, pair.target.ProjectId, pair.binding.WorkspaceName))
            .FirstOrDefault();

    /// <summary>A project of the catalog, other than one a switch is heading for, that is not refused.</summary>
    public bool CanSwitchToProject(string projectId) =>
        SwitchTarget is null
        && Catalog is CatalogCondition.Ready ready
        && ready.Catalog.Projects.Any(project => project.Id == projectId)
        && SharedProjects.FirstOrDefault(binding => binding.Id == projectId) is not { IsSwitchable: false };

    /// <summary>The host's new condition; a local board read that asked for the heads-up inbox brings it.</summary>
    public ShellState WithHost(HostCondition host) => Host == host ? this : this with
    {
        Host = host,
        HeadsUpInbox = host is HostCondition.Ready { Board.HeadsUp: { } inbox } && !IsActiveProjectShared ? inbox : HeadsUpInbox,
    };

    public ShellState WithCatalog(CatalogCondition catalog) => Catalog == catalog ? this : this with { Catalog = catalog };

    public ShellState WithSharedProjects(IReadOnlyList<SharedProjectSync>? projects) =>
        projects is null || ReferenceEquals(projects, SharedProjects) ? this : this with { SharedProjects = projects };

    public ShellState SwitcherShown(bool shown) => ShowsSwitcher == shown ? this : this with { ShowsSwitcher = shown };

    /// <summary>A switch to <paramref name="target"/> has begun: the switcher closes and the old project's board goes.</summary>
    public ShellState SwitchingProject(ProjectSwitchTarget target) =>
        this with { SwitchTarget = target, ShowsSwitcher = false, ShowsBrief = false };

    public ShellState WithRenameRefusal(ProjectRenameRefusal? refusal) =>
        RenameRefusal == refusal ? this : this with { RenameRefusal = refusal };
}
