using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The presenter's shared-board loop: the <see cref="SharedBoardPoller"/> over the account's sync
/// session, with what the last pass learned (the board, the roster, the projects) and the asks it owes.
/// </summary>
internal sealed class SharedBoardLoop
{
    private readonly AccountSyncSession _sync;
    private readonly Func<CancellationToken, Task<SyncCredential?>> _credential;
    private SharedBoardPoller? _poller;
    private bool _projectRefreshOwed = true;

    /// <param name="credential">The signed-in account's credential, or null when no one is signed in.</param>
    public SharedBoardLoop(AccountSyncSession sync, Func<CancellationToken, Task<SyncCredential?>> credential)
    {
        ArgumentNullException.ThrowIfNull(sync);
        ArgumentNullException.ThrowIfNull(credential);
        _sync = sync;
        _credential = credential;
    }

    /// <summary>The shared board of the open project, as last read.</summary>
    public IReadOnlyList<BoardColumn>? Board => _poller?.Board;

    /// <summary>The people of the open project's workspace, as last fetched.</summary>
    public SharedRoster? Roster { get; private set; }

    /// <summary>The account's shared projects and their local bindings, as last read.</summary>
    public IReadOnlyList<SharedProjectSync>? Projects => _sync.Projection?.Projects;

    /// <summary>Access to the open project was asked for and not granted yet.</summary>
    public bool MembershipPending { get; private set; }

    /// <summary>The open project is to be opened again on the next pass (none is open at first).</summary>
    public bool ReopenOwed { get; private set; } = true;

    /// <summary>The account's projects are to be read again, so the next read ticks even off a shared project.</summary>
    public bool ProjectRefreshOwed => _projectRefreshOwed;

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
    /// <remarks>The account's projects are read first when a refresh is owed; the movement log has no wire of its own.</remarks>
    public async Task<SharedBoardTick> TickAsync(
        string? activeProjectId,
        bool showsSharedReads,
        DateTimeOffset now,
        string? selectedItemId,
        CancellationToken cancellationToken,
        bool widenMovementLog,
        AgentBoardQuery? agentQuery,
        SprintFilter sprintFilter,
        bool asksVocabulary)
    {
        if (await _credential(cancellationToken).ConfigureAwait(false) is not { } credential)
        {
            return new SharedBoardTick.Resting(SharedBoardRest.SignedOut);
        }

        // The account's projects are read once per owed refresh; a refusal fails a shared read, and only rests a local one.
        if (_projectRefreshOwed || _sync.Projection is null)
        {
            _projectRefreshOwed = false;
            if (await _sync.ReconcileAsync(credential, cancellationToken).ConfigureAwait(false) is SyncOutcome.Refused refused)
            {
                return showsSharedReads ? new SharedBoardTick.Refused(refused.Error) : new SharedBoardTick.Resting(SharedBoardRest.Unavailable);
            }
        }

        // Whether the project is shared is what the account's projects say now, which the state learns from this pass.
        if (activeProjectId is null) return new SharedBoardTick.Resting(SharedBoardRest.NoActiveProject);
        if (Projects?.Any(project => project.Id == activeProjectId) != true) return new SharedBoardTick.Resting(SharedBoardRest.NotShared);
        BoardRequestOptions options = Options(selectedItemId, agentQuery, sprintFilter) with { Vocabulary = asksVocabulary };
        if (_poller is null || _sync.OpenProjectId != activeProjectId)
        {
            SharedBoardOutcome opened = await _sync.OpenAsync(credential, activeProjectId, options, cancellationToken).ConfigureAwait(false);
            if (opened is not SharedBoardOutcome.Loaded { Snapshot: var snapshot })
            {
                return new SharedBoardTick.Refused(((SharedBoardOutcome.Refused)opened).Error);
            }

            _poller = new SharedBoardPoller(_sync, snapshot.Sync);
            _poller.Seed(snapshot, now);
            ReopenOwed = false;
            Roster = await _sync.RosterAsync(cancellationToken).ConfigureAwait(false);
            return new SharedBoardTick.Stepped(new PollTick.Polled(snapshot));
        }

        return new SharedBoardTick.Stepped(await _poller.TickAsync(credential, now, options, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Sends a Brief write that the sync host carries (a route or a scope move) and answers what came back.</summary>
    public Task<AgentOperationResult> BriefHostWriteAsync(
        BriefHostWrite write,
        DateTimeOffset now,
        string? selectedItemId,
        AgentBoardQuery? agentQuery,
        SprintFilter sprintFilter) =>
        OperateAsync(credential => _sync.BriefHostWriteAsync(credential, write, Options(selectedItemId, agentQuery, sprintFilter)));

    /// <summary>Sends an agent operation (stop, reopen, hand-over, drop-request answer) and answers what came back.</summary>
    public Task<AgentOperationResult> AgentOperationAsync(
        AgentOperationRequest request,
        DateTimeOffset now,
        string? selectedItemId,
        AgentBoardQuery? agentQuery,
        SprintFilter sprintFilter) =>
        OperateAsync(credential => _sync.AgentOperationAsync(credential, request, Options(selectedItemId, agentQuery, sprintFilter)));

    /// <summary>The open project's agent board for <paramref name="query"/>.</summary>
    public async Task<AgentBoardOutcome> AgentBoardAsync(AgentBoardQuery query, CancellationToken cancellationToken = default) =>
        await _credential(cancellationToken).ConfigureAwait(false) is { } credential
            ? await _sync.AgentBoardAsync(credential, query, cancellationToken).ConfigureAwait(false)
            : new AgentBoardOutcome.Refused(SignedOut);

    /// <summary>Sends one board command on the shared board.</summary>
    public async Task<SharedWriteOutcome> DispatchAsync(WorkspaceCommand command, DateTimeOffset now, CancellationToken cancellationToken = default) =>
        await _credential(cancellationToken).ConfigureAwait(false) is { } credential
            ? await _sync.DispatchAsync(credential, command, null, cancellationToken).ConfigureAwait(false)
            : new SharedWriteOutcome.Refused(SignedOut);

    private static BoundaryError SignedOut => new()
    {
        Treatment = BoundaryFailureTreatment.SignInRequired,
        UserMessage = "Sign in to Welsabex to work on shared projects.",
        Detail = "No account is signed in; nothing was sent.",
    };

    /// <summary>What a shared read or write asks for beside the board.</summary>
    private static BoardRequestOptions Options(string? selectedItemId, AgentBoardQuery? agentQuery, SprintFilter sprintFilter) => new()
    {
        ItemId = selectedItemId,
        AgentBoardQuery = agentQuery!,
        SprintFilter = sprintFilter,
        HeadsUp = true,
        ShowsHandToAgents = true,
        ShowsTechDebtDrawer = true,
    };

    private async Task<AgentOperationResult> OperateAsync(Func<SyncCredential, Task<AgentOperationResult>> send) =>
        await _credential(CancellationToken.None).ConfigureAwait(false) is { } credential
            ? await send(credential).ConfigureAwait(false)
            : new AgentOperationResult.Refused(SignedOut);
}
