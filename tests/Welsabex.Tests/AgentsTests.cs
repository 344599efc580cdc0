using Welsabex.App.Shell;
using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.Tests;

/// <summary>Jobs 19, 20 and 15 (tech debt): the agents board and its operations, a hand-over, a move to tech debt.</summary>
public sealed class AgentsTests(StandIns stand) : IClassFixture<StandIns>
{
    [Fact]
    public async Task A_shared_projects_agents_board_shows_its_agent_tasks_and_opens_one()
    {
        // handedOver: true enrolls the task with agents, so it appears on the agents board.
        var (shell, id) = await SharedAsync(handedOver: true);
        // The tuple is deconstructed, so the shell is disposed through a discard at the end of the
        // test.
        await using var _ = shell;

        // Switches from the You board to the Agents surface, which triggers the agents board read.
        shell.Presenter.SwitchTaskSurface();
        var shown = await shell.Until(state => AgentBoardPresentation.For(state).Body is AgentBoardBody.Ready);
        AgentCard card = Assert.Single(AgentCards.Of(shown.AgentBoard.Ready!.Board));
        Assert.Equal((id, "Write the plan"), (card.Id, card.Title));

        shell.Presenter.SelectAgentTask(id);
        var open = await shell.Until(state => AgentTaskDetailPresentation.For(state)?.Body is not null);
        // An in-progress, handed-over task offers Stop.
        Assert.IsType<AgentOperationOffer.Stop>(AgentTaskActionPresentation.For(open)!.Offer);

        // Signing out takes the account's agents board and the task opened on it away.
        await shell.Presenter.SignOutAsync();
        var gone = await shell.Until(state => state.Auth is AuthSessionState.SignedOut);
        // Both the applied board and the selection return to their initial values.
        Assert.Equal((AppliedAgentBoard.NotAsked, AgentTaskSelection.None), (gone.AgentBoard, gone.AgentSelection));
    }

    [Fact]
    public async Task An_agent_operation_runs_once_confirmed_and_its_answer_retires_the_offer()
    {
        var (shell, id) = await SharedAsync(handedOver: true);
        await using var _ = shell;
        shell.Presenter.SwitchTaskSurface();
        shell.Presenter.SelectAgentTask(id);
        await shell.Until(state => AgentTaskActionPresentation.For(state) is not null);

        // Cancelled, the confirmation sends nothing; confirmed, the stop runs and its answer is the notice.
        shell.Presenter.RequestAgentAction(id);
        // Cancelled closes the confirmation, and the check below shows that no operation started
        // and no notice was set.
        shell.Presenter.AnswerOverlay(Assert.IsType<ShownOverlay>(shell.State.Overlay), OverlayAnswer.Cancelled.Instance);
        Assert.Equal((AgentOpState.Idle.Instance, null), (shell.State.AgentOperation, shell.State.AgentNotice));
        shell.Presenter.RequestAgentAction(id);
        // A second request opens the confirmation again.
        Assert.Equal("Stop this attempt?", Assert.IsType<AgentOperationConfirmation>(shell.State.Overlay!.Value).Prompt.Title);
        // This confirmation carries empty text.
        shell.Presenter.AnswerOverlay(shell.State.Overlay!, new OverlayAnswer.Confirmed(""));

        var stopped = await shell.Until(state => state.AgentNotice is not null);
        // The serial is copied from the state itself because the shell assigns it.
        Assert.Equal(new AgentNoticePresentation("Write the plan", "Stopped.", false, stopped.AgentNotice!.Serial), AgentNoticePresentation.For(stopped));
        Assert.True(Assert.IsType<AgentOpState.Done>(stopped.AgentOperation).Answer.Retires);
        // After the stop, the task sits in the Backlog lane.
        Assert.Equal(1, stopped.AgentBoard.Ready!.Board.Lanes.Backlog.Count);
    }

    [Fact]
    public async Task A_task_handed_to_agents_shows_on_the_agents_board()
    {
        // handedOver: false leaves the task on the You board, so it can still be handed over.
        var (shell, id) = await SharedAsync(handedOver: false);
        await using var _ = shell;
        shell.Presenter.SelectCard(id);
        // Waits until the hand-over offer is available for the selected card.
        await shell.Until(state => HandToAgentsPresentation.For(state) is not null);

        // HandTaskToAgentsAsync only opens a confirmation. Nothing happens until the overlay is
        // answered.
        await shell.Presenter.HandTaskToAgentsAsync(id);
        Assert.Equal("Take this task and hand it to your agents?", Assert.IsType<AgentOperationConfirmation>(shell.State.Overlay!.Value).Prompt.Title);
        shell.Presenter.AnswerOverlay(shell.State.Overlay!, new OverlayAnswer.Confirmed(""));
        var handed = await shell.Until(state => AgentNoticePresentation.ForYouBoard(state) is { OffersShow: true });
        Assert.Equal("Handed to agents.", AgentNoticePresentation.ForYouBoard(handed)!.Message);

        // Switches to the Agents surface with the handed-over task open.
        shell.Presenter.ShowHandedOverTask();
        var shown = await shell.Until(state => AgentTaskDetailPresentation.For(state)?.TaskId == id);
        Assert.Equal(TaskSurface.Agents, shown.TaskSurface);
        // The handed task also leaves the shared board's active items.
        await shell.Until(state => state.SharedBoard!.All(column => column.ActiveItems.All(card => card.Id != id)));
    }

    [Fact]
    public async Task A_card_moved_to_tech_debt_leaves_the_board_for_the_drawer()
    {
        var (shell, id) = await SharedAsync(handedOver: false);
        await using var _ = shell;
        // The in-progress card allows a move to tech debt.
        Assert.Equal(TechDebtMoveOffer.Allowed, BoardSprintPresentation.CardBrief(shell.State, id)!.MoveToTechDebt);

        await shell.Presenter.MoveTaskToTechDebtAsync(id);

        var moved = await shell.Until(state => state.SharedTechDebtDrawer?.Any(card => card.Id == id) == true);
        // The write phase ends Answered and carries the move notice.
        Assert.Equal("Moved to Tech Debt.", Assert.IsType<BoardWritePhase.Answered>(moved.BoardUi.Write).Notice.Message);
        Assert.DoesNotContain(moved.SharedBoard!.SelectMany(column => column.ActiveItems), card => card.Id == id);
    }

    [Fact]
    public async Task A_task_its_agent_reports_done_shows_in_the_Done_lane_under_its_provider_and_is_reopened()
    {
        var (shell, id) = await SharedAsync(handedOver: true);
        await using var _ = shell;
        // The agent reports the task done under provider "claude".
        await shell.AgentAsync("reports", new { task_id = id, provider = "claude", lane = "done", text = "Shipped." });
        shell.Presenter.SwitchTaskSurface();
        shell.Presenter.ChooseAgentProvider(AgentProvider.Claude);
        shell.Presenter.ChooseAgentDoneWindow(AgentDoneWindow.Week);
        // With the Claude filter and the week window, the Done lane holds the one task.
        await shell.Until(state => state.AgentBoard.Ready?.Board is { Filter.Selected: AgentProvider.Claude, Lanes.Done: { Count: 1, DoneWindow.Selected: AgentDoneWindow.Week } });
        shell.Presenter.ChooseAgentProvider(AgentProvider.Codex);
        // Switching to Codex empties the Done lane, so the lane follows the provider filter.
        await shell.Until(state => state.AgentBoard.Ready?.Board is { Filter.Selected: AgentProvider.Codex, Lanes.Done.Count: 0 });

        // Clearing the filter with null keeps the task reachable for selection.
        shell.Presenter.ChooseAgentProvider(null);
        shell.Presenter.SelectAgentTask(id);
        // A done task offers Reopen instead of Stop.
        await shell.Until(state => AgentTaskActionPresentation.For(state)?.Offer is AgentOperationOffer.Reopen);
        shell.Presenter.RequestAgentAction(id);
        // Unlike the stop, this confirmation carries text.
        shell.Presenter.AnswerOverlay(shell.State.Overlay!, new OverlayAnswer.Confirmed("Once more"));
        var reopened = await shell.Until(state => state.AgentNotice is not null);
        Assert.Equal("Reopened.", AgentNoticePresentation.For(reopened)!.Message);
    }

    [Fact]
    public async Task An_agents_drop_request_waits_in_Heads_Up_and_freeing_the_task_puts_it_back_on_the_board()
    {
        var (shell, id) = await SharedAsync(handedOver: true);
        await using var _ = shell;
        // The report carries a drop request for the task.
        await shell.AgentAsync("reports", new { task_id = id, provider = "claude", drop_request = true });
        // Re-reading the board brings the request into the Heads Up inbox.
        await shell.Presenter.RetryBoardAsync();
        // The list pattern requires exactly one waiting row, and that row holds a drop request.
        var inbox = await shell.Until(state => HeadsUpPresentation.For(state) is HeadsUpPresentation.Waiting { AllRows: [{ DropRequest: not null }] });

        shell.Presenter.SelectHeadsUpRow(((HeadsUpPresentation.Waiting)HeadsUpPresentation.For(inbox)).AllRows[0]);
        // FreeIt does not act at once. It opens a confirmation titled with the task's name.
        shell.Presenter.AnswerDropRequest(AgentReleaseAnswer.FreeIt);
        Assert.Equal("Free “Write the plan”?", Assert.IsType<AgentOperationConfirmation>(shell.State.Overlay!.Value).Prompt.Title);
        shell.Presenter.AnswerOverlay(shell.State.Overlay!, new OverlayAnswer.Confirmed(""));
        // Once freed, the task is back among the shared board's active items.
        await shell.Until(state => state.SharedBoard!.Any(column => column.ActiveItems.Any(card => card.Id == id)));
    }

    [Fact]
    public async Task An_agents_output_task_link_and_request_open_from_the_tasks_detail()
    {
        // The LinkOpener records the links it is asked to open, which the test reads back.
        LinkOpener opener = new();
        var (shell, id) = await SharedAsync(handedOver: true, opener);
        await using var _ = shell;
        var session = shell.Auth.State.CurrentSession!;
        // A second Backlog task gives the report an `after` target to link to.
        var made = await shell.Sync.DispatchAsync(new(session.Tokens.AccessToken, session.User.Id.ToString()),
            WorkLaneCommands.Create(WorkspaceCommand.NewCommandId(), WorkLane.Backlog, "Pick a database", "", "")!);
        string other = Assert.IsType<SharedWriteOutcome.Written>(made).CreatedItemId!;
        const string url = "https://example.com/pull/1";
        // One report carries a request, an output link and an `after` dependency on the other
        // task.
        await shell.AgentAsync("reports", new { task_id = id, request = "Which database?", output = new { title = "Pull request", url }, after = new[] { other } });
        shell.Presenter.SwitchTaskSurface();
        shell.Presenter.SelectAgentTask(id);
        // The detail shows three sections once the report has been read.
        var shown = await shell.Until(state => AgentTaskDetailPresentation.For(state)?.Body?.Sections.Count == 3);

        // Opening the output passes its URL to the opener exactly once.
        await shell.Presenter.OpenAgentOutputAsync(id, url);
        Assert.Equal(url, Assert.Single(opener.Opened).AbsoluteUri);
        // Pressed before the inbox holds the request's row, Respond selects it once the read brings it.
        var request = AgentTaskDetailPresentation.For(shown)!.Body!.Sections.Select(block => block.Section).OfType<AgentDetailSection.Requests>().Single().Items.Single();
        shell.Presenter.RespondToAgentRequest(id, request.Id);
        var answering = await shell.Until(state => HeadsUpDetail.For(state).Row is not null);
        // Responding moves to Heads Up and selects the row whose sentence starts with the request
        // text.
        Assert.Equal((NavigationSection.HeadsUp, "Which database?"), (answering.Section, HeadsUpDetail.For(answering).Row!.Item.Sentence.Runs[0].Text));
        shell.Presenter.Navigate(NavigationSection.Work);
        // Opening the `after` target switches to the You surface and selects that card.
        shell.Presenter.OpenAgentDetailTarget(id, other);
        Assert.Equal((TaskSurface.You, other), (shell.State.TaskSurface, shell.State.SelectedCardId));
    }

    [Fact]
    public void An_operations_answer_is_the_hosts_only_when_the_host_answered_that_operation()
    {
        // One stop request is compared against host replies built with different outcomes and
        // controls.
        var stop = new AgentOperationRequest.Stop("t1", "a1");
        // Builds a readable reply with the given outcome and control and the message "Stopped.".
        AgentOperationAnswer Answer(AgentOperationOutcome outcome, AgentOperationControl control) => AgentOperationAnswer.Of(stop,
            new AgentOperationResult.Replied(new AgentOperationSnapshot(null!, new AgentOperationReply.Readable(
                new AgentOperation(outcome, "Stopped.", AgentOperationPresentation.Answer, control)))));
        var stopped = new AgentOperationOutcome.Stop(new AgentStopOutcome.Stopped());

        // A Stop outcome with the Retire control is the host's answer: its message, not a problem,
        // and the offer retires.
        Assert.Equal(new AgentOperationAnswer("Stopped.", false, true), Answer(stopped, AgentOperationControl.Retire));
        // A control that disagrees with the outcome, or another operation's outcome, tells nothing.
        Assert.True(Answer(stopped, AgentOperationControl.Keep).IsProblem);
        // A Reopen outcome answering a Stop request never retires the offer.
        Assert.False(Answer(new AgentOperationOutcome.Reopen(new AgentReopenOutcome.Reopened()), AgentOperationControl.Retire).Retires);
        // An answer that tells nothing falls back to the generic RouteCouldntConfirm wording.
        Assert.Equal(BoardWords.RouteCouldntConfirm, Answer(stopped, AgentOperationControl.Keep).Message);
        // A refusal before acting is the host's to word; any other refusal leaves it unknown.
        var refused = BoundaryError.FromHost(new HostErrorPayload { Kind = HostErrorKind.PreconditionUnmet, Message = "No such task." });
        Assert.Equal("No such task.", AgentOperationAnswer.Of(stop, new AgentOperationResult.Refused(refused)).Message);
        Assert.Equal(BoardWords.RouteCouldntConfirm, AgentOperationAnswer.Of(stop, new AgentOperationResult.Refused(BoundaryError.Bug("x"))).Message);
    }

    [Fact]
    public void The_agent_board_takes_only_the_answer_to_the_ask_it_makes_now()
    {
        // A state built directly with active project p1, shared and switchable, at query
        // generation 2, so AgentQuery returns a query.
        var state = ShellState.Initial with
        {
            Catalog = new CatalogCondition.Ready(new ProjectCatalog { ActiveProjectID = "p1" }),
            SharedProjects = [new SharedProjectSync { Id = "p1", IsSwitchable = true }],
            AgentQueryGeneration = 2,
        };
        AgentBoardQuery asked = state.AgentQuery()!;
        AgentBoardReply Board(long generation) => new AgentBoardReply.Readable(new AgentBoard(generation, DateTimeOffset.UnixEpoch,
            new AgentBoardAvailability.Loading("p1", "Loading")));

        // A reply at generation 2 matches the current generation and is applied.
        Assert.IsType<AppliedAgentBoard.Applied>(state.AgentBoardFolded(asked, Board(2)).AgentBoard);
        // A stale reply at generation 1 returns the very same state instance, unchanged.
        Assert.Same(state, state.AgentBoardFolded(asked, Board(1)));
        var later = state with { AgentQueryGeneration = 3 };
        // After the state moves to generation 3, even a reply for the generation that was asked is
        // ignored.
        Assert.Same(later, later.AgentBoardFolded(asked, Board(2)));
        // An unreadable reply for the current ask is still applied, as a Fault.
        Assert.IsType<AppliedAgentBoard.Fault>(state.AgentBoardFolded(asked, new AgentBoardReply.Unreadable(AgentWireDefect.MalformedPayload, "lanes")).AgentBoard);
    }

    /// <summary>
    /// A shell whose project p1 is shared on the API stand-in, with one task in progress (handed to the agents
    /// when asked); the presenter's first read learns that p1 is shared and opens its board.
    /// </summary>
    private async Task<(Shell Shell, string TaskId)> SharedAsync(bool handedOver, IExternalLinkOpener? opener = null)
    {
        // The default start signs in, so the session below is present.
        var shell = await Shell.StartAsync(stand, opener: opener);
        AuthSession me = shell.Auth.State.CurrentSession!;
        using WorkspacesClient workspaces = new();
        var created = await workspaces.CreateAsync(stand.Api, me.Tokens.AccessToken,
            new WorkspaceCreateRequest(Guid.NewGuid(), "Plans", SharedBoardMode.Personal, null));
        SyncCredential credential = new(me.Tokens.AccessToken, me.User.Id.ToString());
        await shell.Sync.StartAsync();
        await shell.Sync.BindAsync(credential, created.Workspace.Id.ToString(), created.Projects[0].Id.ToString(), "p1");
        // p1 is opened on the sync host before a task is created on it.
        await shell.Sync.OpenAsync(credential, "p1");
        var written = await shell.Sync.DispatchAsync(credential,
            WorkLaneCommands.Create(WorkspaceCommand.NewCommandId(), WorkLane.InProgress, "Write the plan", "", "")!);
        // The created item id is the task id that the tests select and assert on.
        string id = Assert.IsType<SharedWriteOutcome.Written>(written).CreatedItemId!;
        if (handedOver)
        {
            // Enrolls the task with agents, taking the first hand-over option.
            await shell.Sync.OperateAsync(credential, (request, who) => HostRequest.SyncAgentEnroll(request, who, id, AgentHandOver.TakeFirst));
        }

        // Any read will do: the first learns that p1 is shared, and the next opens its board.
        shell.Presenter.Navigate(NavigationSection.HeadsUp);
        await shell.Until(state => state.SharedBoard is not null);
        return (shell, id);
    }
}
