using System.Text.Json;

namespace Welsabex.Boundary;

/// <summary>
/// The client to a <c>welsabex run</c> the <i>sync</i> session runs — the embedded-sync follow-up to
/// <see cref="WelsabexHostClient"/>. It sends the `sync.*` ops only.
/// </summary>
/// <remarks>
/// The calls, together with <see cref="GetStatusAsync"/>:
/// <list type="bullet">
///   <item><description><b>Identity and binding.</b> <see cref="ReconcileAsync"/> names a user
///     (<c>authUserId</c>) and <see cref="BindAsync"/> a project (<c>workspaceId</c> plus the server's
///     project id and the local project id); both return the resulting
///     <see cref="SyncSession"/>.</description></item>
///   <item><description><b>Boards.</b> <see cref="OpenAsync"/> and <see cref="PollAsync"/>
///     return a <see cref="SharedBoardSnapshot"/> — the projection, the shared board, what was
///     delivered, a created item id and the detail. <see cref="RosterAsync"/> is the roster
///     alone.</description></item>
///   <item><description><b>Changes.</b> <see cref="DispatchAsync"/> sends exactly one
///     <see cref="WorkspaceCommand"/>; the server's answer is in
///     <see cref="SharedBoardSnapshot.Detail"/>.</description></item>
/// </list>
/// Calls are serialized on one gate: one parent, one exchange. The same restart-once policy as
/// <see cref="WelsabexHostClient"/> applies.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WelsabexSyncClient : IAsyncDisposable
{
    private readonly WelsabexHostOptions _options;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private HostProcess _host;
    private long _requestCounter;
    private bool _restartSpent;
    private bool _restarted;
    private bool _disposed;
    private BoundaryError? _faulted;
    /// <summary>The stderr of each host this client has replaced, for <see cref="HostLogs"/>.</summary>
    private readonly HostLogBuffer _replacedHostLogs = new();
    private int _reconcilesAsked;

    private WelsabexSyncClient(WelsabexHostOptions options, HostProcess host)
    {
        _options = options;
        _host = host;
    }

    /// <summary>The OS process id of the current <c>welsabex run</c> sync host.</summary>
    public int HostProcessId => _host.Id;

    /// <summary>The host's sync projection as observed during startup.</summary>
    public SyncSession StartupStatus { get; private set; }

    /// <summary>The stderr diagnostics of every host this client has run, oldest first.</summary>
    internal HostLogSet HostLogs => _replacedHostLogs.Snapshot().Then(new HostLogSet([HostLog.Of(_host)], 0));

    /// <summary>How many reconciles this client has been asked for.</summary>
    internal int ReconcilesAsked => Volatile.Read(ref _reconcilesAsked);

    /// <summary>
    /// Starts a <c>welsabex run</c> sync host and reads its sync status before any caller gets a
    /// client, so a host that fails to answer fails here as a typed
    /// <see cref="WelsabexHostException"/>.
    /// </summary>
    /// <remarks>
    /// A host that refuses its lock before any restart is disposed, its spawn clearance is undone if
    /// nothing was written, and the error surfaces typed. Any other failure disposes the client and
    /// surfaces as well.
    /// </remarks>
    public static async Task<WelsabexSyncClient> StartAsync(
        WelsabexHostOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Launch is not HostLaunch.Sync)
        {
            throw new ArgumentException(
                "A WelsabexSyncClient needs a HostLaunch.Sync; no other session kind serves the sync ops.",
                nameof(options));
        }

        var (host, clearance) = await GuardedSpawn.StartAsync(options, cancellationToken).ConfigureAwait(false);
        var client = new WelsabexSyncClient(options, host);
        try
        {
            // The first status request goes through SendAsync, so with RestartOnHostDeath set the
            // startup can already spend its one restart before StartupStatus is known.
            client.StartupStatus = await client.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            return client;
        }
        catch (WelsabexHostException ex) when (GuardedSpawn.RefusedItsLock(ex.Error) && !client._restarted)
        {
            await client.DisposeAsync().ConfigureAwait(false);
            // CancellationToken.None lets the undo finish even if the caller's token is what ended
            // the startup.
            await clearance.UndoIfNothingWritten(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch
        {
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// The sync projection, computed per request.
    /// </summary>
    public async Task<SyncSession> GetStatusAsync(CancellationToken cancellationToken = default) =>
        Projection(await SendAsync(HostRequest.SyncStatus, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Names who works here: <c>authUserId</c>, the bearer <c>accessToken</c>, an optional
    /// <c>displayName</c> for the roster.
    /// </summary>
    public async Task<SyncSession> ReconcileAsync(
        SyncCredential credential, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentException.ThrowIfNullOrWhiteSpace(credential.AccessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(credential.AuthUserId);

        Interlocked.Increment(ref _reconcilesAsked);
        return Projection(await SendAsync(
            id => HostRequest.SyncReconcile(id, credential), cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Makes <paramref name="workspaceId"/> the shared workspace under the server's project id
    /// <paramref name="serverProjectId"/> and <paramref name="projectId"/>, the project it names locally.
    /// </summary>
    public async Task<SyncSession> BindAsync(
        string workspaceId, string serverProjectId, string projectId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(serverProjectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);

        return Projection(await SendAsync(
            id => HostRequest.SyncBind(id, workspaceId, serverProjectId, projectId),
            cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Opens the project and answers the shared snapshot for it, with what <paramref name="options"/> asks for.
    /// </summary>
    public async Task<SharedBoardSnapshot> OpenAsync(
        SyncCredential credential, string projectId, BoardRequestOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentException.ThrowIfNullOrWhiteSpace(credential.AccessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(credential.AuthUserId);
        // Only the project id is checked here; the options may be null and are sent as they are.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId, nameof(projectId));

        return Snapshot(await SendAsync(
            id => HostRequest.SyncOpen(id, credential, projectId, options), cancellationToken)
            .ConfigureAwait(false));
    }

    /// <summary>
    /// One poll and an answer: the same snapshot shape, for keeping an open board current.
    /// </summary>
    public async Task<SharedBoardSnapshot> PollAsync(
        SyncCredential credential, BoardRequestOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentException.ThrowIfNullOrWhiteSpace(credential.AccessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(credential.AuthUserId);

        return Snapshot(await SendAsync(
            id => HostRequest.SyncPoll(id, credential, options), cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// The workspace roster.
    /// </summary>
    public async Task<SharedRoster> RosterAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync(HostRequest.SyncRoster, cancellationToken).ConfigureAwait(false)).Roster;

    /// <summary>
    /// Sends one mutation: the <paramref name="command"/> with the caller's identity; the snapshot's
    /// detail names what the server did.
    /// </summary>
    public async Task<SharedBoardSnapshot> DispatchAsync(
        SyncCredential credential, WorkspaceCommand command, BoardRequestOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentException.ThrowIfNullOrWhiteSpace(credential.AccessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(credential.AuthUserId);

        return Snapshot(await SendAsync(
            id => HostRequest.SyncDispatch(id, credential, command, options), cancellationToken)
            .ConfigureAwait(false));
    }

    /// <summary>
    /// The open project's agent board for <paramref name="query"/>; a reply without one is a Bug error.
    /// </summary>
    public async Task<AgentBoardReply> AgentBoardAsync(
        SyncCredential credential, AgentBoardQuery query, BoardRequestOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(
            id => HostRequest.SyncAgentBoard(id, credential, query, options), cancellationToken).ConfigureAwait(false);
        return response.AgentBoard ?? throw new WelsabexHostException(
            BoundaryError.Bug("The sync session answered an agent board read without an agent board."));
    }

    /// <summary>
    /// Sends one agent operation on the open shared board (the request <paramref name="build"/> makes from its
    /// id: a route, scope, stop, reopen, enroll or release): the board it leaves and what the host said of it.
    /// </summary>
    public async Task<AgentOperationSnapshot> OperateAsync(
        Func<string, HostRequest> build, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(build);
        HostResponse response = await SendAsync(build, cancellationToken).ConfigureAwait(false);
        return new AgentOperationSnapshot(Snapshot(response), response.AgentOperation!);
    }

    /// <summary>
    /// Asks the host to quit, closes its input and waits for it to exit (bounded), then disposes it —
    /// the same bounded shutdown as <see cref="WelsabexHostClient"/>.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before awaiting, so a second DisposeAsync returns at once and any
        // SendAsync that starts now throws ObjectDisposedException.
        _disposed = true;
        // The gate wait is bounded by the shutdown timeout; if a request still holds it, shutdown
        // goes on anyway, and the gate is released only when it was actually taken.
        var held = await _gate.WaitAsync(_options.ShutdownTimeout).ConfigureAwait(false);
        try
        {
            if (!_host.HasExited)
            {
                // The quit request takes a fresh id from the same counter, so its id never matches
                // an earlier request's.
                var line = JsonSerializer.Serialize(HostRequest.Quit(NextRequestId()), BoundaryJson.Options);
                await _host.ExchangeAsync(line, _options.ShutdownTimeout).ConfigureAwait(false);
            }
        }
        catch (WelsabexHostException)
        {
            // A host already gone needs no quit; the close + wait below makes the exit certain.
        }
        catch (ArgumentException)
        {
        }

        try
        {
            // The stdin close and bounded wait run even when sending quit failed, so the host is
            // made to exit whichever way the quit went.
            await _host.CloseStdinAndWaitAsync(_options.ShutdownTimeout).ConfigureAwait(false);
        }
        catch (IOException)
        {
        }

        await _host.DisposeAsync().ConfigureAwait(false);
        if (held)
        {
            _gate.Release();
        }
    }

    private async Task<HostResponse> SendAsync(
        Func<string, HostRequest> build, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A client whose restart failed rethrows the recorded error on every call without taking
        // the gate.
        if (_faulted is { } faulted)
        {
            throw new WelsabexHostException(faulted);
        }

        // Every request holds the single gate, so requests reach the host one at a time and each
        // reply is read by the caller that sent the request; a waiter cancelled here never enters
        // the try, so it never releases a gate it does not hold.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The request is built once, before the first attempt, so a retry after a restart
            // resends the same request and the same id rather than taking a fresh one.
            var request = build(NextRequestId());
            try
            {
                var response = await ExchangeAsync(request, cancellationToken).ConfigureAwait(false);
                // Any successful exchange clears the flag, so the restart-once budget applies to
                // consecutive failures: after one good reply, a later host death may restart
                // again.
                _restartSpent = false;
                return response;
            }
            catch (WelsabexHostException ex) when (
                ex.Error.Treatment == BoundaryFailureTreatment.HostUnavailable
                && _options.RestartOnHostDeath && !_restartSpent)
            {
                // The flag is set before restarting so that if the retried exchange also reports
                // HostUnavailable, this filter no longer matches and the error reaches the caller
                // instead of looping.
                _restartSpent = true;
                await RestartAsync(cancellationToken).ConfigureAwait(false);
                var response = await ExchangeAsync(request, cancellationToken).ConfigureAwait(false);
                _restartSpent = false;
                return response;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<HostResponse> ExchangeAsync(HostRequest request, CancellationToken cancellationToken)
    {
        string line;
        try
        {
            line = JsonSerializer.Serialize(request, BoundaryJson.Options);
        }
        catch (JsonException ex)
        {
            throw new WelsabexHostException(
                BoundaryError.Bug($"A {request.Op} request could not be serialised: {ex.Message}"), ex);
        }

        var reply = await _host.ExchangeAsync(line, _options.RequestTimeout, cancellationToken)
            .ConfigureAwait(false);
        // The reply is matched to the id of the request that was sent; interpreting it also turns
        // host error replies into exceptions.
        return WelsabexHostClient.Interpret(request.Id, reply);
    }

    private async Task RestartAsync(CancellationToken cancellationToken)
    {
        // The old host is killed and disposed before the replacement is spawned, and a failed
        // spawn leaves _host pointing at that disposed process; _faulted then makes every later
        // SendAsync throw before touching it.
        var dead = _host;
        await dead.KillAsync(cancellationToken).ConfigureAwait(false);
        await dead.DisposeAsync().ConfigureAwait(false);
        _replacedHostLogs.Add(new HostLogSet([HostLog.Of(dead)], 0));
        // Set before the spawn, so StartAsync treats a lock refusal from any restarted host as an
        // ordinary failure and does not undo the first spawn's clearance.
        _restarted = true;
        try
        {
            var (host, _) = await GuardedSpawn.StartAsync(_options, cancellationToken).ConfigureAwait(false);
            _host = host;
        }
        catch (WelsabexHostException ex)
        {
            // Any restart failure is remembered, so this client stops talking to a host it no
            // longer has; there is no path that clears _faulted.
            _faulted = ex.Error;
            throw;
        }
        catch (Exception ex) when (ex is not WelsabexHostException && !GuardedSpawn.IsStartFailure(ex))
        {
            _faulted = BoundaryError.HostUnavailable(
                "Welsabex could not be restarted.",
                $"The replacement host was not started, because checking whether it may be failed: {ex.Message}");
            throw;
        }
        catch (Exception ex) when (GuardedSpawn.IsStartFailure(ex))
        {
            _faulted = BoundaryError.HostUnavailable(
                "Welsabex could not restart syncing.",
                $"The replacement sync session could not be started from \"{_options.HostExecutablePath}\": {ex.Message}");
            // Start failures are rewrapped as a typed WelsabexHostException; the other two
            // branches rethrow the original exception unchanged.
            throw new WelsabexHostException(_faulted, ex);
        }
    }

    internal static SyncSession Projection(HostResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        // A reply that claims success but has no sync projection is reported as a Bug error rather
        // than passed to the caller as null.
        if (response.Sync is null)
        {
            throw new WelsabexHostException(
                BoundaryError.Bug("The sync session reported success without a sync projection."));
        }

        return response.Sync;
    }

    /// <summary>
    /// Every snapshot requires a sync projection; the board and what rode with it (the detail, the
    /// vocabulary, the agent board, the viewer, the heads-up inbox, the sprint picks and the tech-debt
    /// drawer) are copied as they are and may be null.
    /// </summary>
    internal static SharedBoardSnapshot Snapshot(HostResponse response) => new()
    {
        Sync = Projection(response),
        Board = response.Board,
        Delivered = response.Delivered,
        CreatedItemId = response.CreatedItemID,
        Detail = response.Detail,
        Vocabulary = response.Vocabulary,
        AgentBoard = response.AgentBoard,
        Viewer = response.Viewer,
        HeadsUp = response.HeadsUp,
        Sprints = SprintPickEcho.From(response.SprintPick, response.SprintPicker),
        TechDebtDrawer = response.TechDebtDrawer,
    };

    /// <summary>
    /// Ids count up from 1 in invariant culture, for example "1", "2", and so on; Interlocked keeps
    /// them unique even for the Quit sent when the gate was not taken.
    /// </summary>
    private string NextRequestId() =>
        Interlocked.Increment(ref _requestCounter).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
