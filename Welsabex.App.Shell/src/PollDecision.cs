using System;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// What the dashboard's change-poll does next. The *decision* is this pure function
/// so it's unit-testable without a clock or a timer; the <em>timer</em> that fires it
/// is not modelled here.
///
/// The change poll is one of the two cadence mechanisms — the other is
/// <c>BulkSyncPolicy</c>'s periodic re-match, which this does *not* own.
/// </summary>
public abstract record PollDecision
{
    /// <summary>
    /// The private constructor limits the kinds to the three nested records, so Match covers every
    /// case.
    /// </summary>
    private PollDecision()
    {
    }

    /// <summary>Dispatches on the kind of decision.</summary>
    public abstract T Match<T>(Func<T> poll, Func<TimeSpan, T> waitFor, Func<PollStopReason, T> stop);

    /// <summary>It is time to read <see cref="Welsabex.Boundary.SyncSession.DeltaPending"/>.</summary>
    public sealed record Poll : PollDecision
    {
        /// <summary>Same arm → same call → indistinguishable.</summary>
        public static Poll Instance { get; } = new();

        public override T Match<T>(Func<T> poll, Func<TimeSpan, T> waitFor, Func<PollStopReason, T> stop) => poll();
    }

    /// <summary>The poll already ran inside the window; wait this much longer.</summary>
    public sealed record WaitFor(TimeSpan Remaining) : PollDecision
    {
        public override T Match<T>(Func<T> poll, Func<TimeSpan, T> waitFor, Func<PollStopReason, T> stop) => waitFor(Remaining);
    }

    /// <summary>Stop polling — see the reason. The caller must cease the timer.</summary>
    public sealed record Stop(PollStopReason Reason) : PollDecision
    {
        public override T Match<T>(Func<T> poll, Func<TimeSpan, T> waitFor, Func<PollStopReason, T> stop) => stop(Reason);
    }

    /// <summary>
    /// Decide. <paramref name="now"/> is injected so a test need not sleep through real
    /// seconds to exercise the window.
    /// </summary>
    /// <param name="lastPollStartedAt">null ⇒ not yet polled.</param>
    /// <param name="credentialRejected">The last poll failed as <c>ErrUnauthorized</c>.</param>
    public static PollDecision Next(
        SyncSession sync,
        DateTimeOffset? lastPollStartedAt,
        DateTimeOffset now,
        bool credentialRejected = false)
    {
        ArgumentNullException.ThrowIfNull(sync);

        // The stop checks come before the time window, so a stop wins even when no poll has run
        // yet. When several apply, NoCadence is reported first, then NothingFocused, then
        // NeedsSignIn.
        if (sync.Cadence.DeltaPollInterval is not { } interval)
        {
            return new Stop(PollStopReason.NoCadence);
        }
        if (sync.ActiveProject is null)
        {
            return new Stop(PollStopReason.NothingFocused);
        }
        if (credentialRejected)
        {
            return new Stop(PollStopReason.NeedsSignIn);
        }
        // The first call polls at once rather than waiting out an interval.
        if (lastPollStartedAt is not { } last)
        {
            return Poll.Instance;
        }

        var elapsed = now - last;

        // A clock that ran *backwards* must not wedge polling until the previous reading
        // is passed again — re-poll rather than sit out the window against a time that
        // will stand still for the whole gap.
        if (elapsed >= interval || elapsed < TimeSpan.Zero)
        {
            // Exactly one full interval counts as due. With a zero or negative interval, every
            // call lands here.
            return Poll.Instance;
        }

        // Remaining is always above zero and at most the interval. For example, a 30 s interval
        // with the last poll at 10:00:00 and now at 10:00:12 gives WaitFor(18 s).
        return new WaitFor(interval - elapsed);
    }
}

/// <summary>Why polling stopped.</summary>
public enum PollStopReason
{
    /// <summary>There is no poll interval, so there is nothing to poll.</summary>
    NoCadence,

    /// <summary>Nothing is focused, so there is nothing to look for.</summary>
    NothingFocused,

    /// <summary>The credential was rejected; re-auth first — a retry would just be rejected again.</summary>
    NeedsSignIn,
}
