using System;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Welsabex.Boundary;

/// <summary>
/// Starts one host process, exchanges one JSON line per request with it, and shuts it down.
/// </summary>
[SupportedOSPlatform( "windows" )]
public sealed class WelsabexHostClient : IAsyncDisposable
{
    private readonly WelsabexHostOptions _options;
    private HostProcess _host;
    private long _requestCounter;
    private bool _restartSpent;
    /// <summary>
    /// Unlike _restartSpent, this flag is never cleared. StartAsync reads it to tell whether the
    /// first read already replaced the host.
    /// </summary>
    private bool _restarted;
    private bool _disposed;
    /// <summary>
    /// Once set, every later SendAsync throws this error before taking the gate or sending
    /// anything.
    /// </summary>
    private BoundaryError? _faulted;
    /// <summary>
    /// A single gate, because replies are matched to requests by order on one stdout stream.
    /// </summary>
    private readonly SemaphoreSlim _gate = new SemaphoreSlim( 1, 1 );
    private readonly AgentBoardTimeZoneFallback _agentQueryFallback = new AgentBoardTimeZoneFallback();

    private WelsabexHostClient( WelsabexHostOptions options, HostProcess host )
    {
        _options = options;
        _host = host;
    }

    /// <summary>The process id of the host currently served.</summary>
    public int HostProcessId => _host.Id;

    /// <summary>
    /// Runs the guarded spawn, which starts the host process, and returns the client only
    /// once a first board read has succeeded.
    /// </summary>
    public static async Task<WelsabexHostClient> StartAsync( WelsabexHostOptions options, CancellationToken cancellationToken = default )
    {
        ArgumentNullException.ThrowIfNull( options );

        // The clearance is kept only for the first-contact lock refusal handled below.
        var (host, clearance) = await GuardedSpawn.StartAsync( options, cancellationToken )
            .ConfigureAwait( false );
        // The client is created before the first read so that every failure path can dispose it.
        var client = new WelsabexHostClient( options, host );
        try
        {
            // The first real exchange proves the pipe exists; until it completes a usable
            // process must not be returned.
            await client.GetBoardAsync( cancellationToken: cancellationToken )
                .ConfigureAwait( false );
            return client;
        }
        catch ( WelsabexHostException exception )
            when ( GuardedSpawn.RefusedItsLock( exception.Error ) && !client._restarted )
        {
            // The host refused its lock on first contact. Release this client's host and
            // withdraw the claim if nothing was written, so the next retry finds it clear.
            await client.DisposeAsync().ConfigureAwait( false );
            // The undo runs only when no restart happened during the first read. After a restart,
            // the host that refused is the replacement, and this clearance came from the first
            // spawn. CancellationToken.None lets the undo finish even if the caller's token is
            // cancelled.
            await clearance.UndoIfNothingWritten( CancellationToken.None ).ConfigureAwait( false );
            throw;
        }
        catch
        {
            // Any other failure still sends quit and closes the pipe before rethrowing. The
            // clearance stays as it is.
            await client.DisposeAsync().ConfigureAwait( false );
            throw;
        }
    }

    /// <summary>
    /// The <c>board</c> action. <paramref name="itemId"/> adds a detail section for that
    /// item to the reply; <paramref name="headsUp"/> adds Collaborate's read-only
    /// waiting-review inbox to the reply's <see cref="BoardSnapshot.HeadsUp"/>.
    /// <paramref name="introductionVersion"/> asks for that introduction version's projection.
    /// <paramref name="agentQuery"/> asks the host for a bounded first-pass reply, which arrives in
    /// this read's <see cref="BoardSnapshot.AgentBoard"/> and is never merged with any other field.
    /// <paramref name="vocabulary"/> asks for the admitted work-type vocabulary.
    /// </summary>
    public async Task<BoardSnapshot> GetBoardAsync(
        string? itemId = null,
        bool headsUp = false,
        int? introductionVersion = null,
        CancellationToken cancellationToken = default,
        AgentBoardQuery? agentQuery = null,
        bool vocabulary = false )
    {
        HostResponse response = await SendAsync(
            id => BoardRequest( id, itemId, headsUp, introductionVersion, agentQuery, vocabulary ),
            cancellationToken ).ConfigureAwait( false );
        return Snapshot( response );
    }

    /// <summary>
    /// The wire request for one board read, apart from sending it, so that its construction can be
    /// checked directly.
    /// </summary>
    internal static HostRequest BoardRequest( string id, string? itemId, bool headsUp, int? introductionVersion, AgentBoardQuery? agentQuery, bool vocabulary = false ) =>
        HostRequest.Board( id, Options( itemId, headsUp, agentQuery ) with { Vocabulary = vocabulary }, introductionVersion );

    /// <summary>
    /// The wire request for one dispatch, apart from sending it, for the same reason as the board request.
    /// </summary>
    internal static HostRequest DispatchRequest( string id, WorkspaceCommand command, string? itemId, bool headsUp, int? introductionVersion, AgentBoardQuery? agentQuery ) =>
        HostRequest.Dispatch( id, command, Options( itemId, headsUp, agentQuery ), introductionVersion );

    /// <summary>
    /// One place the board options are assembled, because a dispatch and a read must agree on exactly
    /// what they ask for.
    /// </summary>
    private static BoardRequestOptions Options( string? itemId, bool headsUp, AgentBoardQuery? agentQuery ) =>
        BoardRequestOptions.ForItem( itemId ) with { AgentBoardQuery = agentQuery, HeadsUp = headsUp };

    /// <summary>
    /// The <c>momentum</c> read for <paramref name="range"/>, naming no authority.
    /// </summary>
    public async Task<MomentumSnapshot> GetMomentumAsync(
        MomentumTimeRange range, CancellationToken cancellationToken = default )
    {
        var response = await SendAsync(
            id => HostRequest.Momentum( id, range ),
            cancellationToken ).ConfigureAwait( false );
        // With no authority sent, a governed section in the reply is refused as a host defect.
        return MomentumSnapshotFrom( response, authoritySent: false );
    }

    /// <summary>
    /// The <c>momentum</c> read with an optional authority. When one is given, the host may answer
    /// with the governed section.
    /// </summary>
    public async Task<MomentumSnapshot> GetMomentumAsync(
        MomentumTimeRange range, MomentumAuthority? authority,
        CancellationToken cancellationToken = default )
    {
        // Without an authority this is the same request as the overload that takes none.
        var response = await SendAsync(
            id => authority is null
                ? HostRequest.Momentum( id, range )
                : HostRequest.Momentum( id, range, authority ),
            cancellationToken ).ConfigureAwait( false );
        return MomentumSnapshotFrom( response, authority is not null );
    }

    /// <summary>
    /// Accepts exactly one of the legacy and the governed momentum section, and the governed one
    /// only when an authority was sent; anything else is a host defect.
    /// </summary>
    internal static MomentumSnapshot MomentumSnapshotFrom( HostResponse response, bool authoritySent )
    {
        ArgumentNullException.ThrowIfNull( response );
        if ( response.Momentum is null && response.MomentumGoverned is null )
        {
            throw new WelsabexHostException( BoundaryError.Bug(
                "The host reported success on a momentum request without a momentum section." ) );
        }
        if ( response.Momentum is not null && response.MomentumGoverned is not null )
        {
            throw new WelsabexHostException( BoundaryError.Bug(
                "The host answered a momentum request with both the legacy and the governed section." ) );
        }
        if ( response.MomentumGoverned is not null && !authoritySent )
        {
            throw new WelsabexHostException( BoundaryError.Bug(
                "The host answered a momentum request that named no authority with the governed section." ) );
        }
        // A valid momentum section alone is not enough: Snapshot still throws if the board or
        // event count is missing.
        return new MomentumSnapshot
        {
            Board = Snapshot( response ),
            Governed = response.MomentumGoverned,
            Momentum = response.Momentum,
        };
    }

    /// <summary>
    /// <para>
    /// The <c>momentumPressure</c> read. <paramref name="facadeResponse"/> and
    /// <paramref name="expectedServerProjectID"/> are passed together or not at all, and go out
    /// as given.
    /// </para>
    /// <para>
    /// A response the host reported as successful without the pressure section is refused as
    /// a malformed host answer.
    /// </para>
    /// </summary>
    /// <param name="facadeResponse">the complete byte string an
    /// app-specific adapter produced; this side neither reads what a path
    /// named nor adds or rewrites a line ending.</param>
    /// <param name="expectedServerProjectID">the server project the facade's response must name.</param>
    public async Task<MomentumPressureSnapshot> GetMomentumPressureAsync(
        string? facadeResponse = null, string? expectedServerProjectID = null,
        CancellationToken cancellationToken = default )
    {
        // One supplied without the other names the missing member.
        if ( ( facadeResponse is null ) != ( expectedServerProjectID is null ) )
        {
            // The reported parameter is the missing one. For example, a facadeResponse with a null
            // expectedServerProjectID names expectedServerProjectID.
            throw new ArgumentException(
                "Pass facadeResponse and expectedServerProjectID together or not at all — the pair is the contract.",
                facadeResponse is null ? nameof( facadeResponse ) : nameof( expectedServerProjectID ) );
        }
        // The pair check above guarantees both arguments are non-null when facadeResponse is
        // non-null.
        var response = await SendAsync(
            id => facadeResponse is null
                ? HostRequest.MomentumPressure( id )
                : HostRequest.MomentumPressure( id, facadeResponse!, expectedServerProjectID! ),
            cancellationToken ).ConfigureAwait( false );
        if ( response.MomentumPressure is null )
        {
            throw new WelsabexHostException( BoundaryError.Bug(
                "The host reported success on a momentumPressure request without a section." ) );
        }
        return new MomentumPressureSnapshot
        {
            Board = Snapshot( response ),
            Pressure = response.MomentumPressure,
        };
    }

    /// <summary>
    /// Any mutation. <paramref name="command"/> owns the action's payload shape,
    /// so this method never repeats that guard.
    /// </summary>
    public async Task<BoardSnapshot> DispatchAsync(
        WorkspaceCommand command,
        string? itemId = null,
        bool headsUp = false,
        int? introductionVersion = null,
        CancellationToken cancellationToken = default,
        AgentBoardQuery? agentQuery = null )
    {
        ArgumentNullException.ThrowIfNull( command );

        HostResponse response = await SendAsync(
            id => DispatchRequest( id, command, itemId, headsUp, introductionVersion, agentQuery ),
            cancellationToken ).ConfigureAwait( false );
        return Snapshot( response );
    }

    /// <summary>
    /// Seeds the opener's first board rendering for the given viewer, then returns that board.
    /// </summary>
    public async Task<BoardSnapshot> SeedIntroductionAsync(
        string viewerDisplayName,
        string viewerEmail,
        bool headsUp = false,
        CancellationToken cancellationToken = default )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace( viewerDisplayName );
        ArgumentException.ThrowIfNullOrWhiteSpace( viewerEmail );

        HostResponse response = await SendAsync(
            id => HostRequest.SeedIntroduction( id, viewerDisplayName, viewerEmail, headsUp ),
            cancellationToken ).ConfigureAwait( false );
        return Snapshot( response );
    }

    /// <summary>
    /// Requests the host's <c>quit</c> action, then closes the pipe and waits briefly for
    /// the host to exit before disposing it. Disposing a client is not a signal to remove
    /// product state.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if ( _disposed )
        {
            return;
        }
        // The flag is set before waiting, so a second DisposeAsync returns at once and SendAsync
        // refuses new work while teardown runs.
        _disposed = true;

        // The wait for the gate is bounded, so a request stuck inside an exchange cannot hold
        // shutdown open. After ShutdownTimeout the teardown goes ahead without the gate.
        bool held = await _gate.WaitAsync( _options.ShutdownTimeout ).ConfigureAwait( false );
        try
        {
            if ( !_host.HasExited )
            {
                string line = JsonSerializer.Serialize( HostRequest.Quit( NextRequestId() ), BoundaryJson.Options );
                // Shutdown ignores caller cancellation and is bounded step by step instead. With
                // the default 5 s, the gate wait, the quit exchange and the stdin close each take
                // at most 5 s, so about 15 s before the final dispose.
                await _host.ExchangeAsync( line, _options.ShutdownTimeout, CancellationToken.None )
                    .ConfigureAwait( false );
            }
        }
        catch ( WelsabexHostException )
        {
            // The host may have died first; the pipe close below gives it EOF for
            // its stdin loop to end naturally and run its exit teardown.
        }
        catch ( ArgumentException )
        {
            // A pending exchange left by an abandoned request can make the quit attempt
            // overlap. EOF and the bounded teardown below are the clean-up path.
        }

        try
        {
            // This runs whether or not the quit exchange succeeded.
            await _host.CloseStdinAndWaitAsync( _options.ShutdownTimeout, CancellationToken.None )
                .ConfigureAwait( false );
        }
        catch ( IOException )
        {
            // stdin already closed by the quit path above.
        }

        await _host.DisposeAsync().ConfigureAwait( false );
        if ( held )
        {
            // The gate is released only if it was acquired. Releasing a SemaphoreSlim(1, 1)
            // already at its maximum throws SemaphoreFullException.
            _gate.Release();
        }
    }

    private async Task<HostResponse> SendAsync(
        Func<string, HostRequest> build, CancellationToken cancellationToken )
    {
        ObjectDisposedException.ThrowIf( _disposed, this );

        // A local copy, so the check and the throw see the same value.
        BoundaryError? faulted = _faulted;
        if ( faulted is not null )
        {
            throw new WelsabexHostException( faulted );
        }

        await _gate.WaitAsync( cancellationToken ).ConfigureAwait( false );
        try
        {
            // The request and its id are built once inside the gate. A retry after a restart sends
            // this same request with the same id.
            HostRequest request = build( NextRequestId() );
            try
            {
                HostResponse response = await _agentQueryFallback.ExchangeAsync(
                    request, ExchangeAsync, cancellationToken ).ConfigureAwait( false );
                // Clearing the flag after any success gives each later host death its own restart.
                // Two deaths with no success between them surface the second.
                _restartSpent = false;
                return response;
            }
            catch ( WelsabexHostException exception )
                when ( exception.Error.Treatment == BoundaryFailureTreatment.HostUnavailable
                    && _options.RestartOnHostDeath
                    && !_restartSpent )
            {
                // The flag is set before restarting. If the retried exchange fails too, the next
                // call surfaces that failure and does not restart again.
                _restartSpent = true;
                await RestartAsync( cancellationToken ).ConfigureAwait( false );
                HostResponse response = await _agentQueryFallback.ExchangeAsync(
                    request, ExchangeAsync, cancellationToken ).ConfigureAwait( false );
                _restartSpent = false;
                return response;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<HostResponse> ExchangeAsync( HostRequest request, CancellationToken cancellationToken )
    {
        string line;
        try
        {
            // A serialisation failure is classed as a Bug rather than HostUnavailable, so it never
            // triggers a restart.
            line = JsonSerializer.Serialize( request, BoundaryJson.Options );
        }
        catch ( JsonException exception )
        {
            // A request this code built could not be serialised: a defect on this side.
            throw new WelsabexHostException(
                BoundaryError.Bug( "The request could not be serialised: " + exception.Message ), exception );
        }

        // Every exchange is bounded by RequestTimeout, 15 s by default.
        string reply = await _host.ExchangeAsync( line, _options.RequestTimeout, cancellationToken )
            .ConfigureAwait( false );
        return Interpret( request.Id, reply );
    }

    /// <summary>
    /// Deserialises one stdout line and turns any failure into a classified exception.
    /// An unreadable, empty, or out-of-step reply means the host is unavailable; a reply
    /// that is not ok carries the host's own error.
    /// </summary>
    internal static HostResponse Interpret( string requestId, string replyLine )
    {
        HostResponse? response;
        try
        {
            // Unreadable output counts as HostUnavailable, so SendAsync answers it with a restart
            // when one is allowed.
            response = JsonSerializer.Deserialize<HostResponse>( replyLine, BoundaryJson.Options );
        }
        catch ( JsonException exception )
        {
            throw new WelsabexHostException(
                BoundaryError.HostUnavailable( "Something went wrong inside Welsabex.", "The host's reply was not a response: " + Truncate( replyLine ) ),
                exception );
        }

        if ( response is null )
        {
            throw new WelsabexHostException(
                BoundaryError.HostUnavailable( "Something went wrong inside Welsabex.", "The host's reply deserialised to null: " + Truncate( replyLine ) ) );
        }

        // A reply with no id is accepted. Only an id that differs from the request's is refused.
        if ( response.Id is not null && response.Id != requestId )
        {
            // Stdout is one ordered stream, so a mismatched id means the stream itself is
            // confused, not that one request failed.
            throw new WelsabexHostException(
                BoundaryError.HostUnavailable(
                    "Something went wrong inside Welsabex.",
                    $"Reply id \"{response.Id}\" does not match request id \"{requestId}\". " +
                    "The response stream is out of step and cannot be trusted." ) );
        }

        if ( !response.Ok )
        {
            // A failure reply without a payload still becomes a host error, of kind Unknown.
            HostErrorPayload payload = response.Error
                ?? new HostErrorPayload
                {
                    Kind = HostErrorKind.Unknown,
                    Message = "The host reported a failure with no error payload.",
                };
            throw new WelsabexHostException( BoundaryError.FromHost( payload ) );
        }

        return response;
    }

    /// <summary>
    /// Kills the dead process, disposes it, and launches a replacement once through
    /// <see cref="GuardedSpawn"/>. Never loops: <see cref="_restarted"/> is set before the
    /// attempt, and a replacement that cannot be started leaves <see cref="_faulted"/> set,
    /// so this client refuses every later request before sending.
    /// </summary>
    private async Task RestartAsync( CancellationToken cancellationToken )
    {
        // The old process is held locally because _host is overwritten by the replacement.
        HostProcess dead = _host;
        await dead.KillAsync( cancellationToken ).ConfigureAwait( false );
        await dead.DisposeAsync().ConfigureAwait( false );
        // Set before the spawn, so StartAsync's filter sees the restart even when the spawn fails.
        // The replacement's clearance is discarded.
        _restarted = true;

        try
        {
            (_host, _) = await GuardedSpawn.StartAsync( _options, cancellationToken ).ConfigureAwait( false );
        }
        catch ( WelsabexHostException exception )
        {
            // Recorded as it is, so later requests rethrow the same error.
            _faulted = exception.Error;
            throw;
        }
        catch ( Exception exception ) when ( exception is not WelsabexHostException
            && !GuardedSpawn.IsStartFailure( exception ) )
        {
            // Failures that are not start failures are recorded as HostUnavailable, but the
            // original exception is rethrown unchanged.
            _faulted = BoundaryError.HostUnavailable(
                "Welsabex could not be restarted.",
                "The replacement host was not started, because checking whether it may be failed: " + exception.Message );
            throw;
        }
        catch ( Exception exception ) when ( GuardedSpawn.IsStartFailure( exception ) )
        {
            // Start failures are wrapped, naming the executable path, so callers still receive a
            // WelsabexHostException.
            _faulted = BoundaryError.HostUnavailable(
                "Welsabex could not be restarted.",
                "The replacement host could not be started from \"" + _options.HostExecutablePath + "\": " + exception.Message );
            throw new WelsabexHostException( _faulted, exception );
        }
    }

    /// <summary>
    /// Lifts a successful response's board and its wire-optional event count into the boundary
    /// type. A success without both is a malformed host answer, not a reason to default — so
    /// <see cref="BoardSnapshot.EventCount"/> stays non-nullable here.
    /// </summary>
    internal static BoardSnapshot Snapshot( HostResponse response )
    {
        // EventCount is optional on the wire, but a missing value is a host defect rather than
        // zero.
        if ( response.Board is null || response.EventCount is null )
        {
            throw new WelsabexHostException( BoundaryError.Bug(
                "The host reported success without a board." ) );
        }
        return new BoardSnapshot
        {
            Columns = response.Board,
            Changed = response.Changed,
            CreatedItemId = response.CreatedItemID,
            EventCount = response.EventCount.Value,
            Detail = response.Detail,
            HeadsUp = response.HeadsUp,
            Vocabulary = response.Vocabulary,
            Introduction = response.Introduction,
            Viewer = response.Viewer,
            AgentBoard = response.AgentBoard,
        };
    }

    /// <summary>
    /// Interlocked, because DisposeAsync can take an id without holding the gate. Invariant culture
    /// keeps the ids, such as "1" and "2", independent of the current culture.
    /// </summary>
    private string NextRequestId() => Interlocked.Increment( ref _requestCounter )
        .ToString( System.Globalization.CultureInfo.InvariantCulture );

    /// <summary>
    /// Keeps error messages bounded. A 1000-character reply keeps its first 300 characters plus
    /// "…".
    /// </summary>
    private static string Truncate( string value ) =>
        value.Length <= 300 ? value : value[ ..300 ] + "…";
}
