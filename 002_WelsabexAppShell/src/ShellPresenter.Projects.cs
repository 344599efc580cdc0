using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

// Projects: switching, creating, renaming, the Projects pane's writes, workspaces, teams and plan.
public sealed partial class ShellPresenter
{
    private bool _transitionInFlight;
    private int _projectsRevision;
    private int _teamsRevision;
    private bool _teamsFlagAwaitsFetch;
    private bool _projectOpened;
    private bool _seedSent;
    private bool _introductionSeedAttempted;
    private bool _introductionEntryRouted;
    private IWorkspaceWritesClient? _workspaceWrites;
    private ITeamWritesClient? _teamWrites;
    private readonly HashSet<string> _workspaceLabelsAsked = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The signed-in viewer of the Projects pane.</summary>
    private Guid? ProjectsViewer => State.Auth.CurrentSession?.User.Id;

    /// <summary>Opens or closes the project switcher.</summary>
    public void ShowSwitcher(bool shown) => Replace(State.SwitcherShown(shown));

    /// <summary>Renames the active project in the catalog; a refusal shows under the sidebar's name.</summary>
    public Task RenameProjectAsync(string name) => throw new NotImplementedException("fill: Projects");

    public void DismissRenameRefusal() => Replace(State.WithRenameRefusal(null));

    /// <summary>Creates a project from the new-project sheet: local, or shared with its options.</summary>
    public Task CreateProjectAsync(string name) => throw new NotImplementedException("fill: Projects");

    /// <summary>Leaves the project being switched away from: its board, selection, drafts and overlay.</summary>
    private void LeaveProject() => throw new NotImplementedException("fill: Projects");

    /// <summary>The catalog opened the project: the workspace host follows it and the switch lands.</summary>
    private Task<bool> CompleteProjectSwitchAsync(CatalogSnapshot snapshot, CatalogProject opened) =>
        throw new NotImplementedException("fill: Projects");

    /// <summary>The catalog refused the switch: the failure shows and the switch ends.</summary>
    private Task<bool> FailProjectSwitchAsync(BoundaryError error, CatalogProject opened) =>
        throw new NotImplementedException("fill: Projects");

    /// <summary>Creates a shared project with that name and mode, binds it here and switches to it.</summary>
    private Task<SharedProjectCreationOutcome> CreateSharedProjectAsync(string name, SharedBoardMode mode) =>
        throw new NotImplementedException("fill: Projects");

    /// <summary>Switches away from a shared project the account no longer holds.</summary>
    private Task LeaveReleasedProjectAsync(string projectId) => throw new NotImplementedException("fill: Projects");

    /// <summary>The sync host reads the account's projects again after a write changed them.</summary>
    private Task RereadSyncAfterWriteAsync()
    {
        _syncLoop?.RequestProjectRefresh();
        RequestBoardRead();
        return Task.CompletedTask;
    }

    /// <summary>Reads the account's shared workspaces.</summary>
    private Task RefreshWorkspacesAsync() => throw new NotImplementedException("fill: Projects");

    private void RequestWorkspacesFetch() => _ = RefreshWorkspacesAsync();

    /// <summary>Lowers the Projects pane's working flag.</summary>
    private void LowerProjectsFlag()
    {
        if (State.ProjectsPane.IsWorking)
        {
            Replace(State with { ProjectsPane = State.ProjectsPane with { IsWorking = false } });
        }
    }

    /// <summary>Runs one team write (<see cref="WriteTeamsAsync"/>), clearing what <paramref name="before"/> clears first.</summary>
    private Task RunTeamWriteAsync(
        Func<ITeamWritesClient, Uri, string, Task> write,
        Func<TeamsPaneState, TeamsPaneState> succeeded,
        Func<TeamsPaneState, string, TeamsPaneState> failed,
        Func<TeamsPaneState, TeamsPaneState> before) =>
        WriteTeamsAsync(before, write, succeeded, failed);

    /// <summary>Reads the viewer's teams and each project's plan.</summary>
    public Task RefreshPlanAsync() => throw new NotImplementedException("fill: Projects");

    /// <summary>Opens the team's billing page in the browser and watches for the payment.</summary>
    public Task OpenBillingAsync(Guid teamId) => throw new NotImplementedException("fill: Projects");
}
