using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// The agents board: its selection and sheet, the provider filter and done window, and the agent
// operations (stop, reopen, release, enroll, route) with their confirmations.
public sealed partial class ShellPresenter
{
    private long _agentOperationToken;
    private long _agentNoticeSerial;

    /// <summary>The agent operation confirmation's answer: the operation runs, or the confirmation closes.</summary>
    internal void AnswerAgentConfirmation(AgentOperationConfirmation confirmation, OverlayAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(confirmation);
        ArgumentNullException.ThrowIfNull(answer);
        // An answer to a confirmation the state no longer holds (a switch ended it) runs nothing.
        if (State.AgentOperation is not AgentOpState.Confirming { Confirmation: var held } || !ReferenceEquals(held, confirmation))
        {
            return;
        }

        Replace(State with { AgentOperation = AgentOpState.Idle.Instance });
        // A confirmation asked from the sheet hands the person back to the sheet.
        if (confirmation.FromSheet && State.AgentSelection is AgentTaskSelection.Requested { Expanded: true } open && open.Id == confirmation.TaskId)
        {
            PresentOverlay(new AgentTaskSheetOverlay(confirmation.TaskId));
        }

        _ = answer.Match(
            note => SendAgentOperationAsync(confirmation.Request(note), confirmation.Title),
            () => Task.CompletedTask);
    }

    /// <summary>Closes the agent task sheet, when its expanded page still shows.</summary>
    internal void CloseAgentSheet()
    {
        if (State.AgentSelection is AgentTaskSelection.Requested { Expanded: true } open)
        {
            Replace(State with { AgentSelection = open with { Expanded = false } });
        }
    }

    /// <summary>Opens a card's detail beside the Agents board (null closes it); its detail is read.</summary>
    public void SelectAgentTask(string? taskId) =>
        AskAgentBoard(taskId is null ? AgentTaskSelection.None : new AgentTaskSelection.Requested(taskId, false), State);

    /// <summary>Opens a card's detail as the expanded sheet.</summary>
    public void ExpandAgentTask(string taskId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        if (PresentOverlay(new AgentTaskSheetOverlay(taskId)) is not null)
        {
            AskAgentBoard(new AgentTaskSelection.Requested(taskId, true), State);
        }
    }

    /// <summary>Shows the agent tasks of one provider, or all of them.</summary>
    public void ChooseAgentProvider(AgentProvider? provider) =>
        AskAgentBoard(State.AgentSelection, State.AgentProvider == provider ? State : State with { AgentProvider = provider });

    /// <summary>Chooses how far back the Done lane reaches.</summary>
    public void ChooseAgentDoneWindow(AgentDoneWindow window) =>
        AskAgentBoard(State.AgentSelection, State.AgentDoneWindow == window ? State : State with { AgentDoneWindow = window });

    /// <summary>The open detail's action (stop or reopen), from the inspector or the sheet: it confirms first.</summary>
    public void RequestAgentAction(string taskId, bool fromSheet = false)
    {
        if (AgentTaskActionPresentation.For(State) is { Button: AgentActionButton.Ready { Enabled: true } } action && action.TaskId == taskId)
        {
            OfferAgentOperation(action.TaskId, action.Title, action.Offer, fromSheet);
        }
    }

    /// <summary>Asks for an agent operation offered on the task (it confirms first when it must).</summary>
    public void RequestAgentOperation(AgentOperationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        (string Title, AgentOperationOffer Offer)? offered = OffersOf(State, request.TaskId)
            .Where(each => request.Answers(request.TaskId, each.Offer))
            .Select(each => ((string, AgentOperationOffer)?)each)
            .FirstOrDefault();
        if (offered is { } found)
        {
            OfferAgentOperation(request.TaskId, found.Title, found.Offer, fromSheet: false);
        }
    }

    /// <summary>Hands the task shown in the editor to the agents.</summary>
    public Task HandTaskToAgentsAsync(string taskId)
    {
        if (State.HandOverOffered() is { } offered && offered.Card.Id == taskId)
        {
            OfferAgentOperation(taskId, offered.Card.Title, offered.Offer, fromSheet: false);
        }

        return Task.CompletedTask;
    }

    /// <summary>Shows the task just handed over on the Agents board.</summary>
    public void ShowHandedOverTask()
    {
        if (State.CanShowHandedOverTask && State.AgentNotice is { Request.TaskId: var taskId })
        {
            AskAgentBoard(new AgentTaskSelection.Requested(taskId, false), State with { TaskSurface = TaskSurface.Agents });
        }
    }

    public void DismissAgentNotice() => Replace(State.AgentNotice is null ? State : State with { AgentNotice = null });

    /// <summary>Routes an agent task to a machine, or to any (a card's machine menu).</summary>
    public Task RouteAgentTaskAsync(string taskId, Guid? machine) =>
        SendBriefHostWriteAsync(SprintSurface.Agents, new BriefHostWrite.Route(
            taskId, machine is { } id ? AgentRoute.ToMachine(id.ToString("D")) : AgentRoute.NoMachine));

    /// <summary>A request in the open detail: the Heads Up row that answers it is opened.</summary>
    public void RespondToAgentRequest(string taskId, string requestId)
    {
        if (AgentTaskDetailPresentation.RowToRespond(AgentTaskDetailPresentation.For(State), taskId, requestId) is not { } rowId)
        {
            return;
        }

        Navigate(NavigationSection.HeadsUp);
        _headsUpRowWanted = rowId;
        Replace(WantedHeadsUpRowSelected(State));
    }

    /// <summary>A task the open detail links to: opened on the board that shows it.</summary>
    public void OpenAgentDetailTarget(string taskId, string targetId)
    {
        var target = AgentTaskDetailPresentation.TargetOf(
            AgentTaskDetailPresentation.For(State), taskId, targetId,
            id => State.Inspected?.Columns.Any(column => column.ActiveItems.Concat(column.BlockedItems).Any(card => card.Id == id)) == true,
            id => State.AgentBoard.Ready is { } ready && AgentCards.Of(ready.Board).Any(card => card.Id == id));
        target?.Match(
            you =>
            {
                Replace(State with { TaskSurface = TaskSurface.You });
                SelectCard(you.Id);
                return true;
            },
            agents =>
            {
                AskAgentBoard(new AgentTaskSelection.Requested(agents.Id, false), State with { TaskSurface = TaskSurface.Agents });
                return true;
            });
    }

    /// <summary>An output the open detail offers at <paramref name="url"/>, opened in the browser.</summary>
    public Task OpenAgentOutputAsync(string taskId, string url) =>
        _opener is { } opener
        && AgentTaskDetailPresentation.OffersOutput(AgentTaskDetailPresentation.For(State), taskId, url)
        && Uri.TryCreate(url, UriKind.Absolute, out var link)
            ? opener.OpenAsync(link)
            : Task.CompletedTask;

    /// <summary>
    /// Takes <paramref name="next"/> with <paramref name="selection"/> as the agent query's new ask
    /// (a new generation) and reads the agent board for it.
    /// </summary>
    private void AskAgentBoard(AgentTaskSelection selection, ShellState next)
    {
        if (ReferenceEquals(next, State) && selection == State.AgentSelection)
        {
            return;
        }

        Replace(next with { AgentSelection = selection, AgentQueryGeneration = State.AgentQueryGeneration + 1 });
        _ = ReadAgentBoardAsync();
    }

    /// <summary>Reads the agent board the state asks for; an answer to an older ask is dropped.</summary>
    private async Task ReadAgentBoardAsync()
    {
        if (_syncLoop is null || State.AgentQuery() is not { } query)
        {
            return;
        }

        AgentBoardOutcome outcome = await _syncLoop.AgentBoardAsync(query, Time.GetUtcNow()).ConfigureAwait(true);
        if (!_boardDisposed)
        {
            Replace(outcome.Match(
                reply => State.AgentBoardFolded(query, reply),
                error => State.AgentBoard is AppliedAgentBoard.Applied || query != State.AgentQuery()
                    ? State
                    : State with { AgentBoard = new AppliedAgentBoard.Fault(error.UserMessage, AgentBoardSource.SyncSession) }));
        }
    }

    /// <summary>The operations the state offers on a task, with the task's title: its open detail's, its hand-over, its drop requests.</summary>
    private static IEnumerable<(string Title, AgentOperationOffer Offer)> OffersOf(ShellState state, string taskId)
    {
        if (AgentTaskActionPresentation.For(state) is { } action && action.TaskId == taskId)
        {
            yield return (action.Title, action.Offer);
        }

        if (state.HandOverOffered() is { } handOver && handOver.Card.Id == taskId)
        {
            yield return (handOver.Card.Title, handOver.Offer);
        }

        foreach (HeadsUpItem item in state.HeadsUpInbox?.WaitingOn?.Items ?? [])
        {
            foreach (AgentOperationOffer.Release release in DropRequestPanel.Offers(HeadsUpRow.From(item)).Where(_ => item.Ref.DropRequest?.Value == taskId))
            {
                yield return (release.TaskTitle, release);
            }
        }
    }

    /// <summary>
    /// Opens the confirmation the offer asks with (over the sheet, when it was chosen there), or sends at
    /// once an offer that has none. Nothing happens while another operation is confirming or under way.
    /// </summary>
    private void OfferAgentOperation(string taskId, string title, AgentOperationOffer offer, bool fromSheet)
    {
        if (State.AgentOperation is AgentOpState.Confirming or AgentOpState.InFlight)
        {
            return;
        }

        // Keep answers a drop request at once; every other offer is confirmed.
        if (offer is AgentOperationOffer.Release { Confirm: null } keep)
        {
            _ = SendAgentOperationAsync(new AgentOperationRequest.Release(taskId, keep.Answer, keep.Shown!), title);
            return;
        }

        var confirmation = AgentOperationConfirmation.For(taskId, title, offer, fromSheet, string.Empty);
        ShownOverlay? shown = fromSheet && State.Overlay is { Value: AgentTaskSheetOverlay } sheet
            ? ReplaceOverlay(sheet, confirmation)
            : PresentOverlay(confirmation);
        if (shown is not null)
        {
            Replace(State with { AgentOperation = new AgentOpState.Confirming(confirmation) });
        }
    }

    /// <summary>
    /// Sends one agent operation and settles it: its answer becomes the notice, the agent board it carried
    /// is folded in, and the boards read again. A hand-over whose task has an edit not saved yet is not sent.
    /// </summary>
    private async Task SendAgentOperationAsync(AgentOperationRequest request, string title)
    {
        if (_syncLoop is null || State.ActiveProjectId is not { } project || State.SignedInAccountId is not { } account)
        {
            return;
        }

        var scope = new AgentOpScope(project, account);
        long token = ++_agentOperationToken;
        Replace(State with { AgentOperation = new AgentOpState.InFlight(token, request, title, scope) });
        AgentOperationAnswer? answer = null;
        if (request is AgentOperationRequest.Enroll)
        {
            // A task whose edit is not saved yet is not handed over, and a switch that began drops the hand-over.
            bool landed = !(State.DraftOwes && State.Draft?.ItemId == request.TaskId);
            HandOverLeave leave = HandOverLeave.Of(State, token, landed, State.SwitchTarget is not null);
            if (leave is HandOverLeave.Overtaken or HandOverLeave.Gone)
            {
                Replace(leave is HandOverLeave.Overtaken ? State with { AgentOperation = AgentOpState.Idle.Instance } : State);
                return;
            }

            answer = leave.Sends ? null : new AgentOperationAnswer(HandToAgentsWords.EditNotSaved, true, false);
        }

        var query = State.AgentQuery();
        AgentOperationResult? result = null;
        if (answer is null)
        {
            try
            {
                result = await _syncLoop.AgentOperationAsync(
                    request, Time.GetUtcNow(), State.SelectedCardId, query, State.BoardSprintFilter).ConfigureAwait(true);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                result = new AgentOperationResult.Unreached(BoundaryError.HostUnavailable(
                    AgentOperationAnswer.Unconfirmed(request).Message, error.GetType().Name));
            }

            answer = AgentOperationAnswer.Of(request, result);
        }

        // Only the operation still in flight settles, and only in the project and account it ran for.
        if (_boardDisposed || State.AgentOperation is not AgentOpState.InFlight { Token: var held } || held != token)
        {
            return;
        }

        if (new AgentOpScope(State.ActiveProjectId ?? string.Empty, State.SignedInAccountId ?? string.Empty) != scope)
        {
            Replace(State with { AgentOperation = AgentOpState.Idle.Instance });
            return;
        }

        ShellState settled = State with
        {
            AgentOperation = new AgentOpState.Done(request, answer, scope),
            AgentNotice = new AgentActionNotice(title, answer, scope, ++_agentNoticeSerial, request),
        };
        if (result is AgentOperationResult.Replied { Reply.Snapshot: { } snapshot })
        {
            settled = settled.AgentBoardFolded(query, snapshot.AgentBoard);
        }

        Replace(settled);
        _syncLoop.RefreshNow();
        RequestBoardRead();
    }
}
