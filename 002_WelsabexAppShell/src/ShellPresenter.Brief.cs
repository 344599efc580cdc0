using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

// The Brief page (sections, sprints, conflicts), sprint settings and the board's held sprint writes.
public sealed partial class ShellPresenter
{
    /// <summary>Reads the open Brief again.</summary>
    public Task RefreshBriefAsync() => throw new NotImplementedException("fill: Brief");

    /// <summary>Shows one page (tab) of the Brief.</summary>
    public void ShowBriefPage(BriefPage page) => throw new NotImplementedException("fill: Brief");

    public void DismissBriefNotice() => throw new NotImplementedException("fill: Brief");

    public void EditBriefSection(BriefSectionName name) => throw new NotImplementedException("fill: Brief");

    public void ChangeBriefSection(BriefSectionEdit edit) => throw new NotImplementedException("fill: Brief");

    public void EditBriefImpact() => throw new NotImplementedException("fill: Brief");

    public void AddBriefDecision() => throw new NotImplementedException("fill: Brief");

    public void ChooseBriefConflict(BriefSectionKey section, BriefConflictChoice choice) => throw new NotImplementedException("fill: Brief");

    public void NewBriefSprint() => throw new NotImplementedException("fill: Brief");

    public void EditBriefSprint(Guid sprintId) => throw new NotImplementedException("fill: Brief");

    public void AskToEndSprint(Guid sprintId) => throw new NotImplementedException("fill: Brief");

    public void AskToReopenSprint(Guid sprintId) => throw new NotImplementedException("fill: Brief");

    public void ToggleClosedSprint(Guid sprintId) => throw new NotImplementedException("fill: Brief");

    public void ChangeBriefGoal(string goal) => throw new NotImplementedException("fill: Brief");

    public void ChangeBriefImpact(string impact) => throw new NotImplementedException("fill: Brief");

    public void ChangeBriefReason(string reason) => throw new NotImplementedException("fill: Brief");

    public void ChangeBriefDates(DateOnly? starts, DateOnly? ends) => throw new NotImplementedException("fill: Brief");

    public void ChooseBriefPreset(SprintPreset preset) => throw new NotImplementedException("fill: Brief");

    public void ChangeReopenEnd(DateOnly? ends) => throw new NotImplementedException("fill: Brief");

    public void CancelBriefEdit() => throw new NotImplementedException("fill: Brief");

    public Task SubmitBriefEditAsync() => throw new NotImplementedException("fill: Brief");

    public void CancelSprintConfirm() => throw new NotImplementedException("fill: Brief");

    public Task ConfirmSprintAsync() => throw new NotImplementedException("fill: Brief");

    // MARK: - Sprint settings

    public Task SwitchWorkInSprintsAsync(bool on) => throw new NotImplementedException("fill: Brief");

    public void TickSprintOne(bool start) => throw new NotImplementedException("fill: Brief");

    public void ChangeSprintOneGoal(string goal) => throw new NotImplementedException("fill: Brief");

    public void ChangeSprintOneImpact(string impact) => throw new NotImplementedException("fill: Brief");

    public void ChangeSprintOneDates(DateOnly starts, DateOnly ends) => throw new NotImplementedException("fill: Brief");

    public void ChooseSprintOnePreset(SprintPreset preset) => throw new NotImplementedException("fill: Brief");

    public void TickUnfinishedTasks(bool carry) => throw new NotImplementedException("fill: Brief");

    /// <summary>Chooses who may coordinate (true) or propose (false).</summary>
    public Task ChooseAgentRuleAsync(bool coordinate, AgentRule rule) => throw new NotImplementedException("fill: Brief");

    public Task TickRuleAgentAsync(bool coordinate, Guid agent, bool included) => throw new NotImplementedException("fill: Brief");

    public Task ClearCoordinatorAsync() => throw new NotImplementedException("fill: Brief");

    /// <summary>Reads the sprint settings of the shown target again.</summary>
    private Task RefreshSprintsSettingsAsync() => throw new NotImplementedException("fill: Brief");

    private void ReplaceSprintsSettings(Func<SprintsSettingsState, SprintsSettingsState> change) =>
        Replace(State with { SprintsSettings = change(State.SprintsSettings) });

    private static SprintsSettingsState SettleSprintsSettings(
        SprintsSettingsState settings, SentSettings sent, BriefWriteResult result, BriefRefusal? refusal) =>
        throw new NotImplementedException("fill: Brief");

    private Task<BriefWriteResult> WriteSprintsSettingsAsync(string token, BriefTarget target, SentSettings sent) =>
        throw new NotImplementedException("fill: Brief");

    // MARK: - Heads Up proposals

    /// <summary>Answers a Brief proposal from the Heads Up detail.</summary>
    public Task AnswerProposalAsync(Guid proposalId, ProposalAnswer answer) => throw new NotImplementedException("fill: Brief");

    /// <summary>Sends again an answer whose fate was not confirmed.</summary>
    public Task RetryProposalAnswerAsync(Guid proposalId) => throw new NotImplementedException("fill: Brief");
}
