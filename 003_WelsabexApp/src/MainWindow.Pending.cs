using Welsabex.App.Shell;

namespace Welsabex.App;

// The joins to presenter entry points that the projects, agents and brief work is adding (named as on their
// branches). Kept out of the build (Welsabex.App.csproj) until those entry points are on this branch.
internal sealed partial class MainWindow
{
    partial void JoinPending()
    {
        JoinPendingProjects();
        JoinPendingAgents();
        JoinPendingBrief();
    }

    /// <summary>The introduction's coach step, which the projects work adds to the state.</summary>
    partial void RenderPending(ShellState state) => _spotlight.Render(state.CoachStep, state.CoachVisibility);

    /// <summary>Projects: the switcher's retry, the new-project sheet, the Projects pane and the introduction tour.</summary>
    private void JoinPendingProjects()
    {
        _switcher.RetryRequested += () => _ = _presenter.RetryCatalogAsync();
        _newProject.Dismissed += _presenter.DismissNewProjectSheet;
        _newProject.DemoRequested += () => _ = _presenter.StartIntroductionAsync();
        _newProject.AgentsToggled += _presenter.SetNewProjectAgents;
        _newProject.SprintsToggled += _presenter.SetNewProjectSprints;
        _newProject.AgentsConfirmed += () => _ = _presenter.ConfirmNewProjectAgentsAsync();
        _newProject.AgentsCancelled += _presenter.CancelNewProjectAgents;
        _newProject.SprintOne.GoalChanged += _presenter.ChangeNewProjectSprintGoal;
        _newProject.SprintOne.ImpactChanged += _presenter.ChangeNewProjectSprintImpact;
        _newProject.SprintOne.DatesChanged += _presenter.ChangeNewProjectSprintDates;
        _newProject.SprintOne.PresetChosen += _presenter.ChooseNewProjectSprintPreset;
        _newProject.SprintOne.UnfinishedToggled += _presenter.TickNewProjectUnfinishedTasks;

        _settings.Projects.RowSelected += _presenter.SelectProjectsRow;
        _settings.Projects.ActionChosen += (workspaceId, kind) => _ = _presenter.ChooseProjectActionAsync(workspaceId, kind);
        _settings.Projects.ActionConfirmed += (_, _, choice) => _ = _presenter.ConfirmProjectActionAsync(choice);
        _settings.Projects.ActionCancelled += _presenter.CancelProjectAction;
        _settings.Projects.InviteRequested += (workspaceId, email) => _ = _presenter.InviteToProjectAsync(workspaceId, email);
        _settings.Projects.RestoreRequested += workspaceId => _ = _presenter.RestoreProjectAsync(workspaceId);
        _settings.Projects.NewProjectRequested += () => _presenter.OpenNewProjectSheet(shared: true);

        _spotlight.Invoked += action => _ = _presenter.InvokeCoachActionAsync(action);
        _spotlight.DismissRequested += _presenter.DismissCoach;
        _spotlight.RestoreRequested += _presenter.RestoreCoach;
        _spotlight.LeaveRequested += () => _ = _presenter.LeaveIntroductionAsync();
    }

    /// <summary>Agents: a card's machine, and the open detail's action, requests, linked tasks and outputs,
    /// beside the board and in the sheet.</summary>
    private void JoinPendingAgents()
    {
        _agents.RouteRequested += (taskId, machine) => _ = _presenter.RouteAgentTaskAsync(taskId, machine);
        _agents.Inspector.ActionRequested += taskId => _presenter.RequestAgentAction(taskId);
        _agentSheet.Detail.ActionRequested += taskId => _presenter.RequestAgentAction(taskId, fromSheet: true);
        foreach (var detail in new[] { _agents.Inspector, _agentSheet.Detail })
        {
            detail.RespondRequested += _presenter.RespondToAgentRequest;
            detail.OpenRequested += _presenter.OpenAgentDetailTarget;
            detail.OutputRequested += (taskId, url) => _ = _presenter.OpenAgentOutputAsync(taskId, url);
        }
    }

    /// <summary>Brief: the tech-debt drawer's close and pull, on the surface it is open over.</summary>
    private void JoinPendingBrief()
    {
        _drawer.CloseRequested += () => _presenter.CloseTechDebtDrawer(SprintSurfaceOf(_presenter.State));
        _drawer.PullRequested += (taskId, sprint) => _ = _presenter.PullFromTechDebtAsync(SprintSurfaceOf(_presenter.State), taskId, sprint);
    }
}
