using System.Collections.Immutable;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>The shared project that is open, named as its server knows it.</summary>
public sealed record OpenProject(Guid WorkspaceId, Guid ProjectId, string Name);

/// <summary>How far each of the introduction's coach runs has come, and the step the person put away.</summary>
public sealed record IntroductionTourState(ImmutableDictionary<IntroductionCoachRun, int> Ordinals, IntroductionCoachStep? Dismissed)
{
    public static IntroductionTourState Start { get; } = new(ImmutableDictionary<IntroductionCoachRun, int>.Empty, null);

    /// <summary>The run moved <paramref name="by"/> steps, never before its first.</summary>
    public IntroductionTourState Moved(IntroductionCoachRun run, int by) =>
        this with { Ordinals = Ordinals.SetItem(run, Math.Max(0, Ordinals.GetValueOrDefault(run) + by)) };
}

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

    /// <summary>Why the last switch did not land, until another switch is asked for.</summary>
    public FailurePresentation? SwitchFailure { get; init; }

    public IntroductionTourState IntroductionTour { get; init; } = IntroductionTourState.Start;

    /// <summary>The introduction the catalog refused to create, kept so a retry asks for the same project.</summary>
    public PendingIntroductionCreate? IntroductionCreate { get; init; }

    /// <summary>The graduation the catalog refused, kept so a retry sends the same project.</summary>
    public GraduationPrompt? GraduationPrompt { get; init; }

    public IntroductionLeaveFailure? IntroductionLeaveFailure { get; init; }

    /// <summary>The active project, when it is the introduction.</summary>
    public CatalogProject? ActiveIntroduction =>
        Catalog is CatalogCondition.Ready ready
        && ready.Catalog.Projects.FirstOrDefault(project => project.Id == ActiveProjectId) is { Introduction: not null } introduction
            ? introduction
            : null;

    /// <summary>What the host last said of the active introduction, once no switch is under way.</summary>
    public IntroductionProjection? Introduction =>
        ActiveIntroduction is not null && SwitchTarget is null && Host is HostCondition.Ready { Board.Introduction: { } introduction }
            ? introduction
            : null;

    /// <summary>The coach step for the screen shown.</summary>
    public IntroductionCoachStep? CoachStep =>
        Introduction is { } introduction
            ? IntroductionCoachSelection.Select(
                introduction.Coach, Section, Creating is not null, Creating?.HasTitle ?? false, IntroductionTour.Ordinals)
            : null;

    /// <summary>How the coach step shows; an overlay up (an unblock confirmation among them) hides it.</summary>
    public IntroductionCoachVisibility CoachVisibility =>
        IntroductionCoachVisibilityRule.Resolve(
            CoachStep, IntroductionTour.Dismissed, ShowsSwitcher, NewProjectSheet is not null, Overlay is not null);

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

    /// <summary>The catalog as read; another active project shows the sprints this account last picked on it.</summary>
    public ShellState WithCatalog(CatalogCondition catalog) =>
        Catalog == catalog ? this
        : this with { Catalog = catalog } is var next && next.ActiveProjectId != ActiveProjectId ? next.SprintsPicked() : next;

    public ShellState WithSharedProjects(IReadOnlyList<SharedProjectSync>? projects) =>
        projects is null || ReferenceEquals(projects, SharedProjects) ? this : this with { SharedProjects = projects };

    public ShellState SwitcherShown(bool shown) => ShowsSwitcher == shown ? this : this with { ShowsSwitcher = shown };

    /// <summary>A switch to <paramref name="target"/> has begun: the switcher closes and the old project's board goes.</summary>
    public ShellState SwitchingProject(ProjectSwitchTarget target) =>
        this with { SwitchTarget = target, ShowsSwitcher = false, ShowsBrief = false, SwitchFailure = null };

    public ShellState WithRenameRefusal(ProjectRenameRefusal? refusal) =>
        RenameRefusal == refusal ? this : this with { RenameRefusal = refusal };
}
