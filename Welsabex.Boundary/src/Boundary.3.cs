using System.Globalization;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Channels;

namespace Welsabex.Boundary;

// ── The supervisor the consumer talks to. ───────────────────────────────────
//
// WelsabexHostClient owns ONE Welsabex.Host process and speaks the JSONL contract
// over its stdio. It serializes exchanges (request N gets exactly one reply),
// enforces the request timeout, shuts the host down on Dispose, and ON HOST
// DEATH restarts one fresh host and retries once — then reports honestly if
// the second host also dies.

/// <summary>
/// Configuration for <see cref="WelsabexHostClient"/>.
///
/// <para>
/// Host paths are provisioned configuration, not consumer-machine assumptions:
/// the caller must name the built host executable.
/// </para>
///
/// <para>
/// <see cref="RestartOnHostDeath"/> is <c>true</c> by default because the
/// supervisor's first job is to keep the consumer usable; set it to
/// <c>false</c> to observe host death truthfully with no restart attempt.
/// </para>
/// </summary>
public sealed record WelsabexHostOptions
{
    /// <summary>
    /// The built <c>Welsabex.Host</c> executable.
    /// </summary>
    public required string HostExecutablePath { get; init; }

    /// <summary>
    /// How to run the host — see <see cref="HostLaunch"/>.
    /// </summary>
    public required HostLaunch Launch { get; init; }

    /// <summary>
    /// The check applied before a host is spawned — see
    /// <see cref="HostSpawnCheck"/>.
    /// </summary>
    public required HostSpawnCheck SpawnCheck { get; init; }

    /// <summary>
    /// How long one exchange may take before it is reported as a hang.
    /// Defaults to 15 s.
    /// </summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long <see cref="WelsabexHostClient.DisposeAsync"/> waits for the host
    /// during shutdown. Defaults to 5 s.
    /// </summary>
    public TimeSpan ShutdownTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Whether host death triggers one automatic restart-and-retry. When
    /// <c>false</c>, host death fails immediately with
    /// <see cref="BoundaryFailureTreatment.HostUnavailable"/> and no restart is
    /// attempted.
    /// </summary>
    public bool RestartOnHostDeath { get; init; } = true;
}

/// <summary>
/// The app surface's projection of the server's board state. Columns arrive
/// in the server's declared workflow order — the app does not re-sort.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Changed"/> is present only on a write response
/// (<c>true</c> = the server regenerated the projection, <c>false</c> = an
/// intentional no-op).
/// </para>
///
/// <para>
/// <see cref="Detail"/>, <see cref="Introduction"/> and <see cref="HeadsUp"/>
/// are present only when the request asked for them; otherwise they are
/// absent.
/// </para>
/// </remarks>
public sealed record BoardSnapshot
{
    /// <summary>The server's columns, in declared workflow order.</summary>
    public required IReadOnlyList<BoardColumn> Columns { get; init; }

    /// <summary>
    /// Mutation responses only: <c>true</c> when the server regenerated the
    /// projection, <c>false</c> for an intentional no-op. <c>null</c> on plain
    /// reads.
    /// </summary>
    public bool? Changed { get; init; }

    /// <summary>
    /// <c>create</c> only: the id the server assigned to the new item.
    /// <c>null</c> on every other response.
    /// </summary>
    public string? CreatedItemId { get; init; }

    /// <summary>
    /// The server's durable event count after this exchange, carried on every
    /// successful response.
    /// </summary>
    public required int EventCount { get; init; }

    /// <summary>
    /// The drill-down for the single task a <c>detail</c> request named.
    /// <c>null</c> on every request that did not ask for one.
    /// </summary>
    public TaskDetail? Detail { get; init; }

    /// <summary>
    /// The guided onboarding projection. Present only when the request asked
    /// for the introduction.
    /// </summary>
    public IntroductionProjection? Introduction { get; init; }

    /// <summary>
    /// The heads-up inbox. Present only when the request set <c>headsUp</c>.
    /// </summary>
    public HeadsUpInbox? HeadsUp { get; init; }

    /// <summary>
    /// The Viewer identity in effect for this response, when the host
    /// reports one.
    /// </summary>
    public ViewerProjection? Viewer { get; init; }
}

/// <summary>
/// The durable <c>Welsabex.Boundary</c> supervisor: owns one host instance,
/// speaks the JSONL contract, and turns every outcome — success, a raised
/// <see cref="HostErrorPayload"/>, host death, timeout, or a contract
/// violation — into a <see cref="BoundaryError"/> with a treatment the
/// consumer can act on mechanically.
/// </summary>
/// <remarks>
/// <para>
/// Exchanges are strictly serialized: each request waits for its one response
/// before the next is written, so the consumer never observes interleaved
/// output. There is no process-lifetime cache — every board request asks the
/// host.
/// </para>
///
/// <para>
/// <see cref="DisposeAsync"/> sends a <c>quit</c>, closes the host's stdin,
/// waits up to <see cref="WelsabexHostOptions.ShutdownTimeout"/> for an exit,
/// and then disposes the host. <see cref="HostProcessId"/> exposes the pid so
/// a consumer or test can observe the process goes away.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class WelsabexHostClient : IAsyncDisposable
{
    private readonly WelsabexHostOptions _options;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private HostProcess _host;
    private long _requestCounter;
    private bool _restartSpent;
    // Set once a restart has been attempted. A later start that is refused the
    // host's start lock is then reported rather than retried.
    private bool _restarted;
    private bool _disposed;
    // Set after a failed restart: the replacement host never started, so every
    // later request reports that failure instead of using a host that is gone.
    private BoundaryError? _faulted;

    private WelsabexHostClient(WelsabexHostOptions options, HostProcess host)
    {
        _options = options;
        _host = host;
    }

    /// <summary>The host's process id, for observing the process instance.</summary>
    public int HostProcessId => _host.Id;

    /// <summary>
    /// Starts one host and handshakes with it through a plain board read, so
    /// a host that never answers fails here rather than at the consumer's
    /// first real request.
    /// </summary>
    /// <exception cref="WelsabexHostException">
    /// When the host cannot be started or its handshake fails. The client is
    /// disposed before the exception is rethrown.
    /// </exception>
    public static async Task<WelsabexHostClient> StartAsync(
        WelsabexHostOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The clearance is kept only for the startup handshake; a restart discards its own.
        var (host, clearance) = await GuardedSpawn.StartAsync(options, cancellationToken).ConfigureAwait(false);

        var client = new WelsabexHostClient(options, host);

        // The startup handshake: one benign no-op read that forces the host
        // to start and answer.
        try
        {
            await client.GetBoardAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (WelsabexHostException exception) when (
            GuardedSpawn.RefusedItsLock(exception.Error) && !client._restarted)
        {
            // This client's host lost the start lock to another host. Report
            // the refusal rather than loop, and undo what this start cleared
            // only when nothing was written since.
            await client.DisposeAsync().ConfigureAwait(false);
            // CancellationToken.None so the undo still runs when the caller's token caused the
            // failure. The client is disposed first so the host no longer holds anything the undo
            // touches.
            await clearance.UndoIfNothingWritten(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch
        {
            // Any other failure, including cancellation, disposes the client so a half-started
            // host is never left running.
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return client;
    }

    /// <summary>
    /// Returns the current board projection (the <c>board</c> verb). Exactly
    /// one host stdin exchange.
    /// </summary>
    public async Task<BoardSnapshot> GetBoardAsync(
        string? itemId = null,
        bool headsUp = false,
        int? introductionVersion = null,
        CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(
            id => HostRequest.Board(id, itemId, headsUp, introductionVersion), cancellationToken).ConfigureAwait(false);
        return Snapshot(response);
    }

    /// <summary>
    /// Returns one reading of <paramref name="range"/>'s momentum (the
    /// <c>momentum</c> verb) beside the board.
    /// </summary>
    /// <exception cref="WelsabexHostException">
    /// A successful reply carrying no momentum section is reported as
    /// <see cref="BoundaryFailureTreatment.Bug"/>, never fabricated as data.
    /// </exception>
    public async Task<MomentumSnapshot> GetMomentumAsync(
        MomentumTimeRange range,
        CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(id => HostRequest.Momentum(id, range), cancellationToken).ConfigureAwait(false);
        // A success without the momentum section is reported as a bug; it is not retried, since
        // the host is still answering.
        if (response.Momentum is null)
        {
            throw new WelsabexHostException(BoundaryError.Bug(
                "The host reported success on a momentum request without a momentum section."));
        }
        return new MomentumSnapshot
        {
            Board = Snapshot(response),
            Momentum = response.Momentum,
        };
    }

    /// <summary>
    /// Returns the momentum-pressure assessment of the current workspace plus
    /// the board (the <c>momentumPressure</c> request).
    /// </summary>
    /// <param name="facadeResponse">
    /// Optionally the installed-facade response to check as well; pass
    /// together with <paramref name="expectedServerProjectID"/>. The two must
    /// be both present or both absent.
    /// </param>
    public async Task<MomentumPressureSnapshot> GetMomentumPressureAsync(
        string? facadeResponse = null,
        string? expectedServerProjectID = null,
        CancellationToken cancellationToken = default)
    {
        // Exactly one of the two being null is rejected before anything is sent; the parameter
        // named is the missing one.
        if ((facadeResponse is null) != (expectedServerProjectID is null))
        {
            throw new ArgumentException(
                "Pass facadeResponse and expectedServerProjectID together or not at all — the pair is the contract.",
                facadeResponse is null ? nameof(facadeResponse) : nameof(expectedServerProjectID));
        }

        var response = await SendAsync(
            id => facadeResponse is null
                ? HostRequest.MomentumPressure(id)
                : HostRequest.MomentumPressure(id, facadeResponse, expectedServerProjectID!),
            cancellationToken).ConfigureAwait(false);
        if (response.MomentumPressure is null)
        {
            throw new WelsabexHostException(BoundaryError.Bug(
                "The host reported success on a momentumPressure request without a section."));
        }
        return new MomentumPressureSnapshot
        {
            Board = Snapshot(response),
            Pressure = response.MomentumPressure,
        };
    }

    /// <summary>
    /// Sends one <see cref="WorkspaceCommand"/> as one exchange (the
    /// <c>dispatch</c> verb) and returns the resulting board.
    /// </summary>
    public async Task<BoardSnapshot> DispatchAsync(
        WorkspaceCommand command,
        string? itemId = null,
        bool headsUp = false,
        int? introductionVersion = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        var response = await SendAsync(
            id => HostRequest.Dispatch(id, command, itemId, headsUp, introductionVersion), cancellationToken).ConfigureAwait(false);
        return Snapshot(response);
    }

    /// <summary>
    /// Seeds the sample introduction for the given viewer (the
    /// <c>seedIntroduction</c> verb) and returns the resulting board, with
    /// <see cref="BoardSnapshot.Changed"/> reporting whether anything was
    /// seeded.
    /// </summary>
    public async Task<BoardSnapshot> SeedIntroductionAsync(
        string viewerDisplayName,
        string viewerEmail,
        bool headsUp = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(viewerDisplayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(viewerEmail);

        var response = await SendAsync(
            id => HostRequest.SeedIntroduction(id, viewerDisplayName, viewerEmail, headsUp),
            cancellationToken).ConfigureAwait(false);
        return Snapshot(response);
    }

    /// <summary>
    /// Sends <c>quit</c>, closes stdin, and waits up to
    /// <see cref="WelsabexHostOptions.ShutdownTimeout"/> before disposing the
    /// host. Idempotent; safe on an already-exited host.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        // Set before any await so a second concurrent DisposeAsync returns at once instead of
        // sending a second quit.
        _disposed = true;

        // Shutdown waits at most ShutdownTimeout for an in-flight exchange. If the gate is not
        // acquired the host is still shut down, and the gate is released only when it was actually
        // held.
        var held = await _gate.WaitAsync(_options.ShutdownTimeout).ConfigureAwait(false);
        try
        {
            // A quit to an exited host would only fail on a closed pipe; skipping it keeps dispose
            // quiet after a crash.
            if (!_host.HasExited)
            {
                var quit = JsonSerializer.Serialize(
                    HostRequest.Quit(NextRequestId()),
                    BoundaryJson.Options);
                await _host.ExchangeAsync(quit, _options.ShutdownTimeout, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (WelsabexHostException)
        {
            // A host that exits on quit may close stdout mid-dispose; the
            // stdin-close path below still covers it.
        }
        catch (ArgumentException)
        {
        }

        try
        {
            // Runs even when quit failed or timed out: closing stdin gives the host end-of-input
            // as a second signal to exit.
            await _host.CloseStdinAndWaitAsync(_options.ShutdownTimeout, CancellationToken.None).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // The host may close its read side at the same time. Disposal
            // still owns final reaping below.
        }
        // Final disposal runs regardless of whether the host exited in time, so the process handle
        // is always released.
        await _host.DisposeAsync().ConfigureAwait(false);

        if (held)
        {
            _gate.Release();
        }
    }

    private async Task<HostResponse> SendAsync(
        Func<string, HostRequest> build,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Checked before the gate: once a replacement host failed to start there is no live host,
        // so the recorded error is replayed rather than exchanging with a disposed process.
        if (_faulted is { } faulted)
        {
            throw new WelsabexHostException(faulted);
        }

        // Only one exchange may be in flight, because replies are matched to requests purely by
        // order on a single stdout stream.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The id is taken inside the gate, so ids reach the host in strictly increasing order,
            // matching the order of writes.
            var request = build(NextRequestId());

            try
            {
                var response = await ExchangeAsync(request, cancellationToken).ConfigureAwait(false);
                // Also clears the flag on a first-try success, resetting any earlier spent
                // restart.
                _restartSpent = false;
                return response;
            }
            catch (WelsabexHostException exception)
                when (exception.Error.Treatment == BoundaryFailureTreatment.HostUnavailable
                      && _options.RestartOnHostDeath
                      && !_restartSpent)
            {
                // One bounded restart, one retry — a host that dies again is a
                // fact for the consumer, not a loop.
                _restartSpent = true;
                // RestartAsync records a start failure in _faulted and rethrows, so this request
                // fails and every later SendAsync fails fast with the same error before touching
                // the gate.
                await RestartAsync(cancellationToken).ConfigureAwait(false);

                // The retry reuses the same request object and id. If this second exchange also
                // fails with HostUnavailable, the exception propagates because the filter sees
                // _restartSpent already true.
                var retried = await ExchangeAsync(request, cancellationToken).ConfigureAwait(false);
                _restartSpent = false;
                return retried;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    // One stdin line out, one stdout line back. Every failure mode is mapped
    // to a BoundaryError here so SendAsync has a single place that decides
    // whether host death warrants the restart-once policy.
    private async Task<HostResponse> ExchangeAsync(
        HostRequest request,
        CancellationToken cancellationToken)
    {
        string requestLine;
        try
        {
            requestLine = JsonSerializer.Serialize(request, BoundaryJson.Options);
        }
        catch (JsonException exception)
        {
            // The client built this request; failing to encode it is a client
            // defect, reported loudly rather than as a host fault.
            throw new WelsabexHostException(
                BoundaryError.Bug("The request could not be serialised: " + exception.Message),
                exception);
        }

        var replyLine = await _host.ExchangeAsync(
            requestLine, _options.RequestTimeout, cancellationToken).ConfigureAwait(false);

        return Interpret(request.Id, replyLine);
    }

    // Pure interpretation of one stdout line, split out of ExchangeAsync so
    // the deserialization edge can be tested without a live host that
    // deliberately produces a malformed line.
    internal static HostResponse Interpret(string requestId, string replyLine)
    {
        HostResponse? response;
        try
        {
            response = JsonSerializer.Deserialize<HostResponse>(replyLine, BoundaryJson.Options);
        }
        catch (JsonException exception)
        {
            // A line that cannot be a response at all: the stream is no longer
            // trustworthy, so it is treated as host unavailability rather than
            // a per-request fact — restart-once may recover it.
            throw new WelsabexHostException(
                BoundaryError.HostUnavailable(
                    "Something went wrong inside Welsabex.",
                    "The host's reply was not a response: " + Truncate(replyLine)),
                exception);
        }

        // Deserialize returns null for the JSON literal null, which is handled like an unreadable
        // line.
        if (response is null)
        {
            throw new WelsabexHostException(
                BoundaryError.HostUnavailable(
                    "Something went wrong inside Welsabex.",
                    "The host's reply deserialised to null: " + Truncate(replyLine)));
        }

        // Serialized exchanges must answer in order; a mismatched id means the
        // stream is out of step and cannot be trusted.
        if (response.Id is not null && response.Id != requestId)
        {
            throw new WelsabexHostException(
                BoundaryError.HostUnavailable(
                    "Something went wrong inside Welsabex.",
                    $"Reply id \"{response.Id}\" does not match request id \"{requestId}\". " +
                    "The response stream is out of step and cannot be trusted."));
        }

        // A well-formed failure reply is a per-request fact, not host death, so it goes through
        // FromHost and does not trigger the restart-once path unless FromHost maps it to
        // HostUnavailable.
        if (!response.Ok)
        {
            // A failure without a payload still throws, with an Unknown kind, rather than being
            // read as success.
            var payload = response.Error ?? new HostErrorPayload
            {
                Kind = HostErrorKind.Unknown,
                Message = "The host reported a failure with no error payload.",
            };
            throw new WelsabexHostException(BoundaryError.FromHost(payload));
        }

        return response;
    }

    private async Task RestartAsync(CancellationToken cancellationToken)
    {
        // The old host is killed before a replacement is spawned, so two hosts never run for this
        // client at once.
        var dead = _host;
        await dead.KillAsync(cancellationToken).ConfigureAwait(false);
        await dead.DisposeAsync().ConfigureAwait(false);

        // Set before the spawn attempt, so a refusal during StartAsync's handshake after a restart
        // is no longer treated as the first host losing its lock.
        _restarted = true;
        try
        {
            var (host, _) = await GuardedSpawn.StartAsync(_options, cancellationToken).ConfigureAwait(false);
            _host = host;
        }
        catch (WelsabexHostException exception)
        {
            _faulted = exception.Error;
            throw;
        }
        catch (Exception exception) when (
            exception is not WelsabexHostException
            && !GuardedSpawn.IsStartFailure(exception))
        {
            // The check that decides whether a replacement may start failed
            // before any launch was attempted.
            _faulted = BoundaryError.HostUnavailable(
                "Welsabex could not be restarted.",
                "The replacement host was not started, because checking whether it may be failed: " + exception.Message);
            throw;
        }
        catch (Exception exception) when (GuardedSpawn.IsStartFailure(exception))
        {
            _faulted = BoundaryError.HostUnavailable(
                "Welsabex could not be restarted.",
                "The replacement host could not be started from \"" +
                _options.HostExecutablePath + "\": " + exception.Message);
            throw new WelsabexHostException(_faulted, exception);
        }
    }

    // Shapes the success body every read and mutation handler shares.
    // `board` and `eventCount` are unconditional in the contract; their
    // absence on a success means the host broke its own contract, which the
    // boundary reports as a bug rather than inventing empty data.
    internal static BoardSnapshot Snapshot(HostResponse response)
    {
        // Both fields are required on success; a missing board or event count is reported as a bug
        // instead of defaulting to an empty board or zero.
        if (response.Board is null || response.EventCount is null)
        {
            throw new WelsabexHostException(BoundaryError.Bug(
                "The host reported success without a board."));
        }

        return new BoardSnapshot
        {
            Columns = response.Board,
            Changed = response.Changed,
            CreatedItemId = response.CreatedItemID,
            EventCount = response.EventCount.Value,
            Detail = response.Detail,
            HeadsUp = response.HeadsUp,
            Introduction = response.Introduction,
            Viewer = response.Viewer,
        };
    }

    /// <summary>
    /// Ids count from 1 per client and are formatted invariantly, so "1", "2", … match whatever the
    /// host echoes regardless of culture.
    /// </summary>
    private string NextRequestId() =>
        Interlocked.Increment(ref _requestCounter).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps diagnostic text bounded: a 1,000-character reply becomes its first 300 characters plus
    /// "…".
    /// </summary>
    private static string Truncate(string value) =>
        value.Length <= 300 ? value : value[..300] + "…";
}
