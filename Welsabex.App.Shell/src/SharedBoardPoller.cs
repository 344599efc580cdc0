using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The advisory shared inbox's in-shell client-side poller: it
/// polls "now" while the signed-in shell is online on overview, gated by
/// <see cref="PollDecision"/>, and holds no timer or threads of its own — the
/// caller drives it. The server's <c>403</c> stops the loop, never a device
/// sign-in-out error.
/// </summary>
public sealed class SharedBoardPoller
{
    private readonly ISyncSession _session;
    private DateTimeOffset? _lastPollStartedAt;
    private bool _credentialRejected;

    public SharedBoardPoller(ISyncSession session, SyncSession sync)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(sync);
        _session = session;
        Sync = sync;
    }

    /// <summary>The family's sync availability, kept current by every poll.</summary>
    public SyncSession Sync { get; private set; }

    /// <summary>
    /// True when the next <see cref="TickAsync"/> would actually query the
    /// server at <paramref name="now"/>. False when the family is local-only,
    /// the poll interval has not elapsed since the last attempt, or the
    /// server's 403 stopped the loop for this signed-in session — so a caller
    /// polling on a fixed wall-clock cadence can skip building a sign-in
    /// credential for a tick that would be skipped anyway.
    /// </summary>
    public bool IsDue(DateTimeOffset now) =>
        PollDecision.Next(Sync, _lastPollStartedAt, now, _credentialRejected) is PollDecision.Poll;

    /// <summary>The last seen server board, or none before the first observation.</summary>
    public IReadOnlyList<BoardColumn>? Board { get; private set; }

    /// <summary>
    /// Re-enables polling after a fresh sign-in: a device replaced its
    /// credential, so the previously rejected credential no longer applies.
    /// </summary>
    public void ResumeAfterSignIn() => _credentialRejected = false;

    /// <summary>
    /// Makes the next <see cref="TickAsync"/> poll immediately, ignoring the
    /// interval — used when opening the shared inbox itself should refresh.
    /// </summary>
    public void MakeDue() => _lastPollStartedAt = null;

    /// <summary>Seeds the sync and board from a fresh fetch at <paramref name="startedAt"/>.</summary>
    public void Seed(SharedBoardSnapshot snapshot, DateTimeOffset startedAt)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        Sync = snapshot.Sync;
        Board = snapshot.Board;
        // A seed counts as a poll, so the next tick waits a full interval from startedAt.
        _lastPollStartedAt = startedAt;
    }

    /// <summary>
    /// One poll attempt at <paramref name="now"/>: skipped when the interval
    /// has not elapsed, the family local-only, or the server's 403 stopped
    /// the loop; otherwise one server call whose sync and board replace the
    /// last observation.
    /// </summary>
    /// <remarks>
    /// <paramref name="options"/> carries the connection's saved client
    /// configuration, or none, and is passed through to the server call.
    /// </remarks>
    public async Task<PollTick> TickAsync(SyncCredential credential, DateTimeOffset now, BoardRequestOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credential);

        // Uses the same decision IsDue reports, so a caller that checked IsDue at this now gets a
        // real server call here.
        var decision = PollDecision.Next(Sync, _lastPollStartedAt, now, _credentialRejected);
        if (decision is not PollDecision.Poll)
        {
            // Poll was ruled out above, so only the wait and stop arms can produce the result.
            return decision.Match<PollTick>(
                () => throw new InvalidOperationException("Unreachable: handled above."),
                remaining => new PollTick.Waited(remaining),
                reason => new PollTick.Stopped(reason));
        }

        // The interval is measured from the start of an attempt. The previous stamp is kept so a
        // call that throws can be undone.
        var previouslyStartedAt = _lastPollStartedAt;
        _lastPollStartedAt = now;

        SharedBoardOutcome outcome;
        try
        {
            outcome = await _session.PollAsync(credential, options, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A transport failure: did not happen, retried on a later tick.
            _lastPollStartedAt = previouslyStartedAt;
            throw;
        }

        // A returned error keeps the new stamp, so it is not retried before the interval elapses.
        // Sync and Board keep their last values.
        return outcome.Match<PollTick>(
            snapshot =>
            {
                Sync = snapshot.Sync;
                Board = snapshot.Board;
                return new PollTick.Polled(snapshot);
            },
            error =>
            {
                // Only a sign-in rejection stops the loop; other errors are polled again once the
                // interval elapses.
                if (error.Treatment == BoundaryFailureTreatment.SignInRequired)
                {
                    // Stays set until ResumeAfterSignIn; Seed and MakeDue do not clear it.
                    _credentialRejected = true;
                }
                return new PollTick.Failed(error);
            });
    }
}
