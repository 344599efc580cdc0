/*
 * Joins the sidebar, header, switcher, new-project sheet and the three overlay sheets to presenter
 * calls, and redraws them from a ShellState. JoinChrome runs once at construction. RenderChrome
 * runs on each render with the caller's clock reading, so the chrome is drawn at the same moment
 * as the other sections. Async presenter calls are started with their tasks discarded, so a view's
 * event handler returns without waiting.
 */
using Welsabex.App.Shell;
using Welsabex.Boundary;

namespace Welsabex.App;

// The sidebar, the header, the project switcher, the new-project sheet and the overlay layer with its sheets.
internal sealed partial class MainWindow
{
    /// <summary>
    /// Must run only once: each += adds a further handler, so a second call would make every event
    /// reach the presenter twice.
    /// </summary>
    private void JoinChrome()
    {
        _sidebar.SectionChosen += _presenter.Navigate;
        _sidebar.BriefChosen += _presenter.OpenBriefPage;
        _sidebar.SwitcherRequested += () => _presenter.ShowSwitcher(true);
        _sidebar.SignOutRequested += () => _ = _presenter.SignOutAsync();
        _sidebar.RenameRequested += name => _ = _presenter.RenameProjectAsync(name);
        _sidebar.RenameRefusalDismissed += _presenter.DismissRenameRefusal;
        _header.CaptureRequested += () => _presenter.OpenCreator(WorkLane.Backlog);

        _switcher.ProjectChosen += id => _ = _presenter.SwitchToProjectAsync(id);
        _switcher.Dismissed += () => _presenter.ShowSwitcher(false);
        _switcher.RetryRequested += () => _ = _presenter.RetryCatalogAsync();
        _newProject.ConfirmSubmitted += name => _ = _presenter.CreateProjectAsync(name);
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

        // Each registration pairs an overlay type with two things: the projection that turns the
        // shell state and that overlay into its presentation, and the sheet view that draws it.
        _overlay.Register<AgentTaskSheetOverlay, AgentTaskSheetPresentation>(AgentTaskSheetPresentation.For, _agentSheet);
        _overlay.Register<ConnectSheetOverlay, ConnectSheetPresentation>(ConnectSheetPresentation.For, _connectSheet);
        _overlay.Register<ConsentSheetOverlay, ConsentSheetPresentation>((state, overlay) => ConsentSheetPresentation.For(state, overlay), _consentSheet);

        _connectSheet.CopyRequested += _presenter.CopyFromConnectSheet;
        _connectSheet.AddRequested += () => _ = _presenter.OpenConnectSheetRouteAsync();
        _connectSheet.CheckStatusRequested += _presenter.ConnectSheetCheckStatus;
        _connectSheet.ProjectNameEdited += _presenter.EditConnectSheetProjectName;
        _connectSheet.TurnOnRequested += () => _ = _presenter.AskToTurnOnReportingFromSheet();
        _connectSheet.CreateProjectRequested += () => _ = _presenter.AskToCreateProjectFromSheet();

        _consentSheet.AppChosen += _presenter.ChooseConsentApp;
        _consentSheet.AgentNameEdited += _presenter.EditConsentAgentName;
        _consentSheet.PermissionToggled += _presenter.ToggleConsentScope;
        _consentSheet.DeclineRequested += () => _ = _presenter.AnswerConsentAsync(false);
        _consentSheet.ApproveRequested += () => _ = _presenter.AnswerConsentAsync(true);
        _consentSheet.TryAgainRequested += () => _ = _presenter.RetryConsentAsync();
        _consentSheet.ReturnRequested += () => _ = _presenter.ReturnToConsentAppAsync();

        _agentSheet.Notice.DismissRequested += _presenter.DismissAgentNotice;
        _agentSheet.Notice.ShowRequested += _presenter.ShowHandedOverTask;
    }

    private void RenderChrome(ShellState state, DateTimeOffset now)
    {
        // The Heads Up argument binds AllRows.Count, so the sidebar gets the number of waiting
        // rows or null: a Waiting with 3 rows passes 3, while a Waiting with 0 rows or any other
        // presentation passes null.
        _sidebar.Update(
            ActiveProjectName(state),
            AccountPresentation.For(state).AccountName,
            state.IsActiveProjectShared ? "Shared project" : "On this PC",
            state.Section,
            HeadsUpPresentation.For(state) is HeadsUpPresentation.Waiting { AllRows.Count: > 0 and var waiting } ? waiting : null,
            state.Auth.CurrentSession is not null,
            state.RenameRefusal?.Failure,
            state.IsActiveProjectShared,
            state.ShowsBrief);
        // While the Brief page is up, the header takes its brief form. Otherwise the capture
        // control shows only on Work, when the Agents board presentation allows capture and the
        // shell accepts gestures; && skips building that presentation on other sections.
        if (state.ShowsBrief)
        {
            _header.UpdateBrief();
        }
        else
        {
            _header.Update(
                state.Section,
                state.Section == NavigationSection.Work && AgentBoardPresentation.For(state).ShowsCapture && state.AcceptsGesture);
        }

        // The switcher projection is built only while the switcher is shown; null otherwise.
        _switcher.Update(state.ShowsSwitcher ? ProjectSwitcherPresentation.From(state.Catalog, now, state.SharedProjects) : null);
        _newProject.Update(NewProjectSheetPresentation.For(state));
        // The overlay layer receives the current overlay and the whole state, which the registered
        // projections read.
        _overlay.Render(state.Overlay, state);
    }

    /// <summary>
    /// Null while the catalog is not Ready or when no project carries the active id; with duplicate
    /// ids, the first listed wins.
    /// </summary>
    private static string? ActiveProjectName(ShellState state) =>
        state.Catalog is CatalogCondition.Ready ready
            ? ready.Catalog.Projects.FirstOrDefault(project => project.Id == state.ActiveProjectId)?.Name
            : null;
}
