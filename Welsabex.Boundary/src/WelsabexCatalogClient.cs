using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Welsabex.Boundary;

/// <summary>
/// A persistent connection to a local Welsabex catalog-session host.
///
/// The catalog session opens the user's catalog database once and answers
/// reads and writes against it until it is told to quit.
///
/// Built on the same child-process framework as the project host: one JSON
/// request per stdin line, one reply per stdout line, in order.
/// <para>
/// One client is one child process, and only one exchange with it is in
/// flight at a time.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WelsabexCatalogClient : IAsyncDisposable
{
    private readonly WelsabexHostOptions _options;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private HostProcess _host;
    private long _requestCounter;
    /// <summary>
    /// True while a restart has been used and no exchange has succeeded since.
    /// </summary>
    private bool _restartSpent;
    private bool _restarted;
    private bool _disposed;
    /// <summary>
    /// Once set, this is never cleared. Every later request fails with this error.
    /// </summary>
    private BoundaryError? _faulted;

    private WelsabexCatalogClient(WelsabexHostOptions options, HostProcess host)
    {
        _options = options;
        _host = host;
    }

    /// <summary>
    /// Gets the process identifier of the catalog session.
    /// </summary>
    public int HostProcessId => _host.Id;

    /// <summary>
    /// Starts the catalog session and reads the catalog once.
    /// </summary>
    /// <param name="options">How and where to start the session.  The
    /// launch must be a catalog host.</param>
    /// <param name="cancellationToken">Cancels the start-up.</param>
    /// <exception cref="ArgumentException"><paramref name="options" /> does
    /// not describe a catalog host.</exception>
    /// <exception cref="WelsabexHostException">The session could not be started,
    /// or the first catalog read failed.</exception>
    public static async Task<WelsabexCatalogClient> StartAsync(
        WelsabexHostOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // This check comes before spawning, so no process is started for a launch that cannot
        // serve catalog ops.
        if (options.Launch is not HostLaunch.Catalog)
        {
            throw new ArgumentException(
                "A WelsabexCatalogClient needs a HostLaunch.Catalog; a project host " +
                "does not serve the catalog ops.",
                nameof(options));
        }

        (HostProcess host, SpawnClearance.Cleared clearance) =
            await GuardedSpawn.StartAsync(options, cancellationToken).ConfigureAwait(false);
        WelsabexCatalogClient client = new(options, host);
        try
        {
            // The first read shows whether the session can serve the catalog, so a client is never
            // returned without one successful exchange.
            await client.GetCatalogAsync(cancellationToken).ConfigureAwait(false);
            return client;
        }
        catch (WelsabexHostException ex) when (
            GuardedSpawn.RefusedItsLock(ex.Error) && !client._restarted)
        {
            // The session refused its database lock before anything was
            // sent through this client: stop it, and undo what this spawn
            // set up as long as nothing was written.
            await client.DisposeAsync().ConfigureAwait(false);
            // CancellationToken.None lets the undo run even after the caller's token was
            // cancelled.
            await clearance.UndoIfNothingWritten(
                CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch
        {
            // Any other failure still stops the child process, so a failed start leaves no session
            // running.
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Reads the current catalog.
    /// </summary>
    /// <param name="cancellationToken">Cancels the wait for the reply.</param>
    /// <exception cref="WelsabexHostException">The session reported a failure,
    /// or had to be restarted and did not come back.</exception>
    /// <exception cref="ObjectDisposedException">The client has been
    /// disposed.</exception>
    public async Task<CatalogSnapshot> GetCatalogAsync(
        CancellationToken cancellationToken = default)
    {
        HostResponse response = await SendAsync(
            HostRequest.Catalog, cancellationToken).ConfigureAwait(false);
        return Snapshot(response);
    }

    /// <summary>
    /// Adds a project to the catalog and reports the catalog afterwards.
    /// </summary>
    /// <param name="projectId">The identifier for the new project.</param>
    /// <param name="name">Its display name.</param>
    /// <param name="makeActive">Whether to make it the active project.</param>
    /// <param name="cancellationToken">Cancels the wait for the reply.</param>
    /// <exception cref="WelsabexHostException">The session reported a failure.</exception>
    /// <exception cref="ObjectDisposedException">The client has been
    /// disposed.</exception>
    public async Task<CatalogSnapshot> CreateProjectAsync(
        string projectId,
        string name,
        bool makeActive,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        HostResponse response = await SendAsync(
            id => HostRequest.CreateProject(id, projectId, name, makeActive),
            cancellationToken).ConfigureAwait(false);
        return Snapshot(response);
    }

    /// <summary>
    /// Records that an item enters, or leaves, the project's context selection,
    /// and reports the catalog afterwards.
    /// </summary>
    /// <param name="projectId">The project to update.</param>
    /// <param name="itemId">The item to update.</param>
    /// <param name="tracked">Whether Welsabex reads the item while it works.</param>
    /// <param name="cancellationToken">Cancels the wait for the reply.</param>
    /// <exception cref="WelsabexHostException">The session reported a failure.</exception>
    /// <exception cref="ObjectDisposedException">The client has been
    /// disposed.</exception>
    public async Task<CatalogSnapshot> SetContextTrackingAsync(
        string projectId,
        string itemId,
        bool tracked,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);

        HostResponse response = await SendAsync(
            id => HostRequest.SetContextTracking(id, projectId, itemId, tracked),
            cancellationToken).ConfigureAwait(false);
        return Snapshot(response);
    }

    /// <summary>
    /// Renames a project and reports the catalog afterwards.
    /// </summary>
    /// <param name="projectId">The project to rename.</param>
    /// <param name="name">Its new display name.</param>
    /// <param name="cancellationToken">Cancels the wait for the reply.</param>
    public async Task<CatalogSnapshot> RenameProjectAsync(
        string projectId,
        string name,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        HostResponse response = await SendAsync(
            id => HostRequest.RenameProject(id, projectId, name),
            cancellationToken).ConfigureAwait(false);
        return Snapshot(response);
    }

    /// <summary>
    /// Promotes the introduction project into a permanent project.
    /// </summary>
    /// <param name="projectId">The introduction project to graduate.</param>
    /// <param name="newProjectId">The permanent identifier.</param>
    /// <param name="name">The permanent display name.</param>
    /// <param name="cancellationToken">Cancels the wait for the reply.</param>
    public async Task<CatalogSnapshot> GraduateIntroductionAsync(
        string projectId,
        string newProjectId,
        string name,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(newProjectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        HostResponse response = await SendAsync(
            id => HostRequest.GraduateIntroduction(id, projectId, newProjectId, name),
            cancellationToken).ConfigureAwait(false);
        return Snapshot(response);
    }

    /// <summary>
    /// Marks an existing project as the user's latest opened project.
    /// </summary>
    /// <param name="projectId">The project that was opened.</param>
    /// <param name="cancellationToken">Cancels the wait for the reply.</param>
    /// <param name="retiringIntroductionId">The introduction project this opening retires, if any.</param>
    public async Task<CatalogSnapshot> MarkProjectOpenedAsync(
        string projectId,
        CancellationToken cancellationToken = default,
        string? retiringIntroductionId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        HostResponse response = await SendAsync(
            id => HostRequest.MarkProjectOpened(id, projectId, retiringIntroductionId),
            cancellationToken).ConfigureAwait(false);
        return Snapshot(response);
    }

    /// <summary>
    /// Creates one introduction project when it is absent and returns the catalog.
    /// </summary>
    /// <param name="projectId">The reserved introduction identifier.</param>
    /// <param name="cancellationToken">Cancels the wait for the reply.</param>
    public async Task<CatalogSnapshot> CreateIntroductionAsync(
        string projectId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        HostResponse response = await SendAsync(
            id => HostRequest.CreateIntroduction(id, projectId),
            cancellationToken).ConfigureAwait(false);
        return Snapshot(response);
    }

    /// <summary>
    /// Quits the catalog session, waits for it to stop, and releases resources.
    ///
    /// Each wait is bounded by <see cref="WelsabexHostOptions.ShutdownTimeout" />.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        // This is set before waiting on the gate. Calls that arrive during shutdown then throw
        // ObjectDisposedException instead of queueing behind it.
        _disposed = true;

        // The wait is bounded. If an exchange is stuck, shutdown goes ahead without the gate after
        // ShutdownTimeout.
        bool held = await _gate.WaitAsync(_options.ShutdownTimeout)
            .ConfigureAwait(false);
        try
        {
            // Quit is sent only to a live session. Failures here are swallowed because closing
            // stdin and disposing below still stop it.
            if (!_host.HasExited)
            {
                string line = JsonSerializer.Serialize(
                    HostRequest.Quit(NextRequestId()), BoundaryJson.Options);
                await _host.ExchangeAsync(
                    line, _options.ShutdownTimeout, CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
        catch (WelsabexHostException)
        {
            // The session is stopped in any case below.
        }
        catch (ArgumentException)
        {
            // The same.
        }
        try
        {
            // Closing its input lets the session finish reading and stop.
            await _host.CloseStdinAndWaitAsync(
                _options.ShutdownTimeout, CancellationToken.None).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // The session had already gone.
        }
        await _host.DisposeAsync().ConfigureAwait(false);

        // The gate is released only when it was acquired, because its count is capped at one.
        if (held)
        {
            _gate.Release();
        }
    }

    private async Task<HostResponse> SendAsync(
        Func<string, HostRequest> build,
        CancellationToken cancellationToken)
    {
        // Disposal and fault are checked before taking the gate, so a dead client fails at once
        // without waiting on another call.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_faulted is { } faulted)
        {
            throw new WelsabexHostException(faulted);
        }

        // Only one exchange is in flight, matching the one-request-one-reply line protocol of the
        // child process.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The request and its id are built once, so a retry after a restart sends the same id
            // and the reply is checked against it.
            HostRequest request = build(NextRequestId());
            try
            {
                HostResponse response = await ExchangeAsync(
                    request, cancellationToken).ConfigureAwait(false);
                // Any successful exchange gives back the one restart that a later death may use.
                _restartSpent = false;
                return response;
            }
            catch (WelsabexHostException ex)
                when (ex.Error.Treatment == BoundaryFailureTreatment.HostUnavailable &&
                      _options.RestartOnHostDeath && !_restartSpent)
            {
                // Only one restart is allowed per run of failures. If the retry also finds the
                // session unavailable, the error propagates and this stays set. Later calls then
                // fail without restarting until some exchange succeeds.
                _restartSpent = true;
                await RestartAsync(cancellationToken).ConfigureAwait(false);

                HostResponse response = await ExchangeAsync(
                    request, cancellationToken).ConfigureAwait(false);
                _restartSpent = false;
                return response;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<HostResponse> ExchangeAsync(
        HostRequest request,
        CancellationToken cancellationToken)
    {
        string line;
        try
        {
            // A serialisation failure is reported as a bug, not as the host being unavailable, so
            // it never triggers a restart.
            line = JsonSerializer.Serialize(request, BoundaryJson.Options);
        }
        catch (JsonException ex)
        {
            throw new WelsabexHostException(
                BoundaryError.Bug(
                    "The request could not be serialised: " + ex.Message), ex);
        }
        string reply = await _host.ExchangeAsync(
            line, _options.RequestTimeout, cancellationToken).ConfigureAwait(false);
        // The request's id is passed along so the reply can be matched to the request it answers.
        return WelsabexHostClient.Interpret(request.Id, reply);
    }

    /// <summary>
    /// Replaces a session that has stopped answering.
    ///
    /// A restart that fails leaves the client faulted: every later request
    /// reports the same failure.
    /// </summary>
    private async Task RestartAsync(CancellationToken cancellationToken)
    {
        // The old process is killed and disposed before a replacement is spawned, so two sessions
        // never hold the catalog at once.
        HostProcess dead = _host;
        await dead.KillAsync(cancellationToken).ConfigureAwait(false);
        await dead.DisposeAsync().ConfigureAwait(false);
        // This is set before the replacement is spawned. StartAsync can then tell that a lock
        // refusal came from a replacement, not from the session it started itself.
        _restarted = true;

        try
        {
            (_host, _) = await GuardedSpawn.StartAsync(
                _options, cancellationToken).ConfigureAwait(false);
        }
        catch (WelsabexHostException ex)
        {
            // Every failed restart leaves the client faulted. Later calls report this error
            // instead of talking to the killed session.
            _faulted = ex.Error;
            throw;
        }
        catch (Exception ex) when (ex is not WelsabexHostException &&
                                   !GuardedSpawn.IsStartFailure(ex))
        {
            _faulted = BoundaryError.HostUnavailable(
                "Welsabex could not be restarted.",
                "The replacement host was not started, because checking whether " +
                    "it may be failed: " + ex.Message);
            throw;
        }
        catch (Exception ex) when (GuardedSpawn.IsStartFailure(ex))
        {
            _faulted = BoundaryError.HostUnavailable(
                "Welsabex could not be restarted.",
                "The replacement catalog session could not be started from \"" +
                    _options.HostExecutablePath + "\": " + ex.Message);
            // Start failures are wrapped so that callers of SendAsync only ever see
            // WelsabexHostException from a failed restart.
            throw new WelsabexHostException(_faulted, ex);
        }
    }

    internal static CatalogSnapshot Snapshot(HostResponse response)
    {
        // Every operation here must answer with a catalog. A success without one is reported as a
        // bug, not returned as an empty snapshot.
        if (response.Catalog is null)
        {
            throw new WelsabexHostException(BoundaryError.Bug(
                "The catalog session reported success without a catalog."));
        }

        return new CatalogSnapshot
        {
            Catalog = response.Catalog,
            Changed = response.Changed,
        };
    }

    /// <summary>
    /// Ids are increasing decimal strings starting at "1". Interlocked keeps them unique even
    /// though Quit is built outside SendAsync. The Quit request also uses up an id.
    /// </summary>
    private string NextRequestId() =>
        Interlocked.Increment(ref _requestCounter)
            .ToString(CultureInfo.InvariantCulture);
}
