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
    private bool _tickAsked;
    private ITimer? _heldSprintWake;
    private readonly Dictionary<string, Task> _heldSprintSending = new(StringComparer.Ordinal);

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

    /// <summary>Reads the board: the shared board's tick for a shared project, else the local host's board.</summary>
    private void RequestBoardRead()
    {
        if (_boardDisposed)
        {
            return;
        }

        // The account's projects, owed a read, are learned through a tick too: they say whether the project is shared.
        if (_syncLoop is not null && (State.ShowsSharedReads || (_syncLoop.ProjectRefreshOwed && State.SignedInAccountId is not null)))
        {
            // A tick under way turns this read away; it is owed once that tick ends.
            _tickAsked |= _syncTicking;
            _ = SyncBoardAsync(Time.GetUtcNow());
        }
        else if (!_localReading)
        {
            _ = ReadLocalBoardAsync();
        }
    }

    /// <summary>Reads the local host's board, with the selected task's detail and the heads-up inbox.</summary>
    private Task ReadLocalBoardAsync() => throw new NotImplementedException("fill: Board");

    /// <summary>The board's retry: the workspace host starts again and the board is read.</summary>
    public Task RetryBoardAsync() => throw new NotImplementedException("fill: Board");

    /// <summary>A read was asked for while a tick was running: it runs now.</summary>
    private void TickAgainIfAWriteAsked()
    {
        if (_tickAsked)
        {
            _tickAsked = false;
            RequestBoardRead();
        }
    }

    /// <summary>Sends the task-source write on the shared binding (<see cref="SendBoardWriteAsync"/>).</summary>
    private Task WriteTaskSourceAsync(
        BoardWrite write,
        Func<IBriefClient, string, BriefTarget, Guid, Task> send,
        Func<BriefRefusal?, string?> words,
        PendingKind? pending = null) =>
        SendBoardWriteAsync(write, pending, send, words);

    /// <summary>Asks the held sprint write once and settles it as landed, to retry, or ended.</summary>
    private Task AskHeldSprintWriteAsync(HeldSprintWrite held) => throw new NotImplementedException("fill: Brief");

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

    /// <summary>What of the tick the state takes, and whether the agent board it carried stands.</summary>
    /// <remarks>
    /// A fresh read is taken; an abandoned, waiting or failed one keeps what is shown; a tick that rests
    /// (no account, no shared project) shows no shared board and withdraws the agent board.
    /// </remarks>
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
        var shown = new SharedReply(state.SharedBoard, state.SharedDetail, state.HeadsUpInbox, state.SharedTechDebtDrawer,
            state.SharedSprints, state.SharedVocabulary, state.SharedViewer, state.SharedWriteDrawn);
        return tick is SharedBoardTick.Resting ? (SharedReply.None, SharedReplyFate.Dropped)
            : Polled(tick) is not { } read || abandoned ? (shown, SharedReplyFate.Kept)
            : (new SharedReply(read.Board, read.Detail, read.HeadsUp, read.TechDebtDrawer, read.Sprints, read.Vocabulary,
                read.Viewer, writesLanded), SharedReplyFate.Read);
    }

    private static SyncFreshness? FreshnessAfter(SharedBoardTick tick, SyncFreshness? before) =>
        tick is SharedBoardTick.Resting ? null : Polled(tick)?.Sync.Freshness ?? before;

    private static int? AvailableAfter(SharedBoardTick tick, int? before, bool abandoned) =>
        tick is SharedBoardTick.Resting ? null
        : Polled(tick) is { } read && !abandoned ? read.Sync.AvailableCount : before;

    private static SyncDiagnostics? DiagnosticsAfter(SharedBoardTick tick, SyncDiagnostics? before) =>
        Polled(tick) is { } read ? SyncDiagnostics.From(read.Sync) : before;

    private static TimeSpan? SharedEditWindowAfter(SharedBoardTick tick, TimeSpan? before) =>
        tick is SharedBoardTick.Resting ? null : Polled(tick)?.Sync.Cadence.SharedEditCommitWindow ?? before;

    /// <summary>A read makes the shared board ready; a refused one, with no board standing, makes it unavailable.</summary>
    private static BoardLoadState BoardLoadAfter(SharedBoardTick tick, ShellState next, BoardLoadState before, BoardLoadContext context) =>
        tick.Match(
            _ => before,
            step => step is PollTick.Polled ? new BoardLoadState.Ready(context)
                : step is PollTick.Failed failed && before is not BoardLoadState.Ready
                    ? new BoardLoadState.Unavailable(context, ReadFailure("Tasks could not be loaded.", failed.Error.Detail))
                    : before,
            error => before is BoardLoadState.Ready
                ? before
                : new BoardLoadState.Unavailable(context, ReadFailure(error.UserMessage, error.Detail)));

    /// <summary>The snapshot a tick read, when it read one.</summary>
    private static SharedBoardSnapshot? Polled(SharedBoardTick tick) =>
        tick is SharedBoardTick.Stepped { Tick: PollTick.Polled { Snapshot: var snapshot } } ? snapshot : null;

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

    /// <summary>Moves a card to another lane (drag, or the inspector's lane picker).</summary>
    public Task MoveCardAsync(string cardId, WorkLane lane) => throw new NotImplementedException("fill: Board");

    /// <summary>Deletes a done card.</summary>
    public Task DeleteCardAsync(string cardId) => throw new NotImplementedException("fill: Board");

    /// <summary>Clears the Done column (the celebration plays when the board answers).</summary>
    public Task ClearDoneAsync() => throw new NotImplementedException("fill: Board");

    /// <summary>Takes or releases the card's responsibility capsule.</summary>
    public Task InvokeCapsuleActionAsync(string cardId) => throw new NotImplementedException("fill: Board");

    /// <summary>Moves a task to the tech-debt drawer from the card's menu.</summary>
    /// <remarks>The move is the sync host's scope write, on the surface whose card asked for it.</remarks>
    public Task MoveTaskToTechDebtAsync(string taskId) =>
        SendBriefHostWriteAsync(
            State.TaskSurface == TaskSurface.Agents ? SprintSurface.Agents : SprintSurface.Board,
            new BriefHostWrite.Scope(taskId, AgentScope.Relegate));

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
