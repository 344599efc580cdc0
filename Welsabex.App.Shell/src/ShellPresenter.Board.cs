using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

// The board: its reads (local and shared), the shared-board tick's pieces, the task-source writes,
// the held sprint writes and the board's Brief.
public sealed partial class ShellPresenter
{
    private bool _boardDisposed;
    private bool _syncTicking;
    private bool _syncRequested;
    private bool _localReading;
    private bool _localReadOwed;
    private readonly object _replacing = new();
    private bool _tickAsked;
    private ITimer? _heldSprintWake;
    private ITimer? _syncTick;
    private readonly Dictionary<string, Task> _heldSprintSending = new(StringComparer.Ordinal);

    /// <summary>How often the shared-board loop ticks when the sync session gives no cadence: the code's own, conservative.</summary>
    private static readonly TimeSpan SyncTickDefault = TimeSpan.FromSeconds(30);

    /// <summary>Whether shared reads ask the host for the wide movement log (the Momentum surface reads it).</summary>
    private bool WidenMovementLog => State.Section == NavigationSection.Momentum;

    /// <summary>The board context reads and writes started now belong to.</summary>
    private BoardLoadContext CurrentBoardContext => new(State.ActiveProjectId, State.SignedInAccountId, _accountGeneration);

    /// <summary>Whether <paramref name="context"/> is still the board shown.</summary>
    private bool IsCurrent(BoardLoadContext context) => !_boardDisposed && context == CurrentBoardContext;

    /// <summary>A new command id for a write.</summary>
    private static Guid NewCommandId() => Guid.NewGuid();

    /// <summary>A failure of a board read, offering a retry.</summary>
    private static FailurePresentation ReadFailure(string body, string detail) => new()
    {
        Title = "Tasks unavailable",
        Body = body,
        Disposition = FailureDisposition.Inline,
        OffersRetry = true,
        UsesHostWording = false,
        Detail = detail,
    };

    /// <summary>
    /// Reads the board: the shared board's tick while someone is signed in (it also learns which projects are
    /// shared, and rests on a local one), and the local host's board for a local project.
    /// </summary>
    private void RequestBoardRead()
    {
        if (_boardDisposed)
        {
            return;
        }

        if (_syncLoop is not null && State.SignedInAccountId is not null)
        {
            // A tick under way turns this read away; it is owed once that tick ends.
            _tickAsked |= _syncTicking;
            _ = SyncBoardAsync(Time.GetUtcNow());
        }

        if (State.ShowsSharedReads)
        {
            return;
        }

        // A read under way turns this one away; it is owed once that read ends.
        _localReadOwed |= _localReading;
        if (!_localReading)
        {
            _ = ReadLocalBoardAsync();
        }
    }

    /// <summary>Reads the local host's board, with the selected task's detail and the heads-up inbox.</summary>
    private async Task ReadLocalBoardAsync()
    {
        _localReading = true;
        try
        {
            do
            {
                _localReadOwed = false;
                var context = CurrentBoardContext;
                var read = await _session.ReadBoardAsync(
                    State.SelectedCardId,
                    State.Section == NavigationSection.HeadsUp,
                    State.Creating is not null || State.SelectedCardId is not null).ConfigureAwait(true);
                if (!IsCurrent(context))
                {
                    continue;
                }

                // A refused read leaves the board that stands, its refresh failed.
                AdoptHost(state => read is HostCondition.Failed && state.Host is HostCondition.Ready && !state.ShowsSharedReads
                    ? state with { BoardLoad = new BoardLoadState.Ready(context, BoardRefreshStatus.Failed) }
                    : state);

                // A board taken in may land a created task or bring back a held edit's task.
                AdvanceCreatedTask();
                RestoreSelectedHeldEdit();
            }
            while (_localReadOwed && !_boardDisposed);
        }
        finally
        {
            _localReading = false;
        }
    }

    /// <summary>
    /// Takes the workspace host's condition as it stands now (a notice may arrive after a later one), and then
    /// <paramref name="then"/>: the host's board is the local board, and a local project's board load follows
    /// it. A host that has just become ready has the board read, so the account's shared projects are learned too.
    /// </summary>
    private void AdoptHost(Func<ShellState, ShellState>? then = null)
    {
        var started = false;
        ReplaceWith(state =>
        {
            var condition = _session.Condition;
            started = state.Host is not HostCondition.Ready && condition is HostCondition.Ready;
            var next = state.WithHost(condition);
            if (condition is HostCondition.Ready { Board: var board } && !ReferenceEquals(board, next.Board))
            {
                next = next with
                {
                    Board = board,
                    HeadsUpInbox = next.ShowsSharedReads ? next.HeadsUpInbox : board.HeadsUp ?? next.HeadsUpInbox,
                };
            }

            var load = LocalBoardLoad(condition, CurrentBoardContext);
            next = next.ShowsSharedReads || next.BoardLoad == load ? next : next with { BoardLoad = load };
            return then?.Invoke(next) ?? next;
        });
        if (started)
        {
            RequestBoardRead();
        }
    }

    /// <summary>
    /// Replaces the state with <paramref name="change"/> of the state as it stands, one such change at a time:
    /// the host's notices are posted, and without the app's context they run beside the board's own changes.
    /// </summary>
    private void ReplaceWith(Func<ShellState, ShellState> change)
    {
        lock (_replacing)
        {
            var before = State;
            var next = change(before);
            if (!ReferenceEquals(next, before))
            {
                Replace(next);
            }
        }
    }

    /// <summary>A local project's board load under the host's condition.</summary>
    private static BoardLoadState LocalBoardLoad(HostCondition host, BoardLoadContext context) =>
        host.Match<BoardLoadState>(
            () => new BoardLoadState.Awaiting(context),
            _ => new BoardLoadState.Ready(context),
            error => new BoardLoadState.Unavailable(context, ReadFailure(error.UserMessage, error.Detail)));

    /// <summary>
    /// The board's retry: a failed catalog starts again; a workspace host that is not running starts again and
    /// the board is read; a shared project reads the account's projects and its board again.
    /// </summary>
    public async Task RetryBoardAsync()
    {
        if (_boardDisposed)
        {
            return;
        }

        if (State.Catalog is CatalogCondition.Failed)
        {
            await RetryCatalogAsync().ConfigureAwait(true);
        }

        _syncLoop?.RequestProjectRefresh();
        if (State.ShowsSharedReads || State.Host is HostCondition.Ready)
        {
            RequestBoardRead();
            return;
        }

        Replace(State with { BoardLoad = new BoardLoadState.Awaiting(CurrentBoardContext) });
        await _session.StartAsync().ConfigureAwait(true);
        AdoptHost();
    }

    /// <summary>A read was asked for while a tick was running: it runs now.</summary>
    private void TickAgainIfAWriteAsked()
    {
        if (_tickAsked)
        {
            _tickAsked = false;
            RequestBoardRead();
        }
    }

    /// <summary>
    /// While a shared project is open, the loop ticks again after the sync session's tick interval (its own default
    /// without one), on the presenter's context; whether the tick reads the board is the poller's to decide.
    /// </summary>
    private void ArmSyncTick()
    {
        _syncTick?.Dispose();
        _syncTick = _boardDisposed || !State.ShowsSharedReads ? null : Time.CreateTimer(
            _ => Post(() =>
            {
                if (State.ShowsSharedReads)
                {
                    RequestBoardRead();
                }
            }),
            null, _sync?.Projection?.Cadence.TickInterval ?? SyncTickDefault, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Sends the task-source write on the shared binding (<see cref="SendBoardWriteAsync"/>).</summary>
    private Task WriteTaskSourceAsync(
        BoardWrite write,
        Func<IBriefClient, string, BriefTarget, Guid, Task> send,
        Func<BriefRefusal?, string?> words,
        PendingKind? pending = null) =>
        SendBoardWriteAsync(write, pending, send, words);

    /// <summary>Runs a Brief call with a valid access token; an unauthorized answer renews the session once.</summary>
    private async Task<T> WithBriefTokenAsync<T>(Func<string, Task<T>> call)
    {
        IAuthSessionStore store = _auth
            ?? throw new SharedApiException("The Brief is available on shared projects once you’re signed in.", null, null, false, null);
        var session = await store.ValidSessionAsync(Time.GetUtcNow(), null, default).ConfigureAwait(true);
        try
        {
            return await call(session.Tokens.AccessToken).ConfigureAwait(true);
        }
        catch (SharedApiException error) when (error.StatusCode == 401)
        {
            session = await store.ValidSessionAsync(Time.GetUtcNow(), ForcedRefreshWindow, default).ConfigureAwait(true);
            return await call(session.Tokens.AccessToken).ConfigureAwait(true);
        }
    }

    private Task WithBriefTokenAsync(Func<string, Task> call) =>
        WithBriefTokenAsync(async token =>
        {
            await call(token).ConfigureAwait(true);
            return true;
        });

    /// <summary>Whether a write landed after the tick's read began, so what the tick read is already behind.</summary>
    private static bool Overtaken(SharedBoardTick tick, long writesLanded, long drawn) =>
        Polled(tick) is not null && drawn > writesLanded;

    /// <summary>The snapshot a tick read, when it read one.</summary>
    private static SharedBoardSnapshot? Polled(SharedBoardTick tick) =>
        (tick as SharedBoardTick.Stepped)?.Tick is PollTick.Polled { Snapshot: var snapshot } ? snapshot : null;

    /// <summary>
    /// Whether the tick says the active project is no shared one to read (no account, no project, a local
    /// project): what came of shared reads goes.
    /// </summary>
    private static bool RestsOffShared(SharedBoardTick tick) =>
        tick is SharedBoardTick.Resting { Reason: not SharedBoardRest.NotShowing };

    /// <summary>The reply of a shared snapshot, drawn after <paramref name="writesLanded"/> landed writes.</summary>
    private static SharedReply ReplyOf(SharedBoardSnapshot snapshot, long writesLanded, SharedRoster? roster) => new(
        snapshot.FocusedBoard, snapshot.Detail, snapshot.HeadsUp, snapshot.TechDebtDrawer, snapshot.Sprints,
        snapshot.Vocabulary, snapshot.Viewer, writesLanded, roster);

    /// <summary>
    /// What of the tick the state takes, and whether the agent board it carried stands. A fresh read is taken
    /// unless a write or a filter change overtook it; a pass that read nothing keeps the board shown; a pass
    /// that finds no shared project to read drops it.
    /// </summary>
    private static (SharedReply reply, SharedReplyFate fate) SharedReplyAfter(
        SharedBoardTick tick,
        ShellState state,
        SharedRoster? roster,
        long writesLanded,
        long writesAnswered,
        bool abandoned,
        bool hasBoard,
        SprintFilter readingFilter)
    {
        if (RestsOffShared(tick) || !hasBoard)
        {
            return (SharedReply.None, SharedReplyFate.Dropped);
        }

        if (Polled(tick) is { } snapshot && !abandoned)
        {
            return (ReplyOf(snapshot, writesLanded, roster), SharedReplyFate.Read);
        }

        return (new SharedReply(state.SharedBoard, state.SharedDetail, null, state.SharedTechDebtDrawer, state.SharedSprints,
            null, state.SharedViewer, state.SharedWriteDrawn, roster), SharedReplyFate.Kept);
    }

    /// <summary>How fresh the shared board is: as a read says, or the trouble a failed pass met.</summary>
    private static SyncFreshness? FreshnessAfter(SharedBoardTick tick, SyncFreshness? before) =>
        tick.Match(
            rest => rest == SharedBoardRest.NotShowing ? before : null,
            poll => poll.Match(snapshot => snapshot.Sync.Freshness, Trouble, _ => before, _ => before),
            Trouble);

    private static SyncFreshness Trouble(BoundaryError error) =>
        error.Treatment == BoundaryFailureTreatment.SignInRequired
            ? new SyncFreshness.AuthorizationRejected(error.UserMessage)
            : new SyncFreshness.OfflineRetrying(error.UserMessage);

    private static int? AvailableAfter(SharedBoardTick tick, int? before, bool abandoned) =>
        RestsOffShared(tick) ? null
        : Polled(tick) is { } snapshot && !abandoned ? snapshot.Sync.AvailableOnFocusedBoard
        : before;

    private static SyncDiagnostics? DiagnosticsAfter(SharedBoardTick tick, SyncDiagnostics? before) =>
        Polled(tick) is { } snapshot ? SyncDiagnostics.From(snapshot.Sync) : before;

    private static TimeSpan? SharedEditWindowAfter(SharedBoardTick tick, TimeSpan? before) =>
        RestsOffShared(tick) ? null
        : Polled(tick) is { } snapshot ? snapshot.Sync.Cadence.SharedEditCommitWindow
        : before;

    /// <summary>
    /// The shared board's load after the tick: ready once read; a failed pass leaves a board that stands with
    /// its refresh failed, and without one the board is unavailable, offering a retry. A local project's load
    /// is the local read's.
    /// </summary>
    private static BoardLoadState BoardLoadAfter(SharedBoardTick tick, ShellState next, BoardLoadState before, BoardLoadContext context)
    {
        BoardLoadState Failing(BoundaryError error) =>
            !next.ShowsSharedReads ? before
            : next.SharedBoard is not null ? new BoardLoadState.Ready(context, BoardRefreshStatus.Failed)
            : new BoardLoadState.Unavailable(context, ReadFailure(error.UserMessage, error.Detail));

        return tick.Match(
            rest => rest == SharedBoardRest.Unavailable && next.ShowsSharedReads
                ? new BoardLoadState.Unavailable(context, ReadFailure(
                    "This shared project is not available to you any more.", "The sync host lists it as not switchable."))
                : before,
            poll => poll.Match<BoardLoadState>(
                _ => new BoardLoadState.Ready(context),
                Failing,
                _ => next.SharedBoard is not null && before is not BoardLoadState.Ready ? new BoardLoadState.Ready(context) : before,
                _ => before),
            Failing);
    }

    /// <summary>Folds the agent board the tick carried, when it answers the query that drove it.</summary>
    /// <remarks>
    /// An abandoned tick folds nothing (another read follows). A refused one leaves a board that stands,
    /// and faults the ask that has none yet.
    /// </remarks>
    private static ShellState AgentBoardAfterTick(ShellState next, SharedBoardTick tick, AgentBoardQuery? driven, bool abandoned) =>
        abandoned ? next
        : tick.Match(
            _ => next,
            step => step is PollTick.Polled polled ? next.AgentBoardFolded(driven, polled.Snapshot.AgentBoard) : next,
            error => driven is not null && driven == next.AgentQuery() && next.AgentBoard is not AppliedAgentBoard.Applied
                ? next with { AgentBoard = new AppliedAgentBoard.Fault(error.UserMessage, AgentBoardSource.SyncSession) }
                : next);

    // MARK: - Board gestures the views raise

    /// <summary>Selects a card (null clears the selection); its detail is read.</summary>
    public void SelectCard(string? cardId)
    {
        var next = State.Selected(cardId);
        if (!ReferenceEquals(next, State))
        {
            Replace(next);
            RequestBoardRead();
        }
    }

    /// <summary>Moves a card to another lane (drag, or the inspector's lane picker); on a shared board the move is drawn until it lands.</summary>
    public Task MoveCardAsync(string cardId, WorkLane lane)
    {
        if (State.Inspected is not { } board || TaskEditorPresentation.LaneOf(board.Columns, cardId) is not { } from || from == lane)
        {
            return Task.CompletedTask;
        }

        var commandId = WorkspaceCommand.NewCommandId();
        return SendBoardGestureAsync(
            "The move of " + WaitingGesture.Quoted(TaskEditorPresentation.Card(board.Columns, cardId)?.Title),
            cardId,
            _ => WorkLaneCommands.Move(commandId, cardId, lane),
            drawn: State.EditsGoToSharedBoard ? new DrawnMove(commandId, cardId, from, lane) : null);
    }

    /// <summary>Deletes a done card.</summary>
    public Task DeleteCardAsync(string cardId)
    {
        if (State.Inspected is not { } board || TaskEditorPresentation.LaneOf(board.Columns, cardId) != WorkLane.Done)
        {
            return Task.CompletedTask;
        }

        var commandId = WorkspaceCommand.NewCommandId();
        return SendBoardGestureAsync(
            "The deletion of " + WaitingGesture.Quoted(TaskEditorPresentation.Card(board.Columns, cardId)?.Title),
            cardId,
            _ => WorkspaceCommand.ForDeleteCompletedWorkItem(commandId, cardId),
            begin: state => state.Selected(state.SelectedCardId == cardId ? null : state.SelectedCardId));
    }

    /// <summary>Clears the Done column (the celebration plays when the board answers).</summary>
    public async Task ClearDoneAsync()
    {
        if (State.Inspected?.Columns.FirstOrDefault(column => column.Id == WorkLane.Done) is not { } done
            || done.ActiveItems.Count + done.BlockedItems.Count == 0)
        {
            return;
        }

        // The clear is expected from the moment it is sent, so the board that answers it plays the celebration.
        var commandId = WorkspaceCommand.NewCommandId();
        var expected = new DoneClearArming.Expected(commandId);
        await SendBoardGestureAsync(
            "Clearing the Done tasks",
            null,
            _ => WorkspaceCommand.ForClearCompletedWorkItems(commandId),
            begin: state => state with { DoneClear = expected }).ConfigureAwait(true);
        ReplaceWith(state => state.DoneClear == expected ? state with { DoneClear = DoneClearArming.Idle.Instance } : state);
    }

    /// <summary>Takes or releases the card's responsibility capsule.</summary>
    public Task InvokeCapsuleActionAsync(string cardId)
    {
        if (State.Inspected is not { } board
            || TaskEditorPresentation.Card(board.Columns, cardId) is not { Collective: CollectiveCard.Readable { Action: { } action } } card)
        {
            return Task.CompletedTask;
        }

        var commandId = WorkspaceCommand.NewCommandId();
        var quoted = WaitingGesture.Quoted(card.Title);
        return action switch
        {
            CollectiveCardAction.Take => SendBoardGestureAsync(
                "Taking " + quoted, cardId, _ => WorkspaceCommand.ForClaimWorkItem(commandId, cardId)),
            CollectiveCardAction.Release => SendBoardGestureAsync(
                "Releasing " + quoted, cardId, _ => WorkspaceCommand.ForReleaseWorkItem(commandId, cardId)),
            _ => Task.CompletedTask,
        };
    }

    /// <summary>
    /// Moves a task to the tech-debt drawer from the card's menu (on the You or the Agents board, whichever
    /// shows it): the sync host relegates it out of the sprints.
    /// </summary>
    public Task MoveTaskToTechDebtAsync(string taskId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        return SendBriefHostWriteAsync(
            State.TaskSurface == TaskSurface.Agents ? SprintSurface.Agents : SprintSurface.Board,
            new BriefHostWrite.Scope(taskId, AgentScope.Relegate));
    }

    /// <summary>
    /// Sends one board gesture's command, built against the state it is sent from. On a shared board it goes
    /// through the sync host once Welsabex knows who makes it: a gesture whose account, project or card went
    /// while it waited is not made, and says so, and the shared board is read again. Else it goes to the
    /// workspace host. Either way the board it leaves is shown.
    /// </summary>
    private async Task SendBoardGestureAsync(
        string named,
        string? cardId,
        Func<ShellState, WorkspaceCommand?> build,
        DrawnMove? drawn = null,
        Func<ShellState, ShellState>? begin = null)
    {
        // A shared project's gestures wait for its shared board: they never go to the local one.
        if (!State.AcceptsGesture || (State.ShowsSharedReads && !State.EditsGoToSharedBoard) || build(State) is not { } command)
        {
            return;
        }

        var context = CurrentBoardContext;
        var started = (begin?.Invoke(State) ?? State) with { Write = new WriteCondition.Saving(command) };
        if (!State.EditsGoToSharedBoard || _syncLoop is not { } loop)
        {
            Replace(started);
            var applied = await _session.DispatchAsync(command, State.SelectedCardId, State.Section == NavigationSection.HeadsUp)
                .ConfigureAwait(true);
            if (_boardDisposed)
            {
                return;
            }

            AdoptHost(state => state with
            {
                Write = applied is DispatchOutcome.Refused { Error: var refusal }
                    ? new WriteCondition.Refused(command, FailurePresentation.For(refusal))
                    : WriteCondition.Idle.Instance,
            });
            return;
        }

        if (WaitingGesture.In(State, named, state => build(state)!, drawn) is not { } gesture)
        {
            return;
        }

        Replace(started with
        {
            WaitingGesture = gesture,
            GestureNotice = null,
            UnsureMove = null,
            DrawnMoves = drawn is null ? started.DrawnMoves : [.. started.DrawnMoves, drawn],
        });
        var known = await loop.CredentialAsync(Time.GetUtcNow()).ConfigureAwait(true) is not null;
        if (_boardDisposed)
        {
            return;
        }

        if (!known || !IsCurrent(context) || !State.EditsGoToSharedBoard || build(State) is null
            || (cardId is not null && State.Inspected is { } board && TaskEditorPresentation.Card(board.Columns, cardId) is null))
        {
            ReplaceWith(state => state with
            {
                WaitingGesture = null,
                GestureNotice = gesture.NoLongerApplies(),
                DrawnMoves = Without(state.DrawnMoves, drawn),
                Write = WriteCondition.Idle.Instance,
            });
            return;
        }

        command = gesture.Rebuild(State);
        Replace(State with { WaitingGesture = null });
        var outcome = await loop.DispatchAsync(command, Time.GetUtcNow()).ConfigureAwait(true);
        if (_boardDisposed)
        {
            return;
        }

        var said = SharedWritePresentation.From(outcome);
        var current = IsCurrent(context);
        ReplaceWith(state =>
        {
            var next = state with
            {
                Write = outcome is SharedWriteOutcome.Refused { Error: var error }
                    ? new WriteCondition.Refused(command, FailurePresentation.For(error))
                    : WriteCondition.Idle.Instance,
                // A move the sync host kept to send again stays drawn until a read shows it.
                DrawnMoves = outcome is SharedWriteOutcome.NotDelivered ? state.DrawnMoves : Without(state.DrawnMoves, drawn),
                UnsureMove = drawn is not null && said.IsUnsure ? UnsureMove.After(drawn, said) : null,
            };
            if (outcome is not SharedWriteOutcome.Written { Snapshot: var snapshot } || !current)
            {
                return next;
            }

            var landed = next.SharedWritesLanded + 1;
            return (next with { SharedWritesLanded = landed }).WithSharedReply(ReplyOf(snapshot, landed, loop.Roster));
        });
        loop.RefreshNow();
        RequestBoardRead();
    }

    private static List<DrawnMove> Without(IReadOnlyList<DrawnMove> moves, DrawnMove? drawn) =>
        [.. moves.Where(move => !ReferenceEquals(move, drawn))];

    /// <summary>Chooses the sprint the board (or agents board) shows.</summary>
    public void ChooseSprintFilter(SprintSurface surface, SprintFilter filter)
    {
        var next = State.SprintChosen(surface, filter);
        if (!ReferenceEquals(next, State))
        {
            Replace(next);
            RefreshSprintBoard();
        }
    }

    /// <summary>Opens or closes the tech-debt drawer of the surface.</summary>
    public void ToggleTechDebtDrawer(SprintSurface surface) =>
        Replace(State.WithUi(surface, State.Ui(surface) with { DrawerOpen = !State.Ui(surface).DrawerOpen }));

    /// <summary>Switches between the You and Agents boards; the Agents board is read as it shows.</summary>
    public void SwitchTaskSurface()
    {
        Replace(State.CanSwitchTaskSurface
            ? State with { TaskSurface = State.TaskSurface == TaskSurface.You ? TaskSurface.Agents : TaskSurface.You }
            : State);
        if (State.TaskSurface == TaskSurface.Agents)
        {
            _ = ReadAgentBoardAsync();
        }
    }

    /// <summary>Dismisses the board's write notice.</summary>
    public void DismissBoardNotice(SprintSurface surface) =>
        Replace(State.Ui(surface).Write is BoardWritePhase.Answered
            ? State.WithUi(surface, State.Ui(surface) with { Write = BoardWritePhase.Idle.Instance })
            : State);
}

/// <summary>The sprint a sprint filter names, for a write that moves a task to it; no sprint is a target too.</summary>
public sealed record SprintTarget(Guid? Id)
{
    /// <summary>The target of a pick: a sprint's id, or none; All and an unreadable pick name no target.</summary>
    public static SprintTarget? Of(SprintFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        return filter.Match<SprintTarget?>(
            all: () => null,
            none: () => new SprintTarget((Guid?)null),
            sprint: id => Guid.TryParse(id, out var sprint) ? new SprintTarget(sprint) : null,
            unreadable: _ => null);
    }
}
