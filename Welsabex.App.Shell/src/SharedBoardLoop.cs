using Welsabex.Auth;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The presenter's shared-board loop: the <see cref="SharedBoardPoller"/> over the account's sync
/// session, with what the last pass learned (the board, the roster, the projects) and the asks it owes.
/// </summary>
internal sealed class SharedBoardLoop
{
    private readonly AccountSyncSession _sync;
    private readonly IAuthSessionStore? _auth;
    private SharedBoardPoller? _poller;
    private bool _projectRefreshOwed = true;

    /// <summary>What the last read asked the sync host for; writes ask for the same.</summary>
    private BoardRequestOptions? _asked;

    public SharedBoardLoop(AccountSyncSession sync, IAuthSessionStore? auth)
    {
        ArgumentNullException.ThrowIfNull(sync);
        _sync = sync;
        _auth = auth;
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

    /// <summary>Who works on the shared board: the signed-in account's credential, or null when no one is signed in.</summary>
    public async Task<SyncCredential?> CredentialAsync(DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        if (_auth is null)
        {
            return null;
        }

        try
        {
            AuthSession? session = await _auth.ValidSessionAsync(now, null, cancellationToken).ConfigureAwait(true);
            return session is null ? null : new SyncCredential(session.Tokens.AccessToken, session.User.Id.ToString());
        }
        catch (AuthException)
        {
            return null;
        }
    }

    /// <summary>
    /// One pass: opens the active project's shared board when it is not open, else polls it when due,
    /// asking for the selected task's detail, the agent board and the sprint reading of the board.
    /// </summary>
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
        ReopenOwed = false;
        if (await CredentialAsync(now, cancellationToken).ConfigureAwait(true) is not { } credential)
        {
            return new SharedBoardTick.Resting(SharedBoardRest.SignedOut);
        }

        if (_projectRefreshOwed)
        {
            if (await _sync.ReconcileAsync(credential, cancellationToken).ConfigureAwait(true) is SyncOutcome.Refused refused)
            {
                return new SharedBoardTick.Refused(refused.Error);
            }

            _projectRefreshOwed = false;
        }

        if (activeProjectId is null)
        {
            return new SharedBoardTick.Resting(SharedBoardRest.NoActiveProject);
        }

        if (Projects?.FirstOrDefault(project => project.Id == activeProjectId) is not { } binding)
        {
            return new SharedBoardTick.Resting(SharedBoardRest.NotShared);
        }

        if (binding.IsSwitchable is false)
        {
            return new SharedBoardTick.Resting(SharedBoardRest.Unavailable);
        }

        if (!showsSharedReads)
        {
            // The shell learns from this pass that the project is shared; the next pass opens it.
            ReopenOwed = true;
            return new SharedBoardTick.Resting(SharedBoardRest.NotShowing);
        }

        BoardRequestOptions options = Options(selectedItemId, agentQuery, sprintFilter, asksVocabulary);
        if (_poller is null || _sync.OpenProjectId != activeProjectId)
        {
            SharedBoardOutcome opened = await _sync.OpenAsync(credential, activeProjectId, options, cancellationToken).ConfigureAwait(true);
            if (opened is not SharedBoardOutcome.Loaded { Snapshot: var snapshot })
            {
                return new SharedBoardTick.Refused(((SharedBoardOutcome.Refused)opened).Error);
            }

            _poller = new SharedBoardPoller(_sync, snapshot.Sync);
            _poller.Seed(snapshot, now);
            _asked = options;
            Roster = await _sync.RosterAsync(cancellationToken).ConfigureAwait(true);
            return new SharedBoardTick.Stepped(new PollTick.Polled(snapshot));
        }

        // A read that asks for something else than the last one (another task, query or sprint) is due now.
        if (options != _asked)
        {
            _poller.MakeDue();
        }

        _asked = options;
        return new SharedBoardTick.Stepped(await _poller.TickAsync(credential, now, options, cancellationToken).ConfigureAwait(true));
    }

    /// <summary>Sends a Brief write that the sync host carries (a route or a scope move) and answers what came back.</summary>
    public async Task<AgentOperationResult> BriefHostWriteAsync(
        BriefHostWrite write,
        DateTimeOffset now,
        string? selectedItemId,
        AgentBoardQuery? agentQuery,
        SprintFilter sprintFilter)
    {
        ArgumentNullException.ThrowIfNull(write);
        if (await CredentialAsync(now).ConfigureAwait(true) is not { } credential)
        {
            return new AgentOperationResult.Refused(SignedOut);
        }

        BoardRequestOptions options = Options(selectedItemId, agentQuery, sprintFilter, _asked?.Vocabulary ?? false);
        return await _sync.OperateAsync(credential, (id, who) => write.Match(
            route => HostRequest.SyncAgentRoute(id, who, route.TaskId, route.Machine, options),
            scope => HostRequest.SyncAgentScope(id, who, scope.TaskId, scope.Change, options))).ConfigureAwait(true);
    }

    /// <summary>Sends an agent operation (stop, reopen, hand-over, drop-request answer) and answers what came back.</summary>
    public async Task<AgentOperationResult> AgentOperationAsync(
        AgentOperationRequest request,
        DateTimeOffset now,
        string? selectedItemId,
        AgentBoardQuery? agentQuery,
        SprintFilter sprintFilter)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (await CredentialAsync(now).ConfigureAwait(true) is not { } credential)
        {
            return new AgentOperationResult.Refused(SignedOut);
        }

        BoardRequestOptions options = Options(selectedItemId, agentQuery, sprintFilter, _asked?.Vocabulary ?? false);
        return await _sync.OperateAsync(credential, (id, who) => request.Match(
            stop => HostRequest.SyncAgentStop(id, who, stop.TaskId, stop.AttemptId, options),
            reopen => HostRequest.SyncAgentReopen(id, who, reopen.TaskId, reopen.Note, options),
            enroll => HostRequest.SyncAgentEnroll(id, who, enroll.TaskId, enroll.HandOver, options),
            release => HostRequest.SyncAgentRelease(id, who, release.TaskId, release.Answer, options, release.Shown))).ConfigureAwait(true);
    }

    /// <summary>The open project's agent board for <paramref name="query"/>.</summary>
    public async Task<AgentBoardOutcome> AgentBoardAsync(AgentBoardQuery query, DateTimeOffset now) =>
        await CredentialAsync(now).ConfigureAwait(true) is { } credential
            ? await _sync.AgentBoardAsync(credential, query).ConfigureAwait(true)
            : new AgentBoardOutcome.Refused(SignedOut);

    /// <summary>Sends one board command on the shared board.</summary>
    public async Task<SharedWriteOutcome> DispatchAsync(WorkspaceCommand command, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        return await CredentialAsync(now, cancellationToken).ConfigureAwait(true) is { } credential
            ? await _sync.DispatchAsync(credential, command, _asked, cancellationToken).ConfigureAwait(true)
            : new SharedWriteOutcome.Refused(SignedOut);
    }

    private static BoundaryError SignedOut => new()
    {
        Treatment = BoundaryFailureTreatment.SignInRequired,
        UserMessage = "Sign in to change a shared project's tasks.",
        Detail = "No account is signed in, so the sync host was not asked.",
    };

    /// <summary>
    /// What a shared read asks for beside the board: the task's detail, the agent board, the vocabulary while it
    /// is worded with, the heads-up inbox, the tech-debt drawer and the sprint shown. An unreadable sprint pick
    /// has no spelling: the pick asked before it goes instead.
    /// </summary>
    private BoardRequestOptions Options(string? itemId, AgentBoardQuery? agentQuery, SprintFilter sprintFilter, bool vocabulary) => new()
    {
        ItemId = itemId,
        AgentBoardQuery = agentQuery!,
        HeadsUp = true,
        Vocabulary = vocabulary,
        ShowsTechDebtDrawer = true,
        ShowsBriefHeadsUp = true,
        ShowsDropRequestDetails = true,
        ShowsBriefProposals = true,
        ShowsHandToAgents = true,
        SprintFilter = sprintFilter.Match(() => false, () => false, _ => false, _ => true)
            ? _asked?.SprintFilter ?? SprintFilter.All
            : sprintFilter,
    };
}
