namespace Welsabex.App.Shell;

/// <summary>
/// The account sync session's first start, taken out of the window's path: the app begins it at launch
/// when a refresh token is on disk (so a restored session finds the sync host already up), and the main
/// window adopts that same start later, or begins it then when launch did not. The start runs once;
/// a retry after it goes to the session itself.
/// </summary>
public sealed class EarlySyncStart
{
    private readonly Lazy<Task<SyncOutcome>> _start;

    /// <param name="start">The session's start (<c>AccountSyncSession.StartAsync</c>).</param>
    public EarlySyncStart(Func<CancellationToken, Task<SyncOutcome>> start)
    {
        ArgumentNullException.ThrowIfNull(start);
        _start = new(() => start(CancellationToken.None));
    }

    /// <summary>Begins the start now, unless it has begun; nothing waits for it here.</summary>
    public void Begin() => _ = _start.Value;

    /// <summary>The start begun at launch, or one begun now when launch began none.</summary>
    public Task<SyncOutcome> AdoptAsync() => _start.Value;
}
