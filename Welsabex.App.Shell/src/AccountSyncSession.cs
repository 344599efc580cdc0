using System.Runtime.Versioning;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>What <see cref="SharedBoardPoller"/> polls: one read of the open shared board.</summary>
public interface ISyncSession
{
    Task<SharedBoardOutcome> PollAsync(SyncCredential credential, BoardRequestOptions? options, CancellationToken cancellationToken);
}

/// <summary>
/// The presenter's hold on the sync host (<see cref="WelsabexSyncClient"/>, launched as
/// <see cref="HostLaunch.Sync"/> with the API base URL the app uses when it is not the production one): it
/// binds local projects to shared ones, opens, polls and writes the shared board. The host keeps the
/// account only in its own process, so each host is reconciled with the caller's credential before its
/// first account call; <see cref="HostRestartRule"/> decides, around every call, whether a host that was
/// replaced must be reconciled again and whether the open project has to be opened again.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AccountSyncSession : ISyncSession, IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly WorkspaceLocation _location;
    private readonly HostSpawnCheck _spawnCheck;
    private readonly string? _apiBaseUrl;
    private WelsabexSyncClient? _client;
    private bool _disposed;
    private int _hostId;
    /// <summary>Moves each time a different host process is seen; _seen is the value after the last call.</summary>
    private long _sequence;
    private long _seen;
    private string? _reconciledUser;

    public AccountSyncSession(WorkspaceLocation location, HostSpawnCheck spawnCheck, string? apiBaseUrl)
    {
        ArgumentNullException.ThrowIfNull(location);
        ArgumentNullException.ThrowIfNull(spawnCheck);
        _location = location;
        _spawnCheck = spawnCheck;
        _apiBaseUrl = apiBaseUrl;
    }

    /// <summary>The last sync projection the host answered.</summary>
    public SyncSession? Projection { get; private set; }

    /// <summary>The local project whose shared board is open; null until opened, and again once a host change dropped it.</summary>
    public string? OpenProjectId { get; private set; }

    /// <summary>Starts the sync host (a retry replaces the one running) and reads its status.</summary>
    public async Task<SyncOutcome> StartAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_disposed) return new SyncOutcome.Refused(Closed());
            WelsabexSyncClient? retired = _client;
            _client = null;
            if (retired is not null) await retired.DisposeAsync().ConfigureAwait(false);
            Directory.CreateDirectory(_location.WorkspaceRootPath);
            WelsabexSyncClient client = await WelsabexSyncClient.StartAsync(new WelsabexHostOptions
            {
                HostExecutablePath = _location.HostExecutablePath,
                Launch = new HostLaunch.Sync(_location.WorkspaceRootPath, _apiBaseUrl),
                SpawnCheck = _spawnCheck,
            }, cancellationToken).ConfigureAwait(false);
            _client = client;
            Judge(HostOp.Start, _seen, Observe(client));
            Projection = client.StartupStatus;
            return new SyncOutcome.Applied(client.StartupStatus);
        }
        catch (WelsabexHostException ex)
        {
            return new SyncOutcome.Refused(ex.Error);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return new SyncOutcome.Refused(BoundaryError.HostUnavailable(
                "Welsabex could not start syncing.",
                $"The host at \"{_location.HostExecutablePath}\" could not be launched for syncing: {ex.Message}"));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Names the account this host works for.</summary>
    public async Task<SyncOutcome> ReconcileAsync(SyncCredential credential, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credential);
        (SyncSession? sync, BoundaryError? error) = await CallAsync(HostOp.Read, credential,
            (_, _) => Task.FromResult(Projection!), cancellationToken, reconcile: true).ConfigureAwait(false);
        return sync is not null ? new SyncOutcome.Applied(sync) : new SyncOutcome.Refused(error!);
    }

    /// <summary>Binds <paramref name="projectId"/> to the server's project <paramref name="serverProjectId"/> in <paramref name="workspaceId"/>.</summary>
    public async Task<SyncOutcome> BindAsync(
        SyncCredential credential, string workspaceId, string serverProjectId, string projectId, CancellationToken cancellationToken = default)
    {
        (SyncSession? sync, BoundaryError? error) = await CallAsync(HostOp.Walk, credential,
            (client, ct) => client.BindAsync(workspaceId, serverProjectId, projectId, ct), cancellationToken).ConfigureAwait(false);
        if (sync is null) return new SyncOutcome.Refused(error!);
        Projection = sync;
        return new SyncOutcome.Applied(sync);
    }

    /// <summary>Opens the shared board bound to <paramref name="projectId"/>, with what <paramref name="options"/> asks for.</summary>
    public async Task<SharedBoardOutcome> OpenAsync(
        SyncCredential credential, string projectId, BoardRequestOptions? options = null, CancellationToken cancellationToken = default)
    {
        SharedBoardOutcome outcome = await BoardAsync(HostOp.Open, credential,
            (client, ct) => client.OpenAsync(credential, projectId, options, ct), cancellationToken).ConfigureAwait(false);
        if (outcome is SharedBoardOutcome.Loaded) OpenProjectId = projectId;
        return outcome;
    }

    /// <summary>One read of the open shared board, with what <paramref name="options"/> asks for.</summary>
    public Task<SharedBoardOutcome> PollAsync(SyncCredential credential, BoardRequestOptions? options, CancellationToken cancellationToken) =>
        BoardAsync(HostOp.Read, credential, (client, ct) => client.PollAsync(credential, options, ct), cancellationToken);

    /// <summary>
    /// Sends one command to the open shared board: written, or kept by the host to send again when it was not
    /// delivered, or refused.
    /// </summary>
    public async Task<SharedWriteOutcome> DispatchAsync(
        SyncCredential credential, WorkspaceCommand command, BoardRequestOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        (SharedBoardSnapshot? snapshot, BoundaryError? error) = await CallAsync(HostOp.Read, credential,
            (client, ct) => client.DispatchAsync(credential, command, options, ct), cancellationToken).ConfigureAwait(false);
        if (snapshot is null) return new SharedWriteOutcome.Refused(error!);
        Projection = snapshot.Sync;
        return snapshot.Delivered is false
            ? new SharedWriteOutcome.NotDelivered(snapshot, "Saved on this device; it is sent when the server answers again.")
            : new SharedWriteOutcome.Written(snapshot);
    }

    /// <summary>The open shared project's agent board for <paramref name="query"/>.</summary>
    public async Task<AgentBoardOutcome> AgentBoardAsync(
        SyncCredential credential, AgentBoardQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        (AgentBoardReply? reply, BoundaryError? error) = await CallAsync(HostOp.Read, credential,
            (client, ct) => client.AgentBoardAsync(credential, query, null, ct), cancellationToken).ConfigureAwait(false);
        return reply is not null ? new AgentBoardOutcome.Loaded(reply) : new AgentBoardOutcome.Refused(error!);
    }

    /// <summary>
    /// Sends one agent operation on the open shared board, built from the request id and the credential: what
    /// the host answered, its refusal, or that the host could not be reached.
    /// </summary>
    public async Task<AgentOperationResult> OperateAsync(
        SyncCredential credential, Func<string, SyncCredential, HostRequest> build, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(build);
        (AgentOperationSnapshot? reply, BoundaryError? error) = await CallAsync(HostOp.Read, credential,
            (client, ct) => client.OperateAsync(id => build(id, credential), ct), cancellationToken).ConfigureAwait(false);
        if (reply?.Snapshot is { } snapshot) Projection = snapshot.Sync;
        return reply is not null ? new AgentOperationResult.Replied(reply)
            : error!.Treatment == BoundaryFailureTreatment.HostUnavailable ? new AgentOperationResult.Unreached(error)
            : new AgentOperationResult.Refused(error);
    }

    /// <summary>The members of the open project's workspace, or null when the host knows none.</summary>
    public async Task<SharedRoster?> RosterAsync(CancellationToken cancellationToken = default) =>
        (await CallAsync(HostOp.Read, null, (client, ct) => client.RosterAsync(ct), cancellationToken).ConfigureAwait(false)).Value;

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        bool held = await _gate.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        try
        {
            _disposed = true;
            WelsabexSyncClient? client = _client;
            _client = null;
            if (client is not null) await client.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            if (held) _gate.Release();
        }
    }

    private async Task<SharedBoardOutcome> BoardAsync(
        HostOp op, SyncCredential credential, Func<WelsabexSyncClient, CancellationToken, Task<SharedBoardSnapshot>> read, CancellationToken cancellationToken)
    {
        (SharedBoardSnapshot? snapshot, BoundaryError? error) = await CallAsync(op, credential, read, cancellationToken).ConfigureAwait(false);
        if (snapshot is null) return new SharedBoardOutcome.Refused(error!);
        Projection = snapshot.Sync;
        return new SharedBoardOutcome.Loaded(snapshot);
    }

    /// <summary>
    /// One call on the running host, reconciled first with <paramref name="credential"/> when this host has
    /// not been (or <paramref name="reconcile"/> asks); the host's refusal comes back as the error.
    /// </summary>
    private async Task<(T? Value, BoundaryError? Error)> CallAsync<T>(
        HostOp op, SyncCredential? credential, Func<WelsabexSyncClient, CancellationToken, Task<T>> call, CancellationToken cancellationToken,
        bool reconcile = false)
        where T : class
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        WelsabexSyncClient? client = _client;
        long before = client is null ? _seen : Observe(client);
        BoundaryError? error = null;
        try
        {
            if (_disposed || client is null) return (null, Closed());
            if (credential is not null && (reconcile || _reconciledUser != credential.AuthUserId))
            {
                _reconciledUser = null;
                Projection = await client.ReconcileAsync(credential, cancellationToken).ConfigureAwait(false);
                _reconciledUser = credential.AuthUserId;
            }

            return (await call(client, cancellationToken).ConfigureAwait(false), null);
        }
        catch (WelsabexHostException ex)
        {
            error = ex.Error;
            return (null, ex.Error);
        }
        finally
        {
            if (client is not null && !_disposed)
            {
                Judge(op == HostOp.Walk && error is not null ? HostOp.RefusedWalk : op, before, Observe(client));
            }

            _gate.Release();
        }
    }

    /// <summary>The sequence after noting whether <paramref name="client"/> now serves a different host process.</summary>
    private long Observe(WelsabexSyncClient client)
    {
        int hostId;
        try
        {
            hostId = client.HostProcessId;
        }
        catch (InvalidOperationException)
        {
            // A host whose replacement could not be started has no process left.
            hostId = 0;
        }

        if (hostId != _hostId)
        {
            _hostId = hostId;
            _sequence++;
        }

        return _sequence;
    }

    private void Judge(HostOp op, long before, long after)
    {
        HostVerdict verdict = HostRestartRule.VerdictFor(_seen, before, after, op);
        if (verdict.ForgetReconcile) _reconciledUser = null;
        if (verdict.DropFocus) OpenProjectId = null;
        _seen = after;
    }

    private BoundaryError Closed() => BoundaryError.HostUnavailable(
        "Welsabex is not syncing right now.",
        _disposed ? "The sync session was closed before the request was sent." : "The sync host is not running; the request was not sent.");
}
