/*
 * Exercises the Brief page, the sprint settings, the board's sprint strip and card menu, and what
 * happens when a write meets someone else's change. Most tests share project "p1", drive the
 * presenter and wait with shell.Until for the state it settles in. A BriefClient using the same
 * access token writes to the server directly, outside the shell, to make changes the presenter did
 * not make. The last test is pure: it feeds refusals to HeldSprintWrite.After and checks when the
 * next attempt is due and when the write ends.
 */
using Welsabex.App.Shell;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.Tests;

/// <summary>Jobs 17, 26, 15 and 16 through ShellPresenter: the Brief page and sprints, sprint settings, the card menu's sprint and kind, the sprint filter and the tech-debt drawer.</summary>
public sealed class BriefTests(StandIns stand) : IClassFixture<StandIns>
{
    /// <summary>Makes the shell's project "p1" shared, as <see cref="AccountTests.ShareP1Async"/> does.</summary>
    private static async Task<BriefTarget> ShareAsync(Shell shell)
    {
        var (workspace, project) = await AccountTests.ShareP1Async(shell);
        return new BriefTarget(workspace, project);
    }

    /// <summary>A shared project whose Brief page is open and read, working in sprints when <paramref name="sprints"/>.</summary>
    private async Task<(Shell Shell, BriefTarget Target)> BriefAsync(bool sprints)
    {
        // The shell is returned undisposed; each caller hands it to await using.
        var shell = await Shell.StartAsync(stand);
        var target = await ShareAsync(shell);
        if (sprints)
        {
            // The settings must be read before the switch is made, hence the wait.
            shell.Presenter.OpenSettings(SettingsTab.Projects);
            await shell.Until(state => state.SprintsSettings.Read is not null);
            await shell.Presenter.SwitchWorkInSprintsAsync(true);
        }

        shell.Presenter.OpenBriefPage();
        // Matching WorksInSprints to the request makes sure the Brief read comes after the switch,
        // not before it.
        await shell.Until(state => state.Brief.Read is { } read && read.WorksInSprints == sprints);
        return (shell, target);
    }

    /// <summary>
    /// The page is built against the current time, since the presentation takes a moment to judge
    /// by.
    /// </summary>
    private static BriefPagePresentation Page(ShellState state) => BriefPagePresentation.From(state.Brief, DateTimeOffset.UtcNow);

    [Fact]
    public async Task The_Brief_page_reads_and_a_section_is_edited()
    {
        var (shell, _) = await BriefAsync(sprints: false);
        // The tuple is deconstructed first, then the shell is handed to await using, so it is
        // disposed when the test ends.
        await using var _ = shell;
        var presenter = shell.Presenter;

        // Show the section, open its editor, add a rule, set the text of rule 0, give a reason,
        // then submit.
        presenter.ShowBriefPage(new BriefPage.Section(BriefSectionName.HouseRules));
        presenter.EditBriefSection(BriefSectionName.HouseRules);
        presenter.ChangeBriefSection(new BriefSectionEdit.AddRule());
        presenter.ChangeBriefSection(new BriefSectionEdit.RuleText(0, "Small changes"));
        presenter.ChangeBriefReason("We agreed");
        await presenter.SubmitBriefEditAsync();

        // The editor closing and the single rule appearing together mark the write as read back.
        var read = await shell.Until(state => state.Brief.Edit is null && state.Brief.Read!.Sections.HouseRules.Rules.Length == 1);
        var section = Page(read).Section!;
        Assert.Equal("Small changes", Assert.Single(((BriefSection.HouseRules)section.Read!).Rules));
        Assert.True(section.CanEdit);
    }

    [Fact]
    public async Task Sprint_One_started_from_the_settings_shows_on_the_boards_sprint_strip()
    {
        await using var shell = await Shell.StartAsync(stand);
        await ShareAsync(shell);
        // The board's Brief is read first, so the chip awaited below must come from a later read.
        await shell.Until(state => state.BoardBrief is BoardBriefRead.Read);
        shell.Presenter.OpenSettings(SettingsTab.Projects);
        await shell.Until(state => state.SprintsSettings.Read is not null);
        // Sprint One is ticked before the switch so that switching on starts it.
        shell.Presenter.TickSprintOne(true);
        await shell.Presenter.SwitchWorkInSprintsAsync(true);

        // The board reads its Brief again: the chip shows from the read that says sprints are worked in.
        await shell.Until(state => state.BoardBrief is BoardBriefRead.Read { Value.WorksInSprints: true }
            && BoardSprintPresentation.Strip(state, SprintSurface.Board, DateTimeOffset.UtcNow)?.Chip is not null);
    }

    [Fact]
    public async Task A_sprint_is_started_edited_ended_and_reopened()
    {
        var (shell, _) = await BriefAsync(sprints: true);
        await using var _ = shell;
        var presenter = shell.Presenter;

        presenter.NewBriefSprint();
        presenter.ChangeBriefGoal("Ship the beta");
        await presenter.SubmitBriefEditAsync();
        // Only one open sprint must exist after the first submit.
        var started = await shell.Until(state => state.Brief.Edit is null && state.Brief.Read!.SprintsOpen.Length == 1);
        var sprint = started.Brief.Read!.SprintsOpen[0];
        Assert.Equal("Ship the beta", Assert.Single(Page(started).Sprints!.Open).Goal);

        presenter.EditBriefSprint(sprint.Id);
        presenter.ChangeBriefGoal("Ship the beta to ten teams");
        // Keeps the start and brings the end one day earlier, so the wait can tell the edited
        // sprint by both its goal and its end.
        presenter.ChangeBriefDates(sprint.Starts, sprint.Ends.AddDays(-1));
        await presenter.SubmitBriefEditAsync();
        await shell.Until(state => state.Brief.Edit is null && state.Brief.Read!.Open(sprint.Id) is { Goal: "Ship the beta to ten teams" } open && open.Ends == sprint.Ends.AddDays(-1));

        presenter.AskToEndSprint(sprint.Id);
        await presenter.ConfirmSprintAsync();
        // Ending the sprint moves it to the closed list once the confirmation is gone.
        await shell.Until(state => state.Brief.Confirm is null && state.Brief.Read!.Closed(sprint.Id) is not null);
        // Toggling a closed sprint expands it on the page.
        presenter.ToggleClosedSprint(sprint.Id);
        Assert.True(Assert.Single(Page(shell.State).Sprints!.Closed).IsExpanded);

        presenter.AskToReopenSprint(sprint.Id);
        // Reopening restores the original end date, and the wait checks for it on the open sprint.
        presenter.ChangeReopenEnd(sprint.Ends);
        await presenter.ConfirmSprintAsync();
        await shell.Until(state => state.Brief.Confirm is null && state.Brief.Read!.Open(sprint.Id)?.Ends == sprint.Ends);
    }

    [Fact]
    public async Task Work_in_sprints_is_turned_on_with_Sprint_One_and_an_agent_may_propose()
    {
        await using var shell = await Shell.StartAsync(stand);
        await ShareAsync(shell);
        var presenter = shell.Presenter;
        presenter.OpenSettings(SettingsTab.Projects);
        await shell.Until(state => state.SprintsSettings.Read is not null);

        presenter.TickSprintOne(true);
        presenter.ChangeSprintOneGoal("First slice");
        presenter.TickUnfinishedTasks(true);
        await presenter.SwitchWorkInSprintsAsync(true);
        // The wait needs both the switch read back and no write in flight.
        var on = await shell.Until(state => state.SprintsSettings.Read is { WorksInSprints: true } && !state.SprintsSettings.IsWriting);
        Assert.Equal("First slice", Assert.Single(on.SprintsSettings.Read!.SprintsOpen).Goal);
        // Once sprints are worked in, the presentation no longer offers the switch.
        Assert.False(SprintsSettingsPresentation.From(on.SprintsSettings).CanSwitch);

        // An empty list opens the choice of agents; ticking one names it alone.
        var agent = Guid.NewGuid();
        // Choosing a listed rule with no agents opens the choice of agents rather than saving an
        // empty list.
        await presenter.ChooseAgentRuleAsync(false, new AgentRule.Listed([]));
        Assert.True(shell.State.SprintsSettings.ChoosingProposers);
        await presenter.TickRuleAgentAsync(false, agent, true);
        await shell.Until(state => state.SprintsSettings.Settings?.Propose == new AgentRule.Listed([agent]));
    }

    [Fact]
    public async Task Sprint_One_takes_the_unfinished_tasks_and_Clear_vacates_the_agent_coordinating()
    {
        await using var shell = await Shell.StartAsync(stand);
        await ShareAsync(shell);
        var session = shell.Auth.State.CurrentSession!;
        SyncCredential me = new(session.Tokens.AccessToken, session.User.Id.ToString());
        await shell.Sync.OpenAsync(me, "p1");
        // One task is left in Backlog and one in Done, written straight through Sync.
        foreach (var (lane, title) in new[] { (WorkLane.Backlog, "Open work"), (WorkLane.Done, "Finished") })
            await shell.Sync.DispatchAsync(me, WorkLaneCommands.Create(WorkspaceCommand.NewCommandId(), lane, title, "", "")!);
        var presenter = shell.Presenter;
        presenter.OpenSettings(SettingsTab.Projects);
        await shell.Until(state => state.SprintsSettings.Read is not null);

        presenter.TickSprintOne(true);
        presenter.TickUnfinishedTasks(true);
        await presenter.SwitchWorkInSprintsAsync(true);
        var on = await shell.Until(state => state.SprintsSettings.Read is { WorksInSprints: true } && !state.SprintsSettings.IsWriting);
        await shell.AgentAsync("coordinator", new { agent_id = Guid.NewGuid() });
        await presenter.ClearCoordinatorAsync();
        await shell.Until(state => state.SprintsSettings.Message == "The coordinator was cleared.");

        // Filtering by Sprint One must show only the unfinished task: the Done task was not taken
        // into the sprint.
        var sprint = SprintFilter.Sprint(on.SprintsSettings.Read!.SprintsOpen[0].Id.ToString());
        presenter.ChooseSprintFilter(SprintSurface.Board, sprint);
        await shell.Until(state => Titles(state) is ["Open work"] && state.SharedSprints?.Pick == sprint);
    }

    /// <summary>
    /// A shared project working in sprints, with Sprint 1 open, whose board the presenter reads with the
    /// <paramref name="titles"/> made on it; answers the sprint and the tasks' ids.
    /// </summary>
    private async Task<(Shell Shell, string Sprint, string[] Tasks)> SprintBoardAsync(params string[] titles)
    {
        var (shell, _) = await BriefAsync(sprints: true);
        shell.Presenter.NewBriefSprint();
        await shell.Presenter.SubmitBriefEditAsync();
        // Submitting a new sprint with no goal still opens one; its id is kept as text for
        // SprintFilter.Sprint.
        var sprint = (await shell.Until(state => state.Brief.Read!.SprintsOpen.Length == 1)).Brief.Read!.SprintsOpen[0].Id.ToString();
        var session = shell.Auth.State.CurrentSession!;
        SyncCredential me = new(session.Tokens.AccessToken, session.User.Id.ToString());
        await shell.Sync.OpenAsync(me, "p1");
        List<string> tasks = [];
        foreach (var title in titles)
        {
            var made = await shell.Sync.DispatchAsync(me, WorkLaneCommands.Create(WorkspaceCommand.NewCommandId(), WorkLane.Backlog, title, "", "")!);
            tasks.Add(Assert.IsType<SharedWriteOutcome.Written>(made).CreatedItemId!);
        }

        // The board is read again, and the wait needs the strip's chip and a sprint brief for
        // every created task.
        await shell.Presenter.RetryBoardAsync();
        await shell.Until(state => BoardSprintPresentation.Strip(state, SprintSurface.Board, DateTimeOffset.UtcNow)?.Chip is not null
            && tasks.All(task => BoardSprintPresentation.CardBrief(state, task)?.Sprint is not null));
        return (shell, sprint, [.. tasks]);
    }

    /// <summary>
    /// Titles come from the board dressed for sprints, so the sprint filter and the tech-debt
    /// drawer shape what is counted.
    /// </summary>
    private static string[] Titles(ShellState state) =>
        [.. BoardSprintPresentation.Dressed(BoardPresentation.For(state), state).Columns.SelectMany(column => column.ActiveCards).Select(card => card.Title)];

    [Fact]
    public async Task The_card_menu_moves_a_task_to_a_sprint_and_sets_its_kind()
    {
        var (shell, sprint, tasks) = await SprintBoardAsync("Write the plan");
        await using var _ = shell;
        var presenter = shell.Presenter;
        var brief = BoardSprintPresentation.CardBrief(shell.State, tasks[0])!;
        // The kind to set is found by its title among the kinds the card brief offers.
        var bug = brief.Kinds.First(entry => entry.Title == "Bug");

        // The card brief's sprint entry labelled "Sprint 1" supplies the filter the move takes.
        await presenter.MoveTaskToSprintAsync(tasks[0], brief.Sprint.Entries.First(entry => entry.Label == "Sprint 1").Filter);
        await presenter.SetTaskKindAsync(tasks[0], bug.Choice, bug.Shown);

        presenter.ChooseSprintFilter(SprintSurface.Board, SprintFilter.Sprint(sprint));
        var shown = await shell.Until(state => BoardSprintPresentation.CardBrief(state, tasks[0]) is { KindTitle: "Bug" } && Titles(state).Contains("Write the plan")
            && state.SharedSprints?.Pick == SprintFilter.Sprint(sprint));
        // No notice is left on the board after both menu actions.
        Assert.Null(shown.BoardUi.Notice);
    }

    [Fact]
    public async Task The_board_shows_the_sprint_picked_and_a_task_is_pulled_out_of_tech_debt_into_it()
    {
        var (shell, sprint, tasks) = await SprintBoardAsync("In the sprint", "Someday");
        await using var _ = shell;
        var presenter = shell.Presenter;
        await presenter.MoveTaskToSprintAsync(tasks[0], SprintFilter.Sprint(sprint));
        // The second task goes to tech debt, so the sprint filter below hides it.
        await presenter.MoveTaskToTechDebtAsync(tasks[1]);

        presenter.ChooseSprintFilter(SprintSurface.Board, SprintFilter.Sprint(sprint));
        // With the sprint picked, only the task moved into it is drawn.
        var picked = await shell.Until(state => Titles(state) is ["In the sprint"] && state.SharedSprints?.Pick == SprintFilter.Sprint(sprint));
        Assert.Equal("Sprint 1", BoardSprintPresentation.Strip(picked, SprintSurface.Board, DateTimeOffset.UtcNow)!.Chip!.Label);

        presenter.ToggleTechDebtDrawer(SprintSurface.Board);
        var drawer = BoardSprintPresentation.Strip(shell.State, SprintSurface.Board, DateTimeOffset.UtcNow)!;
        Assert.True(drawer.TechDebtOpen);
        // The drawer lists the tech-debt task alone.
        Assert.Equal("Someday", Assert.Single(drawer.Drawer).Title);

        // With one sprint offered, the pull needs no choice.
        await presenter.PullFromTechDebtAsync(SprintSurface.Board, tasks[1], null);
        // After the pull both tasks are drawn and the drawer is empty.
        await shell.Until(state => Titles(state).Length == 2 && state.SharedTechDebtDrawer is []);
        presenter.CloseTechDebtDrawer(SprintSurface.Board);
        // Closing the drawer clears the board's DrawerOpen flag.
        Assert.False(shell.State.BoardUi.DrawerOpen);

        // The strip's sprint leads to the Brief.
        presenter.OpenBriefPage();
        Assert.True(shell.State.ShowsBrief);
    }

    [Fact]
    public async Task An_edit_that_met_a_colleagues_change_is_rebased_or_held_for_a_choice()
    {
        var (shell, target) = await BriefAsync(sprints: false);
        await using var _ = shell;
        var presenter = shell.Presenter;
        // The colleague's client uses this shell's own token.
        var token = shell.Auth.State.CurrentSession!.Tokens.AccessToken;
        using BriefClient colleague = new();
        // Each colleague write is made against the revision this shell currently reads, so it
        // lands just before the shell's own submit.
        async Task TheyWriteImpactAsync(string text) => await colleague.WriteSectionsAsync(stand.Api, token, target.WorkspaceId, target.ProjectId,
            Guid.NewGuid(), shell.State.Brief.Read!.DocumentRevision, [new BriefSection.Impact(text)], null);

        // They saved the same words: nothing clashes, and the editor closes with nothing more to send.
        presenter.EditBriefImpact();
        presenter.ChangeBriefSection(new BriefSectionEdit.ImpactText("Teams ship weekly"));
        await TheyWriteImpactAsync("Teams ship weekly");
        await presenter.SubmitBriefEditAsync();
        await shell.Until(state => state.Brief.Edit is null && state.Brief.Read!.Sections.Impact.Text == "Teams ship weekly");

        // They saved other words: both are held side by side until one is chosen.
        presenter.EditBriefImpact();
        presenter.ChangeBriefSection(new BriefSectionEdit.ImpactText("Mine"));
        await TheyWriteImpactAsync("Theirs");
        await presenter.SubmitBriefEditAsync();
        var held = await shell.Until(state => state.Brief.Edit?.Phase is BriefEditPhase.Conflict.Held);
        Assert.Equal("Theirs", Page(held).Section!.Conflict!.Theirs is BriefSection.Impact { Text: var theirs } ? theirs : null);
        // While both versions are held, the section cannot be submitted.
        Assert.False(Page(held).Section!.CanSubmit);

        // Choosing mine lifts the hold, and the next submit writes "Mine".
        presenter.ChooseBriefConflict(BriefSectionKey.Impact, BriefConflictChoice.Mine);
        await presenter.SubmitBriefEditAsync();
        await shell.Until(state => state.Brief.Edit is null && state.Brief.Read!.Sections.Impact.Text == "Mine");
    }

    [Fact]
    public async Task A_refused_sprint_write_is_told_where_it_was_made()
    {
        var (shell, target) = await BriefAsync(sprints: true);
        await using var _ = shell;
        var presenter = shell.Presenter;
        var token = shell.Auth.State.CurrentSession!.Tokens.AccessToken;
        using BriefClient colleague = new();
        async Task<Guid> TheyStartAsync()
        {
            var day = DateOnly.FromDateTime(DateTime.UtcNow);
            // Starts a sprint from today to thirteen days on, straight on the server, and answers
            // its id.
            var started = await colleague.StartSprintAsync(stand.Api, token, target.WorkspaceId, target.ProjectId, Guid.NewGuid(),
                new SprintStart(day, day.AddDays(13), "UTC", null, null, null));
            return started.SprintId!.Value;
        }

        // A sprint they ended while it was being edited stops its editor.
        var first = await TheyStartAsync();
        // The refresh lets the Brief page see the colleague's sprint before its editor is opened.
        await presenter.RefreshBriefAsync();
        presenter.EditBriefSprint(first);
        presenter.ChangeBriefGoal("Too late");
        // The sprint is ended after the edit began, so the submit meets a sprint no longer open.
        await colleague.EndSprintAsync(stand.Api, token, target.WorkspaceId, target.ProjectId, first, Guid.NewGuid());
        await presenter.SubmitBriefEditAsync();
        var stopped = await shell.Until(state => state.Brief.Edit?.Phase is BriefEditPhase.Stopped);
        Assert.Equal("That sprint has ended. Reopen it first.", Page(stopped).Sprints!.Orphan!.Message);
        presenter.CancelBriefEdit();

        // Reopening while another sprint is open is refused; the question stays, with the refusal and a new command.
        await TheyStartAsync();
        await presenter.RefreshBriefAsync();
        presenter.AskToReopenSprint(first);
        // The command id is kept before confirming, to compare with the one the refusal leaves
        // behind.
        var asked = shell.State.Brief.Confirm!.CommandId;
        await presenter.ConfirmSprintAsync();
        var refused = await shell.Until(state => state.Brief.Confirm is { IsSending: false, Message: not null });
        // The refusal leaves the question open with a new command id, and the sprint stays closed.
        Assert.NotEqual(asked, refused.Brief.Confirm!.CommandId);
        Assert.NotNull(refused.Brief.Read!.Closed(first));
    }

    [Fact]
    public async Task An_answer_to_a_proposal_no_longer_there_is_refused_in_words()
    {
        await using var shell = await Shell.StartAsync(stand);
        var target = await ShareAsync(shell);
        var proposal = Guid.NewGuid();

        // The proposal id is new, so the server holds no such proposal.
        await shell.Presenter.AnswerProposalAsync(proposal, ProposalAnswer.Accept);

        var refused = Assert.IsType<ProposalAnswerState.Refused>(shell.State.ProposalAnswers.For(target, proposal));
        Assert.Equal("This proposal is no longer there.", refused.Message);
    }

    [Fact]
    public void A_held_sprint_write_waits_longer_each_time_and_ends_when_its_task_stays_gone()
    {
        var now = DateTimeOffset.UtcNow;
        var held = HeldSprintWrite.For("ann", new BriefTarget(Guid.NewGuid(), Guid.NewGuid()), "t1", Guid.NewGuid(), Guid.NewGuid(), now);
        static BriefRefusal Refusal(string? code, int status) => BriefRefusal.From(new SharedApiException("no", code, status, isDefiniteRefusal: true));
        HeldSprintWrite Retry(HeldSprintWrite write, BriefRefusal? refusal, DateTimeOffset at) =>
            Assert.IsType<HeldSprintFate.Retry>(write.After(refusal, at)).Next;

        // No refusal means the write landed.
        Assert.IsType<HeldSprintFate.Landed>(held.After(null, now));
        var unreached = Retry(held, BriefRefusal.Unreached("lost"), now);
        // A first unreached attempt counts one attempt and is due again one second later.
        Assert.Equal((1, now.AddSeconds(1)), (unreached.Attempts, unreached.NextAttemptAt));
        // A second unreached attempt waits two seconds from the same moment.
        Assert.Equal(now.AddSeconds(2), Retry(unreached, BriefRefusal.Unreached("lost"), now).NextAttemptAt);

        // Signed out is no attempt, and waits at least a minute.
        var signedOut = Retry(unreached, BriefRefusal.From(BriefTokens.NotSignedInFailure()), now);
        // Signed out leaves the attempt count at one and pushes the next attempt a minute out.
        Assert.Equal((1, now.AddMinutes(1)), (signedOut.Attempts, signedOut.NextAttemptAt));

        // A task the server does not find is held, and ends once it has been missing six hours.
        var missing = Retry(held, Refusal("TASK_NOT_FOUND", 404), now);
        // At five hours it is still retried; at six hours from the first miss it ends.
        Assert.IsType<HeldSprintFate.Retry>(missing.After(Refusal(null, 404), now.AddHours(5)));
        Assert.IsType<HeldSprintFate.Ended>(missing.After(Refusal(null, 404), now.AddHours(6)));
    }
}
