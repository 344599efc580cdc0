using System.Runtime.Versioning;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The presenter's hold on the project host (<see cref="WelsabexHostClient"/>, launched as
/// <see cref="HostLaunch.Project"/>): it starts it, reads and writes the active project's board, and reads
/// momentum. Every board it reads is published as a <see cref="HostCondition"/>; each publication is a notice
/// and moves <see cref="NoticeGeneration"/>, so a reply computed before it can be told apart.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WorkspaceSession : IAsyncDisposable
{
    /// <summary>Start, every operation and disposal run one at a time against _client.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly WorkspaceLocation _location;
    private readonly HostSpawnCheck _spawnCheck;
    private WelsabexHostClient? _client;
    private bool _disposed;
    private int _noticeGeneration;

    public WorkspaceSession(WorkspaceLocation location, HostSpawnCheck spawnCheck)
    {
        ArgumentNullException.ThrowIfNull(location);
        ArgumentNullException.ThrowIfNull(spawnCheck);
        _location = location;
        _spawnCheck = spawnCheck;
    }

    public HostCondition Condition { get; private set; } = HostCondition.Starting.Instance;

    public event EventHandler<HostCondition>? ConditionChanged;

    /// <summary>How many conditions this session has published.</summary>
    public int NoticeGeneration => Volatile.Read(ref _noticeGeneration);

    /// <summary>
    /// Starts the host and reads the board; a retry replaces a failed start. Publishes Starting, then Ready or
    /// Failed.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        List<HostCondition> notices = [];
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_disposed) return;
            Record(notices, HostCondition.Starting.Instance);
            WelsabexHostClient? retired = _client;
            _client = null;
            if (retired is not null) await retired.DisposeAsync().ConfigureAwait(false);
            Directory.CreateDirectory(_location.WorkspaceRootPath);
            WelsabexHostClient client = await WelsabexHostClient.StartAsync(new WelsabexHostOptions
            {
                HostExecutablePath = _location.HostExecutablePath,
                Launch = new HostLaunch.Project(_location.WorkspaceRootPath),
                SpawnCheck = _spawnCheck,
            }, cancellationToken).ConfigureAwait(false);
            // A disposal that stopped waiting for this start has left; the host it would leave behind is stopped.
            if (_disposed)
            {
                await client.DisposeAsync().ConfigureAwait(false);
                return;
            }

            _client = client;
            Record(notices, new HostCondition.Ready(await client.GetBoardAsync(cancellationToken: cancellationToken).ConfigureAwait(false)));
        }
        catch (WelsabexHostException ex)
        {
            Record(notices, new HostCondition.Failed(ex.Error));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Record(notices, new HostCondition.Failed(BoundaryError.HostUnavailable(
                "Welsabex could not start.",
                $"The host at \"{_location.HostExecutablePath}\" could not be launched for \"{_location.WorkspaceRootPath}\": {ex.Message}")));
        }
        finally
        {
            _gate.Release();
            Flush(notices);
        }
    }

    /// <summary>Reads the board, with <paramref name="itemId"/>'s detail, the heads-up inbox and the vocabulary when asked.</summary>
    public async Task<HostCondition> ReadBoardAsync(
        string? itemId = null, bool headsUp = false, bool vocabulary = false, CancellationToken cancellationToken = default)
    {
        (BoardSnapshot? board, BoundaryError? error) = await SendAsync(
            client => client.GetBoardAsync(itemId, headsUp, null, cancellationToken, null, vocabulary), cancellationToken).ConfigureAwait(false);
        return board is not null ? new HostCondition.Ready(board) : new HostCondition.Failed(error!);
    }

    /// <summary>Applies one command; the board it leaves is published.</summary>
    public async Task<DispatchOutcome> DispatchAsync(
        WorkspaceCommand command, string? itemId = null, bool headsUp = false, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        (BoardSnapshot? board, BoundaryError? error) = await SendAsync(
            client => client.DispatchAsync(command, itemId, headsUp, null, cancellationToken), cancellationToken).ConfigureAwait(false);
        return board is not null
            ? new DispatchOutcome.Applied(board.Changed) { CreatedItemId = board.CreatedItemId }
            : new DispatchOutcome.Refused(error!);
    }

    /// <summary>Seeds the introduction's content for the viewer, when the open project is the introduction.</summary>
    public async Task<HostCondition> SeedIntroductionAsync(
        string viewerDisplayName, string viewerEmail, CancellationToken cancellationToken = default)
    {
        (BoardSnapshot? board, BoundaryError? error) = await SendAsync(
            client => client.SeedIntroductionAsync(viewerDisplayName, viewerEmail, false, cancellationToken), cancellationToken).ConfigureAwait(false);
        return board is not null ? new HostCondition.Ready(board) : new HostCondition.Failed(error!);
    }

    /// <summary>The project's agent board for <paramref name="query"/>.</summary>
    public async Task<AgentBoardOutcome> GetAgentBoardAsync(AgentBoardQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        (BoardSnapshot? board, BoundaryError? error) = await SendAsync(
            client => client.GetBoardAsync(null, false, null, cancellationToken, query), cancellationToken).ConfigureAwait(false);
        return board switch
        {
            { AgentBoard: { } reply } => new AgentBoardOutcome.Loaded(reply),
            null => new AgentBoardOutcome.Refused(error!),
            _ => new AgentBoardOutcome.Refused(BoundaryError.Bug("The host answered an agent board read without an agent board.")),
        };
    }

    /// <summary>
    /// Momentum for <paramref name="range"/>, stamped with the notice generation it was asked under; null
    /// when the host refused. The board that rides with it is not published.
    /// </summary>
    public async Task<MomentumAuthorityReply?> GetMomentumAsync(
        MomentumTimeRange range, MomentumAuthority? authority, CancellationToken cancellationToken = default)
    {
        int generation = NoticeGeneration;
        (MomentumSnapshot? snapshot, _) = await SendAsync(
            client => client.GetMomentumAsync(range, authority, cancellationToken), cancellationToken, publish: false).ConfigureAwait(false);
        return snapshot is null ? null : new MomentumAuthorityReply(generation, snapshot.Momentum, snapshot.Governed);
    }

    /// <summary>The momentum pressure the board shows; null when the host refused.</summary>
    public async Task<MomentumPressureProjection?> GetMomentumPressureAsync(CancellationToken cancellationToken = default)
    {
        (MomentumPressureSnapshot? snapshot, _) = await SendAsync(
            client => client.GetMomentumPressureAsync(cancellationToken: cancellationToken), cancellationToken, publish: false).ConfigureAwait(false);
        return snapshot?.Pressure;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        bool held = await _gate.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        try
        {
            _disposed = true;
            WelsabexHostClient? client = _client;
            _client = null;
            if (client is not null) await client.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            if (held) _gate.Release();
        }
    }

    /// <summary>
    /// One exchange. A board it brings back is published as Ready unless <paramref name="publish"/> is false;
    /// a host that could not be kept running is published as Failed. Refusals reach the caller alone.
    /// </summary>
    private async Task<(T? Value, BoundaryError? Error)> SendAsync<T>(
        Func<WelsabexHostClient, Task<T>> exchange, CancellationToken cancellationToken, bool publish = true)
        where T : class
    {
        List<HostCondition> notices = [];
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_disposed || _client is not { } client)
            {
                return (null, BoundaryError.HostUnavailable(
                    "Welsabex could not reach your board.",
                    _disposed ? "The workspace session was closed before the request was sent." : "The workspace host is not running; the request was not sent."));
            }

            T value = await exchange(client).ConfigureAwait(false);
            if (publish && (value as BoardSnapshot) is { } board) Record(notices, new HostCondition.Ready(board));
            return (value, null);
        }
        catch (WelsabexHostException ex)
        {
            if (ex.Error.Treatment == BoundaryFailureTreatment.HostUnavailable) Record(notices, new HostCondition.Failed(ex.Error));
            return (null, ex.Error);
        }
        finally
        {
            _gate.Release();
            Flush(notices);
        }
    }

    private void Record(List<HostCondition> notices, HostCondition condition)
    {
        Condition = condition;
        Interlocked.Increment(ref _noticeGeneration);
        notices.Add(condition);
    }

    /// <summary>Raised after the gate is released, in recording order, so a handler may call back in.</summary>
    private void Flush(List<HostCondition> notices)
    {
        foreach (HostCondition notice in notices) ConditionChanged?.Invoke(this, notice);
        notices.Clear();
    }
}
