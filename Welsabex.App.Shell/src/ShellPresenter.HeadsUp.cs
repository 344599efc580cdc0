using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// The Heads Up inbox: filter, selection, opening a task from it, and its answers.
public sealed partial class ShellPresenter
{
    /// <summary>When the last reread after an unconfirmed answer was asked for; answers recorded before it fold into the inbox it brings.</summary>
    private long? _headsUpRereadAsked;

    /// <summary>The row an agent's request was answered from, selected once the inbox holds it.</summary>
    private string? _headsUpRowWanted;

    /// <summary>The row the detail shows.</summary>
    private HeadsUpRow? SelectedHeadsUpRow =>
        HeadsUpDetail.For(HeadsUpPresentation.For(State), State.HeadsUpSelected, State.AcceptsGesture).Row;

    public void FilterHeadsUp(HeadsUpItemKind? kind) => Replace(State.HeadsUpFiltered(kind));

    public void SelectHeadsUpRow(HeadsUpRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        _headsUpRowWanted = null;
        Replace(State.HeadsUpRowSelected(row.Key));
    }

    /// <summary>Opens the task a row is about on the board.</summary>
    public void OpenHeadsUpTask(string itemId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);
        Navigate(NavigationSection.Work);
        if (State.TaskSurface != TaskSurface.You)
        {
            SwitchTaskSurface();
        }

        SelectCard(itemId);
    }

    /// <summary>Opens the agent task a row is about on the Agents board.</summary>
    public void OpenHeadsUpAgentTask(string taskId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        Navigate(NavigationSection.Work);
        if (State.TaskSurface != TaskSurface.Agents)
        {
            SwitchTaskSurface();
        }

        SelectAgentTask(taskId);
    }

    /// <summary>Clears the blocker of the task a row waits on; the answer stands under that row.</summary>
    public Task ClearBlockerAsync(string itemId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);
        return SendHeadsUpAnswerAsync(BlockerRow(itemId), WorkspaceCommand.ForClearBlocker(NewCommandId().ToString(), itemId));
    }

    /// <summary>Opens the creator for a task that unblocks <paramref name="itemId"/>; the task it makes is linked to it.</summary>
    public void CreateToUnblock(string itemId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);
        Navigate(NavigationSection.Work);
        OpenCreatorToUnblock(itemId);
    }

    /// <summary>Answers the selected row's assumption decision (proceed, stop or comment).</summary>
    public Task AnswerHeadsUpDecisionAsync(HeadsUpDecisionAnswer answer, string? note)
    {
        if (SelectedHeadsUpRow is not { } row || HeadsUpDecision.For(row.Key) is not { } decision
            || State.HeadsUpInbox?.WaitingOn is not { } waiting)
        {
            return Task.CompletedTask;
        }

        var viewer = new ViewerProjection { Person = waiting.Viewer, ResolvedBy = waiting.ResolvedBy };
        return decision.Command(answer, note ?? string.Empty, viewer, NewCommandId().ToString()) is { } command
            ? SendHeadsUpAnswerAsync(row.Key, command)
            : Task.CompletedTask;
    }

    /// <summary>Sends again the selected row's answer (or link) whose fate was not confirmed, under its own command id.</summary>
    public Task ResendHeadsUpAnswerAsync() =>
        State.HeadsUpSelected is { } row && State.HeadsUpAnswers.GetValueOrDefault(row)?.Offered is { } command
            ? SendHeadsUpAnswerAsync(row, command)
            : Task.CompletedTask;

    /// <summary>Answers the selected row's drop request through the agent release (it confirms first when it must).</summary>
    public void AnswerDropRequest(AgentReleaseAnswer answer)
    {
        if (SelectedHeadsUpRow is { Key.DropRequest.Value: { Length: > 0 } taskId, DropRequest: { } shown } row
            && DropRequestPanel.Offers(row).Any(offer => offer.Answer == answer))
        {
            RequestAgentOperation(new AgentOperationRequest.Release(taskId, answer, shown));
        }
    }

    /// <summary>Answers the Brief proposal of the selected row.</summary>
    public Task AnswerHeadsUpProposalAsync(ProposalAnswer answer) =>
        SelectedProposalId is { } proposal ? AnswerProposalAsync(proposal, answer) : Task.CompletedTask;

    /// <summary>Sends again the selected row's proposal answer whose fate was not confirmed.</summary>
    public Task RetryHeadsUpProposalAsync() =>
        SelectedProposalId is { } proposal ? RetryProposalAnswerAsync(proposal) : Task.CompletedTask;

    private Guid? SelectedProposalId => Guid.TryParse(SelectedHeadsUpRow?.Key.Proposal?.Value, out var id) ? id : null;

    /// <summary>The inbox row of the blocker on <paramref name="itemId"/>, or its key when the inbox does not list it.</summary>
    private HeadsUpRef BlockerRow(string itemId) =>
        State.HeadsUpInbox?.WaitingOn?.Items.FirstOrDefault(item => item.Ref.Blocker?.Value == itemId)?.Ref
            ?? new HeadsUpRef { Blocker = new HeadsUpRefId { Value = itemId } };

    /// <summary>
    /// Sends an answer from the inbox to the board the project edits and records under its row how it stands:
    /// settled, refused, or to be read again (the reread folds in when its inbox lands).
    /// </summary>
    private async Task SendHeadsUpAnswerAsync(HeadsUpRef row, WorkspaceCommand command)
    {
        // An answer still on its way is not sent twice.
        if (State.HeadsUpAnswers.GetValueOrDefault(row) is HeadsUpAnswerStatus.Sending)
        {
            return;
        }

        var sending = new HeadsUpAnswerStatus.Sending(row, command);
        Replace(State.WithHeadsUpAnswer(row, sending));
        var shared = State.EditsGoToSharedBoard && _syncLoop is not null;
        HeadsUpAnswerStatus? status = shared
            ? HeadsUpAnswerStatus.Answered(sending, command,
                await _syncLoop!.DispatchAsync(command, Time.GetUtcNow()).ConfigureAwait(true), Time.GetTimestamp())
            : (await _session.DispatchAsync(command, State.SelectedCardId, headsUp: true).ConfigureAwait(true)).Match(
                _ => null,
                error => HeadsUpAnswerStatus.Answered(sending, command, new SharedWriteOutcome.Refused(error), Time.GetTimestamp()));

        // A later answer from the same row stands.
        if (!ReferenceEquals(State.HeadsUpAnswers.GetValueOrDefault(row), sending))
        {
            return;
        }

        Replace(State.WithHeadsUpAnswer(row, status));
        if (status is HeadsUpAnswerStatus.Rereading)
        {
            _headsUpRereadAsked = Time.GetTimestamp();
        }

        // A local write already brought the inbox back; a shared one is read again, as is an unconfirmed local one.
        if (shared)
        {
            _syncLoop!.RefreshNow();
            RequestBoardRead();
        }
        else if (status is HeadsUpAnswerStatus.Rereading)
        {
            await _session.ReadBoardAsync(State.SelectedCardId, headsUp: true).ConfigureAwait(true);
        }
    }

    /// <summary>What a state change asks of the inbox: a reread folds into the answers.</summary>
    private void HeadsUpEffects(ShellState before, ShellState after)
    {
        if (!ReferenceEquals(before.HeadsUpInbox, after.HeadsUpInbox) && _headsUpRereadAsked is { } asked && !after.HeadsUpAnswers.IsEmpty)
        {
            Post(() => Replace(State.HeadsUpReread(asked)));
        }

        if (!ReferenceEquals(before.HeadsUpInbox, after.HeadsUpInbox) && _headsUpRowWanted is not null)
        {
            Post(() => Replace(WantedHeadsUpRowSelected(State)));
        }
    }

    /// <summary>Selects the wanted row when the inbox holds it.</summary>
    private ShellState WantedHeadsUpRowSelected(ShellState state)
    {
        if (state.HeadsUpInbox?.WaitingOn?.Items.FirstOrDefault(item => item.Id == _headsUpRowWanted) is not { } item)
        {
            return state;
        }

        _headsUpRowWanted = null;
        return state.HeadsUpRowSelected(item.Ref);
    }
}
