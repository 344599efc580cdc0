using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The presenter's shared-board loop: the <see cref="SharedBoardPoller"/> over the account's sync
/// session, with what the last pass learned (the board, the roster, the projects) and the asks it owes.
/// </summary>
internal sealed class SharedBoardLoop
{
    private readonly AccountSyncSession _sync;
    private SharedBoardPoller? _poller;
    private bool _projectRefreshOwed = true;

    public SharedBoardLoop(AccountSyncSession sync)
    {
        ArgumentNullException.ThrowIfNull(sync);
        _sync = sync;
    }

    /// <summary>The account's sync session the loop reads through.</summary>
    public AccountSyncSession Session => _sync;

    /// <summary>The shared board of the open project, as last read.</summary>
    public IReadOnlyList<BoardColumn>? Board => _poller?.Board;

    /// <summary>The people of the open project's workspace, as last fetched.</summary>
    public SharedRoster? Roster { get; private set; }

    /// <summary>The account's shared projects and their local bindings, as last read.</summary>
    public IReadOnlyList<SharedProjectSync>? Projects => _sync.Projection?.Projects;

    /// <summary>Access to the open project was asked for and not granted yet.</summary>
    public bool MembershipPending { get; private set; }

    /// <summary>The open project is to be opened again on the next pass.</summary>
    public bool ReopenOwed { get; private set; }

    /// <summary>Makes the next pass read the board now rather than at its cadence.</summary>
    public void RefreshNow() => _poller?.MakeDue();

    /// <summary>Makes the next pass read the account's projects again.</summary>
    public void RequestProjectRefresh()
    {
        _projectRefreshOwed = true;
        RefreshNow();
    }

    /// <summary>Forgets the open project's board, so nothing read for it lands after a switch.</summary>
    public void InvalidateContext()
    {
        _poller = null;
        Roster = null;
        MembershipPending = false;
        ReopenOwed = true;
    }

    /// <summary>
    /// One pass: opens the active project's shared board when it is not open, else polls it when due,
    /// asking for the selected task's detail, the agent board and the sprint reading of the board.
    /// </summary>
    public Task<SharedBoardTick> TickAsync(
        string? activeProjectId,
        bool showsSharedReads,
        DateTimeOffset now,
        string? selectedItemId,
        CancellationToken cancellationToken,
        bool widenMovementLog,
        AgentBoardQuery? agentQuery,
        SprintFilter sprintFilter,
        bool asksVocabulary) =>
        throw new NotImplementedException("fill: Sync");

    /// <summary>Sends a Brief write that the sync host carries (a route or a scope move) and answers what came back.</summary>
    public Task<AgentOperationResult> BriefHostWriteAsync(
        BriefHostWrite write,
        DateTimeOffset now,
        string? selectedItemId,
        AgentBoardQuery? agentQuery,
        SprintFilter sprintFilter) =>
        throw new NotImplementedException("fill: Sync");

    /// <summary>Sends one board command on the shared board.</summary>
    public Task<SharedWriteOutcome> DispatchAsync(WorkspaceCommand command, DateTimeOffset now, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException("fill: Sync");
}
