/*
 * Joins the Heads Up, Momentum, Away and Settings views to presenter calls. On each render it
 * shows at most one of those sections, the one the state names unless the Brief page is up, and
 * updates only the shown one. The Brief view is the exception: it is updated on every render, with
 * nulls while hidden. Besides the views, the file's own state is the last selected Heads Up row
 * and a counter that rises when that selection changes; the inbox receives the counter as its
 * token for bringing the row into view.
 */
using System.Globalization;
using Welsabex.App.Shell;
using Welsabex.Boundary;

namespace Welsabex.App;

// Heads Up, Momentum (with Away), Settings and the Brief page.
internal sealed partial class MainWindow
{
    /// <summary>The Heads Up row last drawn selected, and the token that asks the inbox to bring a newly
    /// selected row into view.</summary>
    private HeadsUpRef? _headsUpSelected;
    /// <summary>
    /// Example: the state's selection moves from one row to another, so the token goes from 3 to 4
    /// and the inbox is told to reveal. Further renders with the same selection keep passing 4.
    /// </summary>
    private long _headsUpReveal;

    /// <summary>
    /// Runs once at construction; a second call would add each handler again.
    /// </summary>
    private void JoinSections()
    {
        _headsUp.FilterChosen += _presenter.FilterHeadsUp;
        _headsUp.RowSelected += _presenter.SelectHeadsUpRow;
        _headsUp.OpenRequested += _presenter.OpenHeadsUpTask;
        _headsUp.ClearBlockerRequested += itemId => _ = _presenter.ClearBlockerAsync(itemId);
        _headsUp.CreateToUnblockRequested += _presenter.CreateToUnblock;
        _headsUp.OpenAgentRequested += _presenter.OpenHeadsUpAgentTask;
        _headsUp.DecisionAnswered += (answer, note) => _ = _presenter.AnswerHeadsUpDecisionAsync(answer, note);
        _headsUp.ResendRequested += () => _ = _presenter.ResendHeadsUpAnswerAsync();
        _headsUp.DropRequestAnswered += _presenter.AnswerDropRequest;
        _headsUp.ProposalAnswered += answer => _ = _presenter.AnswerHeadsUpProposalAsync(answer);
        _headsUp.ProposalRetried += () => _ = _presenter.RetryHeadsUpProposalAsync();
        _headsUp.DropRequestNoticeDismissed += _presenter.DismissAgentNotice;

        _momentum.TabChosen += _presenter.ChooseMomentumTab;
        _momentum.RangeChosen += _presenter.ChooseMomentumRange;
        _momentum.TaskOpenRequested += _presenter.OpenHeadsUpTask;
        // The wall's action leads to Settings on its Plan tab.
        _momentum.WallActionRequested += () => _presenter.OpenSettings(SettingsTab.Plan);
        _away.DraftChanged += _presenter.ChangeAvailabilityDraft;
        _away.EditRequested += _presenter.EditAvailability;
        _away.RemoveRequested += id => _ = _presenter.RemoveAvailabilityAsync(id);
        _away.SaveRequested += () => _ = _presenter.SaveAvailabilityAsync();
        _away.NewRequested += _presenter.NewAvailability;
        _away.RefreshRequested += () => _ = _presenter.RefreshAvailabilityAsync();

        // The Connections pane and the Sprints group call the presenter themselves (SettingsView wires them).
        _settings.Tabs.TabChosen += _presenter.OpenSettings;
        _settings.Profile.NameEdited += _presenter.EditProfileName;
        _settings.Profile.SaveRequested += () => _ = _presenter.SaveProfileNameAsync();
        _settings.Profile.SignIn.CodeRequested += email => _ = _presenter.StartSignInAsync(email);
        _settings.Profile.SignIn.CodeSubmitted += code => _ = _presenter.VerifySignInCodeAsync(code);
        _settings.Profile.SignIn.StartOverRequested += _presenter.StartSignInOver;
        _settings.General.CelebrateDoneClearToggled += _presenter.SetCelebrateDoneClear;
        // Update actions go to the update controller, not the presenter; RenderSections reads the
        // controller's state back through _updates.State.
        _settings.General.UpdateActionRequested += action => _ = _updates.RequestAsync(action);
        _settings.Projects.RowSelected += _presenter.SelectProjectsRow;
        _settings.Projects.SwitchRequested += projectId => _ = _presenter.SwitchToProjectAsync(projectId);
        _settings.Projects.ActionChosen += (workspaceId, kind) => _ = _presenter.ChooseProjectActionAsync(workspaceId, kind);
        // Only the confirmed choice reaches the presenter; the event's first two arguments are
        // dropped.
        _settings.Projects.ActionConfirmed += (_, _, choice) => _ = _presenter.ConfirmProjectActionAsync(choice);
        _settings.Projects.ActionCancelled += _presenter.CancelProjectAction;
        _settings.Projects.InviteRequested += (workspaceId, email) => _ = _presenter.InviteToProjectAsync(workspaceId, email);
        _settings.Projects.RestoreRequested += workspaceId => _ = _presenter.RestoreProjectAsync(workspaceId);
        _settings.Projects.InvitationAccepted += inviteId => _ = _presenter.AcceptProjectInvitationAsync(inviteId);
        // A new project started from Settings opens the sheet with shared set.
        _settings.Projects.NewProjectRequested += () => _presenter.OpenNewProjectSheet(shared: true);
        _settings.Projects.ReportingTurnOnRequested += workspaceId =>
        {
            // The pane's reporting group is the workspace's first project's.
            if (_presenter.State.Workspaces.Workspaces.FirstOrDefault(workspace => workspace.Id == workspaceId) is { Projects: [var project, ..] })
            {
                // Nothing happens when no workspace has this id or it lists no projects. For a
                // workspace with projects P1 and P2, the request names P1.
                _presenter.AskToTurnOnAgentReporting(workspaceId, project.Id);
            }
        };
        // The workspace id is not passed on; the presenter rereads agent reporting as a whole.
        _settings.Projects.ReportingRetryRequested += workspaceId => _ = _presenter.ReadAgentReportingAsync();
        _settings.Projects.ManageConnectionsRequested += () => _presenter.OpenSettings(SettingsTab.Connections);
        _settings.Projects.RenameRefusalDismissed += _presenter.DismissRenameRefusal;
        _settings.Teams.NewTeamRequested += _presenter.OpenTeamCreate;
        _settings.Teams.CreateNameEdited += _presenter.EditTeamCreateName;
        _settings.Teams.CreateRequested += () => _ = _presenter.CreateTeamAsync();
        _settings.Teams.CreateCancelled += _presenter.CancelTeamCreate;
        _settings.Teams.InviteEdited += _presenter.EditTeamInvite;
        _settings.Teams.InviteRequested += teamId => _ = _presenter.InviteToTeamAsync(teamId);
        _settings.Teams.RoleChangeRequested += (teamId, memberId, role) => _ = _presenter.SetTeamMemberRoleAsync(teamId, memberId, role);
        _settings.Teams.PolicyRequested += (teamId, policy) => _ = _presenter.SetTeamCreationPolicyAsync(teamId, policy);
        _settings.Teams.LinkRequested += teamId => _ = _presenter.LinkTeamToCompanyAsync(teamId);
        _settings.Teams.UnlinkRequested += teamId => _ = _presenter.UnlinkTeamFromCompanyAsync(teamId);
        _settings.Teams.LeaveAsked += _presenter.AskToLeaveTeam;
        _settings.Teams.LeaveCancelled += _presenter.CancelLeaveTeam;
        _settings.Teams.LeaveConfirmed += teamId => _ = _presenter.LeaveTeamAsync(teamId);
        _settings.Plan.OpenBillingRequested += teamId => _ = _presenter.OpenBillingAsync(teamId);
        _settings.Plan.RefreshRequested += () => _ = _presenter.RefreshPlanAsync();
        _settings.Sync.RefreshRequested += () => _ = _presenter.RefreshSyncAsync();
    }

    private void RenderSections(ShellState state, DateTimeOffset now)
    {
        // The Brief page takes precedence: while it shows, none of the three sections is shown,
        // whatever state.Section holds.
        var brief = state.ShowsBrief;
        var headsUp = !brief && state.Section == NavigationSection.HeadsUp;
        var momentum = !brief && state.Section == NavigationSection.Momentum;
        var settings = !brief && state.Section == NavigationSection.Settings;
        Show(_headsUp.Root, headsUp);
        Show(_momentum.Root, momentum);
        Show(_settings.Root, settings);
        if (headsUp)
        {
            // Comparing with the row last drawn makes the token rise once per selection change,
            // not once per render.
            if (state.HeadsUpSelected != _headsUpSelected)
            {
                _headsUpSelected = state.HeadsUpSelected;
                _headsUpReveal++;
            }

            // Heads Up is projected and updated only while shown; a hidden section is not updated.
            _headsUp.Update(
                HeadsUpPresentation.For(state),
                HeadsUpDetail.For(state),
                state.AcceptsGesture,
                _headsUpReveal,
                AgentNoticePresentation.ForHeadsUp(state));
        }

        if (momentum)
        {
            _momentum.Update(state);
            // The Away pane inside Momentum is updated only while the Away tab is chosen.
            if (state.MomentumTab == MomentumTab.Away)
            {
                _away.Update(AvailabilityPresentation.For(state));
            }
        }

        if (settings)
        {
            // Settings text is formatted for the machine's local time zone and current culture,
            // and the General pane's update state comes from the controller.
            _settings.Update(
                SettingsPresentation.For(state, now, TimeZoneInfo.Local, CultureInfo.CurrentCulture),
                _updates.State);
        }

        // Unlike the sections above, the Brief view is updated even when hidden, then with a null
        // presentation and a null brief.
        _brief.Update(brief ? BriefPagePresentation.From(state.Brief, now) : null, brief ? state.Brief : null, now);
    }
}
