using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

// The Brief page (sections, sprints, conflicts), sprint settings and the board's held sprint writes.
public sealed partial class ShellPresenter
{
    /// <summary>Reads the open Brief again.</summary>
    public async Task RefreshBriefAsync()
    {
        if (Brief is not { } client || State.Brief.Target is not { } target)
        {
            return;
        }

        var generation = State.Brief.Generation + 1;
        Replace(State with { Brief = State.Brief.Loading(generation) });
        try
        {
            var read = await WithBriefTokenAsync(token =>
                client.ReadBriefAsync(_appliedApiBaseUrl!, token, target.WorkspaceId, target.ProjectId)).ConfigureAwait(true);
            Replace(State with { Brief = State.Brief.Loaded(generation, read) });
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Replace(State with { Brief = State.Brief.LoadFailed(generation, BriefLoadError(error)) });
        }

        // A take that met a colleague's change and clashes nowhere goes out again, rebased onto this read.
        if (State.Brief.Edit?.Phase is BriefEditPhase.Conflict.Cleared)
        {
            await SendBriefStepAsync(State.Brief.Continuing(DeviceDay.From(Time), NewCommandId())).ConfigureAwait(true);
        }
    }

    /// <summary>Shows one page (tab) of the Brief.</summary>
    public void ShowBriefPage(BriefPage page) => ReplaceBrief(brief => brief.Showing(page));

    public void DismissBriefNotice() => ReplaceBrief(brief => brief.NoticeDismissed());

    public void EditBriefSection(BriefSectionName name) => ReplaceBrief(brief => brief.EditingSection(name, NewCommandId()));

    public void ChangeBriefSection(BriefSectionEdit edit) => ReplaceBrief(brief => brief.SectionChanged(edit));

    /// <summary>Edits the project's Impact, from the Sprints page: its own page opens with its editor.</summary>
    public void EditBriefImpact() => ReplaceBrief(brief =>
        brief.EditingSection(BriefSectionName.Impact, NewCommandId()) is var editing && !ReferenceEquals(editing, brief)
            ? editing.Showing(new BriefPage.Section(BriefSectionName.Impact))
            : brief);

    /// <summary>Adds a decision dated today, lasting until it is scoped to a sprint.</summary>
    public void AddBriefDecision() =>
        ChangeBriefSection(new BriefSectionEdit.AddDecision(DeviceDay.From(Time).Today, null));

    public void ChooseBriefConflict(BriefSectionKey section, BriefConflictChoice choice) =>
        ReplaceBrief(brief => brief.Choosing(section, choice));

    public void NewBriefSprint() => ReplaceBrief(brief => brief.NewSprint(DeviceDay.From(Time), NewCommandId()));

    public void EditBriefSprint(Guid sprintId) => ReplaceBrief(brief => brief.EditingSprint(sprintId, NewCommandId()));

    public void AskToEndSprint(Guid sprintId) => ReplaceBrief(brief => brief.AskingToEnd(sprintId, NewCommandId()));

    public void AskToReopenSprint(Guid sprintId) => ReplaceBrief(brief => brief.AskingToReopen(sprintId, NewCommandId()));

    public void ToggleClosedSprint(Guid sprintId) => ReplaceBrief(brief => brief.Toggled(sprintId));

    public void ChangeBriefGoal(string goal) => ReplaceBrief(brief => brief.GoalChanged(goal));

    public void ChangeBriefImpact(string impact) => ReplaceBrief(brief => brief.ImpactChanged(impact));

    public void ChangeBriefReason(string reason) => ReplaceBrief(brief => brief.ReasonChanged(reason));

    /// <summary>New sprint dates from the pickers; a cleared picker changes nothing.</summary>
    public void ChangeBriefDates(DateOnly? starts, DateOnly? ends)
    {
        if (starts is { } first && ends is { } last)
        {
            ReplaceBrief(brief => brief.DatesChanged(first, last));
        }
    }

    public void ChooseBriefPreset(SprintPreset preset) => ReplaceBrief(brief => brief.PresetChosen(preset, DeviceDay.From(Time)));

    public void ChangeReopenEnd(DateOnly? ends) => ReplaceBrief(brief => brief.ReopenEndChanged(ends));

    public void CancelBriefEdit() => ReplaceBrief(brief => brief.Cancelled());

    public Task SubmitBriefEditAsync() =>
        Brief is null ? Task.CompletedTask : SendBriefStepAsync(State.Brief.Submitting(DeviceDay.From(Time), NewCommandId()));

    public void CancelSprintConfirm() => ReplaceBrief(brief => brief.ConfirmCancelled());

    public Task ConfirmSprintAsync() => Brief is null ? Task.CompletedTask : SendBriefStepAsync(State.Brief.Confirming());

    private void ReplaceBrief(Func<BriefPageState, BriefPageState> change)
    {
        var next = change(State.Brief);
        if (!ReferenceEquals(next, State.Brief))
        {
            Replace(State with { Brief = next });
        }
    }

    /// <summary>
    /// Takes the page's step and sends the write it made, if any: the editor or decision that sent it hears
    /// the answer, and the Brief, the board's sprint strip and the board read again.
    /// </summary>
    private async Task SendBriefStepAsync((BriefPageState State, BriefWrite? Write) step)
    {
        Replace(State with { Brief = step.State });
        if (step.Write is not { } write || Brief is not { } client || step.State.Target is not { } target)
        {
            return;
        }

        BriefRefusal? refusal = null;
        try
        {
            await WithBriefTokenAsync(token => SendBriefWriteAsync(client, token, target, write)).ConfigureAwait(true);
        }
        catch (SharedApiException error)
        {
            refusal = BriefRefusal.From(error);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            refusal = BriefRefusal.Unreached(error is AuthException
                ? BriefTokens.NotSignedInFailure().Message
                : "Welsabex couldn’t confirm this change. Try again: it won’t be saved twice.");
        }

        // A visit that moved on to another project hears nothing of this write.
        if (_boardDisposed || State.Brief.Target != target)
        {
            return;
        }

        Replace(State with
        {
            Brief = refusal is null ? State.Brief.Landed(write) : State.Brief.Refused(write, refusal, NewCommandId()),
        });
        var landed = refusal is null || BriefRefusals.MeansLanded(refusal);
        if (landed || BriefRefusals.Refetches(refusal!) || !refusal!.IsDefinite)
        {
            await RefreshBriefAsync().ConfigureAwait(true);
        }

        if (landed)
        {
            // The sprint strip and the board's sprint picker follow what the Brief now says.
            Replace(State with { BoardBrief = BoardBriefRead.NotAsked.Instance });
            RefreshSprintBoard();
        }
    }

    private Task SendBriefWriteAsync(IBriefClient client, string token, BriefTarget target, BriefWrite write)
    {
        var (url, ws, project) = (_appliedApiBaseUrl!, target.WorkspaceId, target.ProjectId);
        return write switch
        {
            BriefWrite.Sections sections => client.WriteSectionsAsync(
                url, token, ws, project, write.CommandId, sections.BaseRevision, sections.Written, sections.Reason),
            BriefWrite.Start start => client.StartSprintAsync(url, token, ws, project, write.CommandId, start.Body),
            BriefWrite.EditSprint edit => client.EditSprintAsync(url, token, ws, project, edit.SprintId, write.CommandId, edit.Body),
            BriefWrite.EndSprint end => client.EndSprintAsync(url, token, ws, project, end.SprintId, write.CommandId),
            BriefWrite.ReopenSprint reopen => client.ReopenSprintAsync(url, token, ws, project, reopen.SprintId, write.CommandId, reopen.Ends),
            _ => throw new ArgumentOutOfRangeException(nameof(write)),
        };
    }

    /// <summary>The sentence a failed Brief read shows.</summary>
    private static string BriefLoadError(Exception error) => error switch
    {
        SharedApiException api => api.Message,
        AuthException => BriefTokens.NotSignedInFailure().Message,
        _ => "The Brief could not be loaded. Try again.",
    };

    // MARK: - Sprint settings

    public Task SwitchWorkInSprintsAsync(bool on) =>
        ApplySprintsSettingsStepAsync(State.SprintsSettings.Switching(on, DeviceDay.From(Time), NewCommandId()));

    public void TickSprintOne(bool start) =>
        ReplaceSprintsSettings(settings => settings.StartTicked(start, DeviceDay.From(Time)));

    public void ChangeSprintOneGoal(string goal) =>
        ReplaceSprintsSettings(settings => settings.StartChanged(draft => draft.WithGoal(goal)));

    public void ChangeSprintOneImpact(string impact) =>
        ReplaceSprintsSettings(settings => settings.StartChanged(draft => draft.WithImpact(impact)));

    public void ChangeSprintOneDates(DateOnly starts, DateOnly ends) =>
        ReplaceSprintsSettings(settings => settings.StartChanged(draft => draft with { Starts = starts, Ends = ends }));

    public void ChooseSprintOnePreset(SprintPreset preset) =>
        ReplaceSprintsSettings(settings => settings.StartChanged(draft => draft.WithPreset(preset, DeviceDay.From(Time))));

    public void TickUnfinishedTasks(bool carry) =>
        ReplaceSprintsSettings(settings => settings.StartChanged(draft => draft with { WithUnfinishedTasks = carry }));

    /// <summary>Chooses who may coordinate (true) or propose (false).</summary>
    public Task ChooseAgentRuleAsync(bool coordinate, AgentRule rule) =>
        ApplySprintsSettingsStepAsync(State.SprintsSettings.RuleChosen(coordinate, rule, NewCommandId()));

    public Task TickRuleAgentAsync(bool coordinate, Guid agent, bool included) =>
        ApplySprintsSettingsStepAsync(State.SprintsSettings.AgentTicked(coordinate, agent, included, NewCommandId()));

    public Task ClearCoordinatorAsync() =>
        ApplySprintsSettingsStepAsync(State.SprintsSettings.Clearing(NewCommandId()));

    /// <summary>Reads the sprint settings of the open shared project again.</summary>
    private async Task RefreshSprintsSettingsAsync()
    {
        if (Brief is not { } client || BriefTarget.Of(State.ActiveSharedBinding) is not { } target)
        {
            return;
        }

        var generation = State.SprintsSettings.Generation + 1;
        ReplaceSprintsSettings(settings => settings.For(target).Loading(generation));
        Func<SprintsSettingsState, SprintsSettingsState> settle;
        try
        {
            var (read, settings) = await WithBriefTokenAsync(async token => (
                await client.ReadBriefAsync(_appliedApiBaseUrl!, token, target.WorkspaceId, target.ProjectId).ConfigureAwait(true),
                await client.ReadSettingsAsync(_appliedApiBaseUrl!, token, target.WorkspaceId, target.ProjectId).ConfigureAwait(true)))
                .ConfigureAwait(true);
            settle = state => state.Loaded(generation, read, settings);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            settle = state => state.LoadFailed(generation, BriefLoadError(error));
        }

        // A read for a project no longer shown is dropped.
        if (State.SprintsSettings.Target == target)
        {
            ReplaceSprintsSettings(settle);
        }
    }

    private void ReplaceSprintsSettings(Func<SprintsSettingsState, SprintsSettingsState> change) =>
        Replace(State with { SprintsSettings = change(State.SprintsSettings) });

    private static SprintsSettingsState SettleSprintsSettings(
        SprintsSettingsState settings, SentSettings sent, BriefWriteResult result, BriefRefusal? refusal) =>
        refusal is null ? settings.Landed(sent, result) : settings.Refused(sent, refusal);

    private Task<BriefWriteResult> WriteSprintsSettingsAsync(string token, BriefTarget target, SentSettings sent) =>
        Brief is { } client
            ? client.WriteSettingsAsync(_appliedApiBaseUrl!, token, target.WorkspaceId, target.ProjectId, sent.CommandId, sent.Write)
            : Task.FromException<BriefWriteResult>(new SharedApiException("Welsabex couldn’t reach the Brief.", isTransport: true));

    // MARK: - Held sprint writes

    /// <summary>Asks the held sprint write once and settles it as landed, to retry, or ended.</summary>
    private async Task AskHeldSprintWriteAsync(HeldSprintWrite held)
    {
        if (Brief is not { } client)
        {
            return;
        }

        BriefRefusal? refusal = null;
        try
        {
            // Only the account that held the write sends it; any other reads as signed out.
            if (State.SignedInAccountId != held.Account)
            {
                throw BriefTokens.NotSignedInFailure();
            }

            await WithBriefTokenAsync(token => client.SetTaskSprintAsync(
                _appliedApiBaseUrl!, token, held.Target.WorkspaceId, held.Target.ProjectId,
                held.TaskId, held.CommandId, held.SprintId)).ConfigureAwait(true);
        }
        catch (SharedApiException error)
        {
            refusal = BriefRefusal.From(error);
        }
        catch (AuthException)
        {
            refusal = BriefRefusal.From(BriefTokens.NotSignedInFailure());
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            refusal = BriefRefusal.Unreached("Welsabex couldn’t confirm this change. Try again: it won’t be saved twice.");
        }

        // Only the write still held for the task is settled; a newer one for it stands.
        if (_boardDisposed || !State.HeldSprintWrites.Contains(held))
        {
            return;
        }

        var rest = State with { HeldSprintWrites = State.HeldSprintWrites.Remove(held) };
        var watched = CreatedTaskFor(State, held) is not null && State.Creating is { SprintStatus: { } status } creator && status.ItemId == held.TaskId
            ? creator
            : null;
        Replace(held.After(refusal, Time.GetUtcNow()).Match(
            landed: () => watched is null ? rest : rest with
            {
                Creating = watched with { SprintStatus = watched.SprintStatus with { Line = "Task created." } },
            },
            retry: next => State.WithHeldSprintWrite(next),
            ended: line => watched is null ? rest : rest with
            {
                Creating = watched with { SprintStatus = watched.SprintStatus with { Line = line, FindWithoutSprint = true } },
            }));
        if (refusal is null)
        {
            RefreshSprintBoard();
        }
    }

    // MARK: - The tech-debt drawer

    /// <summary>Closes the surface's tech-debt drawer (the drawer's close button).</summary>
    public void CloseTechDebtDrawer(SprintSurface surface)
    {
        if (State.Ui(surface).DrawerOpen)
        {
            ToggleTechDebtDrawer(surface);
        }
    }

    /// <summary>
    /// Pulls a task out of the surface's tech-debt drawer into the sprint chosen, or, with none chosen, into
    /// the only sprint offered (no sprint when none is); with several offered and none chosen nothing is sent.
    /// </summary>
    public Task PullFromTechDebtAsync(SprintSurface surface, string taskId, SprintFilter? chosen) =>
        BoardSprintPresentation.PullTarget(State.BriefOf(surface), chosen) is { } target
            ? SendBriefHostWriteAsync(surface, new BriefHostWrite.Scope(taskId, AgentScope.PullIn(target)))
            : Task.CompletedTask;

    // MARK: - Heads Up proposals

    /// <summary>Answers a Brief proposal from the Heads Up detail.</summary>
    public Task AnswerProposalAsync(Guid proposalId, ProposalAnswer answer) =>
        BriefTarget.Of(State.ActiveSharedBinding) is { } target
        && State.ProposalAnswers.For(target, proposalId) is not (ProposalAnswerState.Sending or ProposalAnswerState.Answered)
            ? AnswerProposalAsync(target, proposalId, answer, NewCommandId(), isResend: false)
            : Task.CompletedTask;

    /// <summary>Sends again an answer whose fate was not confirmed.</summary>
    public Task RetryProposalAnswerAsync(Guid proposalId) =>
        BriefTarget.Of(State.ActiveSharedBinding) is { } target
        && State.ProposalAnswers.For(target, proposalId) is ProposalAnswerState.Unconfirmed unconfirmed
            ? AnswerProposalAsync(target, proposalId, unconfirmed.Answer, unconfirmed.CommandId, isResend: true)
            : Task.CompletedTask;
}
